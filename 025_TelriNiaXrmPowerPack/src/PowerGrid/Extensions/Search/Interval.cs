/*
 * Serializable numeric range with decimal Min and Max and an integer Precision; Column.Data may
 * hold a list of these.
 */
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Interval
    {
        [DataMember]
        public decimal Min { get; set; }
        [DataMember]
        public decimal Max { get; set; }
        [DataMember]
        public int Precision { get; set; }
    }
}
