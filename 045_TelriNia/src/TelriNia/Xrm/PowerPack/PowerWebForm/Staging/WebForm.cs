namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WebForm", Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class WebForm : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string createEntityField;
        
        private string cssField;
        
        private bool embedMetadataField;
        
        private FormField[] fieldsField;
        
        private System.Guid idField;
        
        private LabelPosition labelPositionField;
        
        private string linkButtonTextField;
        
        private string nameField;
        
        private string notifyEmailField;
        
        private string orgIdField;
        
        private string orgNameField;
        
        private bool pullAttachmentsField;
        
        private RedirectMode redirectModeField;
        
        private string redirectUrlField;
        
        private bool requireCaptchaField;
        
        private string submitButtonTextField;
        
        private string submitMessageField;
        
        private bool hasDocumentsField;
        
        public WebForm() {
        }
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CreateEntity {
            get {
                return this.createEntityField;
            }
            set {
                this.createEntityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Css {
            get {
                return this.cssField;
            }
            set {
                this.cssField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmbedMetadata {
            get {
                return this.embedMetadataField;
            }
            set {
                this.embedMetadataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public FormField[] Fields {
            get {
                return this.fieldsField;
            }
            set {
                this.fieldsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public LabelPosition LabelPosition {
            get {
                return this.labelPositionField;
            }
            set {
                this.labelPositionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkButtonText {
            get {
                return this.linkButtonTextField;
            }
            set {
                this.linkButtonTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NotifyEmail {
            get {
                return this.notifyEmailField;
            }
            set {
                this.notifyEmailField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrgId {
            get {
                return this.orgIdField;
            }
            set {
                this.orgIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrgName {
            get {
                return this.orgNameField;
            }
            set {
                this.orgNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool PullAttachments {
            get {
                return this.pullAttachmentsField;
            }
            set {
                this.pullAttachmentsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RedirectMode RedirectMode {
            get {
                return this.redirectModeField;
            }
            set {
                this.redirectModeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RedirectUrl {
            get {
                return this.redirectUrlField;
            }
            set {
                this.redirectUrlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool RequireCaptcha {
            get {
                return this.requireCaptchaField;
            }
            set {
                this.requireCaptchaField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SubmitButtonText {
            get {
                return this.submitButtonTextField;
            }
            set {
                this.submitButtonTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SubmitMessage {
            get {
                return this.submitMessageField;
            }
            set {
                this.submitMessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool hasDocuments {
            get {
                return this.hasDocumentsField;
            }
            set {
                this.hasDocumentsField = value;
            }
        }
    }
}
