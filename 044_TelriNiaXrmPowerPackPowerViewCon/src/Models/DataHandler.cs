/*
 * Loads entity metadata and stored view configuration records from the organization service, turns
 * each record's XML into a tree of parent and child items for editing, and writes the edited trees
 * back as XML. Load starts a metadata request. Its completion handler fills the shared Metadata
 * and activity settings, then QueryForData reads the configuration records, creating defaults when
 * there are none, and parses each record into _parentList, _entitiesConfig and _activitiesConfig
 * before raising LoadCompleted. Save regenerates XML from those same collections, flags each
 * record and hands the whole list to a save request that raises SaveCompleted. IsBusy, Progress
 * and CurrentException are the bindable status outputs, and caught exceptions end in
 * ExceptionOccurred.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Windows;
using System.Xml.Linq;
using System.Xml;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    // Inside the namespace, so that KeyValuePair is the framework's and not the SOAP proxy's.
    using System.Collections.Generic;

    /// <summary>
    /// Holds the loaded metadata and configuration collections and raises PropertyChanged for its
    /// status properties, so a view can bind to it while the asynchronous load and save run.
    /// </summary>
    public class DataHandler : INotifyPropertyChanged
    {
        #region Events

        /// <summary>
        /// Raised only at the end of a successful QueryForData pass, after all records are parsed
        /// and _parentList is sorted. A failed load sets CurrentException instead.
        /// </summary>
        public event EventHandler LoadCompleted;
        /// <summary>
        /// Raised when the save request finishes, on success and on failure alike; on failure
        /// CurrentException is set right after it.
        /// </summary>
        public event EventHandler SaveCompleted;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #region Variables

        /// <summary>
        /// Component-relative image path used as ImageUrl for an entity that has no icon web
        /// resource and does not qualify for a stock icon.
        /// </summary>
        public const string DEFAULT_IMAGE_URL = "/TelriNia.Xrm.PowerPack.PowerViewConfiguration;component/Images/icon.png";

        private Boolean _busy;
        private string _errorMessage;
        private string _progress;
        

        /// <summary>
        /// Shared lookup of entities, activities and the note entity. QueryForData, AddChildItems
        /// and GenerateXml all resolve logical names against it, so it must be filled before any of
        /// them run.
        /// </summary>
        private Metadata _metadata;
        /// <summary>
        /// One ParentItem per loaded configuration record whose XML parsed. It is the caller's
        /// collection, so additions and removals here show up wherever it is bound.
        /// </summary>
        private ObservableCollection<ParentItem> _parentList;
        /// <summary>
        /// At most one EntityConfig per EntityMeta, found with Equals. Parents and children share
        /// entries, so a child entity used under two parents has a single name and detail attribute
        /// setting.
        /// </summary>
        private List<EntityConfig> _entitiesConfig;
        /// <summary>
        /// One entry per activity entity, built when metadata arrives. Selection and attribute
        /// choices here are shared by every parent record.
        /// </summary>
        private List<ActivityConfig> _activitiesConfig;
        /// <summary>
        /// Every configuration record read, including the ones to delete. Save sets the flag and
        /// XML of each entry and passes this same list to the save request.
        /// </summary>
        private List<RecordConfig> _recordsConfig;

        /// <summary>
        /// Last exception routed through ExceptionOccurred; bound views learn of failures through
        /// its change notification.
        /// </summary>
        private Exception _currentException;

        #endregion
        #region Public Properties
        
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public Boolean IsBusy
        {
            get { return _busy; }
            set
            {
                _busy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public string Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }

        public Exception CurrentException
        {
            get { return _currentException; }
            set
            {
                _currentException = value;
                RaisePropertyChanged("CurrentException");
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Public so other code can raise change notifications for this object; the null check
        /// covers the case with no subscribers.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only starts the chain: metadata request, then its completion handler, then QueryForData,
        /// then LoadCompleted. The constructor must have supplied non-null collections, because the
        /// chain adds to them rather than replacing them.
        /// </summary>
        public void Load()
        {
            IsBusy = true;
            RetrieveMetadataRequest req = new RetrieveMetadataRequest();
            // Forwards the request's progress text into Progress while metadata is retrieved.
            req.PropertyChanged += this.RetrieveMetadata_ProgressChanged;
            req.RetrieveCompleted += new EventHandler(RetrieveMetadataRequest_RetrieveCompleted);
            req.Retrieve();
        }

        /// <summary>
        /// Decides per record what the save request must do, using the record's current flag and
        /// freshly generated XML, then starts one request for the whole list if anything changed.
        /// </summary>
        public Boolean Save()
        {

            bool saveNeeded = false;
            try
            {
                foreach (RecordConfig rc in _recordsConfig)
                {
                    // Records flagged Delete during load may have no usable ParentItem, so no XML
                    // is generated for them.
                    if (rc.Flag == RecordConfigFlag.Delete)
                    {
                        saveNeeded = true;
                        continue;
                    }
                    // New records always need writing; their XML is generated from the parent
                    // tree.
                    if (rc.Flag == RecordConfigFlag.Create)
                    {
                        saveNeeded = true;
                        rc.Value = GenerateXml(rc.ParentItem);
                        continue;
                    }
                    else
                    {
                        // Any other record is compared with the XML it was loaded or last saved
                        // with.
                        string xml = GenerateXml(rc.ParentItem);

                        // Ordinal string comparison, so a stored value that differs only in
                        // whitespace or attribute order from what GenerateXml writes still counts
                        // as changed and is rewritten.
                        if (xml.Equals(rc.Value))
                        {
                            // Unchanged records remain in the list passed to the save request,
                            // marked Ignore.
                            rc.Flag = RecordConfigFlag.Ignore;
                            continue;
                        }
                        saveNeeded = true;
                        rc.Value = xml;
                        rc.Flag = RecordConfigFlag.Update;
                    }
                }
                // When nothing changed no request is made, IsBusy stays as it was and
                // SaveCompleted is not raised.
                if (saveNeeded)
                {
                    IsBusy = true;
                    Progress = "Saving Configurations";

                    // The request receives the whole list, Delete, Create, Update and Ignore
                    // records alike.
                    SaveRequest req = new SaveRequest(_recordsConfig);
                    req.SaveCompleted += new EventHandler(SaveRequest_SaveCompleted);
                    req.Save();
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as GenerateXml finding no EntityConfig for an entity,
                // clears IsBusy and sets CurrentException.
                ExceptionOccurred(ex);
            }
            // Tells the caller whether any record was found to need saving, so it knows whether to
            // wait for SaveCompleted.
            return saveNeeded;
        } 

        /// <summary>
        /// Builds five seed records, keyed by entity logical name, each a layout with activity
        /// rollup and notes turned off. QueryForData writes them when no configuration records
        /// exist.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetDefaultConfig()
        {
            List<KeyValuePair<string, string>> defaultConfig = new List<KeyValuePair<string, string>>();

            defaultConfig.Add(new KeyValuePair<string, string>("account", "<layout name=\"account\" rollupactivities=\"0\" includenotes=\"0\" />"));
            defaultConfig.Add(new KeyValuePair<string, string>("contact", "<layout name=\"contact\" rollupactivities=\"0\" includenotes=\"0\" />"));
            defaultConfig.Add(new KeyValuePair<string, string>("lead", "<layout name=\"lead\" rollupactivities=\"0\" includenotes=\"0\" />"));
            defaultConfig.Add(new KeyValuePair<string, string>("opportunity", "<layout name=\"opportunity\" rollupactivities=\"0\" includenotes=\"0\" />"));
            defaultConfig.Add(new KeyValuePair<string, string>("incident", "<layout name=\"incident\" rollupactivities=\"0\" includenotes=\"0\" />"));

            return defaultConfig;
        } 

        /// <summary>
        /// Fills the handler with fixed in-memory sample metadata without calling the service. It
        /// replaces _metadata, rebuilds the activity list as unselected and empties the entity
        /// configs, but leaves _parentList and _recordsConfig alone and raises no events.
        /// </summary>
        public void LoadDummy()
        {
            Metadata metadata = new Metadata();

            // Four sample entities. The parent has relationships to the child, item and detail
            // samples and to itself; the item and detail samples have none.
            metadata.Entities = new List<EntityMeta>()
            {
                new EntityMeta()
                {
                    LogicalName = "sample_parent",
                    DisplayName = "Sample Parent",
                    Attributes = new List<AttributeMeta>()
                    {
                        new AttributeMeta() { DisplayName = "Sample Attribute 1" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 2" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 3" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 4" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 5" }
                    },
                    OneToManyRelationships = new List<OneToManyRelationshipMeta>()
                    {
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_child", AttributeDisplayName = "Sample Lookup 1", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Children" },
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_item", AttributeDisplayName = "Sample Lookup 2", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Items" },
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_detail", AttributeDisplayName = "Sample Lookup 2", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Details" },
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_parent", AttributeDisplayName = "Sample Attribute 2", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Parents" }
                    }
                },
                new EntityMeta()
                {
                    LogicalName = "sample_child",
                    DisplayName = "Sample Child",
                    Attributes = new List<AttributeMeta>()
                    {
                        new AttributeMeta() { DisplayName = "Sample Attribute 6" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 2" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 3" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 4" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 5" }
                    },
                    OneToManyRelationships = new List<OneToManyRelationshipMeta>()
                    {
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_child", AttributeDisplayName = "Sample Lookup 1", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Children" },
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_item", AttributeDisplayName = "Sample Lookup 2", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Items" },
                        new OneToManyRelationshipMeta() { EntityLogicalName = "sample_detail", AttributeDisplayName = "Sample Lookup 2", AttributeLogicalName = "sample_lookupid", EntityDisplayCollectionName = "Sample Details" }
                    }
                },
                new EntityMeta()
                {
                    LogicalName = "sample_item",
                    DisplayName = "Sample Item",
                    Attributes = new List<AttributeMeta>()
                    {
                        new AttributeMeta() { DisplayName = "Sample Attribute 7" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 8" },
                        new AttributeMeta() { DisplayName = "Sample Lookup 2" }
                    }
                },
                new EntityMeta()
                {
                    LogicalName = "sample_detail",
                    DisplayName = "Sample Detail",
                    Attributes = new List<AttributeMeta>()
                    {
                        new AttributeMeta() { DisplayName = "Sample Attribute 9" },
                        new AttributeMeta() { DisplayName = "Sample Attribute 8" },
                        new AttributeMeta() { DisplayName = "Sample Lookup 2" }
                    }
                }
            };

            // Five sample activities share the same three attributes and have no logical name.
            metadata.Activities = new List<EntityMeta>()
            {
                CreateDummyActivity("Sample Activity 1"),
                CreateDummyActivity("Sample Activity 2"),
                CreateDummyActivity("Sample Activity 3"),
                CreateDummyActivity("Sample Activity 4"),
                CreateDummyActivity("Sample Activity 5")
            };

            // The sample note is built the same way as a sample activity.
            metadata.Note = CreateDummyActivity("Sample Note");

            _metadata = metadata;
            _activitiesConfig = new List<ActivityConfig>();

            // One unselected ActivityConfig per sample activity, matching what
            // RetrieveMetadataRequest_RetrieveCompleted builds from real metadata.
            foreach (var activity in _metadata.Activities)
            {
                _activitiesConfig.Add(new ActivityConfig()
                    {
                        IsSelected = false,
                        Activity = new EntityConfig()
                            {
                                Entity = activity
                            }
                    });
            }

            _entitiesConfig = new List<EntityConfig>();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Stores the given objects by reference, so the caller keeps sharing them. All five must
        /// be non-null for Load and Save to work, since they are filled in place or iterated.
        /// </summary>
        public DataHandler(Metadata metadata, ObservableCollection<ParentItem> parentList, List<EntityConfig> entitiesConfig, List<ActivityConfig> activitiesConfig, List<RecordConfig> recordsConfig)
        {
            this._metadata = metadata;
            this._parentList = parentList;
            this._entitiesConfig = entitiesConfig;
            this._activitiesConfig = activitiesConfig;
            this._recordsConfig = recordsConfig;
        } 

        /// <summary>
        /// Builds an activity-shaped EntityMeta with only a display name and three sample
        /// attributes.
        /// </summary>
        static EntityMeta CreateDummyActivity(string displayName)
        {
            return new EntityMeta()
            {
                DisplayName = displayName,
                Attributes = new List<AttributeMeta>()
                {
                    new AttributeMeta() { DisplayName = "Sample Attribute 10" },
                    new AttributeMeta() { DisplayName = "Sample Attribute 8" },
                    new AttributeMeta() { DisplayName = "Sample Attribute 11" }
                }
            };
        }

        /// <summary>
        /// Runs when the metadata request ends. It converts the raw entity metadata into the
        /// handler's own EntityMeta lists for ordinary entities, activities and the note entity,
        /// adds an activity config per activity, and then continues the load with QueryForData.
        /// </summary>
        void RetrieveMetadataRequest_RetrieveCompleted(object sender, EventArgs e)
        {
            try
            {
                // The sender is the request created in Load.
                RetrieveMetadataRequest req = sender as RetrieveMetadataRequest;

                // Request errors go to ErrorMessage but do not stop processing; the entities
                // returned are still used.
                if (req.Errors != null && req.Errors.Count > 0)
                {
                    string message = "";
                    foreach (KeyValuePair<string, string> kvp in req.Errors)
                    {
                        // Pairs are joined with " at " after each one, for example two errors
                        // ("a","b") and ("c","d") give "a: b at c: d at ".
                        message += kvp.Key + ": " + kvp.Value + " at ";
                    }
                    ErrorMessage = message;
                }

                List<EntityMetadata> entities = req.Entities;

                //Load meta data
                _metadata.Entities = entities.Where(c => c.IsValidForAdvancedFind == true && c.IsActivity != true).OrderBy(c => c.DisplayName.UserLocalizedLabel.Label).Select(c =>
                    {
                        EntityMeta entity = new EntityMeta();
                        // A missing type code becomes 0, which rules out the stock icon below.
                        entity.ObjectTypeCode = c.ObjectTypeCode ?? 0;
                        entity.DisplayName = c.DisplayName.UserLocalizedLabel.Label;
                        entity.LogicalName = c.LogicalName;
                        // HasActivities and HasNotes are true when some one-to-many relationship
                        // has activitypointer or annotation as its referencing entity.
                        entity.HasActivities = c.OneToManyRelationships.Count(c2 => c2.ReferencingEntity == "activitypointer") > 0;
                        entity.HasNotes = c.OneToManyRelationships.Count(c2 => c2.ReferencingEntity == "annotation") > 0;
                        // True when the entity has a statecode attribute.
                        entity.WithStateCode = c.Attributes.Count(c2 => c2.LogicalName == "statecode") > 0;
                        // Icon choice: a custom icon is its web resource. A system entity with a
                        // positive type code uses the stock icon, for example code 1 gives
                        // "/_imgs/ico_16_1.gif". Anything else uses the default image.
                        entity.ImageUrl = string.IsNullOrWhiteSpace(c.IconSmallName) ?
                            ((c.IsCustomEntity.HasValue && !c.IsCustomEntity.Value && c.ObjectTypeCode.HasValue && c.ObjectTypeCode.Value > 0) ?
                            string.Format("/_imgs/ico_16_{0}.gif", c.ObjectTypeCode) 
                            : DEFAULT_IMAGE_URL)
                            : "/WebResources/" + c.IconSmallName;
                        // The id of the entity's first Read privilege, or the default Guid when it
                        // has none.
                        entity.PrivilegeReadId = c.LogicalName == "placeholder_entity"
                            ? new Guid("00000000-0000-0000-0000-000000000000")
                            : c.Privileges.Where(cd => cd.PrivilegeType == PrivilegeType.Read).Select(cd => cd.PrivilegeId).FirstOrDefault();
                        // Only attributes valid for Advanced Find are kept. Those without a
                        // localized label sort as an empty string, so they come first, and get ""
                        // as display name.
                        entity.Attributes = c.Attributes.Where(c2 => c2.IsValidForAdvancedFind != null && c2.IsValidForAdvancedFind.Value).OrderBy(c2 => (c2.DisplayName == null || c2.DisplayName.UserLocalizedLabel == null) ? "" : c2.DisplayName.UserLocalizedLabel.Label).Select(ca => new AttributeMeta()
                        {
                            DisplayName = (ca.DisplayName == null || ca.DisplayName.UserLocalizedLabel == null) ? "" : ca.DisplayName.UserLocalizedLabel.Label,
                            LogicalName = ca.LogicalName
                        }).ToList();

                        // Relationships valid for Advanced Find are joined against the full
                        // retrieved list rather than the filtered one. A relationship is dropped
                        // when its referencing entity was not retrieved or is an activity, and the
                        // rest are ordered by the child's display name.
                        entity.OneToManyRelationships = c.OneToManyRelationships.Where(c2 => c2.IsValidForAdvancedFind == true)
                            .Join(entities, c2 => c2.ReferencingEntity, c2 => c2.LogicalName, (c3, c4) => new { oneToMany = c3, entity = c4 })
                            .Where(c2 => c2.entity.IsActivity != true).OrderBy(c2 => c2.entity.DisplayName.UserLocalizedLabel.Label).Select(c2 => new OneToManyRelationshipMeta()
                            {
                                EntityLogicalName = c2.entity.LogicalName,
                                EntityDisplayCollectionName = c2.entity.DisplayCollectionName.UserLocalizedLabel.Label,
                                AttributeLogicalName = c2.oneToMany.ReferencingAttribute,
                                AttributeDisplayName = c2.entity.Attributes.Where(c3 => c3.LogicalName == c2.oneToMany.ReferencingAttribute).Select(c3 => (c3.DisplayName == null || c3.DisplayName.UserLocalizedLabel == null) ? "" : c3.DisplayName.UserLocalizedLabel.Label).FirstOrDefault()
                            }).ToList();

                        return entity;
                    }).ToList();

                // Activity entities: valid for Advanced Find with IsActivity true. They get no
                // activity or note flags and no relationships, so they can't be tree nodes.
                _metadata.Activities = req.Entities.Where(c => c.IsValidForAdvancedFind == true && c.IsActivity == true).OrderBy(c => c.DisplayName.UserLocalizedLabel.Label).Select(c =>
                {
                    EntityMeta entity = new EntityMeta();
                    entity.ObjectTypeCode = c.ObjectTypeCode ?? 0;
                    entity.DisplayName = c.DisplayName.UserLocalizedLabel.Label;
                    entity.LogicalName = c.LogicalName;
                    entity.HasActivities = false;
                    entity.HasNotes = false;
                    entity.WithStateCode = c.Attributes.Count(c2 => c2.LogicalName == "statecode") > 0;
                    entity.ImageUrl = string.IsNullOrWhiteSpace(c.IconSmallName) ?
                        ((c.IsCustomEntity.HasValue && !c.IsCustomEntity.Value && c.ObjectTypeCode.HasValue && c.ObjectTypeCode.Value > 0) ?
                        string.Format("/_imgs/ico_16_{0}.gif", c.ObjectTypeCode)
                        : DEFAULT_IMAGE_URL)
                        : "/WebResources/" + c.IconSmallName;
                    // Same Read privilege rule as for ordinary entities.
                    entity.PrivilegeReadId = c.Privileges.Where(cd => cd.PrivilegeType == PrivilegeType.Read).Select(cd => cd.PrivilegeId).FirstOrDefault();
                    entity.Attributes = c.Attributes.Where(c2 => c2.IsValidForAdvancedFind != null && c2.IsValidForAdvancedFind.Value).OrderBy(c2 => (c2.DisplayName == null || c2.DisplayName.UserLocalizedLabel == null) ? "" : c2.DisplayName.UserLocalizedLabel.Label).Select(ca => new AttributeMeta()
                    {
                        DisplayName = (ca.DisplayName == null || ca.DisplayName.UserLocalizedLabel == null) ? "" : ca.DisplayName.UserLocalizedLabel.Label,
                        LogicalName = ca.LogicalName
                    }).ToList();

                    entity.OneToManyRelationships = new List<OneToManyRelationshipMeta>();

                    return entity;
                }).ToList();

                // The note entity is the first retrieved entity named annotation, or null when
                // there is none.
                _metadata.Note = req.Entities.Where(c => c.LogicalName == "annotation").Select(c =>
                {
                    EntityMeta entity = new EntityMeta();
                    entity.ObjectTypeCode = c.ObjectTypeCode ?? 0;
                    entity.DisplayName = c.DisplayName.UserLocalizedLabel.Label;
                    entity.LogicalName = c.LogicalName;
                    entity.HasActivities = false;
                    entity.HasNotes = false;
                    // The note always gets the stock icon path, with no custom or default image
                    // check; a type code of 7 gives "/_imgs/ico_16_7.gif".
                    entity.ImageUrl = string.Format("/_imgs/ico_16_{0}.gif", c.ObjectTypeCode);
                    entity.WithStateCode = c.Attributes.Count(c2 => c2.LogicalName == "statecode") > 0;
                    entity.PrivilegeReadId = c.Privileges.Where(cd => cd.PrivilegeType == PrivilegeType.Read).Select(cd => cd.PrivilegeId).FirstOrDefault();
                    entity.Attributes = c.Attributes.Where(c2 => c2.IsValidForAdvancedFind != null && c2.IsValidForAdvancedFind.Value).OrderBy(c2 => (c2.DisplayName == null || c2.DisplayName.UserLocalizedLabel == null) ? "" : c2.DisplayName.UserLocalizedLabel.Label).Select(ca => new AttributeMeta()
                    {
                        DisplayName = (ca.DisplayName == null || ca.DisplayName.UserLocalizedLabel == null) ? "" : ca.DisplayName.UserLocalizedLabel.Label,
                        LogicalName = ca.LogicalName
                    }).ToList();

                    entity.OneToManyRelationships = new List<OneToManyRelationshipMeta>();

                    return entity;
                }).FirstOrDefault();

                // Each activity starts unselected. QueryForData selects the ones that a stored
                // record lists.
                foreach (var activity in _metadata.Activities)
                {
                    _activitiesConfig.Add(new ActivityConfig()
                        {
                            IsSelected = false,
                            Activity = new EntityConfig()
                                {
                                    Entity = activity
                                }                          
                        });
                }

                // Configuration records can only be matched once _metadata is complete, so they
                // are read only after this point.
                QueryForData();

            }
            catch (Exception ex)
            {
                // Any failure in the conversion, such as an entity without a localized display
                // name, stops the load here and LoadCompleted is not raised.
                ExceptionOccurred(ex);
            }
        }

        /// <summary>
        /// Copies the request's progress text only for changes to its Progress property and ignores
        /// other property names.
        /// </summary>
        void RetrieveMetadata_ProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Progress")
            {
                Progress = ((RetrieveMetadataRequest)sender).Progress;
            }
        }

        /// <summary>
        /// Completes a save started by Save. Both branches clear IsBusy and raise SaveCompleted;
        /// only the failure branch then sets CurrentException.
        /// </summary>
        void SaveRequest_SaveCompleted(object sender, EventArgs e)
        {
            SaveRequest req = sender as SaveRequest;

            // The request's Errors is read without a null check, so it has to be a collection
            // here.
            if (req.Errors.Count == 0)
            {                           
                Progress = "Save Completed";
                IsBusy = false;
                OnSaveCompleted();
            }
            else
            {
                // The same "key: value at " joining as for metadata errors is used for the
                // exception message.
                string message="";
                Progress = "Save Failed";
                IsBusy = false;                             
                // SaveCompleted is raised before CurrentException is set, so its handlers run
                // before the failure is reported.
                OnSaveCompleted();
                foreach (KeyValuePair<string, string> kvp in req.Errors)
                {
                    message += kvp.Key + ": " + kvp.Value + " at ";
                }      
                ExceptionOccurred(new Exception(message));
            }
        }

        /// <summary>
        /// Reads every configuration record whose name starts with "view_" and turns each into a
        /// RecordConfig. Valid ones also become a ParentItem tree plus entity and activity
        /// settings. When no records exist, it creates the defaults and runs again once that is
        /// done.
        /// </summary>
        void QueryForData()
        {
            try
            {
                Progress = "Loading Configurations";
                //Query out our data
                QueryExpression query = new QueryExpression();
                query.EntityName = "configuration";
                query.ColumnSet = new ColumnSet()
                {
                    Columns = new ObservableCollection<string>()
                    {
                        "name",
                        "value"
                    }
                };
                query.Criteria = new FilterExpression()
                {
                    Conditions = new ObservableCollection<ConditionExpression>()
                    {                        
                         new ConditionExpression()
                         {
                            // Only names beginning with "view_" are read; the entity name is taken
                            // from the rest of the name further on.
                            AttributeName = "name",
                            Operator = ConditionOperator.BeginsWith,
                            Values = new ObservableCollection<object>(){ "view_" }
                        }
                        
                    }
                };
                // Records come in descending name order, and the order in which they are parsed
                // decides which one sets the shared activity settings last.
                query.Orders = new ObservableCollection<OrderExpression>()
                {
                   new OrderExpression()
                   {
                      AttributeName = "name",
                      OrderType = OrderType.Descending
                   }
                };

                IOrganizationService service = ServiceUtility.GetSoapService();
                // The service is passed as async state and read back in the callback to end the
                // call.
                service.BeginRetrieveMultiple(query, cb =>
                {
                    try
                    {
                        IOrganizationService svc = cb.AsyncState as IOrganizationService;
                        EntityCollection data = svc.EndRetrieveMultiple(cb);

                        // The parsing touches the bound collections and raises property
                        // notifications, so it is posted to the UI dispatcher instead of running
                        // in the service callback.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                // A null or empty result means there are no configuration records
                                // yet.
                                if (data == null || data.Entities.Count() == 0)
                                {
                                    //Not Found Create It
                                    Progress = "Creating Default Configuration";
                                    CreateDefaultConfigRequest req = new CreateDefaultConfigRequest(GetDefaultConfig());
                                    // Once the defaults are written, the query is run again, and
                                    // that second pass finishes the load and raises LoadCompleted.
                                    req.CreateCompleted += (c, args) => { QueryForData(); };
                                    req.Create();
                                    // This pass ends here without clearing IsBusy or raising
                                    // LoadCompleted.
                                    return;
                                }

                                foreach (var configEntity in data.Entities)
                                {
                                    string entityName = configEntity.GetAttributeValue<string>("name");
                                    string xml = configEntity.GetAttributeValue<string>("value");

                                    RecordConfig config = new RecordConfig()
                                        {
                                            Id = configEntity.Id,
                                            Name = entityName,
                                            Value = xml
                                        };

                                    // A record with a blank name or value can't be parsed, so it
                                    // is kept only to be deleted.
                                    bool isValid = !string.IsNullOrWhiteSpace(entityName) && !string.IsNullOrWhiteSpace(xml);

                                    if (!isValid)
                                    {
                                        config.Flag = RecordConfigFlag.Delete;
                                    }
                                    else
                                    {
                                        // Every name here begins with the five characters "view_",
                                        // so Substring(5) gives the entity logical name, for
                                        // example "view_account" gives "account".
                                        var em = _metadata.Entities.Where(ce => ce.LogicalName == entityName.Substring(5)).FirstOrDefault();

                                        // Records for entities missing from the loaded metadata
                                        // are flagged for deletion.
                                        if (em == null)
                                        {
                                            config.Flag = RecordConfigFlag.Delete;
                                        }
                                        else
                                        {                                        
                                            Progress = "Loading Configuration for " + em.DisplayName + "...";
                                            try
                                            {
                                                // A parse failure, or any missing element or
                                                // attribute read below, lands in the catch further
                                                // down and flags the record Delete.
                                                XDocument doc = XDocument.Parse(xml);                                            

                                                var parentItem = new ParentItem()
                                                    {
                                                        EntityMeta = em
                                                    };

                                                config.ParentItem = parentItem;

                                                _parentList.Add(parentItem);
                                                // The parent is added to the list before its
                                                // children are parsed. If parsing throws, the parent
                                                // is taken out of the list again as its record is
                                                // flagged Delete.
                                                AddChildItems(parentItem,doc.Root.Element("Items"));

                                                // If an earlier record already created this entity's
                                                // config, that entry is reused and overwritten.
                                                var eConfig = _entitiesConfig.Where(ce => ce.Entity.Equals(em)).FirstOrDefault();

                                                if (eConfig == null)
                                                {
                                                    eConfig = new EntityConfig();
                                                    _entitiesConfig.Add(eConfig);
                                                }

                                                eConfig.Entity = em;
                                                // Only the exact text "1" turns a flag on; any other
                                                // value turns it off. A missing attribute throws and
                                                // flags the record Delete.
                                                eConfig.RollupActivities = doc.Root.Attribute("rollupactivities").Value.Equals("1");
                                                eConfig.IncludeNotes = doc.Root.Attribute("includenotes").Value.Equals("1");


                                                //Add child config
                                                var children = doc.Root.Element("children");
                                                if (children != null)
                                                {
                                                    // Child entries naming an entity that is not in the
                                                    // metadata are skipped. Each child entity's single
                                                    // shared config takes the name and detail attributes
                                                    // of the last entry parsed for it.
                                                    foreach (var c in children.Elements("child"))
                                                    {
                                                        var childEntity = c.Attribute("name").Value;

                                                        var childMeta = _metadata.Entities.Where(ce => ce.LogicalName == childEntity).FirstOrDefault();
                                                        if (childMeta != null)
                                                        {
                                                            var childConfig = _entitiesConfig.Where(ce => ce.Entity.Equals(childMeta)).FirstOrDefault();
                                                            if (childConfig == null)
                                                            {
                                                                childConfig = new EntityConfig();
                                                                _entitiesConfig.Add(childConfig);
                                                            }

                                                            childConfig.Entity = childMeta;
                                                            // Null when the stored attribute name does not match
                                                            // one of the child's Advanced Find attributes.
                                                            childConfig.NameAttribute = childMeta.Attributes.Where(ce => ce.LogicalName == c.Attribute("nameattribute").Value).FirstOrDefault();
                                                            childConfig.DetailAttribute = childMeta.Attributes.Where(ce => ce.LogicalName == c.Attribute("detailattribute").Value).FirstOrDefault();
                                                        }
                                                    }
                                                }

                                                //Add Activity config
                                                var activities = doc.Root.Element("rollupactivities");
                                                if (activities != null)
                                                {
                                                    foreach (var a in activities.Elements("child"))
                                                    {
                                                        var activityEntity = a.Attribute("name").Value;

                                                        // Only activities known from metadata are matched;
                                                        // others are skipped silently.
                                                        var activityMeta = _metadata.Activities.Where(ce => ce.LogicalName == activityEntity).FirstOrDefault();
                                                        if (activityMeta != null)
                                                        {
                                                            // Activity configs are shared by every record. A
                                                            // record that lists an activity selects it for all
                                                            // parents, and its attribute choices overwrite those
                                                            // of records parsed earlier.
                                                            var activityConfig = _activitiesConfig.Where(ac => ac.Activity.Entity.Equals(activityMeta)).FirstOrDefault();
                                                            if (activityConfig != null)
                                                            {
                                                                activityConfig.IsSelected = true;
                                                                activityConfig.Activity.NameAttribute = activityMeta.Attributes.Where(ce => ce.LogicalName == a.Attribute("nameattribute").Value).FirstOrDefault();
                                                                activityConfig.Activity.DetailAttribute = activityMeta.Attributes.Where(ce => ce.LogicalName == a.Attribute("detailattribute").Value).FirstOrDefault();
                                                            }
                                                        }
                                                    }
                                                }

                                            }
                                            catch (Exception exc)
                                            {
                                                //Bad XML Deletem
                                                config.Flag = RecordConfigFlag.Delete;                                            
                                                _parentList.Remove(config.ParentItem);
                                            }
                                        }
                                    }
                                    // Every record is kept, whatever its flag, so Save can later
                                    // send deletions for the invalid ones.
                                    _recordsConfig.Add(config);
                                }

                                //Clean Up BL Order
                                var pList = _parentList.OrderBy(c => c.EntityMeta.DisplayName);
                                // OrderBy buffers and sorts the whole collection on its first
                                // MoveNext, so moving items afterwards does not disturb the loop.
                                // Moving each item to the end in sorted order leaves the same
                                // collection instance sorted, for example C,A,B goes to C,B,A,
                                // then C,A,B, then A,B,C.
                                foreach (ParentItem p in pList)
                                {
                                    _parentList.Remove(p);
                                    _parentList.Add(p);
                                }

                                Progress = "Data Loaded";
                                IsBusy = false;
                                // Raised only here, after IsBusy is cleared and all records are in
                                // place.
                                OnLoadCompleted();
                            }
                            catch (Exception loadEx)
                            {
                                ExceptionOccurred(loadEx);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Failures from EndRetrieveMultiple are caught here, outside the
                        // dispatcher call.
                        ExceptionOccurred(ex);
                    }
                }, service);
            }
            catch (Exception exc)
            {
                ExceptionOccurred(exc);
            }
        }

        /// <summary>
        /// Rebuilds the tree under parent from the oneToMany elements of children, recursing into
        /// each child's displayConfigurations. A null element means there are no children.
        /// </summary>
        void AddChildItems(INodeItem parent, XElement children)
        {
            if (children != null)
            {
                // The tree as ParentItem.ToXmlChildren and ChildItem.ToXml write it.
                foreach (XElement child in children.Elements("oneToMany"))
                {
                    // Both attributes are required; a missing one throws, which makes QueryForData
                    // flag the record Delete.
                    string childName = child.Attribute("entityName").Value;
                    string refAttrib = child.Attribute("lookupName").Value;

                    // An entry is kept only when its entity exists in the metadata and the
                    // parent's entity has a relationship to it through the same lookup. Otherwise
                    // that entry and its whole subtree are skipped.
                    var childEntity = _metadata.Entities.Where(c => c.LogicalName == childName).FirstOrDefault();

                    if (childEntity != null)
                    {
                        var otom = parent.EntityMeta.OneToManyRelationships.Where(c => c.EntityLogicalName == childName && c.AttributeLogicalName == refAttrib).FirstOrDefault();

                        if (otom != null)
                        {
                            var childItem = new ChildItem()
                            {
                                Parent = parent,
                                EntityMeta = childEntity,
                                OneToManyRelationshipMeta = otom
                            };

                            // The child is attached before its own children are read, so each
                            // level is filled in depth-first order.
                            parent.Children.Add(childItem);

                            AddChildItems(childItem, child.Element("displayConfigurations"));         
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one layout element for a parent: its rollup and notes flags, the raw child tree,
        /// a children list of settings for every distinct entity in the tree, the selected
        /// activities when rollup is on, and the note entity when notes are on.
        /// </summary>
        string GenerateXml(ParentItem parent)
        {
            // First throws when the parent's entity has no EntityConfig; Save catches that and
            // reports it through CurrentException.
            EntityConfig eConfig = _entitiesConfig.First(c => c.Entity.Equals(parent.EntityMeta));

            StringBuilder sb = new StringBuilder();
            // Fragment output with no declaration makes the result just the layout element, the
            // same form as the stored values it is compared with in Save.
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                OmitXmlDeclaration = true
            };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("layout");
                writer.WriteAttributeString("name", parent.EntityMeta.LogicalName);
                writer.WriteAttributeString("rollupactivities", eConfig.RollupActivities ? "1" : "0");
                writer.WriteAttributeString("includenotes", eConfig.IncludeNotes ? "1" : "0");

                // An empty string means the tree has no children; then neither the raw child XML
                // nor the children list is written.
                string children = parent.ToXmlChildren();

                if (children != "")
                {
                    // Written as-is without escaping, so ToXmlChildren must return well-formed
                    // XML; QueryForData reads it back from the Items element.
                    writer.WriteRaw(children);

                    List<EntityMeta> childEntities = new List<EntityMeta>();
                    // Collects each entity in the tree once, in depth-first order of first
                    // appearance.
                    AddEntityConfigsFromChild(parent, childEntities);

                    writer.WriteStartElement("children");

                    foreach (EntityMeta cem in childEntities)
                    {
                        // Each child entity needs its own EntityConfig, or First throws.
                        EntityConfig ce = _entitiesConfig.First(c => c.Entity.Equals(cem));

                        writer.WriteStartElement("child");
                        writer.WriteAttributeString("name", cem.LogicalName);
                        writer.WriteAttributeString("viewname", cem.DisplayName);
                        writer.WriteAttributeString("typecode", cem.ObjectTypeCode.ToString());
                        // An unset name or detail attribute is written as an empty string.
                        writer.WriteAttributeString("nameattribute", ce.NameAttribute == null ? "" : ce.NameAttribute.LogicalName);
                        writer.WriteAttributeString("detailattribute", ce.DetailAttribute == null ? "" : ce.DetailAttribute.LogicalName);
                        writer.WriteAttributeString("imageurl", cem.ImageUrl == null ? "" : cem.ImageUrl);
                        writer.WriteAttributeString("privilegereadid", cem.PrivilegeReadId.ToString());
                        writer.WriteAttributeString("withstatecode", cem.WithStateCode ? "1" : "0");
                        // Each child entry repeats the parent's rollup flag, not any setting of
                        // the child's own config.
                        writer.WriteAttributeString("rollupactivities", eConfig.RollupActivities ? "1" : "0");

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // The activity list comes from the shared _activitiesConfig, so every parent that
                // rolls up activities writes the same selected set. With none selected the element
                // is left out.
                if (eConfig.RollupActivities)
                {
                    //Add Activity
                    var actEntities = _activitiesConfig.Where(ac => ac.IsSelected).Select(ac => ac.Activity).ToList<EntityConfig>();

                    if (actEntities.Count > 0)
                    {
                        writer.WriteStartElement("rollupactivities");
                        foreach (EntityConfig ce in actEntities)
                        {
                            writer.WriteStartElement("child");
                            writer.WriteAttributeString("name", ce.Entity.LogicalName);
                            writer.WriteAttributeString("viewname", ce.Entity.DisplayName);
                            writer.WriteAttributeString("typecode", ce.Entity.ObjectTypeCode.ToString());
                            writer.WriteAttributeString("nameattribute", ce.NameAttribute == null ? "" : ce.NameAttribute.LogicalName);
                            writer.WriteAttributeString("detailattribute", ce.DetailAttribute == null ? "" : ce.DetailAttribute.LogicalName);
                            writer.WriteAttributeString("imageurl", ce.Entity.ImageUrl == null ? "" : ce.Entity.ImageUrl);
                            writer.WriteAttributeString("privilegereadid", ce.Entity.PrivilegeReadId.ToString());
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                }

                // Relies on _metadata.Note, which Load sets from the annotation entity; the note
                // always uses the subject and notetext attributes.
                if (eConfig.IncludeNotes)
                {
                    writer.WriteStartElement("includenotes");
                    writer.WriteStartElement("child");
                    writer.WriteAttributeString("name", _metadata.Note.LogicalName);
                    writer.WriteAttributeString("viewname", _metadata.Note.DisplayName);
                    writer.WriteAttributeString("typecode", _metadata.Note.ObjectTypeCode.ToString());
                    writer.WriteAttributeString("nameattribute", "subject");
                    writer.WriteAttributeString("detailattribute", "notetext");
                    // The icon path is rebuilt from the type code in the same format Load gives
                    // the note's ImageUrl.
                    writer.WriteAttributeString("imageurl", "/_imgs/ico_16_" + _metadata.Note.ObjectTypeCode + ".gif");
                    writer.WriteAttributeString("privilegereadid", _metadata.Note.PrivilegeReadId.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                // Pushes any buffered output into sb; the writer is closed when the using block
                // ends, before sb is read.
                writer.Flush();

            }

            return sb.ToString();            
        }

        /// <summary>
        /// Adds the EntityMeta of every descendant of parent to entities, skipping ones already
        /// present, in pre-order. For a parent with child A (which has child B) and child C (which
        /// has child A), the result is A, B, C.
        /// </summary>
        void AddEntityConfigsFromChild(INodeItem parent, List<EntityMeta> entities)
        {
            // Nodes with no children list end the recursion.
            if (parent == null || parent.Children == null)
            {
                return;
            }
            foreach (var child in parent.Children)
            {
                // Contains relies on EntityMeta equality, the same test used to find EntityConfig
                // entries.
                if (!entities.Contains(child.EntityMeta))
                {
                    entities.Add(child.EntityMeta);
                }
                AddEntityConfigsFromChild(child, entities);
            }
        }

        void OnLoadCompleted()
        {
            if (LoadCompleted != null)
            {
                LoadCompleted(this, new System.EventArgs());
            }
        }

        void OnSaveCompleted()
        {
            if (SaveCompleted != null)
            {
                SaveCompleted(this, new System.EventArgs());
            }
        }

        /// <summary>
        /// The single exit for caught exceptions: it clears IsBusy so the view is no longer
        /// blocked, and publishes the exception through CurrentException's change notification.
        /// </summary>
        void ExceptionOccurred(Exception ex)
        {
            IsBusy = false;
            CurrentException = ex;
        }

        #endregion
    }
}
