/*
 * Serializable choice with a display Name, an integer Value and a Default flag; Column.Data may
 * hold a list of these.
 */
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Option
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Value { get; set; }
        [DataMember]
        public bool Default { get; set; }
    }
}
