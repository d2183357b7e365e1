using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows;
using ImageTools;
using ImageTools.IO.Bmp;
using ImageTools.IO.Gif;
using ImageTools.IO.Jpeg;
using ImageTools.IO.Png;
using System.Collections.ObjectModel;
using System.Collections;
using TelriNia.Xrm.PowerPack.Service;
using System.IO;
using DynamixCRM.DataObjects;
using DynamixCRM.DataObjects.ReadingPane;
using TelriNia.Xrm.OrganizationService;
using TelriNia.Xrm.PowerPack.ReadingPane;
using System.Text;
using System.Xml;
using System.Linq;
using TelriNia.Prirator.CRM;
using DynamixCRM;


namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration
{
    public class PowerSearchConfigurationViewModel : IMainViewModel, INotifyPropertyChanged, IRegistration
    {
        /// <summary>
        /// Display text of the placeholder search row. DeleteSelectedSearchFor and
        /// SetSelectedEntity compare a row's DisplayName with it to recognise the placeholder, so a
        /// real entity with this exact label would be treated the same way.
        /// </summary>
        private const string SelectEntityText = "(Select Entity)";
        /// <summary>
        /// Display text of the placeholder attribute row. DeleteSelectedAttribute compares against
        /// it and will not delete a row that still shows it.
        /// </summary>
        private const string SelectFieldText = "(Select Field)";
        /// <summary>
        /// Rows of the search configuration, in the order the UI shows them. ToXml writes every row
        /// whose entity Name is not empty, and InsertReadingPaneEntity places reading pane entities
        /// at the same index as their row.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ConfigSearch> configSearchList = new System.Collections.ObjectModel.ObservableCollection<ConfigSearch>();
        /// <summary>
        /// The row being edited. SetSelectedEntity, SetSelectedAttribute, AddEmptySearchField and
        /// the selected-entity attribute callback use it without a null check, so those paths
        /// require a selection.
        /// </summary>
        private ConfigSearch selectedSearchFor;
        private string progress = string.Empty;
        private SetupViewModel setupViewModel;
        /// <summary>
        /// Makes Initialize start the entity retrieval chain only once per instance.
        /// </summary>
        private bool isInitialized;
        private TelriNia.Xrm.PowerPack.PowerPackRegistration registration;
        private TelriNia.Xrm.PowerPack.ReadingPane.ReadingPaneConfigViewModel readingPane;
        private System.Collections.ObjectModel.ObservableCollection<ConfigAttribute> selectedSearchForAttributes = new System.Collections.ObjectModel.ObservableCollection<ConfigAttribute>();
        /// <summary>
        /// Attribute metadata per entity logical name, filled by both RetrieveEntity callbacks and
        /// read by display-name lookups and reading pane building. Entries go in with
        /// Dictionary.Add, which throws for a key already present; LoadSelectedSearchForAttributes
        /// checks ContainsKey before it requests.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.ObjectModel.ObservableCollection<ConfigAttribute>> entityAttributes = new System.Collections.Generic.Dictionary<string, System.Collections.ObjectModel.ObservableCollection<ConfigAttribute>>();
        /// <summary>
        /// Entities valid for Advanced Find, sorted by their user label. They are the lookup source
        /// for display name, image, type code and state flag when the saved XML is read.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ConfigEntity> availableEntities = new System.Collections.ObjectModel.ObservableCollection<ConfigEntity>();
        private bool isBusy;
        /// <summary>
        /// Set when no saved PowerSearchConfiguration record was found. At the end of the load
        /// chain it decides whether default configurations are saved or the stored reading pane
        /// configuration is loaded.
        /// </summary>
        private bool isNewConfiguration;
        /// <summary>
        /// Passes this to the registration as its callback target and subscribes to its events. It
        /// builds the reading pane model over the same cps_configuration entity under the type
        /// ReadingPane, and registers image decoders before any entity icon is loaded.
        /// </summary>
        public PowerSearchConfigurationViewModel()
        {
            this.registration = new TelriNia.Xrm.PowerPack.PowerPackRegistration(this);
            this.registration.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnRegistrationPropertyChanged);
            this.registration.RetrieveCompleted += new System.EventHandler<TelriNia.Xrm.PowerPack.PowerPackRegistrationEventArgs>(this.OnRegistrationRetrieveCompleted);
            this.readingPane = new TelriNia.Xrm.PowerPack.ReadingPane.ReadingPaneConfigViewModel(new TelriNia.Xrm.PowerPack.ConfigurationEntity() {
                EntityName = "cps_configuration",
                POName = "cps_type",
                POValue = "cps_powersearchconfiguration",
                PONameValue = "ReadingPane"
            });
            this.readingPane.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnReadingPanePropertyChanged);
            this.readingPane.ConfigLoaded += new TelriNia.Xrm.PowerPack.ReadingPane.ReadingPaneConfigViewModel.ConfigLoadedEventHandler(this.OnReadingPaneConfigLoaded);
            // Registers the ImageTools decoders for BMP, GIF, JPEG and PNG so the ExtendedImage
            // icons created in OnRetrieveAllEntitiesCompleted can be decoded in those formats.
            ImageTools.IO.Decoders.AddDecoder<BmpDecoder>();
            ImageTools.IO.Decoders.AddDecoder<GifDecoder>();
            ImageTools.IO.Decoders.AddDecoder<JpegDecoder>();
            ImageTools.IO.Decoders.AddDecoder<PngDecoder>();
            this.setupViewModel = new SetupViewModel();
        }

        public SetupViewModel SetupViewModel
        {
            get
            {
                return this.setupViewModel;
            }

            set
            {
                this.setupViewModel = value;
                this.RaisePropertyChanged("SetupViewModel");
            }
        }

        /// <summary>
        /// Several flows write this flag: registration, reading pane processing, the load chain,
        /// the install chain and HandleError. There is no counting, so whichever flow writes last
        /// decides what the UI shows.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }

            set
            {
                isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public bool ShowPaymentSection
        {
            get
            {
                // For an unsubscribed (expired) or trial registration, the payment section follows ActionIsBuy;
                // for any other status it is always shown.
                if (registration.Status == RegistrationStatus.Unsubscribed || registration.Trial)
                {
                    return registration.ActionIsBuy;
                }
                else
                {
                    return true;
                }
            }
        }

        public string Progress
        {
            get
            {
                return progress;
            }

            set
            {
                progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Text form of the registration status. It is raised again whenever the registration
        /// reports a change to Status or to all properties.
        /// </summary>
        public string Status
        {
            get
            {
                return "Status: " + registration.Status;
            }
        }

        public TelriNia.Xrm.PowerPack.PowerPackRegistration Registration
        {
            get
            {
                return registration;
            }
        }

        public TelriNia.Xrm.PowerPack.ReadingPane.ReadingPaneConfigViewModel ReadingPane
        {
            get
            {
                return readingPane;
            }
        }

        /// <summary>
        /// Setting a row loads its attributes before the change is announced. For an entity that is
        /// not cached yet, this starts an asynchronous request and sets IsBusy.
        /// </summary>
        public ConfigSearch SelectedSearchFor
        {
            get
            {
                return selectedSearchFor;
            }

            set
            {
                selectedSearchFor = value;
                this.LoadSelectedSearchForAttributes();
                this.RaisePropertyChanged("SelectedSearchFor");
            }
        }

        /// <summary>
        /// Bound list of attributes the selected entity offers. LoadSelectedSearchForAttributes
        /// assigns the cached collection from entityAttributes itself, so the cache and this
        /// property refer to the same instance.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ConfigAttribute> SelectedSearchForAttributes
        {
            get
            {
                return selectedSearchForAttributes;
            }

            set
            {
                selectedSearchForAttributes = value;
                this.RaisePropertyChanged("SelectedSearchForAttributes");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<ConfigEntity> AvailableEntities
        {
            get
            {
                return availableEntities;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<ConfigSearch> ConfigSearchList
        {
            get
            {
                return configSearchList;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passing an empty name, as RegistrationResponse does, signals by INotifyPropertyChanged
        /// convention that all properties changed.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns a new descriptor on each get that identifies the search configuration record by
        /// cps_type PowerSearchConfiguration in the cps_configuration entity.
        /// </summary>
        public TelriNia.Xrm.PowerPack.ConfigurationEntity ConfigKey
        {
            get
            {
                return new TelriNia.Xrm.PowerPack.ConfigurationEntity() {
                    EntityName = "cps_configuration",
                    PrimaryKey = "cps_configurationid",
                    POName = "cps_type",
                    PONameValue = "PowerSearchConfiguration",
                    POValue = "cps_powersearchconfiguration",
                    POValueValue = ""
                };
            }
        }

        public string PowerPackCode
        {
            get
            {
                return DynamixCRM.ViewModelPackage.PackageLoader.PackageCode;
            }
        }

        /// <summary>
        /// Registration callback that routes its progress messages into Progress.
        /// </summary>
        public void RegistrationMessage(string message)
        {
            this.Progress = message;
        }

        /// <summary>
        /// Refreshes every bound property, so Status and ShowPaymentSection re-evaluate after a
        /// registration action; a failure is also shown in a message box.
        /// </summary>
        public void RegistrationResponse(bool success, string message)
        {
            RaisePropertyChanged("");
            if (!success) {
                MessageBoxResult messageBoxResult = MessageBox.Show((message));
            }
        }
        /// <summary>
        /// Raised when the reading pane's selected entity changes, including the re-raise that
        /// RefreshReadingPaneEntity and RemoveReadingPaneEntity perform.
        /// </summary>
        public event System.EventHandler AttributeListChanged;
        public event ViewModelMessageEventHandler ViewModelMessage;
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            if (ViewModelMessage != null) {
                ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
            }
        }

        /// <summary>
        /// Adds a placeholder attribute to the selected row unless one with an empty Name is
        /// already there, so repeated calls leave exactly one. For example, calling it twice on a
        /// row with two real attributes gives three entries, not four.
        /// </summary>
        public void AddEmptySearchField()
        {
            System.Collections.Generic.IEnumerable<ConfigAttribute> minimalSearchProperties = selectedSearchFor.SearchAttributes.Where(a => a.Name == "");
            if (minimalSearchProperties.Count() == 0) {
                selectedSearchFor.SearchAttributes.Add(new ConfigAttribute()  {
                    DisplayName = SelectFieldText,
                    Name = "",
                    TypeName = ""
                });
            }
        }

        /// <summary>
        /// Appends a placeholder search row unless a row with an empty entity Name already exists.
        /// The placeholder has an empty attribute collection and is left out of ToXml.
        /// </summary>
        public void AddEmptySearchFor()
        {
            System.Collections.Generic.IEnumerable<ConfigSearch> minimalConfigSearchProperties = configSearchList.Where(a => a.SearchEntity.Name == "");
            if (minimalConfigSearchProperties.Count() == 0) {
                configSearchList.Add(new ConfigSearch()  {
                    SearchEntity = new ConfigEntity() {
                        DisplayName = SelectEntityText,
                        Name = ""
                    },
                    SearchAttributes = new ObservableCollection<ConfigAttribute>()
                });
            }
        }

        /// <summary>
        /// Does nothing for the placeholder row. For a real row it drops the entity's reading pane
        /// entry and saved pane settings, then removes the row, which keeps the two lists aligned
        /// by index.
        /// </summary>
        public void DeleteSelectedSearchFor()
        {
            if (selectedSearchFor != null) {
                if (!selectedSearchFor.SearchEntity.DisplayName.Equals(SelectEntityText)) {
                    this.RemoveReadingPaneEntity(selectedSearchFor.SearchEntity.Name);
                    configSearchList.Remove(selectedSearchFor);
                }
            }
        }

        /// <summary>
        /// Removes the selected attribute from the selected row unless it is still the placeholder.
        /// </summary>
        public void DeleteSelectedAttribute()
        {
            if (selectedSearchFor != null) {
                if (selectedSearchFor.SelectedAttribute != null) {
                    if (!selectedSearchFor.SelectedAttribute.DisplayName.Equals(SelectFieldText)) {
                        selectedSearchFor.SearchAttributes.Remove(selectedSearchFor.SelectedAttribute);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point of the load chain: entities, then the saved configuration, then attributes
        /// per row. The flag stops a second call from starting the chain again.
        /// </summary>
        public void Initialize()
        {
            if (!isInitialized) {
                isInitialized = true;
                this.RetrieveAllEntities();
            }
        }

        /// <summary>
        /// Completion raises RetrieveCompleted, which leads to VerifyConfigurationRecords.
        /// </summary>
        public void RetrieveRegistration()
        {
            this.registration.Retrieve();
        }

        /// <summary>
        /// Serializes the current rows at once, then looks up the newest PowerSearchConfiguration
        /// record. The XML travels in the async state together with the service, so
        /// OnSaveConfigRetrieved can update that record or create one. Only errors raised while the
        /// request is being built are caught here; errors in the callbacks are handled there.
        /// </summary>
        public void SaveConfig()
        {
            try {
                string xml = ToXml();
                TelriNia.Xrm.OrganizationService.QueryByAttribute queryById = new TelriNia.Xrm.OrganizationService.QueryByAttribute() {
                    EntityName = "cps_configuration",
                    ColumnSet = new ColumnSet() {
                        Columns = new System.Collections.ObjectModel.ObservableCollection<string>() {
                            "cps_powersearchconfiguration"
                        }
                    },
                    Attributes = new System.Collections.ObjectModel.ObservableCollection<string>() {
                        "cps_type"
                    },
                    Values = new System.Collections.ObjectModel.ObservableCollection<System.Object>() {
                        "PowerSearchConfiguration"
                    },
                    Orders = new System.Collections.ObjectModel.ObservableCollection<TelriNia.Xrm.OrganizationService.OrderExpression>() {
                        new OrderExpression() {
                            // Newest first, so the record OnSaveConfigRetrieved updates is the one
                            // RetrieveConfiguration reads.
                            AttributeName = "createdon",
                            OrderType = OrderType.Descending
                        }
                    }
                };
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                xrmService.BeginRetrieveMultiple(queryById, new AsyncCallback(OnSaveConfigRetrieved), new object[] {
                    xrmService,
                    xml
                });
                return;
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Turns the selected row, normally the placeholder, into a row for the chosen entity. An
        /// entity that is already listed in any row, including this one, is rejected with a warning
        /// and nothing changes. Otherwise the previous entity's reading pane entry is removed, the
        /// row's attributes and mappings are reset, and the new entity's attributes are loaded. A
        /// row must be selected.
        /// </summary>
        public void SetSelectedEntity(TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigEntity selectedEntity)
        {
            // Example: with an account row present, choosing account again raises the warning
            // "<display name> is already added in the list." and returns before any state is
            // touched.
            System.Collections.Generic.IEnumerable<ConfigSearch> sameEntity = configSearchList.Where(p => p.SearchEntity.Name.Equals(selectedEntity.Name));
            if (sameEntity.Count() > 0) {
                this.RaiseViewModelMessage(ViewModelMessageLevel.Warning, selectedEntity.DisplayName + " is already added in the list.");
                return;
            }
            if (selectedSearchFor != null) {
                if (!selectedSearchFor.SearchEntity.DisplayName.Equals(SelectEntityText)) {
                    this.RemoveReadingPaneEntity(selectedSearchFor.SearchEntity.Name);
                }
            }
            selectedSearchFor.SearchEntity = selectedEntity;
            selectedSearchFor.SearchAttributes.Clear();
            selectedSearchFor.MappingName = null;
            selectedSearchFor.MappingDetail = null;
            // Attribute loading may still be pending when the reading pane entity is inserted. In
            // that case it goes in with no attributes, and
            // OnLoadSelectedSearchForAttributesCompleted fills it through
            // RefreshReadingPaneEntity.
            this.LoadSelectedSearchForAttributes();
            this.InsertReadingPaneEntity(selectedSearchFor);
        }

        /// <summary>
        /// Copies the chosen attribute's name, label and type into the selected row's currently
        /// selected attribute object, usually the placeholder, rather than adding a new entry. A
        /// name already present in the row is rejected with a warning. A selected attribute is
        /// required.
        /// </summary>
        public void SetSelectedAttribute(TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigAttribute selectedAttribute)
        {
            System.Collections.Generic.IEnumerable<ConfigAttribute> sameAttribute = selectedSearchFor.SearchAttributes.Where(p => p.Name.Equals(selectedAttribute.Name));
            if (sameAttribute.Count() > 0) {
                this.RaiseViewModelMessage(ViewModelMessageLevel.Warning, selectedAttribute.DisplayName + " is already added in the list.");
                return;
            }
            ConfigAttribute newAttribute = selectedSearchFor.SelectedAttribute;
            newAttribute.DisplayName = selectedAttribute.DisplayName;
            newAttribute.Name = selectedAttribute.Name;
            newAttribute.TypeCode = selectedAttribute.TypeCode;
            newAttribute.TypeName = selectedAttribute.TypeName;
        }

        /// <summary>
        /// For each entity's reading pane settings, replaces the display names of the first
        /// Subject, RegardingTitle and Description entries and of every attribute with the label
        /// from cached metadata. An entity that is not cached, or an attribute it lacks, gives an
        /// empty name, and the existing display name is kept.
        /// </summary>
        public void SetReadingPaneConfigDisplayNames()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, RPConfigObject> item in readingPane.EntityReadingPaneConfig) {
                RPConfigObject entityConfig = item.Value;
                if (entityConfig.Subject != null) {
                    if (entityConfig.Subject.Count > 0) {
                        string displayName = this.GetAttributeDisplayName(item.Key, entityConfig.Subject[0].Name);
                        if (!string.IsNullOrWhiteSpace(displayName)) {
                            entityConfig.Subject[0].DisplayName = displayName;
                        }
                    }
                }
                if (entityConfig.RegardingTitle != null) {
                    if (entityConfig.RegardingTitle.Count > 0) {
                        string displayName = this.GetAttributeDisplayName(item.Key, entityConfig.RegardingTitle[0].Name);
                        if (!string.IsNullOrWhiteSpace(displayName)) {
                            entityConfig.RegardingTitle[0].DisplayName = displayName;
                        }
                    }
                }
                if (entityConfig.Description != null) {
                    if (entityConfig.Description.Count > 0) {
                        string displayName = this.GetAttributeDisplayName(item.Key, entityConfig.Description[0].Name);
                        if (!string.IsNullOrWhiteSpace(displayName)) {
                            entityConfig.Description[0].DisplayName = displayName;
                        }
                    }
                }
                if (entityConfig.Attributes != null) {
                    foreach (RPAttribute attrib in entityConfig.Attributes) {
                        string displayName = this.GetAttributeDisplayName(item.Key, attrib.Name);
                        if (!string.IsNullOrWhiteSpace(displayName)) {
                            attrib.DisplayName = displayName;
                        }
                    }
                }
            }
        }

        public void Submit()
        {
            this.registration.Submit();
        }

        /// <summary>
        /// Builds the XML fragment without a declaration. Each real row's own XML is inserted raw
        /// inside the configuration element, unescaped, so the rows must produce well-formed
        /// elements. With no real rows the result is an empty configuration element.
        /// </summary>
        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sb, settings)) {
                writer.WriteStartElement("configuration");
                System.Collections.Generic.IEnumerable<ConfigSearch> configured = configSearchList.Where(cs => cs.SearchEntity.Name != "");
                foreach (ConfigSearch configSearch in configured) {
                    writer.WriteRaw(configSearch.ToXml());
                }
                writer.WriteEndElement();
                writer.Flush();
            }
            return sb.ToString();
        }

        public void Unsubscribe()
        {
            this.registration.Unsubscribe();
        }

        public void ImageLoadingFailed(ConfigSearch configSearch)
        {
        }

        #region "business methods"
        /// <summary>
        /// Raised from OnReadingPanePropertyChanged when the reading pane's selected entity
        /// changes.
        /// </summary>
        private void RaiseAttributeListChanged()
        {
            if (AttributeListChanged != null) {
                AttributeListChanged(this, new System.EventArgs());
            }
        }

        /// <summary>
        /// Once the reading pane configuration arrives, its stored attribute names are relabelled
        /// from the cached metadata.
        /// </summary>
        private void OnReadingPaneConfigLoaded(object sender)
        {
            this.SetReadingPaneConfigDisplayNames();
        }

        /// <summary>
        /// Forwards a change of the reading pane's selected entity as AttributeListChanged, and
        /// mirrors its Processing flag into IsBusy.
        /// </summary>
        private void OnReadingPanePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedEntity") {
                this.RaiseAttributeListChanged();
                return;
            }
            if (e.PropertyName == "Processing") {
                this.IsBusy = readingPane.Processing;
            }
        }

        /// <summary>
        /// A change to Status, or to all properties, refreshes Status; the registration's busy flag
        /// is copied into IsBusy.
        /// </summary>
        private void OnRegistrationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status" || e.PropertyName == "") {
                this.RaisePropertyChanged("Status");
            } else if (e.PropertyName == "IsBusy") {
                this.IsBusy = this.registration.IsBusy;
            }
        }

        /// <summary>
        /// After the registration has been retrieved, checks that the configuration records exist
        /// and creates any that are missing.
        /// </summary>
        private void OnRegistrationRetrieveCompleted(object sender, TelriNia.Xrm.PowerPack.PowerPackRegistrationEventArgs e)
        {
            this.VerifyConfigurationRecords();
        }

        /// <summary>
        /// Returns the cached label of an attribute, or an empty string when the entity is not
        /// cached or the attribute is not found. Callers treat empty as "keep the current name".
        /// </summary>
        private string GetAttributeDisplayName(string entityName, string attributeName)
        {
            string displayName = string.Empty;
            if (entityAttributes.ContainsKey(entityName)) {
                ConfigAttribute config = entityAttributes[entityName].Where(a => a.Name.Equals(attributeName)).FirstOrDefault();
                if (config != null) {
                    displayName = config.DisplayName;
                }
            }
            return displayName;
        }

        /// <summary>
        /// Maps a metadata type code to the type name stored on ConfigAttribute. Several codes
        /// collapse into one name: Integer and BigInt give "Integer", Decimal and Double give
        /// "Decimal", and Picklist gives "OptionSetValue". Lookup-like and other special codes keep
        /// their enum name, and any code not listed gives an empty string.
        /// </summary>
        private string GetTypeName(AttributeTypeCode attributeTypeCode)
        {
            string typeName = string.Empty;

            switch (attributeTypeCode) {
                case AttributeTypeCode.Integer:
                case AttributeTypeCode.BigInt:
                    typeName = "Integer";
                    break;
                case AttributeTypeCode.Boolean:
                    typeName = "Boolean";
                    break;
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.PartyList:
                case AttributeTypeCode.Uniqueidentifier:
                case AttributeTypeCode.CalendarRules:
                case AttributeTypeCode.Virtual:
                case AttributeTypeCode.ManagedProperty:
                case AttributeTypeCode.EntityName:
                    typeName = attributeTypeCode.ToString();
                    break;
                case AttributeTypeCode.Picklist:
                    typeName = "OptionSetValue";
                    break;
                case AttributeTypeCode.State:
                    typeName = "State";
                    break;
                case AttributeTypeCode.Status:
                    typeName = "Status";
                    break;
                case AttributeTypeCode.DateTime:
                    typeName = "DateTime";
                    break;
                case AttributeTypeCode.Decimal:
                case AttributeTypeCode.Double:
                    typeName = "Decimal";
                    break;
                case AttributeTypeCode.Money:
                    typeName = "Money";
                    break;
                case AttributeTypeCode.String:
                    typeName = "String";
                    break;
                case AttributeTypeCode.Memo:
                    typeName = "Memo";
                    break;
            }

            return typeName;
        }

        /// <summary>
        /// Lookup in availableEntities by logical name; it returns an empty string for an entity
        /// not in that list, for example one saved earlier that is no longer valid for Advanced
        /// Find.
        /// </summary>
        private string GetEntityDisplayName(string entityName)
        {
            TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigEntity config = availableEntities.Where(c => c.Name.Equals(entityName)).FirstOrDefault();
            if (config != null) {
                return config.DisplayName;
            }
            return "";
        }

        /// <summary>
        /// Returns null for an unknown entity. InsertReadingPaneEntity reads Image.UriSource, so
        /// such a row cannot be inserted into the reading pane.
        /// </summary>
        private ImageTools.ExtendedImage GetEntityImage(string entityName)
        {
            TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigEntity config = availableEntities.Where(c => c.Name.Equals(entityName)).FirstOrDefault();
            if (config != null) {
                return config.Image;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for an unknown entity.
        /// </summary>
        private int GetEntityTypeCode(string entityName)
        {
            TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigEntity config = availableEntities.Where(c => c.Name.Equals(entityName)).FirstOrDefault();
            if (config != null) {
                return config.TypeCode;
            }
            return 0;
        }

        /// <summary>
        /// Returns false for an unknown entity; the attribute callbacks overwrite the flag later,
        /// based on whether a statecode attribute exists.
        /// </summary>
        private bool GetEntityWithStateCode(string entityName)
        {
            TelriNia.Xrm.PowerPack.PowerSearchConfiguration.ConfigEntity config = availableEntities.Where(c => c.Name.Equals(entityName)).FirstOrDefault();
            if (config != null) {
                return config.WithStateCode;
            }
            return false;
        }

        /// <summary>
        /// Empty configuration used for a new reading pane record and for default reading pane
        /// settings.
        /// </summary>
        private string GetDefaultReadingPaneConfig()
        {
            return "<configuration/>";
        }

        /// <summary>
        /// Empty configuration used when no search record exists and when one is created during
        /// installation.
        /// </summary>
        private string GetDefaultSearchConfig()
        {
            return "<configuration/>";
        }
        #endregion

        #region "Service methods"
        /// <summary>
        /// Requests entity-level metadata only; attributes are fetched later for each entity. The
        /// service instance is passed as async state so the callback ends the call on that same
        /// instance. IsBusy stays set until the end of the load chain or until HandleError clears
        /// it.
        /// </summary>
        private void RetrieveAllEntities()
        {
            try {
                this.Progress = "Retrieving data entities found in this organization...";
                this.IsBusy = true;
                TelriNia.Xrm.OrganizationService.OrganizationRequest request = new TelriNia.Xrm.OrganizationService.OrganizationRequest() {
                    RequestName = "RetrieveAllEntities"
                };
                request["EntityFilters"] = TelriNia.Xrm.OrganizationService.EntityFilters.Entity;
                request["RetrieveAsIfPublished"] = false;
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                xrmService.BeginExecute(request, new System.AsyncCallback(this.OnRetrieveAllEntitiesCompleted), xrmService);
                return;
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Runs on the service callback thread. The filtered and sorted query is deferred, so it is
        /// evaluated inside the dispatched action that fills the bound availableEntities list,
        /// builds each entity's icon and then retrieves the saved configuration.
        /// </summary>
        private void OnRetrieveAllEntitiesCompleted(System.IAsyncResult result)
        {
            try {
                var xrmService = ((TelriNia.Xrm.OrganizationService.IOrganizationService)result.AsyncState);
                TelriNia.Xrm.OrganizationService.OrganizationResponse response = xrmService.EndExecute(result);
                System.Collections.ObjectModel.ObservableCollection<TelriNia.Xrm.OrganizationService.EntityMetadata> responseEntities = (System.Collections.ObjectModel.ObservableCollection<TelriNia.Xrm.OrganizationService.EntityMetadata>)response["EntityMetadata"];
                var sortedEntities = from a in responseEntities
                                     where a.IsValidForAdvancedFind == true
                                     orderby a.DisplayName.UserLocalizedLabel.Label
                                     select a;
                System.Action uiAction = delegate() {
                    foreach (TelriNia.Xrm.OrganizationService.EntityMetadata anEntity in sortedEntities) {
                        // ObjectTypeCode may be null, in which case 0 is used; 0 also rules out
                        // the type-code icon below.
                        int codeNumber = 0;
                        if (anEntity.ObjectTypeCode != null) {
                            codeNumber = anEntity.ObjectTypeCode.Value;
                        }
                        string imageLink = null;
                        // Icon source in order of preference: the entity's own small icon name,
                        // then a type-code PNG for system entities, then the generic custom icon.
                        // Example: a system entity with type code 1 and no icon name gets
                        // IconsPath + "/1.png".
                        if (!string.IsNullOrWhiteSpace(anEntity.IconSmallName)) {
                            imageLink = DynamixCRM.ViewModelPackage.PackageLoader.IconsPath + anEntity.IconSmallName;
                        } else if (anEntity.IsCustomEntity != null && !anEntity.IsCustomEntity.Value && codeNumber > 0) {
                            imageLink = DynamixCRM.ViewModelPackage.PackageLoader.IconsPath + "/" + codeNumber + ".png";
                        } else {
                            imageLink = DynamixCRM.ViewModelPackage.PackageLoader.ImagesPath + "icon_custom.png";
                        }
                        ConfigEntity configEntity = new ConfigEntity() {
                            DisplayName = anEntity.DisplayName.UserLocalizedLabel.Label,
                            Name = anEntity.LogicalName,
                            SchemaName = anEntity.SchemaName,
                            TypeCode = codeNumber
                        };
                        // The entity is listed first and its image attached after; the failure
                        // handler is wired before UriSource is set, so it also catches a failure
                        // of the first load.
                        this.availableEntities.Add(configEntity);
                        ExtendedImage imageControl = new ExtendedImage();
                        configEntity.Image = imageControl;
                        // Retry rule for a failed icon load: a URI ending in ".png" is retried as
                        // IconsPath + "/" + TypeCode + ".gif", and any other URI as the generic
                        // custom icon. Example: "/1.png" fails, then "/1.gif" is tried, and if
                        // that fails, icon_custom.png.
                        imageControl.LoadingFailed += (s, args) => {
                            // The new source is set through the dispatcher, after the handler has
                            // returned.
                            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                                ExtendedImage img = (ExtendedImage)s;
                                string uri = img.UriSource.ToString();
                                if (uri.EndsWith(".png")) {
                                    uri = DynamixCRM.ViewModelPackage.PackageLoader.IconsPath + "/" + configEntity.TypeCode + ".gif";
                                } else {
                                    uri = DynamixCRM.ViewModelPackage.PackageLoader.ImagesPath + "icon_custom.png";
                                }
                                img.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
                            });
                        };
                        imageControl.UriSource = new Uri(imageLink, UriKind.RelativeOrAbsolute);
                    }
                    // The saved configuration is read only after availableEntities is complete,
                    // because LoadConfigFromXml takes names, images and type codes from it.
                    this.RetrieveConfiguration();
                };
                Deployment.Current.Dispatcher.BeginInvoke(uiAction);
            } catch (System.Exception ex) {
                this.HandleError(ex);
            }
        }

        /// <summary>
        /// Reads the cps_powersearchconfiguration column of the PowerSearchConfiguration records.
        /// The service travels as async state for EndRetrieveMultiple.
        /// </summary>
        private void RetrieveConfiguration()
        {
            try {
                this.Progress = "Loading attributes of the configuration data entity...";
                TelriNia.Xrm.OrganizationService.QueryByAttribute query = new TelriNia.Xrm.OrganizationService.QueryByAttribute() {
                    EntityName = "cps_configuration",
                    ColumnSet = new ColumnSet() {
                        Columns = new ObservableCollection<string>() {
                            "cps_powersearchconfiguration"
                        }
                    },
                    Attributes = new System.Collections.ObjectModel.ObservableCollection<string>() {
                        "cps_type"
                    },
                    Values = new System.Collections.ObjectModel.ObservableCollection<System.Object>() {
                        "PowerSearchConfiguration"
                    },
                    Orders = new System.Collections.ObjectModel.ObservableCollection<TelriNia.Xrm.OrganizationService.OrderExpression>() {
                        new OrderExpression() {
                            // Newest first, the record SaveConfig updates.
                            AttributeName = "createdon",
                            OrderType = OrderType.Descending
                        }
                    }
                };
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                xrmService.BeginRetrieveMultiple(query, new AsyncCallback(OnRetrieveConfigurationCompleted), xrmService);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Uses the first, newest record; with none, the default empty configuration is parsed and
        /// isNewConfiguration is set. Parsing and the first attribute request run on the UI thread
        /// because they fill bound lists. LoadEntityAttributes(0) then walks the rows one by one.
        /// </summary>
        private void OnRetrieveConfigurationCompleted(IAsyncResult result)
        {
            try {
                var xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)result.AsyncState;
                var entityCollection = xrmService.EndRetrieveMultiple(result);
                if (entityCollection != null) {
                    Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                        try {
                            string config = null;
                            if (entityCollection.Entities.Count > 0) {
                                this.isNewConfiguration = false;
                                config = entityCollection.Entities[0].GetAttributeValue<string>("cps_powersearchconfiguration");
                            } else {
                                this.isNewConfiguration = true;
                                config = this.GetDefaultSearchConfig();
                            }
                            this.LoadConfigFromXml(config);
                            this.LoadEntityAttributes(0);
                        } catch (System.Exception ex) {
                            HandleError(ex);
                        }
                    });
                }
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        private void LoadConfigFromXml(string dataEntitiesConfig)
        {
            if (!string.IsNullOrWhiteSpace(dataEntitiesConfig)) {
                XDocument rootNode = XDocument.Parse(dataEntitiesConfig);
                // Each child element of the root is one searchable entity, named by its logical
                // name; for example <configuration><account>...</account></configuration> yields
                // one entry for "account", with the name, detail and searchattributes elements that
                // ConfigSearch.ToXml writes. Display name, image and type code come from
                // availableEntities, so that list must be filled first.
                foreach (System.Xml.Linq.XElement aConfig in rootNode.Root.Elements()) {
                    string configName = aConfig.Name.LocalName;
                    ConfigSearch configSearch = new ConfigSearch() {
                        SearchEntity = new ConfigEntity() {
                            DisplayName = this.GetEntityDisplayName(configName),
                            Name = configName,
                            Image = this.GetEntityImage(configName),
                            WithStateCode = this.GetEntityWithStateCode(configName),
                            TypeCode = this.GetEntityTypeCode(configName)
                        },
                        SearchAttributes = new ObservableCollection<ConfigAttribute>()
                    };
                    // A mapping element needs a value attribute; a missing one throws and the
                    // error reaches HandleError. A blank valuetype falls back to String; any other
                    // valuetype is parsed as an integer and cast to AttributeTypeCode.
                    XElement mappingElement = aConfig.Element("name");
                    if (mappingElement != null) {
                        configSearch.MappingName = new ConfigAttribute() {
                            Name = mappingElement.Attribute("value").Value,
                            TypeCode = string.IsNullOrWhiteSpace(mappingElement.Attribute("valuetype").Value) ? TelriNia.Xrm.OrganizationService.AttributeTypeCode.String : (TelriNia.Xrm.OrganizationService.AttributeTypeCode)int.Parse(mappingElement.Attribute("valuetype").Value)
                        };
                    }
                    mappingElement = aConfig.Element("detail");
                    if (mappingElement != null) {
                        configSearch.MappingDetail = new ConfigAttribute() {
                            Name = mappingElement.Attribute("value").Value,
                            TypeCode = string.IsNullOrWhiteSpace(mappingElement.Attribute("valuetype").Value) ? TelriNia.Xrm.OrganizationService.AttributeTypeCode.String : (TelriNia.Xrm.OrganizationService.AttributeTypeCode)int.Parse(mappingElement.Attribute("valuetype").Value)
                        };
                    }
                    XElement displayElement = aConfig.Element("searchattributes");
                    if (displayElement != null) {
                        // Descendants finds attribute elements at any depth under
                        // searchattributes. Each needs a value and an integer valuetype, and its
                        // display name stays unset until the attribute callback fills it.
                        foreach (XElement attributeElement in displayElement.Descendants("attribute")) {
                            configSearch.SearchAttributes.Add(new ConfigAttribute() {
                                Name = attributeElement.Attribute("value").Value,
                                TypeCode = (TelriNia.Xrm.OrganizationService.AttributeTypeCode)int.Parse(attributeElement.Attribute("valuetype").Value),
                                TypeName = GetTypeName((TelriNia.Xrm.OrganizationService.AttributeTypeCode)int.Parse(attributeElement.Attribute("valuetype").Value))
                            });
                        }
                    }
                    // Rows are appended in document order, so row i matches the i-th element, and
                    // LoadEntityAttributes walks them by that index.
                    this.ConfigSearchList.Add(configSearch);
                }
            }
        }

        /// <summary>
        /// One step of the sequential load chain. While searchIndex is below the row count it
        /// requests that row's attribute metadata, and the callback calls this again with
        /// searchIndex + 1. With two rows the calls go 0, 1, 2, and the call with 2 finishes the
        /// chain. Finishing either loads the stored reading pane settings, or for a new
        /// configuration loads defaults, relabels them and saves both configurations; then the
        /// placeholder row is added.
        /// </summary>
        private void LoadEntityAttributes(int searchIndex)
        {
            if (searchIndex < this.ConfigSearchList.Count) {
                try {
                    ConfigEntity anEntity = this.ConfigSearchList[searchIndex].SearchEntity;
                    this.Progress = "Loading attributes of entity " + anEntity.DisplayName + " ...";
                    TelriNia.Xrm.OrganizationService.OrganizationRequest request = new TelriNia.Xrm.OrganizationService.OrganizationRequest() {
                        RequestName = "RetrieveEntity"
                    };
                    request["EntityFilters"] = TelriNia.Xrm.OrganizationService.EntityFilters.Attributes;
                    request["LogicalName"] = anEntity.Name;
                    // An empty Guid as MetadataId, so the entity is identified by LogicalName.
                    request["MetadataId"] = default(System.Guid);
                    request["RetrieveAsIfPublished"] = false;
                    TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                    xrmService.BeginExecute(request, new System.AsyncCallback(OnLoadEntityAttributesCompleted), new object[] {
                        xrmService,
                        searchIndex
                    });
                    return;
                } catch (System.Exception ex) {
                    HandleError(ex);
                }
            } else {
                // With no saved record, defaults are loaded and written straight back, so both
                // configurations exist for the next load.
                if (isNewConfiguration) {
                    this.ReadingPane.LoadConfig(this.GetDefaultReadingPaneConfig());
                    this.SetReadingPaneConfigDisplayNames();
                    this.SaveConfig();
                    this.ReadingPane.SaveConfig();
                } else {
                    this.IsBusy = false;
                    this.ReadingPane.LoadConfig();
                }
                // Added only after the walk, so the placeholder is never given a reading pane
                // entry by the chain.
                this.AddEmptySearchFor();
                this.Progress = "";
            }
        }

        /// <summary>
        /// Builds the row's attribute list: attributes valid for Advanced Find, where a null flag
        /// counts as not valid, sorted by user label, with an empty label when none exists. It sets
        /// WithStateCode from whether a statecode attribute is present and caches the list under
        /// the entity name. On the UI thread it then labels the row's mappings and search
        /// attributes, inserts the row's reading pane entity and moves to the next row; a failure
        /// anywhere stops the chain, because the next step is reached only on success.
        /// </summary>
        private void OnLoadEntityAttributesCompleted(System.IAsyncResult result)
        {
            try {
                object[] context = (object[])result.AsyncState;
                int searchIndex = (int)context[1];
                var xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)context[0];
                TelriNia.Xrm.OrganizationService.OrganizationResponse response = xrmService.EndExecute(result);
                TelriNia.Xrm.OrganizationService.EntityMetadata entityMetadata = (TelriNia.Xrm.OrganizationService.EntityMetadata)response["EntityMetadata"];
                string entityName = entityMetadata.LogicalName;
                System.Collections.Generic.IEnumerable<ConfigAttribute> attributeQuery = from a in entityMetadata.Attributes
                                                                                     where a.IsValidForAdvancedFind != null ? a.IsValidForAdvancedFind.Value : false
                                                                                     orderby a.DisplayName != null ? (a.DisplayName.UserLocalizedLabel != null ? a.DisplayName.UserLocalizedLabel.Label : "") : ""
                                                                                     select new ConfigAttribute() {
                                                                                         DisplayName = a.DisplayName != null ? (a.DisplayName.UserLocalizedLabel != null ? a.DisplayName.UserLocalizedLabel.Label : "") : "",
                                                                                         Name = a.LogicalName,
                                                                                         TypeCode = a.AttributeType.Value,
                                                                                         TypeName = this.GetTypeName(a.AttributeType.Value),
                                                                                         SchemaName = a.SchemaName
                                                                                     };
                // The deferred query is materialized once, so the cached list is a fixed set of
                // ConfigAttribute objects rather than a query that builds new ones each time it is
                // enumerated.
                ObservableCollection<ConfigAttribute> attributes = new ObservableCollection<ConfigAttribute>();
                foreach (ConfigAttribute item in attributeQuery) {
                    attributes.Add(item);
                }
                ConfigEntity anEntity = this.ConfigSearchList[searchIndex].SearchEntity;
                ConfigAttribute stateCodeAttribute = attributes.Where(a => a.Name.Equals("statecode")).FirstOrDefault();
                if (stateCodeAttribute != null) {
                    anEntity.WithStateCode = true;
                } else {
                    anEntity.WithStateCode = false;
                }
                entityAttributes.Add(entityName, attributes);
                Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                    try {
                        ConfigAttribute mName = this.ConfigSearchList[searchIndex].MappingName;
                        if (mName != null && !string.IsNullOrWhiteSpace(mName.Name)) {
                            mName.DisplayName = GetAttributeDisplayName(entityName, mName.Name);
                        }
                        ConfigAttribute mDetail = this.ConfigSearchList[searchIndex].MappingDetail;
                        if (mDetail != null && !string.IsNullOrWhiteSpace(mDetail.Name)) {
                            mDetail.DisplayName = GetAttributeDisplayName(entityName, mDetail.Name);
                        }
                        foreach (ConfigAttribute sAttribute in this.ConfigSearchList[searchIndex].SearchAttributes) {
                            if (!string.IsNullOrWhiteSpace(sAttribute.Name)) {
                                sAttribute.DisplayName = GetAttributeDisplayName(entityName, sAttribute.Name);
                            }
                        }
                        // Inserted before moving on, so reading pane entities go in at indexes 0,
                        // 1, 2 in row order and each insert lands at the end of the list.
                        this.InsertReadingPaneEntity(this.ConfigSearchList[searchIndex]);
                        this.LoadEntityAttributes(searchIndex + 1);
                    } catch (System.Exception ex) {
                        HandleError(ex);
                    }
                });
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Does nothing without a selection or for the placeholder row. A cached entity gets a
        /// placeholder attribute and binds the cached list at once; otherwise its metadata is
        /// requested and the callback finishes the work.
        /// </summary>
        private void LoadSelectedSearchForAttributes()
        {
            if (selectedSearchFor == null) {
                return;
            }
            string entityName = selectedSearchFor.SearchEntity.Name;
            if (entityName != "") {
                if (entityAttributes.ContainsKey(entityName)) {
                    this.AddEmptySearchField();
                    this.SelectedSearchForAttributes = entityAttributes[entityName];
                    return;
                }
                try {
                    this.Progress = "Loading attributes of the selected data entity...";
                    this.IsBusy = true;
                    TelriNia.Xrm.OrganizationService.OrganizationRequest request = new TelriNia.Xrm.OrganizationService.OrganizationRequest() {
                        RequestName = "RetrieveEntity"
                    };
                    request["EntityFilters"] = TelriNia.Xrm.OrganizationService.EntityFilters.Attributes;
                    request["LogicalName"] = entityName;
                    request["MetadataId"] = default(System.Guid);
                    request["RetrieveAsIfPublished"] = false;
                    TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                    xrmService.BeginExecute(request, new System.AsyncCallback(this.OnLoadSelectedSearchForAttributesCompleted), xrmService);
                    return;
                } catch (System.Exception ex) {
                    HandleError(ex);
                }
            }
        }

        /// <summary>
        /// Same attribute filtering and sorting as the load chain. The state-code flag is written
        /// to whichever row is selected when the response arrives, before the UI step binds the
        /// list, refreshes the reading pane entity and clears the busy state.
        /// </summary>
        private void OnLoadSelectedSearchForAttributesCompleted(System.IAsyncResult result)
        {
            try {
                var xrmService = ((TelriNia.Xrm.OrganizationService.IOrganizationService)result.AsyncState);
                TelriNia.Xrm.OrganizationService.OrganizationResponse response = xrmService.EndExecute(result);
                TelriNia.Xrm.OrganizationService.EntityMetadata entityMetadata = (TelriNia.Xrm.OrganizationService.EntityMetadata)response["EntityMetadata"];
                System.Collections.Generic.IEnumerable<ConfigAttribute> attributeQuery = from a in entityMetadata.Attributes
                                                                                     where a.IsValidForAdvancedFind != null ? a.IsValidForAdvancedFind.Value : false
                                                                                     orderby a.DisplayName != null ? (a.DisplayName.UserLocalizedLabel != null ? a.DisplayName.UserLocalizedLabel.Label : "") : ""
                                                                                     select new ConfigAttribute() {
                                                                                         DisplayName = a.DisplayName != null ? (a.DisplayName.UserLocalizedLabel != null ? a.DisplayName.UserLocalizedLabel.Label : "") : "",
                                                                                         Name = a.LogicalName,
                                                                                         TypeCode = a.AttributeType.Value,
                                                                                         TypeName = this.GetTypeName(a.AttributeType.Value),
                                                                                         SchemaName = a.SchemaName
                                                                                     };
                System.Collections.ObjectModel.ObservableCollection<ConfigAttribute> attributes = new System.Collections.ObjectModel.ObservableCollection<ConfigAttribute>();
                foreach (ConfigAttribute item in attributeQuery) {
                    attributes.Add(item);
                }

                ConfigAttribute stateCodeAttribute = attributes.Where(a => a.Name.Equals("statecode")).FirstOrDefault();
                if (stateCodeAttribute != null) {
                    selectedSearchFor.SearchEntity.WithStateCode = true;
                } else {
                    selectedSearchFor.SearchEntity.WithStateCode = false;
                }
                // Keyed by the entity answered, even if the selection changed while the request
                // was pending.
                string entityName = entityMetadata.LogicalName;
                entityAttributes.Add(entityName, attributes);
                Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                    // Adds the placeholder only when the row has no attributes, while the cached
                    // path in LoadSelectedSearchForAttributes calls AddEmptySearchField
                    // unconditionally and relies on its own check.
                    if (this.selectedSearchFor.SearchAttributes.Count == 0) {
                        this.AddEmptySearchField();
                    }
                    // Fills the reading pane entity that SetSelectedEntity inserted before these
                    // attributes were cached.
                    this.RefreshReadingPaneEntity(entityName);
                    this.SelectedSearchForAttributes = attributes;
                    this.Progress = "";
                    this.IsBusy = false;
                });
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Builds a reading pane entity for the row, copying cached attributes with empty labels
        /// when the entity is already cached, and inserts it at the row's index so both lists stay
        /// aligned by position. The row's entity needs an image, since its URI becomes the reading
        /// pane image.
        /// </summary>
        private void InsertReadingPaneEntity(ConfigSearch configSearch)
        {
            ConfigEntity anEntity = configSearch == null ? null : configSearch.SearchEntity;
            if (anEntity != null) {
                TelriNia.Xrm.PowerPack.ReadingPane.RPEntity rpEntity = new TelriNia.Xrm.PowerPack.ReadingPane.RPEntity() {
                    DisplayName = anEntity.DisplayName,
                    LogicalName = anEntity.Name,
                    SchemaName = anEntity.SchemaName,
                    Image = anEntity.Image.UriSource.ToString(),
                    Attributes = new System.Collections.Generic.List<DynamixCRM.DataObjects.ReadingPane.RPAttribute>()
                };
                if (entityAttributes.ContainsKey(anEntity.Name)) {
                    foreach (ConfigAttribute anAttribute in entityAttributes[anEntity.Name]) {
                        rpEntity.Attributes.Add(new DynamixCRM.DataObjects.ReadingPane.RPAttribute() {
                            DisplayName = anAttribute.DisplayName,
                            Name = anAttribute.Name,
                            Label = "",
                            SchemaName = anAttribute.SchemaName
                        });
                    }
                }
                ReadingPane.Entities.Insert(ConfigSearchList.IndexOf(configSearch), rpEntity);
            }
        }

        /// <summary>
        /// Rebuilds a reading pane entity's attributes from the cache. If it is the one currently
        /// shown, SelectedEntity is re-raised so listeners, and through
        /// OnReadingPanePropertyChanged also AttributeListChanged, pick up the new list.
        /// </summary>
        private void RefreshReadingPaneEntity(string entityName)
        {
            if (!string.IsNullOrWhiteSpace(entityName) && entityAttributes.ContainsKey(entityName)) {
                TelriNia.Xrm.PowerPack.ReadingPane.RPEntity item = ReadingPane.Entities.Where(e => e.LogicalName.Equals(entityName)).FirstOrDefault();
                if (item != null) {
                    item.Attributes.Clear();
                    foreach (ConfigAttribute anAttribute in entityAttributes[entityName]) {
                        item.Attributes.Add(new DynamixCRM.DataObjects.ReadingPane.RPAttribute() {
                            DisplayName = anAttribute.DisplayName,
                            Name = anAttribute.Name,
                            Label = "",
                            SchemaName = anAttribute.SchemaName
                        });
                    }
                    if (item.Equals(ReadingPane.SelectedEntity)) {
                        ReadingPane.RaisePropertyChanged("SelectedEntity");
                    }
                }
            }
        }

        /// <summary>
        /// If the entity is the one currently shown, its attributes are cleared and listeners
        /// notified before its reading pane entry is removed. Its saved reading pane settings are
        /// dropped too, so they are not written back.
        /// </summary>
        private void RemoveReadingPaneEntity(string entityName)
        {
            if (!string.IsNullOrWhiteSpace(entityName)) {
                TelriNia.Xrm.PowerPack.ReadingPane.RPEntity item = ReadingPane.Entities.Where(e => e.LogicalName.Equals(entityName)).FirstOrDefault();
                if (item != null) {
                    if (item.Equals(ReadingPane.SelectedEntity)) {
                        ReadingPane.Attributes.Clear();
                        ReadingPane.RaisePropertyChanged("SelectedEntity");
                    }
                    ReadingPane.Entities.Remove(item);
                }
                if (ReadingPane.EntityReadingPaneConfig.ContainsKey(entityName)) {
                    ReadingPane.EntityReadingPaneConfig.Remove(entityName);
                }
            }
        }

        private void HandleError(System.Exception ex)
        {
            // Reported on the UI thread, where the busy state and progress are cleared as well.
            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                this.IsBusy = false;
                this.Progress = "";
                RaiseViewModelMessage(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(ex));
            });
        }

        /// <summary>
        /// The newest record found, if any, is updated in place with the new XML; with none, a
        /// record is created with the type and the XML. Both run straight from this callback
        /// thread, with the service passed on for the End call.
        /// </summary>
        private void OnSaveConfigRetrieved(IAsyncResult aResult)
        {
            try {
                object[] stateInfo = (object[])aResult.AsyncState;
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)stateInfo[0];
                TelriNia.Xrm.OrganizationService.EntityCollection response = xrmService.EndRetrieveMultiple(aResult);
                string xml = (string)stateInfo[1];
                if (response.Entities.Count > 0) {
                    System.Action updateAction = delegate() {
                        TelriNia.Xrm.OrganizationService.Entity anUpdateEntity = response.Entities[0];
                        anUpdateEntity["cps_powersearchconfiguration"] = xml;
                        xrmService.BeginUpdate(anUpdateEntity, new AsyncCallback(this.OnConfigUpdated), xrmService);
                    };
                    updateAction();
                } else {
                    TelriNia.Xrm.OrganizationService.Entity newEntity = new TelriNia.Xrm.OrganizationService.Entity() {
                        LogicalName = "cps_configuration",
                        Attributes = new TelriNia.Xrm.OrganizationService.AttributeCollection() {
                            new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                                Key = "cps_type",
                                Value = "PowerSearchConfiguration"
                            },
                            new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                                Key = "cps_powersearchconfiguration",
                                Value = xml
                            }
                        }
                    };
                    xrmService.BeginCreate(newEntity, new AsyncCallback(this.OnConfigCreated), xrmService);
                }
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Completes the create so that a service failure reaches HandleError; success changes no
        /// state here.
        /// </summary>
        private void OnConfigCreated(IAsyncResult aResult)
        {
            try {
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)aResult.AsyncState;
                System.Guid idNewEntity = xrmService.EndCreate(aResult);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Completes the update so that a service failure reaches HandleError.
        /// </summary>
        private void OnConfigUpdated(IAsyncResult aResult)
        {
            try {
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)aResult.AsyncState;
                xrmService.EndUpdate(aResult);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// A single query with an In condition fetches the type of every record of either kind, so
        /// the callback can see which of the two is missing.
        /// </summary>
        private void VerifyConfigurationRecords()
        {
            try {
                this.IsBusy = true;
                this.Progress = "Verifying whether Dynamix PowerSearch Configuration solution is already installed";
                TelriNia.Xrm.OrganizationService.QueryExpression query = new TelriNia.Xrm.OrganizationService.QueryExpression() {
                    EntityName = "cps_configuration",
                    ColumnSet = new TelriNia.Xrm.OrganizationService.ColumnSet() {
                        Columns = new System.Collections.ObjectModel.ObservableCollection<string>() {
                            "cps_type"
                        }
                    },
                    Criteria = new TelriNia.Xrm.OrganizationService.FilterExpression() {
                        Conditions = new System.Collections.ObjectModel.ObservableCollection<TelriNia.Xrm.OrganizationService.ConditionExpression>() {
                            new TelriNia.Xrm.OrganizationService.ConditionExpression() {
                                AttributeName = "cps_type",
                                Operator = TelriNia.Xrm.OrganizationService.ConditionOperator.In,
                                Values = new System.Collections.ObjectModel.ObservableCollection<System.Object>() {
                                    "PowerSearchConfiguration",
                                    "ReadingPane"
                                }
                            }
                        }
                    }
                };
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                xrmService.BeginRetrieveMultiple(query, new AsyncCallback(OnVerifyConfigurationRecordsCompleted), xrmService);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// A record with no cps_type counts as an empty string and matches neither kind. On the UI
        /// thread the missing records are created in a fixed order: search configuration first,
        /// then reading pane. Example: only a ReadingPane record exists, so
        /// CreateSearchConfigRecord(false) runs and its callback clears the busy state.
        /// </summary>
        private void OnVerifyConfigurationRecordsCompleted(IAsyncResult aResult)
        {
            try {
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)aResult.AsyncState;
                TelriNia.Xrm.OrganizationService.EntityCollection results = xrmService.EndRetrieveMultiple(aResult);
                bool needsSearchConfigRecord = true;
                bool needsReadingPaneRecord = true;
                if (results != null) {
                    for (int i = 0; i < results.Entities.Count; i++) {
                        string type = results.Entities[i].GetAttributeValue<string>("cps_type") ?? "";
                        if (type.Equals("PowerSearchConfiguration")) {
                            needsSearchConfigRecord = false;
                        }
                        if (type.Equals("ReadingPane")) {
                            needsReadingPaneRecord = false;
                        }
                    }
                }
                System.Action installCallback = delegate() {
                    if (needsSearchConfigRecord) {
                        this.CreateSearchConfigRecord(needsReadingPaneRecord);
                    } else {
                        if (needsReadingPaneRecord) {
                            this.CreateReadingPaneRecord();
                        } else {
                            this.IsBusy = false;
                            this.Progress = "";
                        }
                    }
                };
                Deployment.Current.Dispatcher.BeginInvoke(installCallback);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Creates the search configuration record holding the default empty configuration.
        /// </summary>
        private void CreateSearchConfigRecord(bool needsReadingPaneRecord)
        {
            try {
                this.Progress = "Installing Dynamix PowerSearchConfiuration solution";
                TelriNia.Xrm.OrganizationService.Entity configRecord = new TelriNia.Xrm.OrganizationService.Entity() {
                    LogicalName = "cps_configuration",
                    Attributes = new TelriNia.Xrm.OrganizationService.AttributeCollection() {
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                            Key = "cps_type",
                            Value = "PowerSearchConfiguration"
                        },
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                            Key = "cps_powersearchconfiguration",
                            Value = this.GetDefaultSearchConfig()
                        }
                    }
                };
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                // needsReadingPaneRecord travels with the async state so the callback knows whether
                // the reading pane record still has to be created.
                xrmService.BeginCreate(configRecord, new AsyncCallback(OnSearchConfigRecordCreated), new object[] {
                    xrmService,
                    needsReadingPaneRecord
                });
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Reads back the flag passed with the create call. On the UI thread it either goes on to
        /// create the reading pane record or ends the install chain.
        /// </summary>
        private void OnSearchConfigRecordCreated(IAsyncResult aResult)
        {
            try {
                object[] asyncState = (object[])aResult.AsyncState;
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)asyncState[0];
                System.Guid entityId = xrmService.EndCreate(aResult);
                Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                    if ((bool)asyncState[1]) {
                        this.CreateReadingPaneRecord();
                    } else {
                        this.IsBusy = false;
                        this.Progress = "";
                    }
                });
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// The reading pane record stores its default in the same cps_powersearchconfiguration
        /// column, under cps_type ReadingPane, which matches the key the reading pane model was
        /// built with in the constructor.
        /// </summary>
        private void CreateReadingPaneRecord()
        {
            try {
                this.Progress = "Creating entity to save the Dynamix PowerSearch Configurations";
                TelriNia.Xrm.OrganizationService.Entity entity = new TelriNia.Xrm.OrganizationService.Entity() {
                    LogicalName = "cps_configuration",
                    Attributes = new TelriNia.Xrm.OrganizationService.AttributeCollection() {
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                            Key = "cps_type",
                            Value = "ReadingPane"
                        },
                        new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>() {
                            Key = "cps_powersearchconfiguration",
                            Value = this.GetDefaultReadingPaneConfig()
                        }
                    }
                };
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = ServiceUtility.GetSoapService();
                xrmService.BeginCreate(entity, new AsyncCallback(OnReadingPaneRecordCreated), xrmService);
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Last step of the install chain; it clears the busy state and progress on the UI thread.
        /// </summary>
        private void OnReadingPaneRecordCreated(IAsyncResult aResult)
        {
            try {
                TelriNia.Xrm.OrganizationService.IOrganizationService xrmService = (TelriNia.Xrm.OrganizationService.IOrganizationService)aResult.AsyncState;
                System.Guid entityId = xrmService.EndCreate(aResult);
                Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                    this.IsBusy = false;
                    this.Progress = "";
                });
            } catch (System.Exception ex) {
                HandleError(ex);
            }
        }
        #endregion
    }
}
