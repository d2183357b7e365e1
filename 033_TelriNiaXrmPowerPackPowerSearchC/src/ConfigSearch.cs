/*
 * Models one search configuration (an entity, a name mapping, a detail mapping and a list of
 * search attributes) as bindable objects, and serialises it to an XML fragment. Each settable
 * property on ConfigSearch raises PropertyChanged through RaisePropertyChanged, so a bound view
 * can track edits. ToXml reads the current entity, mappings and attribute list and writes one
 * element named after the entity. ConfigAttribute carries one attribute's names and type code, and
 * ToXml turns the type code into the integer valuetype strings it emits.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using TelriNia.Xrm.OrganizationService;
using System.Xml;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration
{
    /// <summary>
    /// Each property setter stores the value and then always raises PropertyChanged, even when the
    /// new value equals the old one.
    /// </summary>
    public class ConfigSearch : INotifyPropertyChanged
    {
        /// <summary>
        /// ToXml reads this field and _mappingDetail directly rather than going through their
        /// properties.
        /// </summary>
        private ConfigAttribute _mappingName;
        private ConfigAttribute _mappingDetail;
        private ConfigAttribute _selectedAttribute;
        private ConfigEntity _searchEntity;
        private ObservableCollection<ConfigAttribute> m_searchAttributes;

        public ConfigSearch()
        {
        }

        public ConfigAttribute MappingName
        {
            get { return _mappingName; }
            set
            {
                _mappingName = value;
                RaisePropertyChanged("MappingName");
            }
        }

        public ConfigAttribute MappingDetail
        {
            get { return _mappingDetail; }
            set
            {
                _mappingDetail = value;
                RaisePropertyChanged("MappingDetail");
            }
        }

        public ConfigEntity SearchEntity
        {
            get { return _searchEntity; }
            set
            {
                _searchEntity = value;
                RaisePropertyChanged("SearchEntity");
            }
        }

        public ConfigAttribute SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                _selectedAttribute = value;
                RaisePropertyChanged("SelectedAttribute");
            }
        }

        public ObservableCollection<ConfigAttribute> SearchAttributes
        {
            get { return m_searchAttributes; }
            set
            {
                m_searchAttributes = value;
                RaisePropertyChanged("SearchAttributes");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nothing is raised when no handler is subscribed. Property names are passed as literal
        /// strings, so renaming a property also needs its string changed here.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ToXml()
        {
            // The entity name becomes the root element name, so with no entity or a blank name the
            // method returns an empty string instead of writing any XML.
            if (SearchEntity == null || string.IsNullOrWhiteSpace(SearchEntity.Name))
            {
                return "";
            }
            var sb = new StringBuilder();
            // Fragment conformance with no declaration makes the result a bare element rather than
            // a full document.
            var settings = new XmlWriterSettings
                               {
                                   ConformanceLevel = ConformanceLevel.Fragment,
                                   OmitXmlDeclaration = true
                               };
            using (var xwriter = XmlWriter.Create(sb, settings))
            {
                xwriter.WriteStartElement(SearchEntity.Name);
                // WithStateCode is written as "1" or "0", not as true or false.
                xwriter.WriteAttributeString("statecodeenabled", SearchEntity.WithStateCode ? "1" : "0");
                xwriter.WriteStartElement("name");
                // value and valuetype use the same test, so they are either both filled or both
                // empty. With no mapping, or a blank Name, this writes <name value="" valuetype=""
                // />.
                xwriter.WriteAttributeString("value",
                                             _mappingName != null && !string.IsNullOrWhiteSpace(_mappingName.Name)
                       ? _mappingName.Name
                       : "");
                xwriter.WriteAttributeString("valuetype",
                                             _mappingName != null && !string.IsNullOrWhiteSpace(_mappingName.Name)
                       ? ((int)_mappingName.TypeCode).ToString()
                       : "");
                xwriter.WriteEndElement();


                // Same rule as the name element, applied to the detail mapping.
                xwriter.WriteStartElement("detail");
                xwriter.WriteAttributeString("value",
                                             _mappingDetail != null && !string.IsNullOrWhiteSpace(_mappingDetail.Name)
                       ? _mappingDetail.Name
                       : "");
                xwriter.WriteAttributeString("valuetype",
                                             _mappingDetail != null && !string.IsNullOrWhiteSpace(_mappingDetail.Name)
                       ? ((int)_mappingDetail.TypeCode).ToString()
                       : "");
                xwriter.WriteEndElement();

                xwriter.WriteStartElement("searchattributes");
                // Only names exactly equal to "" are skipped. A null or whitespace-only name still
                // yields an attribute element, and the checks below then leave its value and
                // valuetype empty.
                foreach (var searchAttribute in SearchAttributes.Where(c => c.Name != ""))
                {
                    xwriter.WriteStartElement("attribute");
                    xwriter.WriteAttributeString("value", string.IsNullOrWhiteSpace(searchAttribute.Name) ? "" : searchAttribute.Name);
                    // valuetype is the TypeCode enum cast to int and written as a decimal string.
                    xwriter.WriteAttributeString("valuetype", string.IsNullOrWhiteSpace(searchAttribute.Name) ? "" : ((int)searchAttribute.TypeCode).ToString());
                    xwriter.WriteEndElement();
                }
                // These two calls close searchattributes and then the entity root; they must match
                // the order the elements were opened.
                xwriter.WriteEndElement();
                xwriter.WriteEndElement();
                // Flush pushes buffered output into sb, and the using block closes the writer
                // before sb is read.
                xwriter.Flush();
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One attribute as used in a search: Name is what ToXml writes as value, and TypeCode becomes
    /// valuetype.
    /// </summary>
    public class ConfigAttribute : INotifyPropertyChanged
    {
        private string _name;
        private string _displayName;
        public event PropertyChangedEventHandler PropertyChanged;

        public ConfigAttribute()
        {
        }
        /// <summary>
        /// TypeCode and SchemaName raise no change notification, so bound screens keep showing old
        /// values after a set.
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
        /// <summary>
        /// Not read by ToXml; only Name and TypeCode reach the XML.
        /// </summary>
        private string _typeName;

        public string TypeName
        {
            get { return _typeName; }
            set
            {
                _typeName = value;
                RaisePropertyChanged("TypeName");
            }
        }

        private AttributeTypeCode _typeCode;

        public AttributeTypeCode TypeCode
        {
            get { return _typeCode; }
            set
            {
                _typeCode = value;
            }
        }

        private string _schemaName;

        public string SchemaName
        {
            get { return _schemaName; }
            set
            {
                _schemaName = value;
            }
        }

        /// <summary>
        /// Like ConfigSearch, this raises only when a handler is subscribed and relies on string
        /// property names.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
