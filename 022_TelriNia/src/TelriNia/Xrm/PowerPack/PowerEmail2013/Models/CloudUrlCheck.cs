/*
 * A serializable result made of a message text and a success flag.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerEmail2013.Models
{
    [DataContract]
    public class CloudUrlCheck
    {
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public bool Success { get; set; }
    }
}
