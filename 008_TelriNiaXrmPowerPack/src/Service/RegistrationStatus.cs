namespace TelriNia.Xrm.PowerPack.Service {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegistrationStatus", Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Servi" +
        "ce")]
    public enum RegistrationStatus : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unregistered = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Trial = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Subscribed = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unsubscribed = 4,
    }
}
