/*
 * Data contract describing one entity: its names, object type code, primary id attribute, activity
 * flag and icon URL, plus lists of state code options, attribute metadata and relationships.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd.AttributeMetadata;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DisplayCollectionName { get; set; }

        [DataMember]
        public int ObjectTypeCode { get; set; }

        [DataMember]
        public string PrimaryIdAttribute { get; set; }

        [DataMember]
        public bool IsActivity { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        [DataMember]
        public List<Option> StateCodes { get; set; }

        /// <summary>
        /// The alias makes this the AttributeMetadata type from the PowerSearch front-end
        /// namespace, not the SDK metadata class.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> Attributes { get; set; }

        [DataMember]
        public List<RelationshipMetadata> Relationships { get; set; }
    }
}
