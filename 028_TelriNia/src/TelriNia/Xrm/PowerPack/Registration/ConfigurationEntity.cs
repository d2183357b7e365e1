/*
 * Serializable data contract of four strings: a table plus id, name and value field names, and
 * unset ones stay null.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ConfigurationEntity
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
