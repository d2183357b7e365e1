/*
 * Holds three strings describing an entity; each is a DataMember, so data contract serialization
 * reads and writes all three.
 */
using System.Runtime.Serialization;
namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config
{
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string IconUrl { get; set; }
    }
}
