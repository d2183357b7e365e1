using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    /// <summary>
    /// The settings page's DOPUBLISH payload: the entities chosen for tracking.
    /// </summary>
    [DataContract]
    public class CombinedConfig
    {
        [DataMember]
        public List<EntityMetadata> ActivitySetup { get; set; }
    }
}
