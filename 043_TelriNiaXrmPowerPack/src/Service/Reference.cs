namespace TelriNia.Xrm.PowerPack.Service {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegistrationStatus", Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service")]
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

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://www.vendor.example/xrmservices/2011/powerpack/", ConfigurationName="IRegistration")]
public interface IRegistration {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/DoWork", ReplyAction=
        "http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/DoWorkRespo" +
        "nse")]
    void DoWork();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/RetrieveReque" +
        "st", ReplyAction="http://www.vendor.example/xrmservices/2011/powerpack/IRegistrati" +
        "on/RetrieveRequestResponse")]
    TelriNia.Xrm.PowerPack.Service.Response RetrieveRequest(TelriNia.Xrm.PowerPack.Service.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/Retrieve", ReplyAction=
        "http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/Retrie" +
        "veResponse")]
    TelriNia.Xrm.PowerPack.Service.Data Retrieve(TelriNia.Xrm.PowerPack.Service.OperationId id);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/Save", ReplyAction=
        "http://www.vendor.example/xrmservices/2011/powerpack/IRegistration/SaveRespons" +
        "e")]
    TelriNia.Xrm.PowerPack.Service.Data Save(TelriNia.Xrm.PowerPack.Service.OperationId id, TelriNia.Xrm.PowerPack.Service.Data data);
}
