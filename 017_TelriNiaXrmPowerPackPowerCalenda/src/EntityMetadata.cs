/*
 * Data contract describing one entity for JSON exchange: its logical and display names, numeric
 * type code, primary id attribute, whether it is an activity, and an icon URL.
 */
using TelriNia.Xrm.Common;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public int ObjectTypeCode { get; set; }
        [DataMember]
        public string PrimaryIdAttribute { get; set; }

        [DataMember]
        public bool IsActivity { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

    }
}
