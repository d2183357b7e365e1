/*
 * Data contract describing one searchable entity: its name, state-code options, an attribute
 * mapping and related entities, each carried on serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class SearchEntity
    {
        [DataMember]
        public string EntityName { get; set; }
        /// <summary>
        /// Null until assigned, since no list is created here.
        /// </summary>
        [DataMember]
        public List<Option> StateCodes { get; set; }
        [DataMember]
        public AttributeMapping AttributeMapping { get; set; }
        [DataMember]
        public List<RelatedEntity> RelatedEntityList { get; set; }
    }
}
