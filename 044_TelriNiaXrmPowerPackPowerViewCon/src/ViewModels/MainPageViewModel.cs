/*
 * Drives a configuration page that builds a tree of parent and child entity nodes, keeps entity,
 * activity and record configuration lists, manages a reading-pane configuration and handles
 * registration of the package. Initialize hands the metadata and lists to a DataHandler whose Load
 * fills them. Its LoadCompleted starts the reading-pane load, and ConfigLoaded then seeds a
 * built-in XML config when none exists, fixes attribute display names and fills the reading-pane
 * entity list. Add, edit and delete dialogs change the tree and configuration lists in memory, and
 * Save hands the same fields to a fresh DataHandler. A finished registration retrieve queries the
 * service for existing configuration records and creates missing ones asynchronously, returning to
 * the UI dispatcher before touching bound state.
 */
namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.ViewModels
{
    #region Using Directives

    using ImageTools.Controls;
    using ImageTools.IO;
    using ImageTools.IO.Bmp;
    using ImageTools.IO.Gif;
    using ImageTools.IO.Jpeg;
    using ImageTools.IO.Png;
    using TelriNia.Xrm.OrganizationService;
    using TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models;
    using TelriNia.Xrm.PowerPack.ReadingPane;
    using TelriNia.Xrm.PowerPack.Service;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;

    #endregion

    /// <summary>
    /// ViewModel for the Main Page
    /// </summary>
    public class MainPageViewModel : INotifyPropertyChanged, IRegistration
    {
        #region Fields

        /// <summary>
        /// A value indicating whether the view model has been initialized.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// A value indicating whether the view model is busy
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// The progress message
        /// </summary>
        private string _progress;

        /// <summary>
        /// The CRM metadata.
        /// </summary>
        private Metadata _metadata;

        /// <summary>
        /// The list of items to display in the tree view.
        /// </summary>
        private ObservableCollection<ParentItem> _parentList;

        /// <summary>
        /// A list of entity configurations.
        /// </summary>
        private List<EntityConfig> _entitiesConfig;

        /// <summary>
        /// A list of activity configurations.
        /// </summary>
        private List<ActivityConfig> _activitiesConfig;

        /// <summary>
        /// A list of record configurations.
        /// </summary>
        private List<RecordConfig> _recordConfig;

        /// <summary>
        /// The PowerPack registration
        /// </summary>
        private PowerPackRegistration _registration;

        /// <summary>
        /// Reading Pane Config View Model
        /// </summary>
        private ReadingPaneConfigViewModel _readingPane;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MainPageViewModel" /> class.
        /// </summary>
        public MainPageViewModel()
        {
            // The metadata and configuration lists are created once here and never reassigned, so
            // every DataHandler built later and every edit dialog receives these same field
            // instances.
            this._metadata = new Metadata();
            this._parentList = new ObservableCollection<ParentItem>();
            this._entitiesConfig = new List<EntityConfig>();
            this._activitiesConfig = new List<ActivityConfig>();
            this._recordConfig = new List<RecordConfig>();

            // The registration object receives this instance as its IRegistration, which is how it
            // reaches ConfigKey, PowerPackCode and the message and response callbacks in the
            // IRegistration region below.
            _registration = new PowerPackRegistration(this);
            _registration.PropertyChanged += Registration_PropertyChanged;
            // RetrieveCompleted starts the check for existing configuration records, so default
            // records are only created after a registration retrieve finishes.
            _registration.RetrieveCompleted += _registration_RetrieveCompleted;

            // The reading pane is keyed on the same string-table entries for entity, name field,
            // value field and name value that CreateSupportedEntityConfig writes, so that method
            // creates the record the reading pane is configured against.
            this._readingPane = new ReadingPaneConfigViewModel(new ConfigurationEntity { EntityName = StringLookup.StringTable.GetString(680), POName = StringLookup.StringTable.GetString(163), POValue = StringLookup.StringTable.GetString(197), PONameValue = StringLookup.StringTable.GetString(752) });
            this._readingPane.PropertyChanged += OnReadingPanePropertyChanged;
            // OnReadingPaneConfigLoaded needs loaded metadata to resolve display names, which is
            // why the parameterless LoadConfig is only called from DataHandler_LoadCompleted.
            this._readingPane.ConfigLoaded += OnReadingPaneConfigLoaded;

            // Registers the ImageTools decoders for these formats so the animated image controls
            // on the page can decode entity icons.
            Decoders.AddDecoder<BmpDecoder>();
            Decoders.AddDecoder<GifDecoder>();
            Decoders.AddDecoder<JpegDecoder>();
            Decoders.AddDecoder<PngDecoder>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the view model is busy.
        /// </summary>
        public bool IsBusy
        {
            get { return this._isBusy; }
            // Raises the change under string-table entry 1; OnDataHandlerPropertyChanged and
            // Registration_PropertyChanged compare incoming names against that same entry to copy
            // their busy flag here.
            set { this._isBusy = value; this.RaisePropertyChanged(StringLookup.StringTable.GetString(1)); }
        }

        /// <summary>
        /// Gets or sets the progress message.
        /// </summary>
        public string Progress
        {
            get { return this._progress; }
            // Raises the change under string-table entry 14, the same entry
            // OnDataHandlerPropertyChanged matches to copy the handler's progress text.
            set { this._progress = value; this.RaisePropertyChanged(StringLookup.StringTable.GetString(14)); }
        }

        /// <summary>
        /// Gets the list of items to display in the tree view.
        /// </summary>
        public ObservableCollection<ParentItem> ParentList { get { return this._parentList; } }

        /// <summary>
        /// Gets the reading pane config.
        /// </summary>
        public ReadingPaneConfigViewModel ReadingPane { get { return this._readingPane; } }

        #region Implement INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the changed property.
        /// </param>
        public void RaisePropertyChanged(string propertyName)
        {
            // raise the event that a property has changed on the ui thread.
            if (this.PropertyChanged != null)
            {
                // BeginInvoke queues the notification on the UI dispatcher, so it arrives
                // asynchronously even when the setter runs on the UI thread, and setters called
                // from service callbacks still notify bindings on the UI thread.
                Deployment.Current.Dispatcher.BeginInvoke(() => this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName)));
            }
        }

        #endregion

        #endregion

        #region IRegistration

        /// <summary>
        /// Gets the config key for the package validation
        /// </summary>
        public ConfigurationEntity ConfigKey
        {
            get
            {
                // A new instance is built on every read, so a caller changing the returned key
                // does not affect later reads; the value field is always empty here.
                return new ConfigurationEntity
                {
                    EntityName = StringLookup.StringTable.GetString(31),
                    PrimaryKey = StringLookup.StringTable.GetString(98),
                    POName = StringLookup.StringTable.GetString(163),
                    PONameValue = StringLookup.StringTable.GetString(182),
                    POValue = StringLookup.StringTable.GetString(197),
                    POValueValue = ""
                };
            }
        }

        /// <summary>
        /// Returns the power pack code for this power pack
        /// </summary>
        public string PowerPackCode
        {
            get
            {
                return StringLookup.StringTable.GetString(218);
            }
        }

        /// <summary>
        /// Delegate to receive registration message
        /// </summary>
        /// <param name="message"></param>
        public void RegistrationMessage(string message)
        {
            // Registration progress text goes through the same Progress property the data handler
            // uses, so whichever writes last is what the page shows.
            Progress = message;
        }

        /// <summary>
        /// Delegate to receive registration response
        /// </summary>
        /// <param name="success">success or failure</param>
        /// <param name="message">message</param>
        public void RegistrationResponse(bool success, string message)
        {
            // An empty property name tells bindings that every property of this object may have
            // changed, which refreshes Status and ShowPaymentSection after a registration call;
            // only a failure shows a message box.
            RaisePropertyChanged("");
            if (!success)
            {
                MessageBox.Show(message);
            }
        }

        /// <summary>
        /// Gets a value indicating whether show the payment section
        /// </summary>
        public bool ShowPaymentSection
        {
            get
            {
                // While unsubscribed or on trial the payment section follows ActionIsBuy; any
                // other status always shows it. For example, status Unsubscribed with ActionIsBuy
                // false hides the section.
                if (_registration.Status == RegistrationStatus.Unsubscribed || _registration.Trial)
                    return _registration.ActionIsBuy;
                return true;
            }
        }

        /// <summary>
        /// Gets the registration status message
        /// </summary>
        public string Status
        {
            get
            {
                // Concatenates a string-table prefix with the enum value's name, which string
                // concatenation takes from RegistrationStatus.ToString.
                return StringLookup.StringTable.GetString(223) + _registration.Status;
            }
        }

        #region Registration Methods

        /// <summary>
        /// Gets the PowerPack registration module
        /// </summary>
        public PowerPackRegistration Registration
        {
            get { return _registration; }
        }

        /// <summary>
        /// Calls the Registration.Retrieve() method
        /// </summary>
        public void RetrieveRegistration()
        {
            _registration.Retrieve();
        }

        /// <summary>
        /// Calls the Registration.Submit() method
        /// </summary>
        public void Submit()
        {
            _registration.Submit();
        }

        /// <summary>
        /// Calls the Registration.Unsubscribe() method
        /// </summary>
        public void Unsubscribe()
        {
            _registration.Unsubscribe();
        }

        private void Registration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of the registration's entry 240, or an empty name meaning all properties
            // changed, is passed on as a change of entry 263 so status-dependent bindings refresh.
            if (e.PropertyName == StringLookup.StringTable.GetString(240) || e.PropertyName == string.Empty)
            {
                RaisePropertyChanged(StringLookup.StringTable.GetString(263));
            }
            else if (e.PropertyName == StringLookup.StringTable.GetString(1))
            {
                // The registration's busy flag is copied into IsBusy, whose setter re-raises the
                // change on the dispatcher.
                IsBusy = _registration.IsBusy;
            }
        }

        #endregion

        #endregion

        #region AttributeListChangedEvent

        /// <summary>
        /// Occurs when the attribute list has changed.
        /// </summary>
        public event EventHandler AttributeListChanged;


        private void OnAttributeListChangedEvent()
        {
            // Unlike RaisePropertyChanged, this event is raised synchronously on the calling
            // thread.
            if (AttributeListChanged != null)
            {
                AttributeListChanged(this, new EventArgs());
            }
        }

        #endregion AttributeListChangedEvent

        #region ViewModelMessageEvent

        /// <summary>
        /// OnViewModelMessageEvent
        /// </summary>
        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// RaiseMessageEvent
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            // Raised synchronously on the calling thread; callers from background callbacks queue
            // it on the dispatcher first, as the catch blocks below do through
            // RaiseCrmServiceError.
            if (ViewModelMessage != null)
            {
                ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
            }
        }

        #endregion ViewModelMessageEvent

        #region Methods

        /// <summary>
        /// Initializes the view model.
        /// </summary>
        public void Initialize()
        {
            // The flag is set before Load starts, so a second call during an unfinished load also
            // returns without work, and a failed load is not retried by calling this again.
            if (!this._initialized)
            {
                this._initialized = true;

                // Instantiate a data handler.
                DataHandler dataHandler = new DataHandler(this._metadata, this._parentList, this._entitiesConfig, this._activitiesConfig, _recordConfig);
                // Busy, progress and error changes from the handler are relayed through
                // OnDataHandlerPropertyChanged, and LoadCompleted starts the reading-pane load.
                dataHandler.PropertyChanged += this.OnDataHandlerPropertyChanged;
                dataHandler.LoadCompleted += DataHandler_LoadCompleted;

                // Load metadata.
                dataHandler.Load();
            }
        }

        /// <summary>
        /// Saves the CRM metadata.
        /// </summary>
        public void Save()
        {
            // Instantiate a data handler.
            DataHandler dataHandler = new DataHandler(this._metadata, this._parentList, this._entitiesConfig, this._activitiesConfig, _recordConfig);
            // Only PropertyChanged is attached here, so saving reports busy, progress and errors
            // but starts no reading-pane load.
            dataHandler.PropertyChanged += this.OnDataHandlerPropertyChanged;

            // Save record configurations.
            dataHandler.Save();
        }

        /// <summary>
        /// Adds a new parent item.
        /// </summary>
        /// <param name="selectedItem">The selected item object.</param>
        public void AddParent(object selectedItem)
        {
            // A new parent starts with notes and activity rollup turned off; the dialog gets the
            // full entity metadata and the current configurations to choose from.
            EditViewModel viewModel = new EditViewModel
            {
                IsNew = true,
                IsParent = true,
                ActivitiesConfig = this._activitiesConfig,
                EntitiesConfig = this._entitiesConfig,
                Entities = this._metadata.Entities,
                IncludeNotes = false,
                RollupActivities = false
            };


            // The selected item is passed on so Add_Closed can place the new parent right after
            // it.
            Edit edit = new Edit(selectedItem, viewModel);
            edit.Closed += Add_Closed;
            edit.Show();
        }

        /// <summary>
        /// Adds a new child item.
        /// </summary>
        /// <param name="selectedItem">The selected item object.</param>
        public void AddChild(object selectedItem)
        {
            // Without a selection there is no node to attach a child to, so the call does nothing.
            if (selectedItem != null)
            {
                INodeItem selected = (INodeItem)selectedItem;

                // The relationship choices are the one-to-many relationships of the selected
                // node's entity, and that node becomes the new child's Parent in Edit_Closed.
                EditViewModel viewModel = new EditViewModel
                {
                    IsNew = true,
                    IsParent = false,
                    EntitiesConfig = this._entitiesConfig,
                    Entities = this._metadata.Entities,
                    OneToManyList = selected.EntityMeta.OneToManyRelationships
                };

                Edit edit = new Edit(selectedItem, viewModel);
                edit.Closed += Edit_Closed;
                // The child dialog uses 155, the same height EditNode uses when editing a child.
                edit.Height = 155;
                edit.Show();
            }
        }

        /// <summary>
        /// Edits an existing node. Parent or Child.
        /// </summary>
        /// <param name="selectedItem">The selected item object.</param>
        public void EditNode(object selectedItem)
        {
            if (selectedItem != null)
            {
                // Parents are edited in a 475-high dialog and children in a 155-high one; the
                // child branch below switches the height.
                double height = 475;
                INodeItem selected = (INodeItem)selectedItem;

                EditViewModel viewModel = new EditViewModel
                {
                    IsNew = false,
                    Entities = _metadata.Entities,
                    EntitiesConfig = this._entitiesConfig
                };

                // The parent's settings come from the entity configuration whose logical name
                // matches the node; FirstOrDefault takes the first match if several exist.
                EntityConfig config = this._entitiesConfig.Where(c => c.Entity.LogicalName == selected.EntityMeta.LogicalName).FirstOrDefault();

                if (selectedItem is ParentItem)
                {
                    viewModel.IsParent = true;
                    viewModel.ActivitiesConfig = this._activitiesConfig;
                    viewModel.IncludeNotes = config.IncludeNotes;
                    viewModel.RollupActivities = config.RollupActivities;
                    viewModel.SelectedEntity = config.Entity;
                }
                else
                {
                    ChildItem childItem = (ChildItem)selectedItem;
                    viewModel.IsParent = false;
                    // For a child the relationship list comes from its parent's entity, so the
                    // current relationship can be swapped for another one of that parent.
                    viewModel.OneToManyList = childItem.Parent.EntityMeta.OneToManyRelationships;
                    viewModel.SelectedOneToMany = childItem.OneToManyRelationshipMeta;
                    height = 155;
                }

                Edit edit = new Edit(selectedItem, viewModel);
                edit.Closed += Attribute_Edit_Closed;
                edit.Height = height;
                edit.Show();
            }
        }

        /// <summary>
        /// Deletes (removes) an existing node. Parent or Child.
        /// </summary>
        /// <param name="selectedItem">The selected item object.</param>
        public void DeleteNode(object selectedItem)
        {
            if (selectedItem != null)
            {
                // Both branches run only after the user confirms with OK; Cancel leaves the tree
                // unchanged.
                MessageBoxResult result = MessageBox.Show(StringLookup.StringTable.GetString(300), StringLookup.StringTable.GetString(327), MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    if (selectedItem is ParentItem)
                    {
                        ParentItem parent = (ParentItem)selectedItem;
                        // Removing a parent drops its whole subtree from the bound list, and its
                        // record configuration is then removed or marked for deletion.
                        this._parentList.Remove(parent);

                        // Update the records configs
                        DeleteParentRecordConfig(parent);
                    }
                    else
                    {
                        ChildItem child = (ChildItem)selectedItem;
                        // A child is removed from its parent's Children only; no record
                        // configuration is changed for children.
                        child.Parent.Children.Remove(child);
                    }
                }
            }
        }

        /// <summary>
        /// Image failed to load the retrieved url
        /// </summary>
        /// <param name="image">animated image control</param>
        public void ImageLoadingFailed(AnimatedImage image)
        {
            // The failed image's DataContext is the node it draws; images bound to anything that
            // is not an INodeItem are ignored.
            var selectedItem = image.DataContext as INodeItem;
            if (selectedItem != null)
            {
                string url = "";
                // Without a source URI the url stays empty and goes through the same suffix check
                // below.
                if (image.Source.UriSource != null)
                {
                    url = image.Source.UriSource.ToString();
                }

                // If the failing URL ends with the string-table suffix, its last four characters
                // are replaced with a second suffix so another file is tried; otherwise a fixed
                // string-table URL is used. For example, a matching 30-character URL becomes its
                // first 26 characters plus the second suffix.
                if (url.EndsWith(StringLookup.StringTable.GetString(340)))
                {
                    url = url.Substring(0, url.Length - 4) + StringLookup.StringTable.GetString(349);
                }
                else
                {
                    url = StringLookup.StringTable.GetString(358);
                }

                // Raising the change on the metadata makes the bound image pick up the new URL and
                // load again.
                selectedItem.EntityMeta.ImageUrl = url;
                selectedItem.EntityMeta.RaisePropertyChanged(StringLookup.StringTable.GetString(512));
            }
        }

        /// <summary>
        /// SetReadingPaneConfigDisplayNames
        /// </summary>
        public void SetReadingPaneConfigDisplayNames()
        {
            // For each configured entity the stored attribute labels are refreshed from the
            // current metadata; only the first entry of Subject, RegardingTitle and Description is
            // updated, while every entry of Attributes is.
            foreach (var row in _readingPane.EntityReadingPaneConfig)
            {
                var rowValue = row.Value;
                string newDisplayName;

                if (rowValue.Subject != null && rowValue.Subject.Count > 0)
                {
                    newDisplayName = GetAttributeDisplayName(row.Key, rowValue.Subject[0].Name);
                    // A blank result means the entity or attribute is missing from metadata or has
                    // no label, so the stored display name is kept.
                    if (!string.IsNullOrWhiteSpace(newDisplayName)) rowValue.Subject[0].DisplayName = newDisplayName;
                }

                if (rowValue.RegardingTitle != null && rowValue.RegardingTitle.Count > 0)
                {
                    newDisplayName = GetAttributeDisplayName(row.Key, rowValue.RegardingTitle[0].Name);
                    if (!string.IsNullOrWhiteSpace(newDisplayName)) rowValue.RegardingTitle[0].DisplayName = newDisplayName;
                }

                if (rowValue.Description != null && rowValue.Description.Count > 0)
                {
                    newDisplayName = GetAttributeDisplayName(row.Key, rowValue.Description[0].Name);
                    if (!string.IsNullOrWhiteSpace(newDisplayName)) rowValue.Description[0].DisplayName = newDisplayName;
                }

                if (rowValue.Attributes != null)
                {
                    foreach (var attr in rowValue.Attributes)
                    {
                        newDisplayName = GetAttributeDisplayName(row.Key, attr.Name);
                        if (!string.IsNullOrWhiteSpace(newDisplayName)) attr.DisplayName = newDisplayName;
                    }
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Triggered when the OnEditClosed event is raised.
        /// </summary>
        /// <param name="sender">The original event invoker.</param>
        /// <param name="e">The event's arguments.</param>
        private void Add_Closed(object sender, EventArgs e)
        {
            Edit edit = (Edit)sender;
            // DialogResult is a nullable bool, so both a cancel (false) and a close without a
            // result (null) skip the add.
            if (edit.DialogResult != true) return;
            bool isNew = edit.EditViewModel.IsNew;

            if (isNew == true)
            {
                // Nothing is added when no entity was picked, even though the dialog was
                // confirmed.
                bool isEntity = edit.EditViewModel.SelectedEntity != null;
                if (isEntity)
                {
                    this.AddUpdatedEntityConfig(edit.EditViewModel);

                    ParentItem parentItem = new ParentItem
                    {
                        EntityMeta = edit.EditViewModel.SelectedEntity
                    };

                    // No selection appends to the end, a selected parent inserts right after it,
                    // and a selected child also appends. For example, with parents [A, B, C] and B
                    // selected, IndexOf gives 1 and the new node goes to index 2, giving [A, B,
                    // new, C].
                    if (edit.SelectedNode == null)
                    {
                        this._parentList.Add(parentItem);
                    }
                    else if (edit.SelectedNode is ParentItem)
                    {
                        ParentItem selected = (ParentItem)edit.SelectedNode;
                        this._parentList.Insert(this._parentList.IndexOf(selected) + 1, parentItem);
                    }
                    else
                    {
                        this._parentList.Add(parentItem);
                    }

                    // Add (New) Record Configuration Data
                    AddParentRecordConfig(parentItem);
                }
            }
        }

        /// <summary>
        /// Triggered when the OnEditClosed event is raised.
        /// </summary>
        /// <param name="sender">The original event invoker.</param>
        /// <param name="e">The event's arguments.</param>
        private void Edit_Closed(object sender, EventArgs e)
        {
            Edit edit = (Edit)sender;
            if (edit.DialogResult != true) return;

            // A child needs a selected node as its parent; that node may itself be a child, since
            // every INodeItem has Children.
            if (edit.SelectedNode != null)
            {
                bool isNew = edit.EditViewModel.IsNew;
                if (isNew == true)
                {
                    bool isEntity = edit.EditViewModel.SelectedEntity != null;
                    if (isEntity)
                    {
                        INodeItem selectedNode = (INodeItem)edit.SelectedNode;

                        // Adding a child also creates or updates the configuration for its entity,
                        // just as adding a parent does.
                        this.AddUpdatedEntityConfig(edit.EditViewModel);

                        ChildItem child = new ChildItem
                        {
                            Parent = selectedNode,
                            EntityMeta = edit.EditViewModel.SelectedEntity,
                            OneToManyRelationshipMeta = edit.EditViewModel.SelectedOneToMany
                        };

                        // The child keeps the chosen relationship and its parent reference, which
                        // DeleteNode and EditNode later follow through Parent.
                        selectedNode.Children.Add(child);
                    }
                }
            }
        }

        /// <summary>
        /// Triggered when the OnEditClosed event is raised.
        /// </summary>
        /// <param name="sender">The original event invoker.</param>
        /// <param name="e">The event's arguments.</param>
        private void Attribute_Edit_Closed(object sender, EventArgs e)
        {
            Edit edit = (Edit)sender;
            if (edit.DialogResult != true) return;

            if (edit.SelectedNode != null)
            {
                bool isNew = edit.EditViewModel.IsNew;
                // Only edits of existing nodes are handled here; the tree nodes are left as they
                // are and only the entity configuration changes.
                if (isNew == false)
                {
                    this.AddUpdatedEntityConfig(edit.EditViewModel);
                }
            }
        }

        /// <summary>
        /// Triggered when the data handler's PropertyChanged event is raised.
        /// </summary>
        /// <param name="sender">The original event invoker.</param>
        /// <param name="e">The event's arguments.</param>
        private void OnDataHandlerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataHandler dataHandler = (DataHandler)sender;
            string propertyName = e.PropertyName;

            // Each recognized name from the handler maps to one effect: busy and progress are
            // copied, an error message is raised at Error level, and an exception is turned into
            // text through RaiseCrmServiceError. Any other name is ignored.
            if (propertyName == StringLookup.StringTable.GetString(1))
            {
                this.IsBusy = dataHandler.IsBusy;
            }
            else if (propertyName == StringLookup.StringTable.GetString(14))
            {
                this.Progress = dataHandler.Progress;
            }
            else if (propertyName == StringLookup.StringTable.GetString(529))
            {
                RaiseViewModelMessage(ViewModelMessageLevel.Error, dataHandler.ErrorMessage);
            }
            else if (propertyName == StringLookup.StringTable.GetString(554))
            {
                RaiseCrmServiceError(dataHandler.CurrentException);
            }
        }

        /// <summary>
        /// OnDataHandler_LoadCompleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataHandler_LoadCompleted(object sender, EventArgs e)
        {
            // Clearing the progress text marks the metadata load as done; the reading-pane config
            // load starts only now because its handler needs the loaded metadata.
            this.Progress = "";
            this._readingPane.LoadConfig();
        }

        /// <summary>
        /// OnReadingPaneConfigLoaded
        /// </summary>
        /// <param name="sender"></param>
        private void OnReadingPaneConfigLoaded(object sender)
        {
            // When no reading-pane configuration was found, the built-in XML is loaded and saved
            // back, so later loads find a stored config.
            if (this._readingPane.EntityReadingPaneConfig.Count == 0)
            {
                this._readingPane.LoadConfig(this.XmlReadingPaneConfig());
                this._readingPane.SaveConfig();
            }

            // Display names are fixed before the entity list is built, and both depend on the
            // metadata loaded earlier.
            this.SetReadingPaneConfigDisplayNames();

            this.PopulateEntitiesFromConfig();
        }

        /// <summary>
        /// Triggered when the OnPropertyChanged event is raised.
        /// </summary>
        /// <param name="sender">The original event invoker.</param>
        /// <param name="e">The event's arguments.</param>
        private void OnReadingPanePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only one reading-pane property, string-table entry 587, is passed on, as the
            // AttributeListChanged event.
            if (e.PropertyName == StringLookup.StringTable.GetString(587))
            {
                this.OnAttributeListChangedEvent();
            }
        }

        /// <summary>
        /// OnRegistration_RetrieveCompleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _registration_RetrieveCompleted(object sender, PowerPackRegistrationEventArgs e)
        {
            // The retrieve result is not read here; finishing it only starts the default
            // configuration check.
            UpdateConfigsWithDefaultEntities();
        }

        /// <summary>
        /// Add or Updates the entity configuration.
        /// </summary>
        /// <param name="editViewModel">viewmodel to process</param>
        private void AddUpdatedEntityConfig(EditViewModel editViewModel)
        {
            // Without a selected entity there is nothing to key the configuration on, so the call
            // changes nothing.
            if (editViewModel.SelectedEntity != null)
            {
                // Select item if it already exists
                var entityConfig = this._entitiesConfig.Where(c => c.Entity.LogicalName == editViewModel.SelectedEntity.LogicalName).FirstOrDefault();

                // Configurations are matched by logical name, so this method adds one only when
                // none exists for the entity and otherwise updates the first match in place.
                if (entityConfig == null)
                {
                    // add a new entity configuration
                    var entityToAdd = new EntityConfig();
                    entityToAdd.Entity = editViewModel.SelectedEntity;
                    entityToAdd.NameAttribute = editViewModel.SelectedNameAttribute;
                    entityToAdd.DetailAttribute = editViewModel.SelectedDetailAttribute;

                    // Add Parent Item Configs
                    if (editViewModel.IsParent == true)
                    {
                        // Notes and rollup are only set from parent dialogs, so a child add or
                        // edit of the same entity keeps the parent's choices.
                        entityToAdd.IncludeNotes = editViewModel.IncludeNotes;
                        entityToAdd.RollupActivities = editViewModel.RollupActivities;
                    }

                    this._entitiesConfig.Add(entityToAdd);
                }
                else
                {
                    // update the existing entity configuration
                    entityConfig.Entity = editViewModel.SelectedEntity;
                    // Name and detail attributes are overwritten by both parent and child edits.
                    entityConfig.NameAttribute = editViewModel.SelectedNameAttribute;
                    entityConfig.DetailAttribute = editViewModel.SelectedDetailAttribute;

                    // Update Parent Item Configs
                    if (editViewModel.IsParent == true)
                    {
                        entityConfig.IncludeNotes = editViewModel.IncludeNotes;
                        entityConfig.RollupActivities = editViewModel.RollupActivities;
                    }
                }

                // Populate ReadingPane Entities
                PopulateEntitiesFromConfig();
            }
        }

        /// <summary>
        /// Gets the manual reading pane config.
        /// </summary>
        /// <returns></returns>
        private string XmlReadingPaneConfig()
        {
            // The built-in reading-pane configuration is a fixed string-table entry; it seeds an
            // empty config in OnReadingPaneConfigLoaded and is the value
            // CreateSupportedEntityConfig stores.
            return StringLookup.StringTable.GetString(868);
        }

        /// <summary>
        /// Searches entities, activities and the note entity for a logical-name match, then that
        /// entity's attributes; it returns an empty string when either is not found or the label is
        /// null, so callers can treat blank as no result.
        /// </summary>
        private string GetAttributeDisplayName(string entityName, string attributeName)
        {
            var displayName = "";

            var entity = this._metadata.Entities.Union(this._metadata.Activities).Union(new List<EntityMeta> { this._metadata.Note }).Where(c => c.LogicalName == entityName).FirstOrDefault();
            if (entity != null)
            {
                var attribute = entity.Attributes.Where(c => c.LogicalName == attributeName).FirstOrDefault();
                if (attribute != null)
                {
                    displayName = attribute.DisplayName ?? "";
                }
            }

            return displayName;
        }

        /// <summary>
        /// Adds the parent record config.
        /// </summary>
        /// <param name="parentItem">The parent item.</param>
        private void AddParentRecordConfig(ParentItem parentItem)
        {
            // New parents are recorded with the Create flag and no Id set here;
            // DeleteParentRecordConfig drops entries whose Id is empty instead of flagging them.
            _recordConfig.Add(new RecordConfig
            {
                Flag = RecordConfigFlag.Create,
                Name = parentItem.EntityMeta.LogicalName,
                ParentItem = parentItem
            });
        }

        /// <summary>
        /// Updates the parent record config.
        /// </summary>
        /// <param name="parentItem">The parent item.</param>
        private void DeleteParentRecordConfig(ParentItem parentItem)
        {
            // Entries already flagged Delete are skipped first; their ParentItem was cleared to
            // null, so the Flag test also keeps Equals from being called on them.
            var recordConfig = _recordConfig.Where(p => p.Flag != RecordConfigFlag.Delete && p.ParentItem.Equals(parentItem)).FirstOrDefault();
            if (recordConfig != null)
            {
                if (recordConfig.Id.Equals(Guid.Empty))
                {
                    // Remove unless it originally came from the server
                    _recordConfig.Remove(recordConfig);
                }
                else
                {
                    // Clear values for deletion
                    recordConfig.Flag = RecordConfigFlag.Delete;
                    // The entry stays in the list with its Id and Delete flag, and the cleared
                    // parent link means it no longer matches any node.
                    recordConfig.Name = null;
                    recordConfig.Value = null;
                    recordConfig.ParentItem = null;
                }
            }
        }

        #region Populate Entities

        /// <summary>
        /// Adds an entity to the reading pane.
        /// </summary>
        /// <param name="entityMeta">The entity to add.</param>
        private void PopulateEntityFromSelectedEntities(EntityMeta entityMeta)
        {
            // Entities already in the reading pane, matched by logical name, are neither added
            // again nor updated, so repeated calls only append new entities.
            if (entityMeta != null)
            {
                var count = _readingPane.Entities.Where(a => a.LogicalName.Equals(entityMeta.LogicalName)).Count();
                if (count == 0)
                {
                    // Attributes are copied in display-name order, each using its display name as
                    // both label and display name and sharing one string-table image.
                    _readingPane.Entities.Add(new RPEntity()
                    {
                        DisplayName = entityMeta.DisplayName,
                        Image = entityMeta.ImageUrl,
                        LogicalName = entityMeta.LogicalName,
                        Attributes = entityMeta.Attributes.OrderBy(x => x.DisplayName).Select(x => new DynamixCRM.DataObjects.ReadingPane.RPAttribute
                        {
                            DisplayName = x.DisplayName,
                            Image = StringLookup.StringTable.GetString(6542),
                            Label = x.DisplayName,
                            Name = x.LogicalName
                        }).ToList()
                    });
                }
            }
        }

        /// <summary>
        /// Populates the entities from configured entities, activities and notes.
        /// </summary>
        private void PopulateEntitiesFromConfig()
        {
            // Collects every configured entity, the entities of selected activities and the note
            // entity; Union removes repeated items before the list is sorted by display name.
            IEnumerable<EntityMeta> union = this._entitiesConfig.Select(c => c.Entity).Union(this._activitiesConfig.Where(c => c.IsSelected).Select(c => c.Activity.Entity)).Union(new List<EntityMeta> { this._metadata.Note });

            // Sorting only orders this batch; entities added here go after the ones already in the
            // reading pane.
            foreach (var entity in union.OrderBy(c => c.DisplayName).ToList())
            {
                PopulateEntityFromSelectedEntities(entity);
            }
        }

        #endregion

        /// <summary>
        /// Retrieves the existing configuration records to decide which defaults must be created.
        /// </summary>
        private void UpdateConfigsWithDefaultEntities()
        {
            try
            {
                // Busy is set before the asynchronous query and cleared only at the end of the
                // callback chain or on an error.
                IsBusy = true;
                Progress = StringLookup.StringTable.GetString(629);

                // Asks for every record of the configuration entity with only the name column,
                // which the callback inspects.
                QueryExpression query = new QueryExpression();
                query.EntityName = StringLookup.StringTable.GetString(680);
                query.ColumnSet = new ColumnSet { Columns = new ObservableCollection<string> { { StringLookup.StringTable.GetString(163) } } };

                IOrganizationService svc = ServiceUtility.GetSoapService();
                // The service is passed as the async state so the callback can call
                // EndRetrieveMultiple on the same instance.
                svc.BeginRetrieveMultiple(query, RetrieveSupportedEntities_Callback, svc);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                Progress = "";
                RaiseCrmServiceError(ex);
            }
        }

        /// <summary>
        /// Callback method used for individual queries
        /// </summary>
        /// <param name="result">The query results.</param>
        private void RetrieveSupportedEntities_Callback(IAsyncResult result)
        {
            try
            {
                IOrganizationService organizationService = (IOrganizationService)result.AsyncState;
                EntityCollection entities = organizationService.EndRetrieveMultiple(result);

                // Both flags start true and are cleared by any matching record: a name starting
                // with entry 741 means default configuration exists, and a name equal to entry
                // 752, the name CreateSupportedEntityConfig writes, means that record exists. For
                // example, one record with the 741 prefix and none equal to 752 skips the defaults
                // but still creates the supported record.
                bool createDefaultConfig = true;
                bool supportedEntities = true;

                if (entities != null)
                {
                    for (int i = 0; i < entities.Entities.Count; i++)
                    {
                        // A record without the name column yields an empty string, so StartsWith
                        // and Equals do not fail on null.
                        var LogicalName = entities.Entities[i].GetAttributeValue<string>(StringLookup.StringTable.GetString(163)) ?? "";

                        if (LogicalName.StartsWith(StringLookup.StringTable.GetString(741)))
                        {
                            createDefaultConfig = false;
                        }

                        if (LogicalName.Equals(StringLookup.StringTable.GetString(752)))
                        {
                            supportedEntities = false;
                        }
                    }
                }


                // The follow-up work sets bound properties and starts further requests, so it is
                // queued on the UI dispatcher rather than run in the service callback.
                Action action = () =>
                {
                    // If config is empty then populate with defaults
                    if (createDefaultConfig)
                    {
                        Progress = StringLookup.StringTable.GetString(28722);
                        CreateDefaultConfigRequest request = new CreateDefaultConfigRequest(DataHandler.GetDefaultConfig());
                        // Default creation runs first and the supported-entities record is created
                        // only after CreateCompleted, so the two writes happen in order and IsBusy
                        // stays set through both.
                        request.CreateCompleted += (s, e) =>
                        {
                            if (supportedEntities)
                            {
                                CreateSupportedEntityConfig();
                            }
                            else
                            {
                                IsBusy = false;
                                Progress = "";
                            }
                        };
                        request.Create();
                    }
                    else
                    {
                        if (supportedEntities)
                        {
                            CreateSupportedEntityConfig();
                        }
                        else
                        {
                            IsBusy = false;
                            Progress = "";
                        }
                    }
                };

                Deployment.Current.Dispatcher.BeginInvoke(action);

            }
            catch (Exception ex)
            {
                // After an error the busy flag is reset and the error is reported on the UI
                // thread.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    IsBusy = false;
                    Progress = "";
                    RaiseCrmServiceError(ex);
                });
            }
        }

        /// <summary>
        /// Creates the configuration record for the supported entities.
        /// </summary>
        private void CreateSupportedEntityConfig()
        {
            try
            {
                // Builds a configuration record whose name field holds entry 752 and whose value
                // field holds the built-in reading-pane XML, the key the reading pane was created
                // with.
                Progress = StringLookup.StringTable.GetString(775);
                TelriNia.Xrm.OrganizationService.Entity entity = new TelriNia.Xrm.OrganizationService.Entity();
                entity.LogicalName = StringLookup.StringTable.GetString(680);
                entity.Attributes = new TelriNia.Xrm.OrganizationService.AttributeCollection();
                entity.Attributes.Add(new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object> { Key = StringLookup.StringTable.GetString(163), Value = StringLookup.StringTable.GetString(752) });
                entity.Attributes.Add(new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object> { Key = StringLookup.StringTable.GetString(197), Value = this.XmlReadingPaneConfig() });

                IOrganizationService svc = ServiceUtility.GetSoapService();
                // The create is asynchronous; IsBusy is cleared in
                // CreateSupportedEntityConfigCallback, and here only if starting the call throws.
                svc.BeginCreate(entity, CreateSupportedEntityConfigCallback, svc);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                Progress = "";
                RaiseCrmServiceError(ex);
            }
        }

        /// <summary>
        /// Callback method used for individual queries
        /// </summary>
        /// <param name="result">The query results.</param>
        private void CreateSupportedEntityConfigCallback(IAsyncResult result)
        {
            try
            {
                IOrganizationService organizationService = (IOrganizationService)result.AsyncState;
                // Any exception from EndCreate lands in the catch below; success and failure both
                // clear busy and progress on the dispatcher.
                organizationService.EndCreate(result);

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    IsBusy = false;
                    Progress = "";
                }); ;

            }
            catch (Exception ex)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    IsBusy = false;
                    Progress = "";
                    RaiseCrmServiceError(ex);
                });
            }
        }

        /// <summary>
        /// Raises the Crm Service Error event when an exception is thrown
        /// </summary>
        /// <param name="ex"></param>
        private void RaiseCrmServiceError(Exception ex)
        {
            // Every service error is reported as an Error-level message, with ServiceUtility
            // turning the exception into text.
            RaiseViewModelMessage(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(ex));
        }

        #endregion
    }
}
