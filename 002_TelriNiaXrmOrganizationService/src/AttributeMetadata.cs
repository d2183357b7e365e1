using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "IntegerAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class IntegerAttributeMetadata : AttributeMetadata
{
    public IntegerAttributeMetadata()
    {
    }
    [DataMember]
    public IntegerFormat? Format
    {

        get
        {
            return formatField;
        }
        set
        {
            if (!formatField.Equals(value))
            {
                formatField = value;
                RaisePropertyChanged(EncodedStrings.Get(4605));
            }
        }
    }

    [DataMember]
    public int? MaxValue
    {

        get
        {
            return maxValueField;
        }
        set
        {
            if (!maxValueField.Equals(value))
            {
                maxValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4888));
            }
        }
    }

    [DataMember]
    public int? MinValue
    {

        get
        {
            return minValueField;
        }
        set
        {
            if (!minValueField.Equals(value))
            {
                minValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4905));
            }
        }
    }

    private IntegerFormat? formatField;

    private int? maxValueField;

    private int? minValueField;
}
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "DecimalAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DebuggerStepThrough]
public class DecimalAttributeMetadata : AttributeMetadata
{
    public DecimalAttributeMetadata()
    {
    }
    [DataMember]
    public ImeMode? ImeMode
    {

        get
        {
            return imeModeField;
        }
        set
        {
            if (!imeModeField.Equals(value))
            {
                imeModeField = value;
                RaisePropertyChanged(EncodedStrings.Get(4618));
            }
        }
    }

    [DataMember]
    public decimal? MaxValue
    {

        get
        {
            return maxValueField;
        }
        set
        {
            if (!maxValueField.Equals(value))
            {
                maxValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4888));
            }
        }
    }

    [DataMember]
    public decimal? MinValue
    {

        get
        {
            return minValueField;
        }
        set
        {
            if (!minValueField.Equals(value))
            {
                minValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4905));
            }
        }
    }

    [DataMember]
    public int? Precision
    {

        get
        {
            return precisionField;
        }
        set
        {
            if (!precisionField.Equals(value))
            {
                precisionField = value;
                RaisePropertyChanged(EncodedStrings.Get(5104));
            }
        }
    }

    private ImeMode? imeModeField;

    private decimal? maxValueField;

    private decimal? minValueField;

    private int? precisionField;
}
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "DoubleAttributeMetadata")]
[DebuggerStepThrough]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class DoubleAttributeMetadata : AttributeMetadata
{
    public DoubleAttributeMetadata()
    {
    }
    [DataMember]
    public ImeMode? ImeMode
    {

        get
        {
            return imeModeField;
        }
        set
        {
            if (!imeModeField.Equals(value))
            {
                imeModeField = value;
                RaisePropertyChanged(EncodedStrings.Get(4618));
            }
        }
    }

    [DataMember]
    public double? MaxValue
    {

        get
        {
            return maxValueField;
        }
        set
        {
            if (!maxValueField.Equals(value))
            {
                maxValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4888));
            }
        }
    }

    [DataMember]
    public double? MinValue
    {

        get
        {
            return minValueField;
        }
        set
        {
            if (!minValueField.Equals(value))
            {
                minValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4905));
            }
        }
    }

    [DataMember]
    public int? Precision
    {

        get
        {
            return precisionField;
        }
        set
        {
            if (!precisionField.Equals(value))
            {
                precisionField = value;
                RaisePropertyChanged(EncodedStrings.Get(5104));
            }
        }
    }

    private ImeMode? imeModeField;

    private double? maxValueField;

    private double? minValueField;

    private int? precisionField;
}
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "BigIntAttributeMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class BigIntAttributeMetadata : AttributeMetadata
{
    public BigIntAttributeMetadata()
    {
    }
    [DataMember]
    public long? MaxValue
    {

        get
        {
            return maxValueField;
        }
        set
        {
            if (!maxValueField.Equals(value))
            {
                maxValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4888));
            }
        }
    }

    [DataMember]
    public long? MinValue
    {

        get
        {
            return minValueField;
        }
        set
        {
            if (!minValueField.Equals(value))
            {
                minValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(4905));
            }
        }
    }

    private long? maxValueField;

    private long? minValueField;
}
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "LookupAttributeMetadata")]
[DebuggerStepThrough]
public class LookupAttributeMetadata : AttributeMetadata
{
    public LookupAttributeMetadata()
    {
    }
    [DataMember]
    public ObservableCollection<string> Targets
    {

        get
        {
            return targetsField;
        }
        set
        {
            if (!object.ReferenceEquals(targetsField, value))
            {
                targetsField = value;
                RaisePropertyChanged(EncodedStrings.Get(4922));
            }
        }
    }

