/*
 * Data contract for a save request with two parts side by side, each a bool flag next to a list:
 * EntityOneViewConfig items and ConfigMapping items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class ConfigSaveRequest
    {
        [DataMember]
        public bool SaveOneViewConfig { get; set; }

        [DataMember]
        public List<EntityOneViewConfig> OneViewConfigList { get; set; }

        [DataMember]
        public bool SaveMappingConfig { get; set; }

        [DataMember]
        public List<ConfigMapping> MappingConfigList { get; set; }
    }
}
