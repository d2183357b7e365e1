namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.St" +
        "aging", Name="WebForm")]
    public class WebForm : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        public const string EntityLogicalName = "spf_webform";
        public const string EntityPluralName = "spf_webforms";
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string CreateEntityField;
        
        private string CssField;
        
        private TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField[] FieldsField;
        
        private System.Guid IdField;
        
        private TelriNia.Xrm.PowerPack.PowerWebForm.Staging.LabelPosition LabelPositionField;
        
        private string LinkButtonTextField;
        
        private string NameField;
        
        private string NotifyEmailField;
        
        private TelriNia.Xrm.PowerPack.PowerWebForm.Staging.RedirectMode RedirectModeField;
        
        private string RedirectUrlField;
        
        private bool RequireCaptchaField;
        
        private string SubmitButtonTextField;
        
        private string SubmitMessageField;
        
        private bool hasDocumentsField;
        
        private bool VersionFlagField;

        private bool PullAttachmentsField;

        private bool EmbedMetadataField;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CreateEntity
        {
            get
            {
                return this.CreateEntityField;
            }
            set
            {
                this.CreateEntityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Css
        {
            get
            {
                return this.CssField;
            }
            set
            {
                this.CssField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FormField[] Fields
        {
            get
            {
                return this.FieldsField;
            }
            set
            {
                this.FieldsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.LabelPosition LabelPosition
        {
            get
            {
                return this.LabelPositionField;
            }
            set
            {
                this.LabelPositionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkButtonText
        {
            get
            {
                return this.LinkButtonTextField;
            }
            set
            {
                this.LinkButtonTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NotifyEmail
        {
            get
            {
                return this.NotifyEmailField;
            }
            set
            {
                this.NotifyEmailField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.RedirectMode RedirectMode
        {
            get
            {
                return this.RedirectModeField;
            }
            set
            {
                this.RedirectModeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RedirectUrl
        {
            get
            {
                return this.RedirectUrlField;
            }
            set
            {
                this.RedirectUrlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool RequireCaptcha
        {
            get
            {
                return this.RequireCaptchaField;
            }
            set
            {
                this.RequireCaptchaField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SubmitButtonText
        {
            get
            {
                return this.SubmitButtonTextField;
            }
            set
            {
                this.SubmitButtonTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SubmitMessage
        {
            get
            {
                return this.SubmitMessageField;
            }
            set
            {
                this.SubmitMessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool hasDocuments
        {
            get
            {
                return this.hasDocumentsField;
            }
            set
            {
                this.hasDocumentsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool VersionFlag
        {
            get
            {
                return this.VersionFlagField;
            }
            set
            {
                this.VersionFlagField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool PullAttachments
        {
            get
            {
                return this.PullAttachmentsField;
            }
            set
            {
                this.PullAttachmentsField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmbedMetadata
        {
            get
            {
                return this.EmbedMetadataField;
            }
            set
            {
                this.EmbedMetadataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.St" +
        "aging", Name="FormField")]
    public class FormField : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        public const string EntityLogicalName = "spf_formfield";
        public const string EntityPluralName = "spf_formfields";
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private bool ConfirmEmailField;
        
        private string ConfirmationLabelField;
        
        private string DefaultValueField;
        
        private int DisplayOrderField;
        
        private string FileExtensionField;
        
        private System.Guid IdField;
        
        private int MaxSizeField;
        
        private string NameField;
        
        private string[] OptionsField;
        
        private System.Guid PowfWebFormIdField;
        
        private bool RequiredField;
        
        private int SizeField;
        
        private string ToolTipField;
        
        private TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FieldType TypeField;
        
        private string ValueField;
        
        private string BlockedEmailDomainField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ConfirmEmail
        {
            get
            {
                return this.ConfirmEmailField;
            }
            set
            {
                this.ConfirmEmailField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ConfirmationLabel
        {
            get
            {
                return this.ConfirmationLabelField;
            }
            set
            {
                this.ConfirmationLabelField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DefaultValue
        {
            get
            {
                return this.DefaultValueField;
            }
            set
            {
                this.DefaultValueField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DisplayOrder
        {
            get
            {
                return this.DisplayOrderField;
            }
            set
            {
                this.DisplayOrderField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileExtension
        {
            get
            {
                return this.FileExtensionField;
            }
            set
            {
                this.FileExtensionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MaxSize
        {
            get
            {
                return this.MaxSizeField;
            }
            set
            {
                this.MaxSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Options
        {
            get
            {
                return this.OptionsField;
            }
            set
            {
                this.OptionsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid PowfWebFormId
        {
            get
            {
                return this.PowfWebFormIdField;
            }
            set
            {
                this.PowfWebFormIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Required
        {
            get
            {
                return this.RequiredField;
            }
            set
            {
                this.RequiredField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Size
        {
            get
            {
                return this.SizeField;
            }
            set
            {
                this.SizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ToolTip
        {
            get
            {
                return this.ToolTipField;
            }
            set
            {
                this.ToolTipField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.PowerWebForm.Staging.FieldType Type
        {
            get
            {
                return this.TypeField;
            }
            set
            {
                this.TypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value
        {
            get
            {
                return this.ValueField;
            }
            set
            {
                this.ValueField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BlockedEmailDomain
        {
            get
            {
                return this.BlockedEmailDomainField;
            }
            set
            {
                this.BlockedEmailDomainField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.St" +
        "aging", Name="ResultOfint")]
    public class ResultOfint : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int DataField;
        
        private string MessageField;
        
        private bool SuccessField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Data
        {
            get
            {
                return this.DataField;
            }
            set
            {
                this.DataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message
        {
            get
            {
                return this.MessageField;
            }
            set
            {
                this.MessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success
        {
            get
            {
                return this.SuccessField;
            }
            set
            {
                this.SuccessField = value;
            }
        }
    }
}
