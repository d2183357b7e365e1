/*
 * Serializable grid row keyed by a Guid. It holds column values as a list of Value, separate
 * Description, Subject and Regarding values, further attributes, and edit and delete flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Record
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public List<Value> Columns { get; set; }
        [DataMember]
        public Value Description { get; set; }
        [DataMember]
        public Value Subject { get; set; }
        [DataMember]
        public Value Regarding { get; set; }
        [DataMember]
        public List<Value> Attributes { get; set; }
        [DataMember]
        public bool Editable { get; set; }
        [DataMember]
        public bool Deletable { get; set; }
    }
}
