/*
 * Sort key from client JSON: a property name and a direction string.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class SortDescription
    {
        [DataMember]
        public String PropertyName { get; set; }
        [DataMember]
        public String Direction { get; set; }
    }
}
