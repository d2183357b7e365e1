namespace TelriNia.Xrm.OrganizationService
{
    using System.Runtime.Serialization;

    /// <summary>
    /// There are no comments for TelriNia.Xrm.OrganizationService.QueryExpression in the schema.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "QueryExpression", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class QueryExpression : QueryBase
    {

        private ColumnSet columnSetField;

        private FilterExpression criteriaField;

        private bool distinctField;

        private string entityNameField;

        private System.Collections.ObjectModel.ObservableCollection<LinkEntity> linkEntitiesField;

        private System.Collections.ObjectModel.ObservableCollection<OrderExpression> ordersField;

        private PagingInfo pageInfoField;

        private bool NoLockField;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryExpression"/> class.
        /// </summary>
        public QueryExpression()
            : base()
        {
            this.linkEntitiesField = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>();
            this.ordersField = new System.Collections.ObjectModel.ObservableCollection<OrderExpression>();
        }

        /// <summary>
        /// There are no comments for ColumnSet in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ColumnSet ColumnSet
        {
            get
            {
                return this.columnSetField;
            }
            set
            {
                if ((object.ReferenceEquals(this.columnSetField, value) != true))
                {
                    this.columnSetField = value;
                    this.RaisePropertyChanged("ColumnSet");
                }
            }
        }

        /// <summary>
        /// There are no comments for Criteria in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public FilterExpression Criteria
        {
            get
            {
                return this.criteriaField;
            }
            set
            {
                if ((object.ReferenceEquals(this.criteriaField, value) != true))
                {
                    this.criteriaField = value;
                    this.RaisePropertyChanged("Criteria");
                }
            }
        }

        /// <summary>
        /// There are no comments for Distinct in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Distinct
        {
            get
            {
                return this.distinctField;
            }
            set
            {
                if ((this.distinctField.Equals(value) != true))
                {
                    this.distinctField = value;
                    this.RaisePropertyChanged("Distinct");
                }
            }
        }

        /// <summary>
        /// There are no comments for EntityName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EntityName
        {
            get
            {
                return this.entityNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.entityNameField, value) != true))
                {
                    this.entityNameField = value;
                    this.RaisePropertyChanged("EntityName");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkEntities in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.ObjectModel.ObservableCollection<LinkEntity> LinkEntities
        {
            get
            {
                return this.linkEntitiesField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkEntitiesField, value) != true))
                {
                    this.linkEntitiesField = value;
                    this.RaisePropertyChanged("LinkEntities");
                }
            }
        }

        /// <summary>
        /// There are no comments for Orders in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.ObjectModel.ObservableCollection<OrderExpression> Orders
        {
            get
            {
                return this.ordersField;
            }
            set
            {
                if ((object.ReferenceEquals(this.ordersField, value) != true))
                {
                    this.ordersField = value;
                    this.RaisePropertyChanged("Orders");
                }
            }
        }

        /// <summary>
        /// There are no comments for PageInfo in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PagingInfo PageInfo
        {
            get
            {
                return this.pageInfoField;
            }
            set
            {
                if ((object.ReferenceEquals(this.pageInfoField, value) != true))
                {
                    this.pageInfoField = value;
                    this.RaisePropertyChanged("PageInfo");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 7)]
        public bool NoLock
        {
            get
            {
                return this.NoLockField;
            }
            set
            {
                if ((this.NoLockField.Equals(value) != true))
                {
                    this.NoLockField = value;
                    this.RaisePropertyChanged("NoLock");
                }
            }
        }
    }


    /// <summary>
    /// There are no comments for TelriNia.Xrm.OrganizationService.FilterExpression in the schema.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "FilterExpression", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class FilterExpression : object, System.ComponentModel.INotifyPropertyChanged
    {

        private System.Collections.ObjectModel.ObservableCollection<ConditionExpression> conditionsField;

        private LogicalOperator filterOperatorField;

        private System.Collections.ObjectModel.ObservableCollection<FilterExpression> filtersField;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpression"/> class.
        /// </summary>
        public FilterExpression()
        {
            this.conditionsField = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>();
            this.filtersField = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>();
        }

        /// <summary>
        /// There are no comments for Conditions in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.ObjectModel.ObservableCollection<ConditionExpression> Conditions
        {
            get
            {
                return this.conditionsField;
            }
            set
            {
                if ((object.ReferenceEquals(this.conditionsField, value) != true))
                {
                    this.conditionsField = value;
                    this.RaisePropertyChanged("Conditions");
                }
            }
        }

        /// <summary>
        /// There are no comments for FilterOperator in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public LogicalOperator FilterOperator
        {
            get
            {
                return this.filterOperatorField;
            }
            set
            {
                if ((this.filterOperatorField.Equals(value) != true))
                {
                    this.filterOperatorField = value;
                    this.RaisePropertyChanged("FilterOperator");
                }
            }
        }

        /// <summary>
        /// There are no comments for Filters in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.ObjectModel.ObservableCollection<FilterExpression> Filters
        {
            get
            {
                return this.filtersField;
            }
            set
            {
                if ((object.ReferenceEquals(this.filtersField, value) != true))
                {
                    this.filtersField = value;
                    this.RaisePropertyChanged("Filters");
                }
            }
        }

        /// <summary>
        /// Event
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


    /// <summary>
    /// There are no comments for TelriNia.Xrm.OrganizationService.LinkEntity in the schema.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "LinkEntity", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class LinkEntity : object, System.ComponentModel.INotifyPropertyChanged
    {

        private ColumnSet columnsField;

        private string entityAliasField;

        private JoinOperator joinOperatorField;

        private FilterExpression linkCriteriaField;

        private System.Collections.ObjectModel.ObservableCollection<LinkEntity> linkEntities1Field;

        private string linkFromAttributeNameField;

        private string linkFromEntityNameField;

        private string linkToAttributeNameField;

        private string linkToEntityNameField;

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkEntity"/> class.
        /// </summary>
        public LinkEntity()
        {
            this.linkEntities1Field = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>();
        }

        /// <summary>
        /// There are no comments for Columns in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ColumnSet Columns
        {
            get
            {
                return this.columnsField;
            }
            set
            {
                if ((object.ReferenceEquals(this.columnsField, value) != true))
                {
                    this.columnsField = value;
                    this.RaisePropertyChanged("Columns");
                }
            }
        }

        /// <summary>
        /// There are no comments for EntityAlias in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EntityAlias
        {
            get
            {
                return this.entityAliasField;
            }
            set
            {
                if ((object.ReferenceEquals(this.entityAliasField, value) != true))
                {
                    this.entityAliasField = value;
                    this.RaisePropertyChanged("EntityAlias");
                }
            }
        }

        /// <summary>
        /// There are no comments for JoinOperator in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public JoinOperator JoinOperator
        {
            get
            {
                return this.joinOperatorField;
            }
            set
            {
                if ((this.joinOperatorField.Equals(value) != true))
                {
                    this.joinOperatorField = value;
                    this.RaisePropertyChanged("JoinOperator");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkCriteria in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public FilterExpression LinkCriteria
        {
            get
            {
                return this.linkCriteriaField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkCriteriaField, value) != true))
                {
                    this.linkCriteriaField = value;
                    this.RaisePropertyChanged("LinkCriteria");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkEntities in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.ObjectModel.ObservableCollection<LinkEntity> LinkEntities
        {
            get
            {
                return this.linkEntities1Field;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkEntities1Field, value) != true))
                {
                    this.linkEntities1Field = value;
                    this.RaisePropertyChanged("LinkEntities");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkFromAttributeName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkFromAttributeName
        {
            get
            {
                return this.linkFromAttributeNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkFromAttributeNameField, value) != true))
                {
                    this.linkFromAttributeNameField = value;
                    this.RaisePropertyChanged("LinkFromAttributeName");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkFromEntityName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkFromEntityName
        {
            get
            {
                return this.linkFromEntityNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkFromEntityNameField, value) != true))
                {
                    this.linkFromEntityNameField = value;
                    this.RaisePropertyChanged("LinkFromEntityName");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkToAttributeName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkToAttributeName
        {
            get
            {
                return this.linkToAttributeNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkToAttributeNameField, value) != true))
                {
                    this.linkToAttributeNameField = value;
                    this.RaisePropertyChanged("LinkToAttributeName");
                }
            }
        }

        /// <summary>
        /// There are no comments for LinkToEntityName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LinkToEntityName
        {
            get
            {
                return this.linkToEntityNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.linkToEntityNameField, value) != true))
                {
                    this.linkToEntityNameField = value;
                    this.RaisePropertyChanged("LinkToEntityName");
                }
            }
        }

        /// <summary>
        /// Event
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "OrderExpression", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OrderExpression : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string attributeNameField;

        private OrderType orderTypeField;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderExpression"/> class.
        /// </summary>
        public OrderExpression()
            : base()
        {
        }

        /// <summary>
        /// There are no comments for AttributeName in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AttributeName
        {
            get
            {
                return this.attributeNameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.attributeNameField, value) != true))
                {
                    this.attributeNameField = value;
                    this.RaisePropertyChanged("AttributeName");
                }
            }
        }

        /// <summary>
        /// There are no comments for OrderType in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public OrderType OrderType
        {
            get
            {
                return this.orderTypeField;
            }
            set
            {
                if ((this.orderTypeField.Equals(value) != true))
                {
                    this.orderTypeField = value;
                    this.RaisePropertyChanged("OrderType");
                }
            }
        }

        /// <summary>
        /// Event
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "PagingInfo", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class PagingInfo : object, System.ComponentModel.INotifyPropertyChanged
    {

        private int countField;

        private int pageNumberField;

        private string pagingCookieField;

        private bool returnTotalRecordCountField;

        /// <summary>
        /// Initializes a new instance of the <see cref="PagingInfo"/> class.
        /// </summary>
        public PagingInfo()
            : base()
        {
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Count
        {
            get
            {
                return this.countField;
            }
            set
            {
                if ((this.countField.Equals(value) != true))
                {
                    this.countField = value;
                    this.RaisePropertyChanged("Count");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PageNumber
        {
            get
            {
                return this.pageNumberField;
            }
            set
            {
                if ((this.pageNumberField.Equals(value) != true))
                {
                    this.pageNumberField = value;
                    this.RaisePropertyChanged("PageNumber");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PagingCookie
        {
            get
            {
                return this.pagingCookieField;
            }
            set
            {
                if ((object.ReferenceEquals(this.pagingCookieField, value) != true))
                {
                    this.pagingCookieField = value;
                    this.RaisePropertyChanged("PagingCookie");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ReturnTotalRecordCount
        {
            get
            {
                return this.returnTotalRecordCountField;
            }
            set
            {
                if ((this.returnTotalRecordCountField.Equals(value) != true))
                {
                    this.returnTotalRecordCountField = value;
                    this.RaisePropertyChanged("ReturnTotalRecordCount");
                }
            }
        }

        /// <summary>
        /// Event
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }


    /// <summary>
    /// There are no comments for TelriNia.Xrm.OrganizationService.FetchExpression in the schema.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "FetchExpression", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class FetchExpression : QueryBase
    {

        private string queryField;

        /// <summary>
        /// Initializes a new instance of the <see cref="FetchExpression"/> class.
        /// </summary>
        public FetchExpression()
            : base()
        {
        }

        /// <summary>
        /// There are no comments for Query in the schema.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Query
        {
            get
            {
                return this.queryField;
            }
            set
            {
                if ((object.ReferenceEquals(this.queryField, value) != true))
                {
                    this.queryField = value;
                    this.RaisePropertyChanged("Query");
                }
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.CollectionDataContractAttribute(Name = "AttributePrivilegeCollection", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", ItemName = "AttributePrivilege")]
    public class AttributePrivilegeCollection : System.Collections.ObjectModel.ObservableCollection<AttributePrivilege>
    {
    }
}
