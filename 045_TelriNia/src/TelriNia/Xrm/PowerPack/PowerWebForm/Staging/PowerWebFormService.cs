[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IPowerWebFormService")]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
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
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/GetAttachmentPayload", ReplyAction="http://tempuri.org/IPowerWebFormService/GetAttachmentPayloadResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfstring GetAttachmentPayload(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormPostId, System.Guid powfFormFieldId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/GetAttachmentPayload", ReplyAction="http://tempuri.org/IPowerWebFormService/GetAttachmentPayloadResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfstring> GetAttachmentPayloadAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, System.Guid webFormPostId, System.Guid powfFormFieldId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateAndUpdateCaptchaKeys", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateAndUpdateCaptchaKeysResponse")]
    TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint CreateAndUpdateCaptchaKeys(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, string captchaSiteKey, string captchaSecretKey);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPowerWebFormService/CreateAndUpdateCaptchaKeys", ReplyAction="http://tempuri.org/IPowerWebFormService/CreateAndUpdateCaptchaKeysResponse")]
    System.Threading.Tasks.Task<TelriNia.Xrm.PowerPack.PowerWebForm.Staging.ResultOfint> CreateAndUpdateCaptchaKeysAsync(TelriNia.Xrm.PowerPack.PowerWebForm.OperationId id, string captchaSiteKey, string captchaSecretKey);
}

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging {
    using System.Runtime.Serialization;
    using System;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging", Name="FieldType")]
    public enum FieldType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Text = 311060000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MultipleText = 311060001,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DropDownList = 311060002,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RadioButton = 311060003,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CheckBox = 311060004,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MultipleCheckBox = 311060005,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Date = 311060006,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhoneNumber = 311060007,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZipCode = 311060008,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailAddress = 311060009,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Hidden = 311060010,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FileUpload = 311060011,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Number = 311060012,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging", Name="LabelPosition")]
    public enum LabelPosition : int {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Top = 311060000,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Left = 311060001,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging", Name="RedirectMode")]
    public enum RedirectMode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Auto = 311060000,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Link = 311060001,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Button = 311060002,
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging", Name="ResultOfstring")]
    public class ResultOfstring : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string DataField;
        
        private string MessageField;
        
        private bool SuccessField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Data {
            get {
                return this.DataField;
            }
            set {
                this.DataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                this.MessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success {
            get {
                return this.SuccessField;
            }
            set {
                this.SuccessField = value;
            }
        }
    }
}
