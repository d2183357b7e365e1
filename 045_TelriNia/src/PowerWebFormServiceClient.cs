using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;
using System.CodeDom.Compiler;
using TelriNia.Xrm.PowerPack.PowerWebForm;


[GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[DebuggerStepThroughAttribute()]
public class PowerWebFormServiceClient : System.ServiceModel.ClientBase<IPowerWebFormService>, IPowerWebFormService {
    
    public PowerWebFormServiceClient() {
    }
    
    public PowerWebFormServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public PowerWebFormServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public PowerWebFormServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public PowerWebFormServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form) {
        return base.Channel.CreateWebForm(id, form);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form) {
        return base.Channel.CreateWebFormAsync(id, form);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField) {
        return base.Channel.CreateFormField(id, formField);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField) {
        return base.Channel.CreateFormFieldAsync(id, formField);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint UpdateWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form) {
        return base.Channel.UpdateWebForm(id, form);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> UpdateWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.WebForm form) {
        return base.Channel.UpdateWebFormAsync(id, form);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint UpdateFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField) {
        return base.Channel.UpdateFormField(id, formField);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> UpdateFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField formField) {
        return base.Channel.UpdateFormFieldAsync(id, formField);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteOrg(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id) {
        return base.Channel.DeleteOrg(id);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteOrgAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id) {
        return base.Channel.DeleteOrgAsync(id);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteWebForm(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormId) {
        return base.Channel.DeleteWebForm(id, webFormId);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteWebFormAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormId) {
        return base.Channel.DeleteWebFormAsync(id, webFormId);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint DeleteWebFormField(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormFieldId, System.Guid powfWebFormId) {
        return base.Channel.DeleteWebFormField(id, webFormFieldId, powfWebFormId);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> DeleteWebFormFieldAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormFieldId, System.Guid powfWebFormId) {
        return base.Channel.DeleteWebFormFieldAsync(id, webFormFieldId, powfWebFormId);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfstring GetAttachmentPayload(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormPostId, System.Guid powfFormFieldId) {
        return base.Channel.GetAttachmentPayload(id, webFormPostId, powfFormFieldId);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfstring> GetAttachmentPayloadAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormPostId, System.Guid powfFormFieldId) {
        return base.Channel.GetAttachmentPayloadAsync(id, webFormPostId, powfFormFieldId);
    }
    
    public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateAndUpdateCaptchaKeys(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, string captchaSiteKey, string captchaSecretKey) {
        return base.Channel.CreateAndUpdateCaptchaKeys(id, captchaSiteKey, captchaSecretKey);
    }
    
    public System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateAndUpdateCaptchaKeysAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, string captchaSiteKey, string captchaSecretKey) {
        return base.Channel.CreateAndUpdateCaptchaKeysAsync(id, captchaSiteKey, captchaSecretKey);
    }
}