    private ObservableCollection<string> targetsField;
}
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "MemoAttributeMetadata")]
public class MemoAttributeMetadata : AttributeMetadata
{
    public MemoAttributeMetadata()
    {
    }
    [DataMember]
    public StringFormat? Format
    {

        get
        {
            return formatField;
        }
        set
        {
            if (!formatField.Equals(value))
            {
                formatField = value;
                RaisePropertyChanged(EncodedStrings.Get(4605));
            }
        }
    }

    [DataMember]
    public ImeMode? ImeMode
    {

        get
        {
            return imeModeField;
        }
        set
        {
            if (!imeModeField.Equals(value))
            {
                imeModeField = value;
                RaisePropertyChanged(EncodedStrings.Get(4618));
            }
        }
    }

    [DataMember]
    public int? MaxLength
    {

        get
        {
            return maxLengthField;
        }
        set
        {
            if (!maxLengthField.Equals(value))
            {
                maxLengthField = value;
                RaisePropertyChanged(EncodedStrings.Get(4937));
            }
        }
    }

    private StringFormat? formatField;

    private ImeMode? imeModeField;

    private int? maxLengthField;
}
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "ManagedPropertyAttributeMetadata")]
[DebuggerStepThrough]
public class ManagedPropertyAttributeMetadata :AttributeMetadata
{
    public ManagedPropertyAttributeMetadata()
    {
    }
    [DataMember]
    public string ManagedPropertyLogicalName
    {

        get
        {
            return managedPropertyLogicalNameField;
        }
        set
        {
            if (!object.ReferenceEquals(managedPropertyLogicalNameField, value))
            {
                managedPropertyLogicalNameField = value;
                RaisePropertyChanged(EncodedStrings.Get(576));
            }
        }
    }

    [DataMember]
    public string ParentAttributeName
    {

        get
        {
            return parentAttributeNameField;
        }
        set
        {
            if (!object.ReferenceEquals(parentAttributeNameField, value))
            {
                parentAttributeNameField = value;
                RaisePropertyChanged(EncodedStrings.Get(4956));
            }
        }
    }

    [DataMember]
    public int? ParentComponentType
    {

        get
        {
            return parentComponentTypeField;
        }
        set
        {
            if (!parentComponentTypeField.Equals(value))
            {
                parentComponentTypeField = value;
                RaisePropertyChanged(EncodedStrings.Get(4995));
            }
        }
    }

    [DataMember]
    public AttributeTypeCode ValueAttributeTypeCode
    {

        get
        {
            return valueAttributeTypeCodeField;
        }
        set
        {
            if (!valueAttributeTypeCodeField.Equals(value))
            {
                valueAttributeTypeCodeField = value;
                RaisePropertyChanged(EncodedStrings.Get(5034));
            }
        }
    }

    private string managedPropertyLogicalNameField;

    private string parentAttributeNameField;

    private int? parentComponentTypeField;

    private AttributeTypeCode valueAttributeTypeCodeField;
}
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "BooleanAttributeMetadata")]
[DebuggerStepThrough]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class BooleanAttributeMetadata : AttributeMetadata
{
    public BooleanAttributeMetadata()
    {
    }
    [DataMember]
    public bool? DefaultValue
    {

        get
        {
            return defaultValueField;
        }
        set
        {
            if (!defaultValueField.Equals(value))
            {
                defaultValueField = value;
                RaisePropertyChanged(EncodedStrings.Get(5079));
            }
        }
    }

    [DataMember]
    public BooleanOptionSetMetadata OptionSet
    {

        get
        {
            return optionSetField;
        }
        set
        {
            if (!object.ReferenceEquals(optionSetField, value))
            {
                optionSetField = value;
                RaisePropertyChanged(EncodedStrings.Get(4666));
            }
        }
    }

    private bool? defaultValueField;

    private BooleanOptionSetMetadata optionSetField;
}
}
