/*
 * Serializable reference to one record, given as its entity name, Guid Id and display Name.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Reference
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Entity { get; set; }
    }
}
