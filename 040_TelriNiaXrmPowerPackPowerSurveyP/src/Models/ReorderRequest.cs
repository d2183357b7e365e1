/*
 * Carries a reorder request as a data contract: an entity name, an integer value, a list of record
 * Guids and a list of delete actions, each serialized under its property name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class ReorderRequest
    {
        public ReorderRequest()
        {
        }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public int Value { get; set; }

        [DataMember]
        public List<Guid> Ids { get; set; }

        [DataMember]
        public List<string> DeleteActions { get; set; }
    }
}
