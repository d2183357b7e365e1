using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Carries the entity name plus the ids to reorder, with Value applied by the caller.
    /// </summary>
    [DataContract]
    public class ReorderRequest
    {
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
