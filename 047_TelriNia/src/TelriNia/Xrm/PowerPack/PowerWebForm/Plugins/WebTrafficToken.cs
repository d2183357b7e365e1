/*
 * A data contract that carries a success flag and a token value for web traffic.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Plugins
{
    [DataContract]
    public class WebTrafficToken
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string Value { get; set; }
    }
}
