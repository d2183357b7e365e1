/*
 * Models one node in a tree of one-to-many relationships and serializes that subtree to an XML
 * fragment. Each ChildItem pairs a related entity with the relationship that links it to its
 * parent node. Its Children collection holds deeper nodes of the same type. ToXml walks the tree
 * depth first: each node writes its own element and embeds the fragments its children return.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Xml;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class ChildItem : INotifyPropertyChanged, INodeItem
    {
        private INodeItem _parent;
        private EntityMeta _entityMeta;
        private OneToManyRelationshipMeta _oneToManyRelationshipMeta;
        private ObservableCollection<ChildItem> _childCollection;

        public event PropertyChangedEventHandler PropertyChanged;

        public ChildItem()
        {
            // Starts empty rather than null so bindings and ToXml can enumerate it at once. A
            // later assignment through Children may still set it to null, and ToXml allows for
            // that.
            this._childCollection = new ObservableCollection<ChildItem>();
        }

        public INodeItem Parent
        {
            get { return this._parent; }
            set
            {
                this._parent = value;
                RaisePropertyChanged("Parent");
            }
        }

        public EntityMeta EntityMeta
        {
            get { return this._entityMeta; }
            set
            {
                this._entityMeta = value;
                RaisePropertyChanged("EntityMeta");
            }
        }        

        public OneToManyRelationshipMeta OneToManyRelationshipMeta
        {
            get { return this._oneToManyRelationshipMeta; }
            set
            {
                this._oneToManyRelationshipMeta = value;
                RaisePropertyChanged("OneToManyRelationshipMeta");
            }
        }

        public ObservableCollection<ChildItem> Children
        {
            get { return this._childCollection; }
            set
            {
                this._childCollection = value;
                RaisePropertyChanged("Children");
            }
        }

        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ToXml()
        {
            var sb = new StringBuilder();
            // Fragment conformance lets the writer produce a bare element with no document
            // wrapper, which is what the recursive calls need when their output is spliced into
            // the parent's.
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true };
            using (var xw = XmlWriter.Create(sb, settings))
            {
                xw.WriteStartElement("oneToMany");
                // EntityMeta and OneToManyRelationshipMeta must both be set, because their
                // properties are read here without null checks. For entity contact with lookup
                // parentcustomerid and no children, the result is <oneToMany entityName="contact"
                // lookupName="parentcustomerid" />.
                xw.WriteAttributeString("entityName", this._entityMeta.LogicalName);
                xw.WriteAttributeString("lookupName", this._oneToManyRelationshipMeta.AttributeLogicalName);

                if (this._childCollection != null && this._childCollection.Count > 0)
                {
                    xw.WriteStartElement("displayConfigurations");
                    foreach (var child in this._childCollection)
                    {
                        // WriteRaw inserts the child's already formed XML text unescaped. A child
                        // with children of its own nests a further displayConfigurations element.
                        xw.WriteRaw(child.ToXml());
                    }
                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
                xw.Flush();
            }
            return sb.ToString();
        }
    }
}
