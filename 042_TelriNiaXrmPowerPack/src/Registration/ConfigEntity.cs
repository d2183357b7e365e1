/*
 * Serialisable description of a table and the names of its id, name and value fields; it only
 * carries these strings.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class ConfigEntity
    {

        [DataMember]
        public string IdField { get; set; }
        [DataMember]
        public string NameField { get; set; }
        [DataMember]
        public string ValueField { get; set; }
        [DataMember]
        public string Table { get; set; }
    }
}
