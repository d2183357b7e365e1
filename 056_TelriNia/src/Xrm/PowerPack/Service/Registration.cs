[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://www.telrinia.com/xrmservices/2011/powerpack/", ConfigurationName="IRegistration")]
public interface IRegistration
{
    [System.ServiceModel.OperationContractAttribute(Action="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/DoWork", ReplyAction="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/DoWorkResponse")]
    void DoWork();

    [System.ServiceModel.OperationContractAttribute(Action="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveRequest", ReplyAction="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveRequestRespon" +
        "se")]
    TelriNia.Xrm.PowerPack.Service.Response RetrieveRequest(TelriNia.Xrm.PowerPack.Service.Request request);

    [System.ServiceModel.OperationContractAttribute(Action="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/Retrieve", ReplyAction="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveResponse")]
    TelriNia.Xrm.PowerPack.Service.Data Retrieve(TelriNia.Xrm.PowerPack.Service.OperationId id);

    [System.ServiceModel.OperationContractAttribute(Action="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/Save", ReplyAction="http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/SaveResponse")]
    TelriNia.Xrm.PowerPack.Service.Data Save(TelriNia.Xrm.PowerPack.Service.OperationId id, TelriNia.Xrm.PowerPack.Service.Data data);
}

namespace TelriNia.Xrm.PowerPack.Service
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name="RegistrationStatus")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public enum RegistrationStatus
    {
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
