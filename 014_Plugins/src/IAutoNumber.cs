using System.CodeDom.Compiler;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(ConfigurationName = "IAutoNumber")]
public interface IAutoNumber
{
    [OperationContract(Action = "http://tempuri.org/IAutoNumber/DoWork", ReplyAction = "http://tempuri.org/IAutoNumber/DoWorkResponse")]
    void DoWork();

    [OperationContract(Action = "http://tempuri.org/IAutoNumber/Create", ReplyAction = "http://tempuri.org/IAutoNumber/CreateResponse")]
    ResultOfint Create(OperationId id, string autoNumberId, int initialLastNumber);

    [OperationContract(Action = "http://tempuri.org/IAutoNumber/RetrieveCurrent", ReplyAction = "http://tempuri.org/IAutoNumber/RetrieveCurrentResponse")]
    ResultOfint RetrieveCurrent(OperationId id, string autoNumberId);

    [OperationContract(Action = "http://tempuri.org/IAutoNumber/RetrieveNext", ReplyAction = "http://tempuri.org/IAutoNumber/RetrieveNextResponse")]
    ResultOfint RetrieveNext(OperationId id, string autoNumberId);

    [OperationContract(Action = "http://tempuri.org/IAutoNumber/Delete", ReplyAction = "http://tempuri.org/IAutoNumber/DeleteResponse")]
    ResultOfint Delete(OperationId id, string autoNumberId);
}
