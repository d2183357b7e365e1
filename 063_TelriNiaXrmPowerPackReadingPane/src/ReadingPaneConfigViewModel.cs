/*
 * Backs a reading pane settings screen against the organization service. It lists entities that
 * are valid for Advanced Find, loads each entity's attributes on demand, and keeps one
 * RPConfigObject per entity logical name in a dictionary. That dictionary is filled from an XML
 * string stored in one record of a configuration entity, and it is written back as XML on save.
 * Each service call is begun asynchronously, and its callback ends the call off the UI thread and
 * posts changes to bound state through Deployment.Current.Dispatcher. Processing is set when an
 * entity, attribute or save request starts, and it is cleared by the callback that ends the chain
 * or by ExceptionHandler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TelriNia.Xrm.OrganizationService;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using DynamixCRM.DataObjects.ReadingPane;
using TelriNia.Xrm.PowerPack;
using System.Windows.Threading;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// Callers must pass the ConfigurationEntity whose EntityName, POName, PONameValue, POValue and
    /// IdAttribute locate the stored configuration record. Listeners can subscribe to ConfigLoaded,
    /// ViewModelMessage and PropertyChanged.
    /// </summary>
    public class ReadingPaneConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Private so the view model cannot be built without a ConfigurationEntity, which every
        /// query and save reads.
        /// </summary>
        private ReadingPaneConfigViewModel() { }

        public ReadingPaneConfigViewModel(ConfigurationEntity configuration)
        {
            _configuration = configuration;
        }
        
        #region members
        private ConfigurationEntity _configuration;
        private bool _processing = false;
        /// <summary>
        /// Changed only by EntitesCallBack on the dispatcher thread and never cleared there, so a
        /// second LoadEntities call appends the whole sorted list again after the entries already
        /// present.
        /// </summary>
        private ObservableCollection<RPEntity> _entities = new ObservableCollection<RPEntity>();
        /// <summary>
        /// The same List instance is cleared and refilled, not replaced. List raises no collection
        /// events, so each refill has to be followed by RaisePropertyChanged("Attributes").
        /// </summary>
        private List<RPAttribute> _attributes = new List<RPAttribute>();
        private RPEntity _selectedEntity = null;
        private RPConfigObject _entityConfig = new RPConfigObject();
        /// <summary>
        /// XML built by the latest SaveConfig. RetrieveMultipleCallback reads it once the save
        /// query returns, so it must be set before that query is begun.
        /// </summary>
        private String _configXml = null;
        /// <summary>
        /// One config per entity logical name. Keys become XML element names on save and are taken
        /// from element names on load.
        /// </summary>
        private Dictionary<String, RPConfigObject> _entityToConfigDict = new Dictionary<string, RPConfigObject>();
        /// <summary>
        /// Optional filter for LoadEntities. Null or empty lets every entity through. Otherwise
        /// only the logical names listed here pass, and the Image of a listed entry is carried
        /// over.
        /// </summary>
        private List<RPEntity> _entitiesToLoad = null;
        #endregion members

        #region properties
        public bool Processing
        {
            get { return _processing; }
            set
            {
                _processing = value;
                RaisePropertyChanged("Processing");
            }
        }

        /// <summary>
        /// Order matters here. SetCurrentConfig runs first, so CurrentConfig already matches the
        /// new entity when LoadAttributes starts, and SelectedEntity itself is announced last.
        /// </summary>
        public RPEntity SelectedEntity
        {
            get { return _selectedEntity; }
            set
            {
                _selectedEntity = value;
                SetCurrentConfig();
                LoadAttributes();
                RaisePropertyChanged("SelectedEntity");
            }
        }

        public RPConfigObject CurrentConfig
        {
            get { return _entityConfig; }
            set
            {
                _entityConfig = value;
                RaisePropertyChanged("CurrentConfig");
            }
        }

        public List<RPEntity> EntitiesToLoad
        {
            get { return _entitiesToLoad; }
            set
            {
                _entitiesToLoad = value;
                RaisePropertyChanged("EntitiesToLoad");
            }
        }

        public ObservableCollection<RPEntity> Entities
        {
            get { return _entities; }
            set
            {
                _entities = value;
                RaisePropertyChanged("Entities");
            }
        }

        public List<RPAttribute> Attributes
        {
            get { return _attributes; }
            set
            {
                _attributes = value;
                RaisePropertyChanged("Attributes");
            }
        }

        /// <summary>
        /// Read-only, and null until SaveConfig has run once.
        /// </summary>
        public String ConfigXml
        {
            get { return _configXml; }
        }

        /// <summary>
        /// Hands out the live dictionary, not a copy, so a caller's edits change what the next
        /// SaveConfig writes.
        /// </summary>
        public Dictionary<String, RPConfigObject> EntityReadingPaneConfig
        {
            get { return _entityToConfigDict; }
        }
        #endregion properties

        #region public methods
        /// <summary>
        /// Requests entity-level metadata only, without attributes. Processing stays true until
        /// EntitesCallBack or ExceptionHandler clears it on the dispatcher.
        /// </summary>
        public void LoadEntities()
        {
            try
            {
                Processing = true;

                OrganizationRequest req = new OrganizationRequest();
                req.RequestName = "RetrieveAllEntities";
                req["EntityFilters"] = EntityFilters.Entity;
                req["RetrieveAsIfPublished"] = false;                

                var organizationService = ServiceUtility.GetSoapService();
                // The service is passed as the async state so the callback can call EndExecute on
                // the same instance.
                organizationService.BeginExecute(req, EntitesCallBack, organizationService);
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Serves the selected entity's cached Attributes when that list is non-empty. Otherwise it
        /// sends a RetrieveEntity request, and AttributesCallBack fills both the visible list and
        /// the entity's cache from the reply.
        /// </summary>
        public void LoadAttributes()
        {
            try
            {
                Processing = true;
                _attributes.Clear();

                // With no selection the cleared list is left as it is, and no request is made.
                if (_selectedEntity == null) 
                {
                    Processing = false;
                    return;
                }

                // An entity filled by an earlier AttributesCallBack is served without a service
                // call. An entity whose metadata has no Advanced Find attributes keeps an empty
                // cache, so it is requested again each time it is selected.
                if (_selectedEntity.Attributes.Count > 0)
                {
                    foreach (RPAttribute att in _selectedEntity.Attributes)
                        _attributes.Add(att);

                    RaisePropertyChanged("Attributes");

                    Processing = false;
                    return;
                }

                OrganizationRequest req = new OrganizationRequest();
                req.RequestName = "RetrieveEntity";
                req["EntityFilters"] = EntityFilters.Attributes;
                req["LogicalName"] = _selectedEntity.LogicalName;
                req["MetadataId"] = default(Guid);
                req["RetrieveAsIfPublished"] = false;

                var organizationService = ServiceUtility.GetSoapService();
                organizationService.BeginExecute(req, AttributesCallBack, organizationService);
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Every entity selected even once gets a dictionary entry, a new empty RPConfigObject if
        /// nothing was loaded for it. Example: selecting contact with no stored config adds
        /// contact, and the next SaveConfig writes a contact element with empty subject, title and
        /// description.
        /// </summary>
        public void SetCurrentConfig()
        {
            if (_selectedEntity == null)
            {
                CurrentConfig = null;
            }
            else if (_entityToConfigDict.ContainsKey(_selectedEntity.LogicalName))
            {
                CurrentConfig = _entityToConfigDict[_selectedEntity.LogicalName];
            }
            else
            {
                CurrentConfig = new RPConfigObject();
                _entityToConfigDict.Add(_selectedEntity.LogicalName, CurrentConfig);
            }
        }

        /// <summary>
        /// Finds the stored record: records of _configuration.EntityName whose POName field equals
        /// PONameValue, fetching only the POValue column, ordered by IdAttribute descending so
        /// LoadResultCallBack takes the first one. Processing is not set here.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                QueryByAttribute queryByAttribute = new QueryByAttribute();
                queryByAttribute.EntityName = this._configuration.EntityName;
                queryByAttribute.ColumnSet = new ColumnSet()
                {
                    Columns = new ObservableCollection<string>() { _configuration.POValue }
                };
                queryByAttribute.Attributes = new ObservableCollection<string>() { _configuration.POName };
                queryByAttribute.Values = new ObservableCollection<object>() { _configuration.PONameValue };
                queryByAttribute.Orders = new ObservableCollection<OrderExpression>()
                {
                    new OrderExpression()
                    {
                        AttributeName = _configuration.IdAttribute,
                        OrderType = OrderType.Descending
                    }
                };

                var organizationService = ServiceUtility.GetSoapService();
                organizationService.BeginRetrieveMultiple(queryByAttribute, LoadResultCallBack, organizationService);

            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Parses caller-supplied XML synchronously into the dictionary. Unlike the service
        /// overload, it neither refreshes CurrentConfig nor raises ConfigLoaded.
        /// </summary>
        public void LoadConfig(string configXml)
        {
            try
            {
                TransformConfigFromXml(configXml);
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Serializes the dictionary first, then runs the same lookup as LoadConfig, and
        /// RetrieveMultipleCallback updates or creates the record. For Subject, RegardingTitle and
        /// Description only the first item's Name is kept.
        /// </summary>
        public void SaveConfig()
        {
            Processing = true;
            StringBuilder sb = new StringBuilder();
            // A fragment writer with no XML declaration, so _configXml begins directly at the
            // ReadingPaneConfiguration element.
            XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true });
            w.WriteStartElement("ReadingPaneConfiguration");

            foreach (System.Collections.Generic.KeyValuePair<String, RPConfigObject> pair in _entityToConfigDict)
            {
                // A null or empty Subject, RegardingTitle or Description is written as an empty
                // element, which TransformConfigFromXml reads back as not set.
                String subject = "", title = "", desc = "";
                RPConfigObject current = pair.Value;
                Boolean appendNote = current.AppendNote;
                
                if (current.Subject != null && current.Subject.Count > 0)
                {
                    subject = current.Subject[0].Name;
                }
                if (current.RegardingTitle != null && current.RegardingTitle.Count > 0) title = current.RegardingTitle[0].Name;
                if (current.Description != null && current.Description.Count > 0) desc = current.Description[0].Name;
                appendNote = current.AppendNote;

                // Example: key account with Subject[0].Name "name", AppendNote true and one
                // attribute with Label "Phone" and Name "telephone1". This writes an account
                // element holding subject "name", empty title and description, appendNote "true",
                // and an attribute element with label "Phone" and text "telephone1".
                w.WriteStartElement(pair.Key);
                w.WriteStartElement("subject");
                w.WriteString(subject);
                w.WriteEndElement();
                w.WriteStartElement("title");
                w.WriteString(title);
                w.WriteEndElement();
                w.WriteStartElement("description");
                w.WriteString(desc);
                w.WriteEndElement();
                w.WriteStartElement("appendNote");
                // WriteValue writes a bool as lowercase "true" or "false", which
                // TransformConfigFromXml matches after ToLower.
                w.WriteValue(appendNote);
                w.WriteEndElement();

                // An empty attribute list writes no attributes element, so on load the Attributes
                // property of that config is left unassigned rather than set to an empty
                // collection.
                if (current.Attributes != null && current.Attributes.Count > 0)
                {
                    w.WriteStartElement("attributes");
                    foreach (RPAttribute att in current.Attributes)
                    {
                        w.WriteStartElement("attribute");
                        w.WriteAttributeString("label", att.Label);
                        w.WriteString(att.Name);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            w.WriteEndElement();
            // Flush pushes any buffered output into sb before it is read; the writer is not
            // closed.
            w.Flush();

            _configXml = sb.ToString();

            try
            {
                QueryByAttribute queryByAttribute = new QueryByAttribute();
                queryByAttribute.EntityName = this._configuration.EntityName;
                queryByAttribute.ColumnSet = new ColumnSet()
                {
                    Columns = new ObservableCollection<string>() { _configuration.POValue }
                };
                queryByAttribute.Attributes = new ObservableCollection<string>() { _configuration.POName };
                queryByAttribute.Values = new ObservableCollection<object>() { _configuration.PONameValue };
                queryByAttribute.Orders = new ObservableCollection<OrderExpression>() { new OrderExpression() { AttributeName = _configuration.IdAttribute, OrderType = OrderType.Descending } };

                var organizationService = ServiceUtility.GetSoapService();
                organizationService.BeginRetrieveMultiple(queryByAttribute, RetrieveMultipleCallback, organizationService);

            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Adopts the caller's dictionary itself, without copying it, so later edits through either
        /// reference are shared, and then saves it.
        /// </summary>
        public void SaveConfig(Dictionary<String, RPConfigObject> readingPaneConfig)
        {
            _entityToConfigDict = readingPaneConfig;
            SaveConfig();
        }
        #endregion public methods

        #region async methods
        /// <summary>
        /// Filtering and sorting run on the callback thread. Only the finished list is handed to
        /// the dispatcher, so Entities changes on the UI thread alone.
        /// </summary>
        private void EntitesCallBack(IAsyncResult result)
        {
            try
            {
                List<RPEntity> rpEntities = new List<RPEntity>();

                var response = ((IOrganizationService)result.AsyncState).EndExecute(result);
                var entities = (ObservableCollection<EntityMetadata>)response["EntityMetadata"];
                foreach (var entityMetadata in entities)
                {
                    Boolean inInitialConfig = false;
                    String img = null;
                    // Example: with EntitiesToLoad holding account (with an Image) and contact,
                    // only those two logical names pass. If one name is listed twice, the later
                    // entry's Image wins.
                    if (_entitiesToLoad != null && _entitiesToLoad.Count > 0)
                    {
                        foreach (RPEntity rpe in _entitiesToLoad)
                        {
                            if (rpe.LogicalName.Equals(entityMetadata.LogicalName))
                            {
                                inInitialConfig = true;
                                img = rpe.Image;
                            }
                        }
                    }
                    else
                    {
                        inInitialConfig = true;
                    }
                    // A listed entity is still dropped unless its metadata marks it valid for
                    // Advanced Find, and a null flag counts as false.
                    if (inInitialConfig && entityMetadata.IsValidForAdvancedFind != null && entityMetadata.IsValidForAdvancedFind.Value)
                    {
                        // Attributes starts empty, which LoadAttributes reads as not yet fetched.
                        RPEntity current = new RPEntity()
                        {
                            LogicalName = entityMetadata.LogicalName,
                            DisplayName = entityMetadata.DisplayName.UserLocalizedLabel.Label,
                            SchemaName = entityMetadata.SchemaName,
                            Attributes = new List<RPAttribute>()
                        };
                        if (!String.IsNullOrEmpty(img))
                        {
                            current.Image = img;
                        }
                        rpEntities.Add(current);
                    }
                }

                rpEntities = rpEntities.OrderBy(rp => rp.DisplayName).ToList();

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    foreach (RPEntity rpEntity in rpEntities)
                    {
                        Entities.Add(rpEntity);
                    }
                    Processing = false;
                });
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        private void AttributesCallBack(IAsyncResult result)
        {
            try
            {
                var response = ((IOrganizationService)result.AsyncState).EndExecute(result);
                EntityMetadata entityMetadata = (EntityMetadata)response["EntityMetadata"];
                // The query is deferred, so filtering, sorting and conversion run inside the
                // dispatcher lambda on the UI thread. An attribute without a label is shown and
                // sorted under its logical name.
                var attributes = from att in entityMetadata.Attributes where att.IsValidForAdvancedFind != null && att.IsValidForAdvancedFind.Value select attAsRPAttribute(att) into rpAtt orderby rpAtt.DisplayName select rpAtt;

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // The selection can change while the request is out. Example: select account,
                    // then contact before account's reply arrives. Here target is account's entry
                    // in Entities and shown is false, so the attributes are cached on account but
                    // not put in the visible list.
                    RPEntity target = _selectedEntity != null && _selectedEntity.LogicalName == entityMetadata.LogicalName ? _selectedEntity : Entities.FirstOrDefault(e => e.LogicalName == entityMetadata.LogicalName);
                    bool shown = target != null && target == _selectedEntity;
                    foreach (RPAttribute att in attributes)
                    {
                        if (shown) _attributes.Add(att);
                        // When the target is the selected entity, the same RPAttribute objects go
                        // into both the visible list and the cache.
                        if (target != null) target.Attributes.Add(att);
                    }
                    if (shown) RaisePropertyChanged("Attributes");
                    Processing = false;
                });
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Reads only the first record in descending IdAttribute order. With no record the
        /// dictionary is left unchanged, and ConfigLoaded is still raised.
        /// </summary>
        void LoadResultCallBack(IAsyncResult result)
        {
            EntityCollection results;
            Entity entity;
            string configXml;
            try
            {
                results = ((IOrganizationService)result.AsyncState).EndRetrieveMultiple(result);
                if (results.Entities.Count > 0)
                {
                    entity = results.Entities[0];
                    configXml = entity.GetAttributeValue<string>(_configuration.POValue);
                    // The parse runs on the callback thread and replaces dictionary entries that
                    // CurrentConfig may still point to. SetCurrentConfig is therefore queued so
                    // the selected entity picks up its newly parsed object.
                    TransformConfigFromXml(configXml);
                    Deployment.Current.Dispatcher.BeginInvoke(() => SetCurrentConfig());
                }

                if (ConfigLoaded != null)
                {
                    // Queued after SetCurrentConfig, so handlers run once CurrentConfig has been
                    // refreshed.
                    Deployment.Current.Dispatcher.BeginInvoke(() => ConfigLoaded(this));
                }

            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
                // Raised on a failed load as well, so listeners are not left waiting.
                if (ConfigLoaded != null) Deployment.Current.Dispatcher.BeginInvoke(() => ConfigLoaded(this));
            }
        }

        /// <summary>
        /// Updates the first matching record's POValue with _configXml. With no match, it creates a
        /// record whose POName holds PONameValue, so the next LoadConfig query finds it.
        /// </summary>
        void RetrieveMultipleCallback(IAsyncResult result)
        {
            try
            {
                IOrganizationService service = (IOrganizationService)result.AsyncState;
                EntityCollection configurations = service.EndRetrieveMultiple(result);

                if (configurations.Entities.Count > 0)
                {
                    var config = configurations.Entities[0];

                    config[_configuration.POValue] = _configXml;

                    service.BeginUpdate(config, UpdateCallBack, service);
                }
                else
                {
                    var config = new Entity()
                    {
                        LogicalName = _configuration.EntityName,
                        Attributes = new TelriNia.Xrm.OrganizationService.AttributeCollection()
                        {
                            new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() { Key = _configuration.POName, Value = _configuration.PONameValue },
                            new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() { Key = _configuration.POValue, Value = _configXml }
                        }
                    };
                    service.BeginCreate(config, CreateCallback, service);
                }

            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Final step of a save that created a record. A failed create goes through
        /// ExceptionHandler, which clears Processing as well.
        /// </summary>
        private void CreateCallback(IAsyncResult result)
        {
            try
            {
                ((IOrganizationService)result.AsyncState).EndCreate(result);
                Deployment.Current.Dispatcher.BeginInvoke(() => { Processing = false; });
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Final step of a save that updated an existing record. Processing is cleared on the
        /// dispatcher whether EndUpdate succeeds or throws.
        /// </summary>
        private void UpdateCallBack(IAsyncResult result)
        {
            try
            {
                var organizationService = ((IOrganizationService)result.AsyncState);

                organizationService.EndUpdate(result);
                Deployment.Current.Dispatcher.BeginInvoke(() => { Processing = false; });
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }
        #endregion async methods

        #region private methods

        /// <summary>
        /// Each child of the root is one entity config keyed by its element name. Subject, title
        /// and description become single-item lists whose DisplayName and Name both hold the stored
        /// text, so display labels are not restored. Missing or empty child elements leave those
        /// properties unassigned. Null or empty input does nothing, and malformed XML throws to the
        /// caller.
        /// </summary>
        private void TransformConfigFromXml(string configXml)
        {
            if (!String.IsNullOrEmpty(configXml))
            {
                XDocument xdoc = XDocument.Parse(configXml);
                foreach (XElement element in xdoc.Root.Elements())
                {
                    String entityLogicalName = element.Name.LocalName;
                    RPConfigObject config = new RPConfigObject();
                    XElement subElement = element.Element("subject");
                    if (subElement != null && !String.IsNullOrEmpty(subElement.Value))
                    {
                        config.Subject = new ObservableCollection<RPAttribute>() { new RPAttribute() { DisplayName = subElement.Value, Name = subElement.Value } };
                    }
                    subElement = element.Element("title");
                    if (subElement != null && !String.IsNullOrEmpty(subElement.Value))
                    {
                        config.RegardingTitle = new ObservableCollection<RPAttribute>() { new RPAttribute() { DisplayName = subElement.Value, Name = subElement.Value } };
                    }
                    subElement = element.Element("description");
                    if (subElement != null && !String.IsNullOrEmpty(subElement.Value))
                    {
                        config.Description = new ObservableCollection<RPAttribute>() { new RPAttribute() { DisplayName = subElement.Value, Name = subElement.Value } };
                    }
                    subElement = element.Element("appendNote");
                    if (subElement != null && !String.IsNullOrEmpty(subElement.Value))
                    {
                        // Any value other than "true", compared case-insensitively, gives false.
                        config.AppendNote = subElement.Value.ToLower() == "true";
                    }
                    subElement = element.Element("attributes");
                    if (subElement != null)
                    {
                        config.Attributes = new ObservableCollection<RPAttribute>();
                        // Descendants finds attribute elements at any depth below attributes. Each
                        // one needs a label attribute: without one, Attribute("label") is null,
                        // the parse stops with an exception, and entities parsed before it stay in
                        // the dictionary.
                        foreach (XElement att in subElement.Descendants("attribute"))
                        {
                            config.Attributes.Add(new RPAttribute() { DisplayName = att.Value, Name = att.Value, Label = att.Attribute("label").Value });
                        }
                    }
                    // An entry already in the dictionary under this logical name, such as one
                    // created by SetCurrentConfig before the load or a repeated element name, is
                    // replaced by the parsed config.
                    _entityToConfigDict[entityLogicalName] = config;
                }
            }
        }

        /// <summary>
        /// Errors are reported on the UI thread as an Error message, and Processing is cleared, so
        /// a failed request no longer shows as busy.
        /// </summary>
        private void ExceptionHandler(Exception x)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => { Processing = false; ViewModelMessageFire(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(x)); });
        }

        /// <summary>
        /// Raised only from ExceptionHandler, on the dispatcher, with level Error.
        /// </summary>
        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// With no subscriber the message is dropped.
        /// </summary>
        private void ViewModelMessageFire(ViewModelMessageLevel viewMessageLevel, string message)
        {
            if (ViewModelMessage != null)
                ViewModelMessage(this, new ViewModelMessageEventArgs(viewMessageLevel, message));
        }

        /// <summary>
        /// Label starts as an empty string, which SaveConfig writes as an empty label attribute
        /// unless it is changed.
        /// </summary>
        private static RPAttribute attAsRPAttribute(AttributeMetadata attMd)
        {
            RPAttribute att = new RPAttribute();
            att.DisplayName = attMd.DisplayName != null && attMd.DisplayName.UserLocalizedLabel != null ? attMd.DisplayName.UserLocalizedLabel.Label : attMd.LogicalName;
            att.Label = "";
            att.Name = attMd.LogicalName;
            att.SchemaName = attMd.SchemaName;
            return att;
        }
        #endregion private methods

        #region event handles

        /// <summary>
        /// Raised on the dispatcher after a LoadConfig() service load ends, both when it succeeds
        /// and when it fails.
        /// </summary>
        public delegate void ConfigLoadedEventHandler(Object sender);
        public event ConfigLoadedEventHandler ConfigLoaded;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises on whichever thread calls it, which is why the async callbacks change bound
        /// properties inside dispatcher lambdas.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion event handles

    }
}
