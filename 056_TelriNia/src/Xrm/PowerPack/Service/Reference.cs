namespace TelriNia.Xrm.PowerPack.Service
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "Request")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    public class Request : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string messageField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Message
        {
            get { return messageField; }
            set { messageField = value; }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "Response")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    public class Response : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string messageField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Message
        {
            get { return messageField; }
            set { messageField = value; }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "OperationId")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    public class OperationId : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string clientField;
        private string codeField;
        private string orgIdField;
        private string orgNameField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Client
        {
            get { return clientField; }
            set { clientField = value; }
        }

        [DataMember]
        public string Code
        {
            get { return codeField; }
            set { codeField = value; }
        }

        [DataMember]
        public string OrgId
        {
            get { return orgIdField; }
            set { orgIdField = value; }
        }

        [DataMember]
        public string OrgName
        {
            get { return orgNameField; }
            set { orgNameField = value; }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "Data")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [KnownType(typeof(RegistrationStatus))]
    [KnownType(typeof(PicklistItem))]
    [KnownType(typeof(Dictionary<string, PicklistItem[]>))]
    [KnownType(typeof(OperationId))]
    [KnownType(typeof(Request))]
    [KnownType(typeof(Response))]
    [KnownType(typeof(Dictionary<string, object>))]
    [KnownType(typeof(global::schemas.microsoft.com.xrm._2011.Contracts.OptionSetValue))]
    [KnownType(typeof(PicklistItem[]))]
    public class Data : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string actionField;
        private Dictionary<string, object> attributesField;
        private string descriptionField;
        private string eulaField;
        private object knownTypeObjectField;
        private string nameField;
        private string paramField;
        private Dictionary<string, PicklistItem[]> picklistsField;
        private RegistrationStatus statusField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Action
        {
            get { return actionField; }
            set { actionField = value; }
        }

        [DataMember]
        public Dictionary<string, object> Attributes
        {
            get { return attributesField; }
            set { attributesField = value; }
        }

        [DataMember]
        public string Description
        {
            get { return descriptionField; }
            set { descriptionField = value; }
        }

        [DataMember]
        public string Eula
        {
            get { return eulaField; }
            set { eulaField = value; }
        }

        [DataMember]
        public object KnownTypeObject
        {
            get { return knownTypeObjectField; }
            set { knownTypeObjectField = value; }
        }

        [DataMember]
        public string Name
        {
            get { return nameField; }
            set { nameField = value; }
        }

        [DataMember]
        public string Param
        {
            get { return paramField; }
            set { paramField = value; }
        }

        [DataMember]
        public Dictionary<string, PicklistItem[]> Picklists
        {
            get { return picklistsField; }
            set { picklistsField = value; }
        }

        [DataMember]
        public RegistrationStatus Status
        {
            get { return statusField; }
            set { statusField = value; }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.Service", Name = "PicklistItem")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    public class PicklistItem : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string labelField;
        private int valueField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string Label
        {
            get { return labelField; }
            set { labelField = value; }
        }

        [DataMember]
        public int Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }
}

namespace schemas.microsoft.com.xrm._2011.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "OptionSetValue")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    public class OptionSetValue : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private int valueField;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public int Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }
}

[System.Diagnostics.DebuggerStepThrough]
[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
public class RegistrationClient : System.ServiceModel.ClientBase<IRegistration>, IRegistration
{
    public RegistrationClient()
    {
    }

    public RegistrationClient(string endpointConfigurationName)
        : base(endpointConfigurationName)
    {
    }

    public RegistrationClient(string endpointConfigurationName, string remoteAddress)
        : base(endpointConfigurationName, remoteAddress)
    {
    }

    public RegistrationClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress)
        : base(endpointConfigurationName, remoteAddress)
    {
    }

    public RegistrationClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
        : base(binding, remoteAddress)
    {
    }

    public void DoWork()
    {
        Channel.DoWork();
    }

    public TelriNia.Xrm.PowerPack.Service.Response RetrieveRequest(TelriNia.Xrm.PowerPack.Service.Request request)
    {
        return Channel.RetrieveRequest(request);
    }

    public TelriNia.Xrm.PowerPack.Service.Data Retrieve(TelriNia.Xrm.PowerPack.Service.OperationId id)
    {
        return Channel.Retrieve(id);
    }

    public TelriNia.Xrm.PowerPack.Service.Data Save(TelriNia.Xrm.PowerPack.Service.OperationId id, TelriNia.Xrm.PowerPack.Service.Data data)
    {
        return Channel.Save(id, data);
    }
}
