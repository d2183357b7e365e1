/*
 * Carries an organization's id and name as a data contract for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Models
{
    [DataContract]
    public class OrgInfo
    {
        [DataMember]
        public Guid OrgId { get; set; }
        [DataMember]
        public string OrgName { get; set; }

    }
}
