namespace TelriNia.Xrm.OrganizationService {
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="AttributePrivilege")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AttributePrivilege : object, System.ComponentModel.INotifyPropertyChanged {
        
        private System.Guid attributeIdField;
        
        private int canCreateField;
        
        private int canReadField;
        
        private int canUpdateField;
        
        public AttributePrivilege() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid AttributeId {
            get {
                return this.attributeIdField;
            }
            set {
                if ((this.attributeIdField.Equals(@value) != true)) {
                    this.attributeIdField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1316));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CanCreate {
            get {
                return this.canCreateField;
            }
            set {
                if ((this.canCreateField.Equals(@value) != true)) {
                    this.canCreateField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1339));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CanRead {
            get {
                return this.canReadField;
            }
            set {
                if ((this.canReadField.Equals(@value) != true)) {
                    this.canReadField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1358));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CanUpdate {
            get {
                return this.canUpdateField;
            }
            set {
                if ((this.canUpdateField.Equals(@value) != true)) {
                    this.canUpdateField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1373));
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.CollectionDataContractAttribute(ItemName="KeyValuePairOfRelationshipQueryBaseX_PsK4FkN", Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="RelationshipQueryCollection")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class RelationshipQueryCollection : System.Collections.ObjectModel.ObservableCollection<KeyValuePair<Relationship, QueryBase>> {
        
        public RelationshipQueryCollection() {
        }
    }
    
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OrganizationServiceFault))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="BaseServiceFault")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DiscoveryServiceFault))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class BaseServiceFault : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int errorCodeField;
        
        private ErrorDetailCollection errorDetailsField;
        
        private string messageField;
        
        private System.DateTime timestampField;
        
        public BaseServiceFault() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ErrorCode {
            get {
                return this.errorCodeField;
            }
            set {
                if ((this.errorCodeField.Equals(@value) != true)) {
                    this.errorCodeField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1392));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ErrorDetailCollection ErrorDetails {
            get {
                return this.errorDetailsField;
            }
            set {
                if ((object.ReferenceEquals(this.errorDetailsField, @value) != true)) {
                    this.errorDetailsField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1411));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.messageField;
            }
            set {
                if ((object.ReferenceEquals(this.messageField, @value) != true)) {
                    this.messageField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1436));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime Timestamp {
            get {
                return this.timestampField;
            }
            set {
                if ((this.timestampField.Equals(@value) != true)) {
                    this.timestampField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1451));
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="OrganizationServiceFault")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class OrganizationServiceFault : BaseServiceFault {
        
        private OrganizationServiceFault innerFaultField;
        
        private string traceTextField;
        
        public OrganizationServiceFault() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public OrganizationServiceFault InnerFault {
            get {
                return this.innerFaultField;
            }
            set {
                if ((object.ReferenceEquals(this.innerFaultField, @value) != true)) {
                    this.innerFaultField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1470));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TraceText {
            get {
                return this.traceTextField;
            }
            set {
                if ((object.ReferenceEquals(this.traceTextField, @value) != true)) {
                    this.traceTextField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1491));
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.CollectionDataContractAttribute(ItemName="KeyValuePairOfstringanyType", Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="ErrorDetailCollection")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class ErrorDetailCollection : System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, object>> {
        
        public ErrorDetailCollection() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="DiscoveryServiceFault")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class DiscoveryServiceFault : BaseServiceFault {
        
        private DiscoveryServiceFault innerFaultField;
        
        public DiscoveryServiceFault() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DiscoveryServiceFault InnerFault {
            get {
                return this.innerFaultField;
            }
            set {
                if ((object.ReferenceEquals(this.innerFaultField, @value) != true)) {
                    this.innerFaultField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1470));
                }
            }
        }
    }
    
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RelationshipMetadataBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OptionSetValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OneToManyRelationshipMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Label))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(LookupAttributeMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ManyToManyRelationshipMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PagingInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(QueryBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Relationship))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StringAttributeMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ParameterCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PrincipalAccess))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PropagationOwnershipOptions))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AppointmentRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeMetadata))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ColumnSet))]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="OrganizationRequest")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OptionSetMetadataBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityReference))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityReferenceCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityFilters))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.DateTime))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Entity))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(TargetFieldType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RollupType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RelationshipQueryCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RibbonLocationFilters))]
    public class OrganizationRequest : object, System.ComponentModel.INotifyPropertyChanged {
        
        private ParameterCollection parametersField;

        private System.Nullable<System.Guid> requestIdField;

        private string requestNameField;
        
        public OrganizationRequest() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ParameterCollection Parameters {
            get {
                return this.parametersField;
            }
            set {
                if ((object.ReferenceEquals(this.parametersField, @value) != true)) {
                    this.parametersField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1510));
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.Guid> RequestId {
            get {
                return this.requestIdField;
            }
            set {
                if ((this.requestIdField.Equals(@value) != true)) {
                    this.requestIdField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1531));
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RequestName {
            get {
                return this.requestNameField;
            }
            set {
                if ((object.ReferenceEquals(this.requestNameField, @value) != true)) {
                    this.requestNameField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1550));
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        
        public object this[string key] {
            get {
                if ((null == this.Parameters)) {
                    this.Parameters = new ParameterCollection();
                }
                return CollectionExtensions.GetItem<string, object>(this.Parameters, key);
            }
            set {
                if ((null == this.Parameters)) {
                    this.Parameters = new ParameterCollection();
                }
                CollectionExtensions.SetItem<string, object>(this.Parameters, key, value);
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.CollectionDataContractAttribute(ItemName="KeyValuePairOfstringanyType", Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="ParameterCollection")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class ParameterCollection : System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, object>> {
        
        public ParameterCollection() {
        }
    }

    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Guid))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Label))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ManagedPropertyMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OptionSetMetadataBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ValidationResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityReferenceCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(QueryExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RelationshipMetadataBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResults))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OrganizationResources))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ParameterCollection))]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts", Name="OrganizationResponse")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AuditPartitionDetailCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AccessRights))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AuditDetailCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.DateTime))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Entity))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributePrivilegeCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AuditDetail))]
    public class OrganizationResponse : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string responseNameField;
        
        private ParameterCollection resultsField;
        
        public OrganizationResponse() {
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ResponseName {
            get {
                return this.responseNameField;
            }
            set {
                if ((object.ReferenceEquals(this.responseNameField, @value) != true)) {
                    this.responseNameField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1573));
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ParameterCollection Results {
            get {
                return this.resultsField;
            }
            set {
                if ((object.ReferenceEquals(this.resultsField, @value) != true)) {
                    this.resultsField = @value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(1598));
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public object this[string key] {
            get {
                if ((null == this.Results)) {
                    this.Results = new ParameterCollection();
                }
                return CollectionExtensions.GetItem<string, object>(this.Results, key);
            }
        }
    }
}
