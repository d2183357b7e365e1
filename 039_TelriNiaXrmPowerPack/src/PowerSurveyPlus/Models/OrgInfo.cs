/*
 * Pairs an organization Guid with its name as a data contract; both members are serialized, and
 * there is no logic.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class OrgInfo
    {
        #region Properties

        [DataMember]
        public Guid OrgId { get; set; }
        [DataMember]
        public string OrgName { get; set; }

        #endregion Properties
    }
}
