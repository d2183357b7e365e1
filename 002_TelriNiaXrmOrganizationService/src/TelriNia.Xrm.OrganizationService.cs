/*
 * Defines a serializable base class for metadata objects that carries an optional metadata
 * identifier and reports changes to it through PropertyChanged. The known-type list lets the
 * data-contract serializer read or write any listed derived metadata type where a MetadataBase is
 * declared. Setting MetadataId first compares the new value with the stored one, then stores it,
 * and only then calls RaisePropertyChanged. Listeners therefore see the updated value and are not
 * notified when the same value is assigned again.
 */
namespace TelriNia.Xrm.OrganizationService {
    
    
    /// <summary>
    /// <para xml:lang="en-US">Represents a base class for metadata objects.</para>
    /// <para xml:lang="ja">メタデータ オブジェクトの基本クラスを表します。</para>
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="MetadataBase", Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.OptionSetMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.EntityMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.OneToManyRelationshipMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.AttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.BooleanAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.StateOptionMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.ManagedPropertyAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.BigIntAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.RelationshipMetadataBase))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.EnumAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.ManyToManyRelationshipMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.StringAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.DecimalAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.OptionMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.DateTimeAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.DoubleAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.MoneyAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.IntegerAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.StateAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.StatusOptionMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.StatusAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.ManagedPropertyMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.LookupAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.EntityNameAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.MemoAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.PicklistAttributeMetadata))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.OptionSetMetadataBase))]
    [global::System.Runtime.Serialization.KnownTypeAttribute(typeof(global::TelriNia.Xrm.OrganizationService.BooleanOptionSetMetadata))]
    public class MetadataBase : global::System.ComponentModel.INotifyPropertyChanged {
        
        // Backing store for MetadataId; null means no identifier has been assigned, which is the
        // default for a new instance.
        private System.Nullable<global::System.Guid> MetadataIdField;
        
        // With no explicit name, the serializer uses the property name as the element name, within
        // the contract namespace given on the class.
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<global::System.Guid> MetadataId {
            [global::System.Diagnostics.DebuggerStepThroughAttribute()]
            get {
                return this.MetadataIdField;
            }
            [global::System.Diagnostics.DebuggerStepThroughAttribute()]
            set {
                // Nullable equality treats two nulls as equal and compares Guids by value. For
                // example, null to null or G to the same G does nothing, while null to G, G to
                // null, or G to another Guid stores the value and raises the event.
                if ((this.MetadataIdField.Equals(value) != true)) {
                    this.MetadataIdField = value;
                    // Raised after the field is written so that a handler reading MetadataId gets
                    // the new value.
                    this.RaisePropertyChanged("MetadataId");
                }
            }
        }
        
        // Null while nothing is subscribed, which is why RaisePropertyChanged checks it before
        // invoking.
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        // Protected so that derived metadata classes can raise notifications for their own
        // properties through the same event.
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate to a local means a handler unsubscribing between the null check
            // and the call cannot leave a null to invoke.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                // The sender is this instance, and the event args carry only the property name
                // passed in, so callers must pass the exact property name.
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
