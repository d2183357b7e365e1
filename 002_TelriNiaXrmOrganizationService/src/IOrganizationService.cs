using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace TelriNia.Xrm.OrganizationService
{
/// <summary>
/// The organization service's SOAP contract (XRMServices/2011/Organization.svc/web), in the asynchronous form the
/// screens call: each BeginX hands its IAsyncResult to the callback, which calls EndX for the reply or the fault.
/// </summary>
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts/Services", Name = "IOrganizationService")]
public interface IOrganizationService
{
    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginCreate(Entity entity, AsyncCallback callback, object asyncState);

    Guid EndCreate(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginRetrieve(string entityName, Guid id, ColumnSet columnSet, AsyncCallback callback, object asyncState);

    Entity EndRetrieve(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginUpdate(Entity entity, AsyncCallback callback, object asyncState);

    void EndUpdate(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginDelete(string entityName, Guid id, AsyncCallback callback, object asyncState);

    void EndDelete(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState);

    OrganizationResponse EndExecute(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(OrganizationServiceFault), Name = "OrganizationServiceFault", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    IAsyncResult BeginRetrieveMultiple(QueryBase query, AsyncCallback callback, object asyncState);

    EntityCollection EndRetrieveMultiple(IAsyncResult result);
}
}
