/*
 * Serializable link between two entities, all as strings: the referencing entity, its attribute
 * and that attribute's display name, the referenced entity and attribute, and a plural entity
 * name.
 */
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Relationship
    {
        [DataMember]
        public string ReferencingAttribute { get; set; }
        [DataMember]
        public string ReferencingEntity { get; set; }
        [DataMember]
        public string ReferencingAttributeDisplayName { get; set; }
        [DataMember]
        public string ReferencedAttribute { get; set; }
        [DataMember]
        public string ReferencedEntity { get; set; }
        [DataMember]
        public string EntityPluralName { get; set; }
    }
}
