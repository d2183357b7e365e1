using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic
{
    /// <summary>
    /// The calling organization, as IPowerWebTrafficService's operations receive it.
    /// </summary>
    [DataContract]
    public class OrgInfo
    {
        [DataMember]
        public Guid OrgId { get; set; }
        [DataMember]
        public string OrgName { get; set; }
    }
}
