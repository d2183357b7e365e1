/*
 * Serializable request that names an entity and carries a string Id, a Guid Value and a list of
 * DeleteActions. The list is null until it is assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class DeletionRequest
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public Guid Value { get; set; }

        [DataMember]
        public List<string> DeleteActions { get; set; }
    }
}
