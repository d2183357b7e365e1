namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Library
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0"), DebuggerStepThrough, DataContract(Name="OperationId", Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerAutoNumber.Library")]
    public class OperationId : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string codeField;
        private string orgIdField;
        private string orgNameField;
        private string tokenField;
        private int tokenVersionField;

        public OperationId()
        {
        }

        [DataMember]
        public string Code
        {
            get
            {
                return this.codeField;
            }
            set
            {
                this.codeField = value;
            }
        }

        public ExtensionDataObject ExtensionData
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

        [DataMember]
        public string OrgId
        {
            get
            {
                return this.orgIdField;
            }
            set
            {
                this.orgIdField = value;
            }
        }

        [DataMember]
        public string OrgName
        {
            get
            {
                return this.orgNameField;
            }
            set
            {
                this.orgNameField = value;
            }
        }

        [DataMember]
        public string Token
        {
            get
            {
                return this.tokenField;
            }
            set
            {
                this.tokenField = value;
            }
        }

        [DataMember]
        public int TokenVersion
        {
            get
            {
                return this.tokenVersionField;
            }
            set
            {
                this.tokenVersionField = value;
            }
        }
    }
}
