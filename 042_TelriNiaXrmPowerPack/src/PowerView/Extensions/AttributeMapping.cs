/*
 * Data contract naming, for one entity, three attributes by name (Name, Detail and Date), each
 * paired with its AttributeTypeCode so the type travels with the name when serialized.
 */
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class AttributeMapping
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public AttributeTypeCode NameType { get; set; }

        [DataMember]
        public string Detail { get; set; }

        [DataMember]
        public AttributeTypeCode DetailType { get; set; }

        [DataMember]
        public string Date { get; set; }

        [DataMember]
        public AttributeTypeCode DateType { get; set; }
    }
}
