using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "Entity")]
[KnownType(typeof(EntityReference))]
[KnownType(typeof(OptionSetValue))]
[KnownType(typeof(Money))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class Entity : INotifyPropertyChanged
{
    private AttributeCollection attributesField;

    private FormattedValueCollection formattedValuesField;

    private Guid idField;

    private string logicalNameField;

    [DataMember]
    public AttributeCollection Attributes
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
    public FormattedValueCollection FormattedValues
    {
        get { return formattedValuesField; }
        set
        {
            if (!ReferenceEquals(formattedValuesField, value))
            {
                formattedValuesField = value;
                RaisePropertyChanged("FormattedValues");
            }
        }
    }

    [DataMember]
    public Guid Id
    {
        get { return idField; }
        set
        {
            if (!idField.Equals(value))
            {
                idField = value;
                RaisePropertyChanged("Id");
            }
        }
    }

    [DataMember]
    public string LogicalName
    {
        get { return logicalNameField; }
        set
        {
            if (!ReferenceEquals(logicalNameField, value))
            {
                logicalNameField = value;
                RaisePropertyChanged("LogicalName");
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

    public object this[string attributeName]
    {
        get
        {
            if (Attributes == null)
            {
                Attributes = new AttributeCollection();
            }
            return CollectionExtensions.GetItem<string, object>(Attributes, attributeName);
        }
        set
        {
            if (Attributes == null)
            {
                Attributes = new AttributeCollection();
            }
            CollectionExtensions.SetItem<string, object>(Attributes, attributeName, value);
        }
    }

    /// <summary>
    /// The attribute's value as T, or T's default when the record does not hold the attribute.
    /// </summary>
    public T GetAttributeValue<T>(string attributeName)
    {
        object value;
        if (Attributes == null || !CollectionExtensions.TryGetItem<string, object>(Attributes, attributeName, out value) || value == null)
        {
            return default(T);
        }
        return (T)value;
    }
}

[DebuggerStepThrough]
[CollectionDataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AttributeCollection", ItemName = "KeyValuePairOfstringanyType")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AttributeCollection : ObservableCollection<KeyValuePair<string, object>>
{
    public bool ContainsKey(string key)
    {
        object value;
        return CollectionExtensions.TryGetItem<string, object>(this, key, out value);
    }
}

[DebuggerStepThrough]
[CollectionDataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "FormattedValueCollection", ItemName = "KeyValuePairOfstringstring")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class FormattedValueCollection : ObservableCollection<KeyValuePair<string, string>>
{
}

/// <summary>
/// The service's own key/value pair: the collections of the contracts are lists of these.
/// </summary>
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/System.Collections.Generic", Name = "KeyValuePairOf{0}{1}")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class KeyValuePair<TKey, TValue> : INotifyPropertyChanged
{
    private TKey keyField;

    private TValue valueField;

    [DataMember(Name = "key")]
    public TKey Key
    {
        get { return keyField; }
        set
        {
            if (!Equals(keyField, value))
            {
                keyField = value;
                RaisePropertyChanged("Key");
            }
        }
    }

    [DataMember(Name = "value")]
    public TValue Value
    {
        get { return valueField; }
        set
        {
            if (!Equals(valueField, value))
            {
                valueField = value;
                RaisePropertyChanged("Value");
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

/// <summary>
/// Reads and writes the contracts' key/value collections by key.
/// </summary>
public static class CollectionExtensions
{
    public static bool TryGetItem<TKey, TValue>(IList<KeyValuePair<TKey, TValue>> collection, TKey key, out TValue value)
    {
        foreach (KeyValuePair<TKey, TValue> pair in collection)
        {
            if (EqualityComparer<TKey>.Default.Equals(pair.Key, key))
            {
                value = pair.Value;
                return true;
            }
        }
        value = default(TValue);
        return false;
    }

    public static TValue GetItem<TKey, TValue>(IList<KeyValuePair<TKey, TValue>> collection, TKey key)
    {
        TValue value;
        if (!TryGetItem(collection, key, out value))
        {
            throw new KeyNotFoundException("The key '" + key + "' was not found.");
        }
        return value;
    }

    public static void SetItem<TKey, TValue>(IList<KeyValuePair<TKey, TValue>> collection, TKey key, TValue value)
    {
        foreach (KeyValuePair<TKey, TValue> pair in collection)
        {
            if (EqualityComparer<TKey>.Default.Equals(pair.Key, key))
            {
                pair.Value = value;
                return;
            }
        }
        collection.Add(new KeyValuePair<TKey, TValue> { Key = key, Value = value });
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "EntityCollection")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EntityCollection : INotifyPropertyChanged
{
    private ObservableCollection<Entity> entitiesField;

    private bool moreRecordsField;

    private string pagingCookieField;

    private int totalRecordCountField;

    private bool totalRecordCountLimitExceededField;

    [DataMember]
    public ObservableCollection<Entity> Entities
    {
        get { return entitiesField; }
        set
        {
            if (!ReferenceEquals(entitiesField, value))
            {
                entitiesField = value;
                RaisePropertyChanged("Entities");
            }
        }
    }

    [DataMember]
    public bool MoreRecords
    {
        get { return moreRecordsField; }
        set
        {
            if (!moreRecordsField.Equals(value))
            {
                moreRecordsField = value;
                RaisePropertyChanged("MoreRecords");
            }
        }
    }

    [DataMember]
    public string PagingCookie
    {
        get { return pagingCookieField; }
        set
        {
            if (!ReferenceEquals(pagingCookieField, value))
            {
                pagingCookieField = value;
                RaisePropertyChanged("PagingCookie");
            }
        }
    }

    [DataMember]
    public int TotalRecordCount
    {
        get { return totalRecordCountField; }
        set
        {
            if (!totalRecordCountField.Equals(value))
            {
                totalRecordCountField = value;
                RaisePropertyChanged("TotalRecordCount");
            }
        }
    }

    [DataMember]
    public bool TotalRecordCountLimitExceeded
    {
        get { return totalRecordCountLimitExceededField; }
        set
        {
            if (!totalRecordCountLimitExceededField.Equals(value))
            {
                totalRecordCountLimitExceededField = value;
                RaisePropertyChanged("TotalRecordCountLimitExceeded");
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "EntityReference")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EntityReference : INotifyPropertyChanged
{
    private Guid idField;

    private string logicalNameField;

    private string nameField;

    [DataMember]
    public Guid Id
    {
        get { return idField; }
        set
        {
            if (!idField.Equals(value))
            {
                idField = value;
                RaisePropertyChanged("Id");
            }
        }
    }

    [DataMember]
    public string LogicalName
    {
        get { return logicalNameField; }
        set
        {
            if (!ReferenceEquals(logicalNameField, value))
            {
                logicalNameField = value;
                RaisePropertyChanged("LogicalName");
            }
        }
    }

    [DataMember]
    public string Name
    {
        get { return nameField; }
        set
        {
            if (!ReferenceEquals(nameField, value))
            {
                nameField = value;
                RaisePropertyChanged("Name");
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
[CollectionDataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "EntityReferenceCollection", ItemName = "EntityReference")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EntityReferenceCollection : ObservableCollection<EntityReference>
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "OptionSetValue")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OptionSetValue : INotifyPropertyChanged
{
    private int valueField;

    [DataMember]
    public int Value
    {
        get { return valueField; }
        set
        {
            if (!valueField.Equals(value))
            {
                valueField = value;
                RaisePropertyChanged("Value");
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "Money")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class Money : INotifyPropertyChanged
{
    private decimal valueField;

    [DataMember]
    public decimal Value
    {
        get { return valueField; }
        set
        {
            if (!valueField.Equals(value))
            {
                valueField = value;
                RaisePropertyChanged("Value");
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "Relationship")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class Relationship
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/crm/2011/Contracts", Name = "RolePrivilege")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class RolePrivilege : INotifyPropertyChanged
{
    private Guid privilegeIdField;

    [DataMember]
    public Guid PrivilegeId
    {
        get { return privilegeIdField; }
        set
        {
            if (!privilegeIdField.Equals(value))
            {
                privilegeIdField = value;
                RaisePropertyChanged("PrivilegeId");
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
}
