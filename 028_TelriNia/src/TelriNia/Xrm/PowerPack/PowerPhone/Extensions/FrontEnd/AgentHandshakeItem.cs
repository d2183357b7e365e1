/*
 * A data contract with the same organization id, name and license members, but with ordinary
 * settable properties.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.FrontEnd
{
  [DataContract]
  public class AgentHandshakeItem
  {
    [DataMember]
    public Guid OrgId { get; set; }

    [DataMember]
    public string OrgName { get; set; }

    [DataMember]
    public string License {get;set;} 
  }
}
