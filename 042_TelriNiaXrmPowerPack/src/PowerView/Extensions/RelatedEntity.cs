/*
 * A serializable description of one relationship: its type, the entity and join attribute on each
 * side, an optional intersect entity, and nested relationships of the same shape. TreeQuery builds
 * its joins from Entity2 and Attribute2 towards Entity1 and Attribute1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class RelatedEntity
    {
        [DataMember]
        public string SchemaName { get; set; }
        /// <summary>
        /// Compared against "N:N", "1:N" and "N:1" exactly; any other value gets no link.
        /// </summary>
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Entity1 { get; set; }
        [DataMember]
        public string Attribute1 { get; set; }
        [DataMember]
        public string Entity2 { get; set; }
        [DataMember]
        public string Attribute2 { get; set; }
        /// <summary>
        /// TreeQuery reads this for many-to-many and outlook group entries, so it must be set on
        /// those.
        /// </summary>
        [DataMember]
        public IntersectEntity IntersectEntity { get; set; }
        [DataMember]
        public List<RelatedEntity> Related { get; set; }
    }
}
