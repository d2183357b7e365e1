/*
 * Holds one entity's metadata and an observable collection of child items for data binding, and
 * can turn those children into an XML fragment. The EntityMeta and Children setters raise
 * PropertyChanged so that bound views refresh. Additions to or removals from the collection itself
 * are reported by the ObservableCollection rather than by this class. ToXmlChildren wraps each
 * child's own XML in a single Items element.
 */
using System.Text;
using System.Xml;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class ParentItem : INotifyPropertyChanged, INodeItem
    {
        private EntityMeta m_EntityMeta = null;

        private ObservableCollection<ChildItem> m_Children = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParentItem" /> class.
        /// </summary>
        public ParentItem()
        {
            // Starts with an empty collection so callers can add children without a null check; a
            // later assignment through Children can replace it, including with null.
            m_Children = new ObservableCollection<ChildItem>();
        }

        /// <summary>
        /// Gets or sets the entity meta.
        /// </summary>
        public EntityMeta EntityMeta
        {
            get
            {
                return m_EntityMeta;
            }

            set
            {
                m_EntityMeta = value;
                RaisePropertyChanged("EntityMeta");
            }
        }

        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        public ObservableCollection<ChildItem> Children
        {
            get
            {
                return m_Children;
            }

            set
            {
                m_Children = value;
                this.RaisePropertyChanged("Children");
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged = null;
        #endregion

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Converts the children to XML.
        /// </summary>
        /// <returns>The XML fragment.</returns>
        public string ToXmlChildren()
        {
            // Create
            StringBuilder xml = new StringBuilder();

            // Create settings
            if (m_Children != null && m_Children.Count > 0)
            {
                // Fragment conformance with no declaration lets the result be embedded in a larger
                // document. The output is written into the same StringBuilder that is returned.
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("Items");
                    foreach (ChildItem item in m_Children)
                    {
                        // WriteRaw inserts the child's string without escaping, so that string
                        // must already be well-formed XML or the whole fragment becomes invalid.
                        writer.WriteRaw(item.ToXml());
                    }

                    writer.WriteEndElement();
                    writer.Flush();
                }
            }
            // Returns an empty string, not an empty Items element, when Children is null or has no
            // items.
            return xml.ToString();
        }
    }
}
