[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IPowerWebFormService")]
public interface IPowerWebFormService
{
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateWebFormResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateWebFormResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateFormFieldResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateFormFieldResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/UpdateWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/UpdateWebFormResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint UpdateWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/UpdateWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/UpdateWebFormResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> UpdateWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/UpdateFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/UpdateFormFieldResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint UpdateFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/UpdateFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/UpdateFormFieldResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> UpdateFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteOrg", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteOrgResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteOrg(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteOrg", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteOrgResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteOrgAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteWebFormResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteWebForm", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteWebFormResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteWebFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteWebFormFieldResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteWebFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormFieldId, System.Guid powfWebFormId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/DeleteWebFormField", ReplyAction="http://tempuri.org/IPowerWebFormService/DeleteWebFormFieldResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteWebFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormFieldId, System.Guid powfWebFormId);
}
