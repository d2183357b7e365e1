/*
 * View model for a page that lists records fetched per user and narrows them with type, status,
 * text, date-range and jump-bar filters, then opens or creates related records from the selected
 * row. Startup goes Initialize, then DataHandler privileges, then Load, then Retrieve, each step
 * started from the previous step's completion event. The dictionary of items and the list of
 * queries are shared with DataHandler, which fills them while this class only reads and clears
 * them. The resulting PagedCollectionView filters through FilterItem. A separate licensing path
 * runs through PowerPackLoaded, PowerPackRegistration and RegistrationResponse before the controls
 * are enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using ImageTools.Controls;
using ImageTools.IO.Bmp;
using ImageTools.IO.Gif;
using ImageTools.IO.Jpeg;
using ImageTools.IO.Png;
using TelriNia.Xrm.PowerPack.PowerView.Models;
using TelriNia.Xrm.PowerPack.PowerView.Utils;
using TelriNia.Xrm.PowerPack.ReadingPane;


namespace TelriNia.Xrm.PowerPack.PowerView.ViewModels
{
    /// <summary>
    /// Implements property-change notification for bindings, plus the IPowerPack and IRegistration
    /// callbacks that the loader and registration classes call back into.
    /// </summary>
    public class MainPageViewModel : INotifyPropertyChanged, IPowerPack, IRegistration
    {
        private bool isBusy;
        private bool filterTypeEnabled;
        private bool filterStatusEnabled;
        private bool filterTextEnabled;
        private bool createdOnEnabled;
        private bool modifiedOnEnabled;
        private bool includeEnabled;
        /// <summary>
        /// True when at least one query reported more records than were returned; adds a "+" to
        /// RecordCountText.
        /// </summary>
        private bool hasMoreRecords;
        private bool toolbarEnabled;
        private bool toolBarButtonActivitiesEnabled;
        private bool refreshButtonEnabled;
        private bool noRecordsTextVisibility;
        private string progress;
        /// <summary>
        /// Populated nowhere in this class; kept alongside queries for DataHandler-related state.
        /// </summary>
        private List<EntityMeta> entityMetas;
        /// <summary>
        /// Same list instance handed to DataHandler, so its Count reflects whatever queries
        /// DataHandler has set up after Load.
        /// </summary>
        private List<OneToManyQuery> queries;
        /// <summary>
        /// Records keyed by their id, shared with DataHandler and wrapped by resultSet, so clearing
        /// or filling it changes what the view shows after a Refresh.
        /// </summary>
        private Dictionary<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem> viewItems;
        /// <summary>
        /// Default value has Key Guid.Empty, which the record and activity commands treat as
        /// "nothing selected".
        /// </summary>
        private KeyValuePair<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem> selectedItem;
        /// <summary>
        /// Each element of this view is a KeyValuePair&lt;Guid, ViewItem&gt;, which is why
        /// FilterItem casts to that type and the sort path starts with "Value.".
        /// </summary>
        private System.Windows.Data.PagedCollectionView resultSet;
        private DataHandler dataHandler;
        private Guid userId;
        private TelriNia.Xrm.PowerPack.PowerView.Models.DateRange selectedCreatedOn;
        private TelriNia.Xrm.PowerPack.PowerView.Models.DateRange selectedModifiedOn;
        private Include selectedInclude;
        private string jumpBarLetter;
        private string filterText;
        private List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterTypeItem> filterTypeList;
        private List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterStatusItem> filterStatusList;
        private List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>> createdOnList;
        private List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>> modifiedOnList;
        private List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.Include>> includeList;
        /// <summary>
        /// Set once a check-in succeeded, so a second expired result in PowerPackLoaded deactivates
        /// instead of checking in again.
        /// </summary>
        public bool _alreadyCheckedIn;
        private PowerPackConfig powerPackConfig;

        public MainPageViewModel()
        {
            this.entityMetas = new List<EntityMeta>();
            this.queries = new List<OneToManyQuery>();
            this.filterTypeList = new List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterTypeItem>();
            this.filterStatusList = new List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterStatusItem>();
            this.viewItems = new Dictionary<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem>();
            // The view is built over the dictionary itself, so later changes only show after
            // resultSet.Refresh.
            this.resultSet = new System.Windows.Data.PagedCollectionView(this.viewItems);
            this.resultSet.Filter = new Predicate<object>(this.FilterItem);
            // Newest-modified records come first; the path must match the ViewItem property name
            // or sorting has no key to read.
            this.resultSet.SortDescriptions.Add(new System.ComponentModel.SortDescription("Value.ModifiedOnDate", System.ComponentModel.ListSortDirection.Descending));
            List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>> dateRanges = new List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>>();
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Last 12 Months", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last12Months));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Last 6 Months", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last6Months));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Last 90 Days", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last90Days));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Last 30 Days", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last30Days));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Last 7 Days", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last7Days));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Yesterday", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Yesterday));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("Today", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Today));
            dateRanges.Add(new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>("All", TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.All));
            // CreatedOnList and ModifiedOnList reference this one list instance, so editing one
            // edits the other.
            this.createdOnList = dateRanges;
            this.selectedCreatedOn = TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last6Months;
            this.modifiedOnList = dateRanges;
            this.selectedModifiedOn = TelriNia.Xrm.PowerPack.PowerView.Models.DateRange.Last6Months;
            this.includeList = new List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.Include>> { new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.Include>("This Record Only", TelriNia.Xrm.PowerPack.PowerView.Models.Include.ThisRecordOnly), new KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.Include>("Related (Child) Records", TelriNia.Xrm.PowerPack.PowerView.Models.Include.RelatedChildRecords) };
            this.selectedInclude = Include.RelatedChildRecords;
            // DataHandler receives the same queries list and viewItems dictionary, and reports
            // back only through the four events subscribed below.
            this.dataHandler = new DataHandler(this.queries, this.viewItems);
            this.dataHandler.ViewModelMessage += new ViewModelMessageEventHandler(this.OnDataHandlerViewModelMessage);
            this.dataHandler.RetrieveUserPrivilegesCompleted += new EventHandler<TelriNia.Xrm.PowerPack.PowerView.Models.RetrieveUserPrivilegesEventArgs>(this.OnRetrieveUserPrivilegesCompleted);
            this.dataHandler.LoadCompleted += new EventHandler(this.OnLoadCompleted);
            this.dataHandler.RetrieveCompleted += new EventHandler(this.OnRetrieveCompleted);
            // Registers the image formats AnimatedImage can decode, including the .gif fallback
            // used by ImageLoadingFailed.
            ImageTools.IO.Decoders.AddDecoder<BmpDecoder>();
            ImageTools.IO.Decoders.AddDecoder<GifDecoder>();
            ImageTools.IO.Decoders.AddDecoder<JpegDecoder>();
            ImageTools.IO.Decoders.AddDecoder<PngDecoder>();
        }

        public bool FilterTypeEnabled
        {
            get
            {
                return this.filterTypeEnabled;
            }
            set
            {
                this.filterTypeEnabled = value;
                this.RaisePropertyChanged("FilterTypeEnabled");
            }
        }

        public bool FilterStatusEnabled
        {
            get
            {
                return this.filterStatusEnabled;
            }
            set
            {
                this.filterStatusEnabled = value;
                this.RaisePropertyChanged("FilterStatusEnabled");
            }
        }

        public bool FilterTextEnabled
        {
            get
            {
                return this.filterTextEnabled;
            }
            set
            {
                this.filterTextEnabled = value;
                this.RaisePropertyChanged("FilterTextEnabled");
            }
        }

        public bool CreatedOnEnabled
        {
            get
            {
                return this.createdOnEnabled;
            }
            set
            {
                this.createdOnEnabled = value;
                this.RaisePropertyChanged("CreatedOnEnabled");
            }
        }

        public bool ModifiedOnEnabled
        {
            get
            {
                return this.modifiedOnEnabled;
            }
            set
            {
                this.modifiedOnEnabled = value;
                this.RaisePropertyChanged("ModifiedOnEnabled");
            }
        }

        public bool IncludeEnabled
        {
            get
            {
                return this.includeEnabled;
            }
            set
            {
                this.includeEnabled = value;
                this.RaisePropertyChanged("IncludeEnabled");
            }
        }

        public bool ToolbarEnabled
        {
            get
            {
                return this.toolbarEnabled;
            }
            set
            {
                this.toolbarEnabled = value;
                this.RaisePropertyChanged("ToolbarEnabled");
            }
        }

        public bool ToolBarButtonActivitiesEnabled
        {
            get
            {
                return this.toolBarButtonActivitiesEnabled;
            }
            set
            {
                this.toolBarButtonActivitiesEnabled = value;
                this.RaisePropertyChanged("ToolBarButtonActivitiesEnabled");
            }
        }

        public bool RefreshButtonEnabled
        {
            get
            {
                return this.refreshButtonEnabled;
            }
            set
            {
                this.refreshButtonEnabled = value;
                this.RaisePropertyChanged("RefreshButtonEnabled");
            }
        }

        public bool NoRecordsTextVisibility
        {
            get
            {
                return this.noRecordsTextVisibility;
            }
            set
            {
                this.noRecordsTextVisibility = value;
                this.RaisePropertyChanged("NoRecordsTextVisibility");
            }
        }

        /// <summary>
        /// Setting this also switches every filter control and the toolbar to the opposite state
        /// through UpdateEnabledState, so controls are disabled while busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                this.isBusy = value;
                this.UpdateEnabledState();
                this.RaisePropertyChanged("IsBusy");
            }
        }

        public string Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
                this.RaisePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Builds e.g. "Showing '3' items of '10+" for 3 visible items out of 10 loaded with more
        /// available; the prefix is "No items" when the view is empty.
        /// </summary>
        public string RecordCountText
        {
            get
            {
                // Reading the text also enables the toolbar only when the view has items, so each
                // RecordCountText change notification updates both.
                this.ToolbarEnabled = this.resultSet.Count > 0;
                return string.Concat(new string[] { 
                    (this.resultSet.Count <= 0) ? "No items" : "Showing ", 
                    "'", 
                    this.resultSet.ItemCount.ToString(), 
                    "' items of '", 
                    this.viewItems.Count.ToString(), 
                    (this.hasMoreRecords ? "+" : "")
                 });
            }
        }

        /// <summary>
        /// Changing the range reloads data from the server through Retrieve, not just the local
        /// filter.
        /// </summary>
        public TelriNia.Xrm.PowerPack.PowerView.Models.DateRange SelectedCreatedOn
        {
            get
            {
                return this.selectedCreatedOn;
            }
            set
            {
                this.selectedCreatedOn = value;
                this.RaisePropertyChanged("SelectedCreatedOn");
                this.Retrieve();
            }
        }

        public TelriNia.Xrm.PowerPack.PowerView.Models.DateRange SelectedModifiedOn
        {
            get
            {
                return this.selectedModifiedOn;
            }
            set
            {
                this.selectedModifiedOn = value;
                this.RaisePropertyChanged("SelectedModifiedOn");
                this.Retrieve();
            }
        }

        public Include SelectedInclude
        {
            get
            {
                return this.selectedInclude;
            }
            set
            {
                this.selectedInclude = value;
                this.RaisePropertyChanged("SelectedInclude");
                this.Retrieve();
            }
        }

        /// <summary>
        /// Applies the local filter at once but raises no change notification for this property
        /// itself.
        /// </summary>
        public string JumpBarLetter
        {
            get
            {
                return this.jumpBarLetter;
            }
            set
            {
                this.jumpBarLetter = value;
                this.Filter();
            }
        }

        /// <summary>
        /// Only stores the text and notifies; the list is not re-filtered until Filter runs.
        /// </summary>
        public string FilterText
        {
            get
            {
                return this.filterText;
            }
            set
            {
                this.filterText = value;
                this.RaisePropertyChanged("FilterText");
            }
        }

        public KeyValuePair<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem> SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                // The activity button state is updated before the change notification is queued.
                this.selectedItem = value;
                this.UpdateActivityButtons();
                this.RaisePropertyChanged("SelectedItem");
            }
        }

        public List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterTypeItem> FilterTypeList
        {
            get
            {
                return this.filterTypeList;
            }
        }

        public List<TelriNia.Xrm.PowerPack.PowerView.Models.FilterStatusItem> FilterStatusList
        {
            get
            {
                return this.filterStatusList;
            }
        }

        public System.Windows.Data.PagedCollectionView ResultSet
        {
            get
            {
                return this.resultSet;
            }
        }

        public List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>> CreatedOnList
        {
            get
            {
                return this.createdOnList;
            }
        }

        public List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.DateRange>> ModifiedOnList
        {
            get
            {
                return this.modifiedOnList;
            }
        }

        public List<KeyValuePair<string, TelriNia.Xrm.PowerPack.PowerView.Models.Include>> IncludeList
        {
            get
            {
                return this.includeList;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The notification is posted to the UI dispatcher and runs later, so setters called from
        /// DataHandler callbacks on other threads are safe for bindings; listeners see the change
        /// asynchronously.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        public string PowerPackCode
        {
            get
            {
                return "70";
            }
        }

        /// <summary>
        /// Returns a new ConfigurationEntity on each call, naming the configuration entity, its key
        /// and the version attribute used for both name and value.
        /// </summary>
        public ConfigurationEntity ConfigKey
        {
            get
            {
                return new ConfigurationEntity { EntityName = "msa_version3configuration", PrimaryKey = "msa_version3configurationid", POName = "msa_ppversion", PONameValue = "", POValue = "msa_ppversion", POValueValue = "" };
            }
        }

        public PowerPackConfig PowerPackConfig
        {
            get => 
                this.powerPackConfig;
            set => 
                this.powerPackConfig = value;
        }

        /// <summary>
        /// Result of PowerPackLoader.Load: a load failure shows the message, a valid config enables
        /// the controls, and an expired config either checks in once or, after a prior check-in,
        /// disables the controls.
        /// </summary>
        public void PowerPackLoaded(bool success, string message)
        {
            if (!success)
            {
                MessageBox.Show(message);
            }
            else if (this.PowerPackConfig.Expired)
            {
                if (this._alreadyCheckedIn)
                {
                    this.SetActivated(false);
                    MessageBox.Show("PowerView has expired and cannot be activated at this time");
                }
                else
                {
                    // Registration reports back in RegistrationResponse, which reloads through
                    // InsertSearch and re-enters this method with _alreadyCheckedIn set.
                    new PowerPackRegistration(this).CheckIn();
                }
            }
            else
            {
                this.SetActivated(true);
            }
        }

        public void PowerPackMessage(string message)
        {
            MessageBox.Show("PowerPackMessage: " + message);
        }

        /// <summary>
        /// Turns the filter controls and toolbar on or off; a deactivation sends no message from
        /// here.
        /// </summary>
        private void SetActivated(bool activated)
        {
            this.SetControlsEnabled(activated);
            if (activated)
            {
                this.RaiseViewModelMessage(ViewModelMessageLevel.Progress, "PowerView is ready! You can close this window now. If your web browser did not remain open, please refresh and select PowerView.");
                // The page loads the reading pane's configuration and initializes this view model on this message.
                this.RaiseViewModelMessage(ViewModelMessageLevel.Error, Constants.MESSAGE_INIT_FAILED);
            }
        }

        public void RegistrationMessage(string message)
        {
        }

        /// <summary>
        /// On success marks the check-in and reloads the configuration, so PowerPackLoaded runs
        /// again with the refreshed result.
        /// </summary>
        public void RegistrationResponse(bool success, string message)
        {
            if (!success)
            {
                MessageBox.Show(message);
            }
            else
            {
                this._alreadyCheckedIn = true;
                this.InsertSearch();
            }
        }

        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// Delivered synchronously on the caller's thread, unlike RaisePropertyChanged.
        /// </summary>
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            if (this.ViewModelMessage != null)
            {
                this.ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
            }
        }

        /// <summary>
        /// Starts the load chain: privileges, then Load, then Retrieve, each triggered from the
        /// previous step's completion handler; without a user id from the host page nothing is
        /// requested.
        /// </summary>
        public void Initialize()
        {
            Guid currentUserId = this.GetUserId();
            if (currentUserId == Guid.Empty)
            {
                this.RaiseViewModelMessage(ViewModelMessageLevel.Progress, "User ID missing");
            }
            else
            {
                this.IsBusy = true;
                this.Progress = "Assigning user privileges...";
                this.userId = currentUserId;
                this.dataHandler.RetrieveUserPrivileges(currentUserId);
            }
        }

        /// <summary>
        /// Does nothing until Load has produced at least one query, so date or include changes
        /// before that are only stored.
        /// </summary>
        public void Retrieve()
        {
            if (this.queries.Count > 0)
            {
                this.viewItems.Clear();
                // Refreshing after the clear empties the grid at once instead of showing stale
                // rows during the fetch.
                this.resultSet.Refresh();
                // The type and status lists are cleared and handed to DataHandler to rebuild;
                // until they hold selected entries FilterItem rejects every row.
                this.filterTypeList.Clear();
                this.filterStatusList.Clear();
                this.NoRecordsTextVisibility = false;
                this.IsBusy = true;
                this.Progress = "Retrieving your data. This may take a few moments.";
                this.dataHandler.Retrieve(this.userId, this.selectedCreatedOn, this.selectedModifiedOn, this.selectedInclude, this.filterTypeList, this.filterStatusList);
            }
        }

        /// <summary>
        /// Re-applies FilterItem to every record and queues the new count text.
        /// </summary>
        public void Filter()
        {
            this.resultSet.Refresh();
            this.RaisePropertyChanged("RecordCountText");
        }

        /// <summary>
        /// Toggles a type or status entry; the list is re-filtered only when its submenu closes.
        /// </summary>
        public void MenuItemClick(object sender)
        {
            ISelectableItem item = sender as ISelectableItem;
            if (item != null)
            {
                item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// Snapshots each entry's selection when the submenu opens, so the close handler can tell
        /// whether anything changed; every item must implement ISelectableItem or Cast throws while
        /// enumerating.
        /// </summary>
        public void MenuItemSubMenuOpened(object sender)
        {
            ItemCollection items = sender as ItemCollection;
            if (items != null)
            {
                foreach (ISelectableItem item in items.Cast<ISelectableItem>())
                {
                    item.PreviousSelection = item.IsSelected;
                }
            }
        }

        public void MenuItemSubMenuClosed(object sender)
        {
            ItemCollection items = sender as ItemCollection;
            if (items != null)
            {
                IEnumerable<ISelectableItem> selectableItems = items.Cast<ISelectableItem>();
                // Filters only if at least one entry differs from its snapshot, which avoids a
                // refresh when the menu is opened and closed unchanged.
                if (selectableItems.FirstOrDefault<ISelectableItem>(item => item.PreviousSelection != item.IsSelected) != null)
                {
                    this.Filter();
                }
            }
        }

        /// <summary>
        /// Image fallback chain: a failed "/x/account.png" becomes "/x/account.gif"; any other
        /// failed URL, or none, becomes the bundled grey gif.
        /// </summary>
        public void ImageLoadingFailed(AnimatedImage image)
        {
            TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem dataContext = image.DataContext as TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem;
            if (dataContext != null)
            {
                string imageUrl = "";
                if (image.Source.UriSource != null)
                {
                    imageUrl = image.Source.UriSource.ToString();
                }
                if (!imageUrl.EndsWith(".png"))
                {
                    imageUrl = "/Resources/telrinia-dynamix-grey-small.gif";
                }
                else
                {
                    imageUrl = imageUrl.Substring(0, imageUrl.Length - 4) + ".gif";
                }
                // The new URL is stored on the item's EntityMeta and announced there, so bindings
                // on that EntityMeta pick up the replacement.
                dataContext.EntityMeta.ImageUrl = imageUrl;
                dataContext.EntityMeta.RaisePropertyChanged("ImageUrl");
            }
        }

        /// <summary>
        /// Starts the configuration load; its result arrives in PowerPackLoaded.
        /// </summary>
        public void InsertSearch()
        {
            new PowerPackLoader().Load(this);
        }

        /// <summary>
        /// Runs on the UI thread: sorts the filter menus alphabetically, re-applies the filter,
        /// clears the busy state and updates the count text after a retrieve.
        /// </summary>
        public void Refresh()
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate {
                this.filterTypeList.Sort((x, y) => string.Compare(x.EntityMeta.DisplayName, y.EntityMeta.DisplayName));
                this.filterStatusList.Sort((x, y) => string.Compare(x.Status, y.Status));
                this.resultSet.Refresh();
                this.RaisePropertyChanged("ResultSet");
                this.IsBusy = false;
                this.Progress = "";
                this.RaisePropertyChanged("RecordCountText");
            });
        }

        /// <summary>
        /// Opens a new activity of type etn regarding the selected record, and also pre-fills it as
        /// a party when that record type can be one for the activity.
        /// </summary>
        public void CreateActivity(string etn, int etc)
        {
            if (this.selectedItem.Key.Equals(Guid.Empty))
            {
                MessageBox.Show("No record selected");
            }
            else
            {
                bool recordCanBeParty = false;
                string etypeargs = null;
                if (etn != null)
                {
                    string logicalName = this.selectedItem.Value.EntityMeta.LogicalName;
                    // Activity types missing from this switch leave recordCanBeParty false; e.g.
                    // an email selected on an account gets only the regarding fields.
                    switch (etn)
                    {
                        case "phonecall":
                            recordCanBeParty = (logicalName == "contact") || (logicalName == "lead") || (logicalName == "account") || (logicalName == "systemuser");
                            break;

                        case "task":
                        case "fax":
                            recordCanBeParty = (logicalName == "contact") || (logicalName == "lead") || (logicalName == "account");
                            break;

                        case "appointment":
                            recordCanBeParty = (logicalName == "contact") || (logicalName == "lead") || (logicalName == "systemuser") || (logicalName == "account");
                            break;

                        case "email":
                            recordCanBeParty = (logicalName == "contact") || (logicalName == "lead") || (logicalName == "systemuser");
                            break;

                        case "letter":
                        case "serviceappointment":
                            recordCanBeParty = (logicalName == "contact") || (logicalName == "lead");
                            break;
                    }
                    // The query string is URL-encoded (%3f is ?, %3d is =, %26 is &, %7b and %7d
                    // are braces) and carries the record id, URL-encoded name and type code; it is
                    // empty when the record cannot be a party, and stays null when etn is null.
                    etypeargs = recordCanBeParty ? ("?extraqs=%3f_gridType%3d" + this.selectedItem.Key.ToString() + "%26regardingobjectid%3d%7b" + this.selectedItem.Key + "%7d%26regardingobjectidname%3d" + HttpUtility.UrlEncode(this.selectedItem.Value.Name) + "%26regardingobjectidtypecode%3d" + this.selectedItem.Value.EntityMeta.ObjectTypeCode.ToString()) : "";
                }
                Dictionary<string, object> etypedata = new Dictionary<string, object>();
                etypedata["regardingid"] = this.selectedItem.Key;
                etypedata["regardingname"] = this.selectedItem.Value.Name;
                etypedata["regardingtypecode"] = this.selectedItem.Value.EntityMeta.ObjectTypeCode;
                if (recordCanBeParty)
                {
                    etypedata["entityname"] = "";
                    etypedata["id"] = this.selectedItem.Key;
                    etypedata["name"] = this.selectedItem.Value.Name;
                    etypedata["typecode"] = this.selectedItem.Value.EntityMeta.ObjectTypeCode;
                }
                // The OpenEntityFrom call is tried first; the URL-based Helper.CreateActivity runs
                // only when it returns false.
                if (!TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenEntityFrom(etn, null, etypedata))
                {
                    TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.CreateActivity(etn, etc, this.selectedItem.Key, this.selectedItem.Value.Name, this.selectedItem.Value.EntityMeta.ObjectTypeCode, etypeargs);
                }
            }
        }

        /// <summary>
        /// Opens a new note regarding the selected record, with the same OpenEntityFrom-first,
        /// URL-fallback order as CreateActivity.
        /// </summary>
        public void CreateNote()
        {
            if (this.selectedItem.Key.Equals(Guid.Empty))
            {
                MessageBox.Show("No record selected");
            }
            else
            {
                Dictionary<string, object> etypedata = new Dictionary<string, object>();
                etypedata["regardingid"] = this.selectedItem.Key;
                etypedata["regardingtypecode"] = this.selectedItem.Value.EntityMeta.ObjectTypeCode;
                if (!TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenEntityFrom("annotation", null, etypedata))
                {
                    TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.CreateNote(this.selectedItem.Key, this.selectedItem.Value.EntityMeta.ObjectTypeCode);
                }
            }
        }

        /// <summary>
        /// Opens the selected record by logical name and id, falling back to opening the form by
        /// type code and id.
        /// </summary>
        public void OpenRecord()
        {
            if (this.selectedItem.Key.Equals(Guid.Empty))
            {
                MessageBox.Show("No record selected");
            }
            else if (!TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenEntityFrom(this.selectedItem.Value.EntityMeta.LogicalName, this.selectedItem.Key, null))
            {
                TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenForm(this.selectedItem.Value.EntityMeta.ObjectTypeCode, this.selectedItem.Key);
            }
        }

        /// <summary>
        /// Opens the record a row refers to; a null regarding, an empty id or a blank type name
        /// does nothing.
        /// </summary>
        public void OpenRegarding(Regarding regarding)
        {
            if (((regarding != null) && !regarding.ID.Equals(Guid.Empty)) && !string.IsNullOrEmpty(regarding.TypeName))
            {
                if (!TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenEntityFrom(regarding.TypeName, regarding.ID, null))
                {
                    string typeName = regarding.TypeName.ToLower();
                    string extraQuery = "Id%3d%7b" + regarding.ID.ToString() + "%7d";
                    // This fallback url on the organization's server is built from the type name
                    // in lower case and the id in braces, encoded inside extraqs.
                    TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenWindow(TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.GetFullUrl("main.aspx?etn=" + typeName + "&pagetype=entityrecord&extraqs=" + extraQuery + "&newWindow=true").ToString());
                }
            }
        }

        public void OpenHelp()
        {
            TelriNia.Xrm.PowerPack.PowerView.Utils.Helper.OpenHelp();
        }

        /// <summary>
        /// Second step of the load chain: Load takes the dashed id string read from the page plus
        /// the privilege ids just returned.
        /// </summary>
        private void OnRetrieveUserPrivilegesCompleted(object sender, TelriNia.Xrm.PowerPack.PowerView.Models.RetrieveUserPrivilegesEventArgs e)
        {
            this.dataHandler.Load(this.GetUserIdString(), e.PrivilegeIds);
        }

        /// <summary>
        /// With no queries the view stays empty and every control is disabled; otherwise the first
        /// data fetch starts.
        /// </summary>
        private void OnLoadCompleted(object sender, EventArgs e)
        {
            this.Progress = "";
            if (this.queries.Count == 0)
            {
                this.IsBusy = false;
                this.SetControlsEnabled(false);
            }
            else
            {
                this.Retrieve();
            }
        }

        /// <summary>
        /// Runs after each fetch: shows the no-records text when nothing came back, updates the "+"
        /// flag, then redraws on the UI thread.
        /// </summary>
        private void OnRetrieveCompleted(object sender, EventArgs e)
        {
            if (this.viewItems.Count == 0)
            {
                this.NoRecordsTextVisibility = true;
            }
            this.UpdateMoreRecords();
            this.Refresh();
        }

        /// <summary>
        /// Progress messages only update the status text; other levels are forwarded to this view
        /// model's own listeners.
        /// </summary>
        private void OnDataHandlerViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            if (e.Level == ViewModelMessageLevel.Progress)
            {
                this.Progress = e.Message;
            }
            else
            {
                this.RaiseViewModelMessage(e.Level, e.Message);
            }
        }

        /// <summary>
        /// Reads window.currentUser.userSettings.systemUserId.guidValue.getValue() from the host
        /// page; a missing object, a script error or unparsable text all give Guid.Empty.
        /// </summary>
        private Guid GetUserId()
        {
            Guid userId = Guid.Empty;
            ScriptObject currentUser = (ScriptObject) HtmlPage.Window.GetProperty("currentUser");
            if (currentUser != null)
            {
                ScriptObject userSettings = (ScriptObject) currentUser.GetProperty("userSettings");
                if (userSettings != null)
                {
                    ScriptObject systemUserId = (ScriptObject) userSettings.GetProperty("systemUserId");
                    if (systemUserId != null)
                    {
                        ScriptObject guidValue = (ScriptObject) systemUserId.GetProperty("guidValue");
                        if (guidValue != null)
                        {
                            try
                            {
                                string input = (string) guidValue.Invoke("getValue", new object[0]);
                                // On failure TryParse sets userId to Guid.Empty, which Initialize
                                // treats as no user.
                                Guid.TryParse(input, out userId);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            return userId;
        }

        /// <summary>
        /// Same page path as GetUserId but calls getDashedString and returns the text as is, or ""
        /// when any step is missing or throws.
        /// </summary>
        private string GetUserIdString()
        {
            string userId = "";
            ScriptObject currentUser = (ScriptObject) HtmlPage.Window.GetProperty("currentUser");
            if (currentUser != null)
            {
                ScriptObject userSettings = (ScriptObject) currentUser.GetProperty("userSettings");
                if (userSettings != null)
                {
                    ScriptObject systemUserId = (ScriptObject) userSettings.GetProperty("systemUserId");
                    if (systemUserId != null)
                    {
                        ScriptObject guidValue = (ScriptObject) systemUserId.GetProperty("guidValue");
                        if (guidValue != null)
                        {
                            try
                            {
                                userId = (string) guidValue.Invoke("getDashedString", new object[0]);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            return userId;
        }

        /// <summary>
        /// Reads userSettings.businessUnitId.getValue() from the same page object, giving
        /// Guid.Empty on any missing step, script error or unparsable value.
        /// </summary>
        private Guid GetBusinessUnitId()
        {
            Guid businessUnitId = Guid.Empty;
            ScriptObject currentUser = (ScriptObject) HtmlPage.Window.GetProperty("currentUser");
            if (currentUser != null)
            {
                ScriptObject userSettings = (ScriptObject) currentUser.GetProperty("userSettings");
                if (userSettings != null)
                {
                    ScriptObject businessUnitIdValue = (ScriptObject) userSettings.GetProperty("businessUnitId");
                    if (businessUnitIdValue != null)
                    {
                        try
                        {
                            string input = (string) businessUnitIdValue.Invoke("getValue", new object[0]);
                            Guid.TryParse(input, out businessUnitId);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return businessUnitId;
        }

        /// <summary>
        /// A row is shown only if its type and its status are both selected in the filter menus and
        /// it passes the text and letter tests; an empty type or status list hides every row.
        /// </summary>
        private bool FilterItem(object item)
        {
            bool matchesText = true;
            bool typeSelected = true;
            bool statusSelected = true;
            bool matchesLetter = true;
            KeyValuePair<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem> entry = (KeyValuePair<Guid, TelriNia.Xrm.PowerPack.PowerView.Models.ViewItem>) item;
            // Text matches if it occurs anywhere, ignoring case, in Name, Detail or Regarding;
            // e.g. "acme" keeps a row named "Big ACME Ltd".
            if (!string.IsNullOrWhiteSpace(this.filterText))
            {
                bool nameHasText = true;
                bool detailHasText = true;
                bool regardingHasText = true;
                if (string.IsNullOrWhiteSpace(entry.Value.Name) || (entry.Value.Name.IndexOf(this.filterText, StringComparison.InvariantCultureIgnoreCase) < 0))
                {
                    nameHasText = false;
                }
                if (string.IsNullOrWhiteSpace(entry.Value.Detail) || (entry.Value.Detail.IndexOf(this.filterText, StringComparison.InvariantCultureIgnoreCase) < 0))
                {
                    detailHasText = false;
                }
                if (string.IsNullOrWhiteSpace(entry.Value.Regarding) || (entry.Value.Regarding.IndexOf(this.filterText, StringComparison.InvariantCultureIgnoreCase) < 0))
                {
                    regardingHasText = false;
                }
                matchesText = ((nameHasText || detailHasText) ? true : regardingHasText);
            }
            // A blank letter or "All" (any case) turns the letter test off; otherwise one of the
            // three fields must start with it, ignoring case.
            if (!string.IsNullOrWhiteSpace(this.jumpBarLetter) && (this.jumpBarLetter.ToLower() != "all"))
            {
                bool nameStartsWithLetter = true;
                bool detailStartsWithLetter = true;
                bool regardingStartsWithLetter = true;
                if (string.IsNullOrWhiteSpace(entry.Value.Name) || !entry.Value.Name.StartsWith(this.jumpBarLetter, StringComparison.InvariantCultureIgnoreCase))
                {
                    nameStartsWithLetter = false;
                }
                if (string.IsNullOrWhiteSpace(entry.Value.Detail) || !entry.Value.Detail.StartsWith(this.jumpBarLetter, StringComparison.InvariantCultureIgnoreCase))
                {
                    detailStartsWithLetter = false;
                }
                if (string.IsNullOrWhiteSpace(entry.Value.Regarding) || !entry.Value.Regarding.StartsWith(this.jumpBarLetter, StringComparison.InvariantCultureIgnoreCase))
                {
                    regardingStartsWithLetter = false;
                }
                matchesLetter = ((nameStartsWithLetter || detailStartsWithLetter) ? true : regardingStartsWithLetter);
            }
            // EntityMeta and Status are compared with Equals, so entries rebuilt during Retrieve
            // must compare equal to the items' own values.
            typeSelected = this.filterTypeList.Count<TelriNia.Xrm.PowerPack.PowerView.Models.FilterTypeItem>(x => x.IsSelected && x.EntityMeta.Equals(entry.Value.EntityMeta)) > 0;
            statusSelected = this.filterStatusList.Count<TelriNia.Xrm.PowerPack.PowerView.Models.FilterStatusItem>(x => x.IsSelected && x.Status.Equals(entry.Value.Status)) > 0;
            return ((typeSelected && statusSelected) ? (matchesText && matchesLetter) : false);
        }

        /// <summary>
        /// Ends true as soon as any query reports more records; with no queries it stays false.
        /// </summary>
        private void UpdateMoreRecords()
        {
            this.hasMoreRecords = false;
            foreach (OneToManyQuery query in this.queries)
            {
                this.hasMoreRecords = query.MoreRecords;
                if (this.hasMoreRecords)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sets eight of the flags; the activity button and no-records text are handled separately.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            this.FilterTypeEnabled = enabled;
            this.FilterStatusEnabled = enabled;
            this.FilterTextEnabled = enabled;
            this.CreatedOnEnabled = enabled;
            this.ModifiedOnEnabled = enabled;
            this.IncludeEnabled = enabled;
            this.ToolbarEnabled = enabled;
            this.RefreshButtonEnabled = enabled;
        }

        private void UpdateEnabledState()
        {
            this.SetControlsEnabled(!this.isBusy);
        }

        /// <summary>
        /// For a selected record, activity creation is disabled when the record is itself an
        /// activity; clearing the selection leaves the button state unchanged.
        /// </summary>
        private void UpdateActivityButtons()
        {
            if (!this.selectedItem.Key.Equals(Guid.Empty))
            {
                this.ToolBarButtonActivitiesEnabled = !this.selectedItem.Value.EntityMeta.IsActivity;
            }
        }
    }
}
