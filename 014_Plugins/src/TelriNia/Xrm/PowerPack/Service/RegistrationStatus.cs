using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Service
{
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "RegistrationStatus")]
    public enum RegistrationStatus
    {
        [EnumMember]
        Error = 0,

        [EnumMember]
        Unregistered = 1,

        [EnumMember]
        Trial = 2,

        [EnumMember]
        Subscribed = 3,

        [EnumMember]
        Unsubscribed = 4
    }
}
