using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "QueryBase")]
[KnownType(typeof(QueryExpression))]
[KnownType(typeof(QueryByAttribute))]
[KnownType(typeof(FetchExpression))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class QueryBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler propertyChanged = PropertyChanged;
        if (propertyChanged != null)
        {
            propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "QueryByAttribute")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class QueryByAttribute : QueryBase
{
    private ObservableCollection<string> attributesField;

    private ColumnSet columnSetField;

    private string entityNameField;

    private ObservableCollection<OrderExpression> ordersField;

    private ObservableCollection<object> valuesField;

    [DataMember]
    public ObservableCollection<string> Attributes
    {
        get { return attributesField; }
        set
        {
            if (!ReferenceEquals(attributesField, value))
            {
                attributesField = value;
                RaisePropertyChanged("Attributes");
            }
        }
    }

    [DataMember]
    public ColumnSet ColumnSet
    {
        get { return columnSetField; }
        set
        {
            if (!ReferenceEquals(columnSetField, value))
            {
                columnSetField = value;
                RaisePropertyChanged("ColumnSet");
            }
        }
    }

    [DataMember]
    public string EntityName
    {
        get { return entityNameField; }
        set
        {
            if (!ReferenceEquals(entityNameField, value))
            {
                entityNameField = value;
                RaisePropertyChanged("EntityName");
            }
        }
    }

    [DataMember]
    public ObservableCollection<OrderExpression> Orders
    {
        get { return ordersField; }
        set
        {
            if (!ReferenceEquals(ordersField, value))
            {
                ordersField = value;
                RaisePropertyChanged("Orders");
            }
        }
    }

    [DataMember]
    public ObservableCollection<object> Values
    {
        get { return valuesField; }
        set
        {
            if (!ReferenceEquals(valuesField, value))
            {
                valuesField = value;
                RaisePropertyChanged("Values");
            }
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "ColumnSet")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class ColumnSet : INotifyPropertyChanged
{
    private bool allColumnsField;

    private ObservableCollection<string> columnsField;

    [DataMember]
    public bool AllColumns
    {
        get { return allColumnsField; }
        set
        {
            if (!allColumnsField.Equals(value))
            {
                allColumnsField = value;
                RaisePropertyChanged("AllColumns");
            }
        }
    }

    [DataMember]
    public ObservableCollection<string> Columns
    {
        get { return columnsField; }
        set
        {
            if (!ReferenceEquals(columnsField, value))
            {
                columnsField = value;
                RaisePropertyChanged("Columns");
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler propertyChanged = PropertyChanged;
        if (propertyChanged != null)
        {
            propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "ConditionExpression")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class ConditionExpression : INotifyPropertyChanged
{
    private string attributeNameField;

    private ConditionOperator operatorField;

    private ObservableCollection<object> valuesField;

    public ConditionExpression()
    {
        valuesField = new ObservableCollection<object>();
    }

    [DataMember]
    public string AttributeName
    {
        get { return attributeNameField; }
        set
        {
            if (!ReferenceEquals(attributeNameField, value))
            {
                attributeNameField = value;
                RaisePropertyChanged("AttributeName");
            }
        }
    }

    [DataMember]
    public ConditionOperator Operator
    {
        get { return operatorField; }
        set
        {
            if (!operatorField.Equals(value))
            {
                operatorField = value;
                RaisePropertyChanged("Operator");
            }
        }
    }

    [DataMember]
    public ObservableCollection<object> Values
    {
        get { return valuesField; }
        set
        {
            if (!ReferenceEquals(valuesField, value))
            {
                valuesField = value;
                RaisePropertyChanged("Values");
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler propertyChanged = PropertyChanged;
        if (propertyChanged != null)
        {
            propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "ConditionOperator")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum ConditionOperator
{
    [EnumMember] Equal,
    [EnumMember] NotEqual,
    [EnumMember] Like,
    [EnumMember] In,
    [EnumMember] Null,
    [EnumMember] Yesterday,
    [EnumMember] Today,
    [EnumMember] LastXDays,
    [EnumMember] LastXMonths,
    [EnumMember] BeginsWith,
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "LogicalOperator")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum LogicalOperator
{
    [EnumMember] And,
    [EnumMember] Or,
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "JoinOperator")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum JoinOperator
{
    [EnumMember] Inner,
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "OrderType")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum OrderType
{
    [EnumMember] Ascending,
    [EnumMember] Descending,
}
}
