/*
 * Serializable triple of string name, value and id; the lower-case member names are also the
 * contract names, because no Name is given.
 */
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class CustomCSSConfiguration
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string value { get; set; }
        [DataMember]
        public string id { get; set; }
    }
}
