using System.CodeDom.Compiler;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.Service;

[ServiceContract(Namespace = "http://www.telrinia.com/xrmservices/2011/powerpack/"
    , ConfigurationName = "IRegistration")]
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
public interface IRegistration
{
    [OperationContract(Action = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/DoWork", ReplyAction = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/DoWorkResponse")]
    void DoWork();

    [OperationContract(Action = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveRequest", ReplyAction = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveRequestResponse")]
    Response RetrieveRequest(Request request);

    [OperationContract(Action = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/Retrieve", ReplyAction = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/RetrieveResponse")]
    Data Retrieve(OperationId id);

    [OperationContract(Action = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/Save", ReplyAction = "http://www.telrinia.com/xrmservices/2011/powerpack/IRegistration/SaveResponse")]
    Data Save(OperationId id, Data data);
}
