using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "Label")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class Label : INotifyPropertyChanged
{
    private LocalizedLabel userLocalizedLabelField;

    [DataMember]
    public LocalizedLabel UserLocalizedLabel
    {
        get { return userLocalizedLabelField; }
        set
        {
            if (!ReferenceEquals(userLocalizedLabelField, value))
            {
                userLocalizedLabelField = value;
                RaisePropertyChanged("UserLocalizedLabel");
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "LocalizedLabel")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class LocalizedLabel : MetadataBase
{
    private string labelField;

    [DataMember]
    public string Label
    {
        get { return labelField; }
        set
        {
            if (!ReferenceEquals(labelField, value))
            {
                labelField = value;
                RaisePropertyChanged("Label");
            }
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "AttributeMetadata")]
[KnownType(typeof(BigIntAttributeMetadata))]
[KnownType(typeof(BooleanAttributeMetadata))]
[KnownType(typeof(DateTimeAttributeMetadata))]
[KnownType(typeof(DecimalAttributeMetadata))]
[KnownType(typeof(DoubleAttributeMetadata))]
[KnownType(typeof(EntityNameAttributeMetadata))]
[KnownType(typeof(EnumAttributeMetadata))]
[KnownType(typeof(IntegerAttributeMetadata))]
[KnownType(typeof(LookupAttributeMetadata))]
[KnownType(typeof(ManagedPropertyAttributeMetadata))]
[KnownType(typeof(MemoAttributeMetadata))]
[KnownType(typeof(MoneyAttributeMetadata))]
[KnownType(typeof(PicklistAttributeMetadata))]
[KnownType(typeof(StateAttributeMetadata))]
[KnownType(typeof(StatusAttributeMetadata))]
[KnownType(typeof(StringAttributeMetadata))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AttributeMetadata : MetadataBase
{
    private AttributeTypeCode? attributeTypeField;

    private Label displayNameField;

    private BooleanManagedProperty isValidForAdvancedFindField;

    private string logicalNameField;

    private string schemaNameField;

    [DataMember]
    public AttributeTypeCode? AttributeType
    {
        get { return attributeTypeField; }
        set
        {
            if (!attributeTypeField.Equals(value))
            {
                attributeTypeField = value;
                RaisePropertyChanged("AttributeType");
            }
        }
    }

    [DataMember]
    public Label DisplayName
    {
        get { return displayNameField; }
        set
        {
            if (!ReferenceEquals(displayNameField, value))
            {
                displayNameField = value;
                RaisePropertyChanged("DisplayName");
            }
        }
    }

    [DataMember]
    public BooleanManagedProperty IsValidForAdvancedFind
    {
        get { return isValidForAdvancedFindField; }
        set
        {
            if (!ReferenceEquals(isValidForAdvancedFindField, value))
            {
                isValidForAdvancedFindField = value;
                RaisePropertyChanged("IsValidForAdvancedFind");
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
    public string SchemaName
    {
        get { return schemaNameField; }
        set
        {
            if (!ReferenceEquals(schemaNameField, value))
            {
                schemaNameField = value;
                RaisePropertyChanged("SchemaName");
            }
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "EntityMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EntityMetadata : MetadataBase
{
    private ObservableCollection<AttributeMetadata> attributesField;

    private Label displayCollectionNameField;

    private Label displayNameField;

    private string iconSmallNameField;

    private bool? isActivityField;

    private bool? isCustomEntityField;

    private bool? isValidForAdvancedFindField;

    private string logicalNameField;

    private int? objectTypeCodeField;

    private ObservableCollection<OneToManyRelationshipMetadata> oneToManyRelationshipsField;

    private string primaryIdAttributeField;

    private ObservableCollection<SecurityPrivilegeMetadata> privilegesField;

    private string schemaNameField;

    [DataMember]
    public ObservableCollection<AttributeMetadata> Attributes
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
    public Label DisplayCollectionName
    {
        get { return displayCollectionNameField; }
        set
        {
            if (!ReferenceEquals(displayCollectionNameField, value))
            {
                displayCollectionNameField = value;
                RaisePropertyChanged("DisplayCollectionName");
            }
        }
    }

    [DataMember]
    public Label DisplayName
    {
        get { return displayNameField; }
        set
        {
            if (!ReferenceEquals(displayNameField, value))
            {
                displayNameField = value;
                RaisePropertyChanged("DisplayName");
            }
        }
    }

    [DataMember]
    public string IconSmallName
    {
        get { return iconSmallNameField; }
        set
        {
            if (!ReferenceEquals(iconSmallNameField, value))
            {
                iconSmallNameField = value;
                RaisePropertyChanged("IconSmallName");
            }
        }
    }

    [DataMember]
    public bool? IsActivity
    {
        get { return isActivityField; }
        set
        {
            if (!isActivityField.Equals(value))
            {
                isActivityField = value;
                RaisePropertyChanged("IsActivity");
            }
        }
    }

    [DataMember]
    public bool? IsCustomEntity
    {
        get { return isCustomEntityField; }
        set
        {
            if (!isCustomEntityField.Equals(value))
            {
                isCustomEntityField = value;
                RaisePropertyChanged("IsCustomEntity");
            }
        }
    }

    [DataMember]
    public bool? IsValidForAdvancedFind
    {
        get { return isValidForAdvancedFindField; }
        set
        {
            if (!isValidForAdvancedFindField.Equals(value))
            {
                isValidForAdvancedFindField = value;
                RaisePropertyChanged("IsValidForAdvancedFind");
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
    public int? ObjectTypeCode
    {
        get { return objectTypeCodeField; }
        set
        {
            if (!objectTypeCodeField.Equals(value))
            {
                objectTypeCodeField = value;
                RaisePropertyChanged("ObjectTypeCode");
            }
        }
    }

    [DataMember]
    public ObservableCollection<OneToManyRelationshipMetadata> OneToManyRelationships
    {
        get { return oneToManyRelationshipsField; }
        set
        {
            if (!ReferenceEquals(oneToManyRelationshipsField, value))
            {
                oneToManyRelationshipsField = value;
                RaisePropertyChanged("OneToManyRelationships");
            }
        }
    }

    [DataMember]
    public string PrimaryIdAttribute
    {
        get { return primaryIdAttributeField; }
        set
        {
            if (!ReferenceEquals(primaryIdAttributeField, value))
            {
                primaryIdAttributeField = value;
                RaisePropertyChanged("PrimaryIdAttribute");
            }
        }
    }

    [DataMember]
    public ObservableCollection<SecurityPrivilegeMetadata> Privileges
    {
        get { return privilegesField; }
        set
        {
            if (!ReferenceEquals(privilegesField, value))
            {
                privilegesField = value;
                RaisePropertyChanged("Privileges");
            }
        }
    }

    [DataMember]
    public string SchemaName
    {
        get { return schemaNameField; }
        set
        {
            if (!ReferenceEquals(schemaNameField, value))
            {
                schemaNameField = value;
                RaisePropertyChanged("SchemaName");
            }
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "OptionSetMetadataBase")]
[KnownType(typeof(OptionSetMetadata))]
[KnownType(typeof(BooleanOptionSetMetadata))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OptionSetMetadataBase : MetadataBase
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "OptionSetMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OptionSetMetadata : OptionSetMetadataBase
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "OneToManyRelationshipMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OneToManyRelationshipMetadata : RelationshipMetadataBase
{
    private string referencingAttributeField;

    private string referencingEntityField;

    [DataMember]
    public string ReferencingAttribute
    {
        get { return referencingAttributeField; }
        set
        {
            if (!ReferenceEquals(referencingAttributeField, value))
            {
                referencingAttributeField = value;
                RaisePropertyChanged("ReferencingAttribute");
            }
        }
    }

    [DataMember]
    public string ReferencingEntity
    {
        get { return referencingEntityField; }
        set
        {
            if (!ReferenceEquals(referencingEntityField, value))
            {
                referencingEntityField = value;
                RaisePropertyChanged("ReferencingEntity");
            }
        }
    }
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StringAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class StringAttributeMetadata : AttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "DateTimeAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class DateTimeAttributeMetadata : AttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "MoneyAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class MoneyAttributeMetadata : AttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "EnumAttributeMetadata")]
[KnownType(typeof(PicklistAttributeMetadata))]
[KnownType(typeof(StateAttributeMetadata))]
[KnownType(typeof(StatusAttributeMetadata))]
[KnownType(typeof(EntityNameAttributeMetadata))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EnumAttributeMetadata : AttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "PicklistAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class PicklistAttributeMetadata : EnumAttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StateAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class StateAttributeMetadata : EnumAttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StatusAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class StatusAttributeMetadata : EnumAttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "EntityNameAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class EntityNameAttributeMetadata : EnumAttributeMetadata
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "ManagedPropertyMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class ManagedPropertyMetadata : MetadataBase
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "BooleanManagedProperty")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class BooleanManagedProperty : INotifyPropertyChanged
{
    private bool valueField;

    [DataMember]
    public bool Value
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "SecurityPrivilegeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class SecurityPrivilegeMetadata : INotifyPropertyChanged
{
    private System.Guid privilegeIdField;

    private PrivilegeType privilegeTypeField;

    [DataMember]
    public System.Guid PrivilegeId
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

    [DataMember]
    public PrivilegeType PrivilegeType
    {
        get { return privilegeTypeField; }
        set
        {
            if (!privilegeTypeField.Equals(value))
            {
                privilegeTypeField = value;
                RaisePropertyChanged("PrivilegeType");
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
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "AssociatedMenuConfiguration")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AssociatedMenuConfiguration
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "AttributeTypeCode")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum AttributeTypeCode
{
    [EnumMember] Boolean = 0,
    [EnumMember] Customer = 1,
    [EnumMember] DateTime = 2,
    [EnumMember] Decimal = 3,
    [EnumMember] Double = 4,
    [EnumMember] Integer = 5,
    [EnumMember] Lookup = 6,
    [EnumMember] Memo = 7,
    [EnumMember] Money = 8,
    [EnumMember] Owner = 9,
    [EnumMember] PartyList = 10,
    [EnumMember] Picklist = 11,
    [EnumMember] State = 12,
    [EnumMember] Status = 13,
    [EnumMember] String = 14,
    [EnumMember] Uniqueidentifier = 15,
    [EnumMember] CalendarRules = 16,
    [EnumMember] Virtual = 17,
    [EnumMember] BigInt = 18,
    [EnumMember] ManagedProperty = 19,
    [EnumMember] EntityName = 20,
}

[System.Flags]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "EntityFilters")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum EntityFilters
{
    [EnumMember] Entity = 1,
    [EnumMember] Attributes = 2,
    [EnumMember] Privileges = 4,
    [EnumMember] Relationships = 8,
    [EnumMember] All = 15,
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "PrivilegeType")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum PrivilegeType
{
    [EnumMember] Read = 2,
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "ImeMode")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum ImeMode
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "IntegerFormat")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum IntegerFormat
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StringFormat")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum StringFormat
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "SecurityTypes")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum SecurityTypes
{
}
}
