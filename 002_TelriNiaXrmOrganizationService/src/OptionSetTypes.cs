using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[KnownType(typeof(StateOptionMetadata))]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "OptionMetadata")]
[KnownType(typeof(StatusOptionMetadata))]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OptionMetadata : MetadataBase
{
    public OptionMetadata()
    {
    }
    [DataMember]
    public Label Description
    {

        get
        {
            return descriptionField;
        }
        set
        {
            if (!object.ReferenceEquals(descriptionField, value))
            {
                descriptionField = value;
                RaisePropertyChanged(EncodedStrings.Get(2095));
            }
        }
    }

    [DataMember]
    public bool? IsManaged
    {

        get
        {
            return isManagedField;
        }
        set
        {
            if (!isManagedField.Equals(value))
            {
                isManagedField = value;
                RaisePropertyChanged(EncodedStrings.Get(496));
            }
        }
    }

    [DataMember]
    public Label Label
    {

        get
        {
            return labelField;
        }
        set
        {
            if (!object.ReferenceEquals(labelField, value))
            {
                labelField = value;
                RaisePropertyChanged(EncodedStrings.Get(515));
            }
        }
    }

    [DataMember]
    public int? Value
    {

        get
        {
            return valueField;
        }
        set
        {
            if (!valueField.Equals(value))
            {
                valueField = value;
                RaisePropertyChanged(EncodedStrings.Get(408));
            }
        }
    }

    private Label descriptionField;

    private bool? isManagedField;

    private Label labelField;

    private int? valueField;
}
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StateOptionMetadata")]
public class StateOptionMetadata :OptionMetadata
{
    public StateOptionMetadata()
    {
    }
    [DataMember]
    public int? DefaultStatus
    {

        get
        {
            return defaultStatusField;
        }
        set
        {
            if (!defaultStatusField.Equals(value))
            {
                defaultStatusField = value;
                RaisePropertyChanged(EncodedStrings.Get(4834));
            }
        }
    }

    [DataMember]
    public string InvariantName
    {

        get
        {
            return invariantNameField;
        }
        set
        {
            if (!object.ReferenceEquals(invariantNameField, value))
            {
                invariantNameField = value;
                RaisePropertyChanged(EncodedStrings.Get(4861));
            }
        }
    }

    private int? defaultStatusField;

    private string invariantNameField;
}
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "StatusOptionMetadata")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DebuggerStepThrough]
public class StatusOptionMetadata : OptionMetadata
{
    public StatusOptionMetadata()
    {
    }
    [DataMember]
    public int? State
    {

        get
        {
            return stateField;
        }
        set
        {
            if (!stateField.Equals(value))
            {
                stateField = value;
                RaisePropertyChanged(EncodedStrings.Get(4823));
            }
        }
    }

    private int? stateField;
}
[DebuggerStepThrough]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata", Name = "BooleanOptionSetMetadata")]
public class BooleanOptionSetMetadata : OptionSetMetadataBase
{
    public BooleanOptionSetMetadata()
    {
    }
    [DataMember]
    public OptionMetadata FalseOption
    {

        get
        {
            return falseOptionField;
        }
        set
        {
            if (!object.ReferenceEquals(falseOptionField, value))
            {
                falseOptionField = value;
                RaisePropertyChanged(EncodedStrings.Get(4779));
            }
        }
    }

    [DataMember]
    public OptionMetadata TrueOption
    {

        get
        {
            return trueOptionField;
        }
        set
        {
            if (!object.ReferenceEquals(trueOptionField, value))
            {
                trueOptionField = value;
                RaisePropertyChanged(EncodedStrings.Get(4802));
            }
        }
    }

    private OptionMetadata falseOptionField;

    private OptionMetadata trueOptionField;
}
}
