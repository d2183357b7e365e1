namespace TelriNia.Xrm.OrganizationService {
    
    /// <summary>
    /// Defines a Relationship in CRM.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="RelationshipMetadataBase", Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OneToManyRelationshipMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ManyToManyRelationshipMetadata))]
    public class RelationshipMetadataBase : MetadataBase {
        
        private System.Nullable<bool> isCustomRelationshipField;
        
        private BooleanManagedProperty isCustomizableField;
        
        private System.Nullable<bool> isManagedField;
        
        private System.Nullable<bool> isValidForAdvancedFindField;
        
        private string schemaNameField;
        
        private System.Nullable<SecurityTypes> securityTypesField;
        
        /// <summary>
        /// Defines whether this is a CustomRelationship.
        /// [MinValue = 0] [MaxValue = 1] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> IsCustomRelationship {
            get {
                return this.isCustomRelationshipField;
            }
            set {
                if ((this.isCustomRelationshipField.Equals(value) != true)) {
                    this.isCustomRelationshipField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3325));
                }
            }
        }
        
        /// <summary>
        /// Defines whether Relationship can be customized. Use True to allow any customization or False to prevent any customization
        /// [MinValue = 0] [MaxValue = 1] [Validity = CUSTOMIZABLE_RELATIONSHIPS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public BooleanManagedProperty IsCustomizable {
            get {
                return this.isCustomizableField;
            }
            set {
                if ((ReferenceEquals(this.isCustomizableField, value) != true)) {
                    this.isCustomizableField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(2482));
                }
            }
        }
        
        /// <summary>
        /// Defines whether Relationship is managed by CRM. (User defined Relationships can\'t be managed, only out of the box Relationships can be managed)
        /// [MinValue = 0] [MaxValue = 1] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> IsManaged {
            get {
                return this.isManagedField;
            }
            set {
                if ((this.isManagedField.Equals(value) != true)) {
                    this.isManagedField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(496));
                }
            }
        }
        
        /// <summary>
        /// Defines whether to use this Relationship in Advanced Find.
        /// [MinValue = 0] [MaxValue = 1] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> IsValidForAdvancedFind {
            get {
                return this.isValidForAdvancedFindField;
            }
            set {
                if ((this.isValidForAdvancedFindField.Equals(value) != true)) {
                    this.isValidForAdvancedFindField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(2830));
                }
            }
        }
        
        /// <summary>
        /// The Schema name of the relationship. The name identifies the Relationship in CRM.
        /// [MinValue = 0] [MaxValue = 64] [SkipIfNull = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SchemaName {
            get {
                return this.schemaNameField;
            }
            set {
                if ((ReferenceEquals(this.schemaNameField, value) != true)) {
                    this.schemaNameField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(170));
                }
            }
        }
        
        /// <summary>
        /// [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<SecurityTypes> SecurityTypes {
            get {
                return this.securityTypesField;
            }
            set {
                if ((this.securityTypesField.Equals(value) != true)) {
                    this.securityTypesField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3366));
                }
            }
        }
    }

    /// <summary>
    /// Defines a many-to-many relationship entity in CRM.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="ManyToManyRelationshipMetadata", Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ManyToManyRelationshipMetadata : RelationshipMetadataBase {
        
        private AssociatedMenuConfiguration entity1AssociatedMenuConfigurationField;
        
        private string entity1IntersectAttributeField;
        
        private string entity1LogicalNameField;
        
        private AssociatedMenuConfiguration entity2AssociatedMenuConfigurationField;
        
        private string entity2IntersectAttributeField;
        
        private string entity2LogicalNameField;
        
        private string intersectEntityNameField;
        
        /// <summary>
        /// Defines the user visibility settings for the navigation properties of this relationship. This describes the behavior in the app for entity 1 in this relationship.
        /// [SkipIfNull = True] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public AssociatedMenuConfiguration Entity1AssociatedMenuConfiguration {
            get {
                return this.entity1AssociatedMenuConfigurationField;
            }
            set {
                if ((ReferenceEquals(this.entity1AssociatedMenuConfigurationField, value) != true)) {
                    this.entity1AssociatedMenuConfigurationField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3393));
                }
            }
        }
        
        /// <summary>
        /// The name of the intersect attribute for this relationship which links from 1st entity to the intersect entity.
        /// [MinValue = 0] [MaxValue = 64] [SkipWhenNew = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Entity1IntersectAttribute {
            get {
                return this.entity1IntersectAttributeField;
            }
            set {
                if ((ReferenceEquals(this.entity1IntersectAttributeField, value) != true)) {
                    this.entity1IntersectAttributeField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3462));
                }
            }
        }
        
        /// <summary>
        /// The logical name of the first entity related to the intersect entity.
        /// [MinValue = 0] [MaxValue = 50] [SkipWhenNew = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Entity1LogicalName {
            get {
                return this.entity1LogicalNameField;
            }
            set {
                if ((ReferenceEquals(this.entity1LogicalNameField, value) != true)) {
                    this.entity1LogicalNameField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3513));
                }
            }
        }
        
        /// <summary>
        /// Defines the user visibility settings for the navigation properties of this relationship. This describes the behavior in the app for entity 2 in this relationship.
        /// [SkipIfNull = True] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public AssociatedMenuConfiguration Entity2AssociatedMenuConfiguration {
            get {
                return this.entity2AssociatedMenuConfigurationField;
            }
            set {
                if ((ReferenceEquals(this.entity2AssociatedMenuConfigurationField, value) != true)) {
                    this.entity2AssociatedMenuConfigurationField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3550));
                }
            }
        }
        
        /// <summary>
        /// The name of the intersect attribute for this relationship which links from 2nd entity to the intersect entity.
        /// [MinValue = 0] [MaxValue = 64] [SkipWhenNew = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Entity2IntersectAttribute {
            get {
                return this.entity2IntersectAttributeField;
            }
            set {
                if ((ReferenceEquals(this.entity2IntersectAttributeField, value) != true)) {
                    this.entity2IntersectAttributeField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3619));
                }
            }
        }
        
        /// <summary>
        /// The logical name of the second entity related to the intersect entity.
        /// [MinValue = 0] [MaxValue = 50] [SkipWhenNew = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Entity2LogicalName {
            get {
                return this.entity2LogicalNameField;
            }
            set {
                if ((ReferenceEquals(this.entity2LogicalNameField, value) != true)) {
                    this.entity2LogicalNameField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3670));
                }
            }
        }
        
        /// <summary>
        /// The name of the intersect entity created by the relationship.
        /// [MinValue = 0] [MaxValue = 128] [SkipWhenNew = False] [RequiredLevel = ApplicationRequired] [Validity = ALWAYS]
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IntersectEntityName {
            get {
                return this.intersectEntityNameField;
            }
            set {
                if ((ReferenceEquals(this.intersectEntityNameField, value) != true)) {
                    this.intersectEntityNameField = value;
                    this.RaisePropertyChanged(A.c0fdec503f4c2afe6d3e29b9578af5ee4.c8232eb59b55ba70a6a8aad44a701697c(3707));
                }
            }
        }
    }
}
