/*
 * Carries, as a data contract, an entity name, a string Id, a Guid Value and a list of delete
 * actions; it has no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class DeletionRequest
    {
        #region Properties

        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public Guid Value { get; set; }
        [DataMember]
        public List<string> DeleteActions { get; set; }

        #endregion Properties
    }
}
