using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class OrgInfo
    {
        /// <summary>
        /// CSAT Organization Id
        /// </summary>
        [DataMember]
        public Guid OrgId { get; set; }
        /// <summary>
        /// CSAT Organization Name
        /// </summary>
        [DataMember]
        public string OrgName { get; set; }
    }
}
