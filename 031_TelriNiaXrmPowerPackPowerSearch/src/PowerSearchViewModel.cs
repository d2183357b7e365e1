/*
 * Drives a multi-entity CRM search screen. It reads a layout from a ppp_configuration record,
 * builds one SearchItem per entity in that layout, and exposes their shared results as a sorted,
 * letter-filtered paged view for binding. Search and LoadMoreRecords ask each SearchItem to start
 * an asynchronous query and count how many started. IsBusy then stays true until
 * SearchCompleteCount has received that many completion events. Startup runs in stages: the
 * constructor requests the toolbar setting, PowerPackLoaded checks expiry and registration and
 * calls Initialize, and Initialize registers image decoders and fetches the layout that fills
 * SearchItems. Property change notifications and view-model messages are posted through the
 * dispatcher, so raisers called from service callbacks reach handlers on the UI thread.
 */
namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Browser;
    using System.Windows.Controls;
    using System.Windows.Data;
    using TelriNia.Xrm.OrganizationService;
    using TelriNia.Xrm.PowerPack.ReadingPane;
    using System.Windows.Threading;
    using ImageTools;
    using System.Xml.Linq;
    using ImageTools.IO;
    using ImageTools.IO.Bmp;
    using ImageTools.IO.Gif;
    using ImageTools.IO.Jpeg;
    using ImageTools.IO.Png;
    /// <summary>
    /// This is the PowerSearch View Model Class
    /// </summary>
    public class PowerSearchViewModel : INotifyPropertyChanged, IPowerPack, IRegistration
    {
        /// <summary>
        /// Prefix of the ppp_name values that RetrieveSetting matches with BeginsWith. The
        /// completion callback strips exactly this many characters to get the entity part, e.g.
        /// "setup_Account" becomes "Account" and then "account".
        /// </summary>
        private const string SettingsId = "setup_";

        #region Constructon and Initializer

        /// <summary>
        /// Builds the results collection and its view, the status choices and the default filter
        /// state, then starts the asynchronous toolbar-setting query. The layout and the
        /// SearchItems are not loaded here but later through PowerPackLoaded and Initialize.
        /// </summary>
        public PowerSearchViewModel()
        {
            _results = new ObservableCollection<ResultItem>();
            // The view wraps _results, so records any SearchItem adds to the shared collection
            // show up through Results with the sort and filter below applied.
            _resultsView = new PagedCollectionView(_results);
            // Default grid order is Name ascending. Search passes these same SortDescriptions into
            // every SearchItem.Search call.
            _resultsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            // Jump-bar filter. An empty letter or "all" in any case keeps every item, and "0-9"
            // keeps names starting with a digit. Any other value keeps names that start with it,
            // ignoring case. Once a letter other than "all" is set, items with a null or empty
            // Name are dropped, while objects that are not ResultItem are kept. E.g. letter "b"
            // keeps "Bravo" and drops "9 Lives".
            _resultsView.Filter = item =>
                {
                    bool result = true;
                    // An empty letter means no jump-bar filtering at all.
                    if (_jumpBarLetter != "")
                    {
                        if (_jumpBarLetter.ToLower() != "all")
                        {
                            var resultItem = item as ResultItem;
                            if (resultItem != null)
                            {
                                if (string.IsNullOrEmpty(resultItem.Name))
                                {
                                    result = false;
                                }
                                else if (_jumpBarLetter == "0-9")
                                {
                                    // Only the first character is tested, so "0-9" keeps "3M" but
                                    // not "A1".
                                    result = char.IsDigit(resultItem.Name[0]);
                                }
                                else
                                {
                                    // Compares against the whole letter string under the current
                                    // culture, e.g. "B" keeps "bravo".
                                    result = resultItem.Name.StartsWith(_jumpBarLetter, StringComparison.CurrentCultureIgnoreCase); // Since JumpBar is only alphabets.
                                }
                            }
                        }
                    }
                    return result;
                };
            // Filled later by LoadView once the layout setting arrives. Until then Search and
            // LoadMoreRecords start nothing and drop IsBusy right away, because the started count
            // stays 0.
            _searchItems = new ObservableCollection<SearchItem>();

            // Read once here and handed to every SearchItem that LoadView creates.
            _pageSize = ServerUtility.GetPageSize();

            // Status choices for the drop-down. The selected Value is passed to SearchItem.Search
            // as the status code, with -1 meaning All.
            _statusCodes = new ObservableCollection<StatusItem>();
            _statusCodes.Add(new StatusItem
            {
                Name = "All",
                Value = -1
            });
            _statusCodes.Add(new StatusItem
            {
                Name = "Open",
                Value = 0
            });
            _statusCodes.Add(new StatusItem
            {
                Name = "Closed",
                Value = 1
            });
            // Searches start on Open (0).
            _statusCode = 0;
            _jumpBarLetter = "";
            _searchText = "";
            // Asynchronous; its callback only changes IsToolBarVisible.
            RetrieveSetting();
        }
        #endregion

        #region Fields
        /// <summary>
        /// Set by DefaultLayout and RegistrationResponse. PowerPackLoaded reads it to decide
        /// whether an expired configuration starts a registration check-in or shows the expiry
        /// message.
        /// </summary>
        private bool _registered;
        private bool _dataGridEnabled;
        private bool _isBusy;
        private bool _noMatchTextVisibility;
        private bool _menuFilterEnabled;
        private bool _refreshButtonEnabled;
        private bool _searchBoxEnabled;
        private bool _statusDropDownEnabled;
        private bool _toolbarEnabled;
        private bool _toolBarButtonActivitiesEnabled;
        private int _pageSize;
        /// <summary>
        /// Number of completion events received in the current search round. SearchCompleteCount
        /// compares it with _searchItemSearchCount under _lockObject.
        /// </summary>
        private int _searchItemSearchCompleteCount;
        /// <summary>
        /// Number of SearchItems whose search actually started in the current round. It is reset
        /// together with the complete count before every round.
        /// </summary>
        private int _searchItemSearchCount;
        private int _statusCode;
        private string _jumpBarLetter;
        private string _searchText;
        private ObservableCollection<SearchItem> _searchItems;
        private ObservableCollection<StatusItem> _statusCodes;
        private ObservableCollection<ResultItem> _results;
        private PagedCollectionView _resultsView;
        private PowerPackConfig _powerPackConfig;
        private ResultItem _selectedItem;
        private bool _isToolBarVisible = true;
        /// <summary>
        /// Static, so one lock is shared by every instance of this view model.
        /// </summary>
        private static object _lockObject = new object();
        #endregion

        #region Properties
        public bool DataGridEnabled
        {
            get { return _dataGridEnabled; }
            set
            {
                _dataGridEnabled = value;
                RaisePropertyChanged("DataGridEnabled");
            }
        }

        /// <summary>
        /// Setting IsBusy also sets all six enablement flags to the opposite value through
        /// SetControlsState. A busy view therefore disables the grid, filters, refresh, search box,
        /// status drop-down and toolbar together.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                SetControlsState();
                RaisePropertyChanged("IsBusy");
            }
        }

        public bool NoMatchTextVisibility
        {
            get { return _noMatchTextVisibility; }
            set
            {
                _noMatchTextVisibility = value;
                RaisePropertyChanged("NoMatchTextVisibility");
            }
        }

        public bool MenuFilterEnabled
        {
            get { return _menuFilterEnabled; }
            set
            {
                _menuFilterEnabled = value;
                RaisePropertyChanged("MenuFilterEnabled");
            }
        }

        public bool RefreshButtonEnabled
        {
            get { return _refreshButtonEnabled; }
            set
            {
                _refreshButtonEnabled = value;
                RaisePropertyChanged("RefreshButtonEnabled");
            }
        }

        public bool SearchBoxEnabled
        {
            get { return _searchBoxEnabled; }
            set
            {
                _searchBoxEnabled = value;
                RaisePropertyChanged("SearchBoxEnabled");
            }
        }

        public bool StatusDropDownEnabled
        {
            get { return _statusDropDownEnabled; }
            set
            {
                _statusDropDownEnabled = value;
                RaisePropertyChanged("StatusDropDownEnabled");
            }
        }
        public bool ToolbarEnabled
        {
            get { return _toolbarEnabled; }
            set
            {
                _toolbarEnabled = value;
                RaisePropertyChanged("ToolbarEnabled");
            }
        }
        public bool IsToolBarVisible
        {
            get { return _isToolBarVisible; }
            set
            {
                _isToolBarVisible = value;
                RaisePropertyChanged("IsToolBarVisible");
            }
        }
        
        public bool ToolBarButtonActivitiesEnabled
        {
            get { return _toolBarButtonActivitiesEnabled; }
            set
            {
                _toolBarButtonActivitiesEnabled = value;
                RaisePropertyChanged("ToolBarButtonActivitiesEnabled");
            }
        }

        /// <summary>
        /// The setter re-runs the filter over every item through Refresh and raises no
        /// PropertyChanged of its own.
        /// </summary>
        public string JumpBarLetter
        {
            get { return _jumpBarLetter; }
            set
            {
                _jumpBarLetter = value;
                _resultsView.Refresh();
            }
        }

        /// <summary>
        /// True when any SearchItem that is included in the search reports more records. Excluded
        /// items are ignored even if they have more.
        /// </summary>
        public bool MoreRecords
        {
            get
            {
                var searchItem = _searchItems.Where(o => o.IncludeInSearch && o.MoreRecords).FirstOrDefault();
                return searchItem != null;
            }
        }

        public int PageSize
        {
            get { return _pageSize; }
        }

        /// <summary>
        /// Counts the raw _results rather than the filtered view, so choosing a jump-bar letter
        /// does not change the number. Clear and SearchCompleteCount raise its change notification
        /// explicitly.
        /// </summary>
        public string RecordCountText
        {
            get
            {
                if (_results.Count > 0)
                {
                    return "Records found: " + _results.Count + " ...";
                }
                return "";
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;
                RaisePropertyChanged("SearchText");
            }
        }

        /// <summary>
        /// Besides storing the value, the setter recomputes ToolBarButtonActivitiesEnabled for the
        /// new selection.
        /// </summary>
        public ResultItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                OnSelectedItemChanged();
                RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Finds the SearchItem whose EntityName equals the selected item's Type, using a
        /// case-sensitive Equals. With no selection or no matching SearchItem the result is false.
        /// </summary>
        public bool SelectedItemIsActivity
        {
            get
            {
                bool result = false;
                if (_selectedItem != null)
                {
                    SearchItem entityType = _searchItems.Where(o => o.EntityName.Equals(_selectedItem.Type)).FirstOrDefault();

                    if (entityType != null)
                    {
                        result = entityType.IsActivity;
                    }
                }
                return result;
            }
        }

        public int Status
        {
            get { return _statusCode; }
            set
            {
                _statusCode = value;
                RaisePropertyChanged("Status");
            }
        }

        public PagedCollectionView Results
        {
            get { return _resultsView; }
        }

        public ObservableCollection<SearchItem> SearchItems
        {
            get { return _searchItems; }
        }

        public ObservableCollection<StatusItem> StatusCodes
        {
            get { return _statusCodes; }
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Posts the notification through the dispatcher, so subscribers run on the UI thread even
        /// when a property is set from a service callback thread. The event fires after the setter
        /// has returned, not during it.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }
        #endregion

        #region IPowerPack Members
        public string PowerPackCode
        {
            get { return "PowerSearch"; }
        }

        /// <summary>
        /// Builds a new description of the configuration record on every read. Its name value is
        /// "Demo Registration" and its value field is empty.
        /// </summary>
        public ConfigurationEntity ConfigKey
        {
            get
            {
                ConfigurationEntity result = new ConfigurationEntity
                {
                    EntityName = "ppp_configuration",
                    PrimaryKey = "ppp_configurationid",
                    POName = "ppp_name",
                    PONameValue = "Demo Registration",
                    POValue = "ppp_value",
                    POValueValue = ""
                };
                return result;
            }
        }

        public PowerPackConfig PowerPackConfig
        {
            get { return _powerPackConfig; }
            set { _powerPackConfig = value; }
        }

        /// <summary>
        /// Covers four outcomes. Failure shows the message. An expired configuration starts a
        /// registration check-in if not yet registered, or disables the layout and shows the expiry
        /// notice if already registered. A current configuration enables the layout and runs
        /// Initialize.
        /// </summary>
        public void PowerPackLoaded(bool success, string message)
        {
            if (!success)
            {
                MessageBox.Show(message);
            }
            else
            {
                if (_powerPackConfig.Expired)
                {
                    if (!_registered)
                    {
                        // The registration object receives this view model as its IRegistration
                        // target, whose RegistrationResponse handles the result.
                        PowerPackRegistration registration = new PowerPackRegistration((IRegistration)this);
                        registration.CheckIn();
                    }
                    else
                    {
                        DefaultLayout(false);
                        MessageBox.Show("Your registration has expired.");
                    }
                }
                else
                {
                    DefaultLayout(true);
                    Initialize();
                }
            }
        }

        public void PowerPackMessage(string message)
        {
            MessageBox.Show("Error: " + message);
        }
        #endregion

        #region IRegistration Members

        public void RegistrationMessage(string message)
        {
        }

        /// <summary>
        /// On success marks the instance registered and reloads through InsertSearch. A later
        /// expired result in PowerPackLoaded then shows the expiry notice instead of starting
        /// another check-in.
        /// </summary>
        public void RegistrationResponse(bool success, string message)
        {
            if (!success)
            {
                MessageBox.Show(message);
            }
            else
            {
                _registered = true;
                InsertSearch();
            }
        }
        public event ViewModelMessageEventHandler ViewModelMessage;
        public event EventHandler OnSearchCompleted;
        /// <summary>
        /// Posted through the dispatcher, like RaisePropertyChanged, so handlers run on the UI
        /// thread.
        /// </summary>
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            if (ViewModelMessage != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
                });
            }
        }
        /// <summary>
        /// Raised synchronously, unlike the other events. SearchCompleteCount calls it from inside
        /// its dispatched action, so there it runs on the UI thread.
        /// </summary>
        public void RaiseOnSearchCompleted()
        {
            if (OnSearchCompleted != null)
            {
                OnSearchCompleted(this, new System.EventArgs());
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Empties the shared results and the state of each SearchItem, and disables the toolbar.
        /// NoMatchTextVisibility keeps its value and is only re-notified.
        /// </summary>
        public void Clear()
        {
            _results.Clear();

            foreach (SearchItem searchItem in _searchItems)
            {
                searchItem.Clear();
            }
            ToolbarEnabled = false;
            RaisePropertyChanged("RecordCountText");
            RaisePropertyChanged("NoMatchTextVisibility");
        }
        /// <summary>
        /// Decides whether the new activity should be regarding the selected record. A phonecall
        /// qualifies for accounts, contacts, opportunities and incidents. Appointment, fax, letter
        /// and email also qualify for quotes, sales orders and invoices. Any other etn never gets a
        /// regarding value. Helper.OpenEntityFrom is tried first, and Helper.CreateActivity runs
        /// only when it returns false.
        /// </summary>
        public void CreateActivity(string etn, int etc)
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("Please choose a record.");
                return;
            }
            bool isActivityType = false;
            string regarding = null;
            switch (etn)
            {
                case "phonecall":
                    if (_selectedItem.Type == "account" ||
                        _selectedItem.Type == "contact" ||
                        _selectedItem.Type == "opportunity" ||
                        _selectedItem.Type == "incident")
                    {
                        isActivityType = true;
                    }
                    break;

                case "appointment":
                case "fax":
                case "letter":
                case "email":
                    if (_selectedItem.Type == "account" ||
                        _selectedItem.Type == "contact" ||
                        _selectedItem.Type == "opportunity" ||
                        _selectedItem.Type == "incident" ||
                        _selectedItem.Type == "quote" ||
                        _selectedItem.Type == "salesorder" ||
                        _selectedItem.Type == "invoice"
                        )
                    {
                        isActivityType = true;
                    }
                    break;
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["ID"] = _selectedItem.ID;
            parameters["Name"] = _selectedItem.Name;
            parameters["TypeCode"] = _selectedItem.TypeCode;
            if (isActivityType)
            {
                // Comma-separated regarding value with the name URL-encoded, e.g. Name "A&B" gives
                // "<id>,A%26B,<type code>".
                regarding = _selectedItem.ID.ToString() + "," + HttpUtility.UrlEncode(_selectedItem.Name) + "," + _selectedItem.TypeCode;
                // The entity keys are added only when the regarding rule above matched.
                parameters["DefaultFormValues"] = "";
                parameters["entityID"] = _selectedItem.ID;
                parameters["entityName"] = _selectedItem.Name;
                parameters["entityTypeCode"] = _selectedItem.TypeCode;
            }
            if (!Helper.OpenEntityFrom(etn, null, parameters))
            {
                Helper.CreateActivity(etn, etc, _selectedItem.ID, _selectedItem.Name, _selectedItem.TypeCode, regarding);
            }
        }
        /// <summary>
        /// Same pattern as CreateActivity: try Helper.OpenEntityFrom for an annotation with the
        /// selected record's ID and type code, and fall back to Helper.CreateNote when that returns
        /// false.
        /// </summary>
        public void CreateNote()
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("Please choose a record.");
                return;
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["ID"] = _selectedItem.ID;
            parameters["TypeCode"] = _selectedItem.TypeCode;

            if (!Helper.OpenEntityFrom("annotation", null, parameters))
            {
                Helper.CreateNote(_selectedItem.ID, _selectedItem.TypeCode);
            }
        }
        /// <summary>
        /// LoadImageTools also starts the asynchronous layout query, so ResetControlState runs
        /// before the SearchItems exist.
        /// </summary>
        public void Initialize()
        {
            LoadImageTools();
            ResetControlState();
        }
        /// <summary>
        /// Returns a new dictionary on each call, keyed by logical entity name for account,
        /// contact, lead and activitypointer. Every label ends with a colon. Each of the first
        /// three entries lists telephone1 and address1_telephone1 under the same "Telephone:"
        /// label.
        /// </summary>
        public Dictionary<string, ConfigEntity> GetDefaultReadingPaneConfig()
        {
            Dictionary<string, ReadingPane.ConfigEntity> dictionary = new Dictionary<string, ReadingPane.ConfigEntity>();
            // Account
            dictionary.Add("account", new ReadingPane.ConfigEntity
            {
                SubjectAttribute = "name",
                RegardingAttribute = "name",
                IncludeNotes = true,
                Attributes = new List<ConfigAttribute>{
                    new ConfigAttribute {Name = "name", Label = "Name" + ":"},
                    new ConfigAttribute {Name = "address1_city", Label = "City" + ":"},
                    new ConfigAttribute {Name = "telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "address1_telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "mobilephone", Label = "Mobile Phone" + ":"},
                    new ConfigAttribute {Name = "fax", Label = "Fax" + ":"},
                    new ConfigAttribute {Name = "emailaddress1", Label = "Email" + ":"},
                    new ConfigAttribute {Name = "createdon", Label = "Created On" + ":"}
                },
                BodyAttribute = "description"
            });
            // Contact
            dictionary.Add("contact", new ReadingPane.ConfigEntity
            {
                SubjectAttribute = "fullname",
                RegardingAttribute = "fullname",
                IncludeNotes = true,
                Attributes = new List<ConfigAttribute>{
                    new ConfigAttribute {Name = "jobtitle", Label = "Job Title" + ":"},
                    new ConfigAttribute {Name = "parentcustomerid", Label = "Account Name" + ":"},
                    new ConfigAttribute {Name = "owneridname", Label = "Owning User" + ":"},
                    new ConfigAttribute {Name = "telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "address1_telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "mobilephone", Label = "Mobile Phone" + ":"},
                    new ConfigAttribute {Name = "fax", Label = "Fax" + ":"},
                    new ConfigAttribute {Name = "emailaddress1", Label = "Email" + ":"},
                    new ConfigAttribute {Name = "createdon", Label = "Created On" + ":"}
                },
                BodyAttribute = "description"
            });
            // Lead
            dictionary.Add("lead", new ReadingPane.ConfigEntity
            {
                SubjectAttribute = "fullname",
                RegardingAttribute = "fullname",
                IncludeNotes = true,
                Attributes = new List<ConfigAttribute>{
                    new ConfigAttribute {Name = "budgetamount", Label = "Budget Amount" + ":"},
                    new ConfigAttribute {Name = "jobtitle", Label = "Job Title" + ":"},
                    new ConfigAttribute {Name = "companyname", Label = "Company Name" + ":"},
                    new ConfigAttribute {Name = "telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "address1_telephone1", Label = "Telephone" + ":"},
                    new ConfigAttribute {Name = "mobilephone", Label = "Mobile Phone" + ":"},
                    new ConfigAttribute {Name = "fax", Label = "Fax" + ":"},
                    new ConfigAttribute {Name = "emailaddress1", Label = "Email" + ":"},
                    new ConfigAttribute {Name = "createdon", Label = "Created On" + ":"}
                },
                BodyAttribute = "description"
            });
            // Activity
            dictionary.Add("activitypointer", new ReadingPane.ConfigEntity
            {
                SubjectAttribute = "subject",
                RegardingAttribute = "subject",
                IncludeNotes = true,
                Attributes = new List<ConfigAttribute>{
                    new ConfigAttribute {Name = "category", Label = "Category" + ":"},
                    new ConfigAttribute {Name = "prioritycode", Label = "Priority" + ":"},
                    new ConfigAttribute {Name = "createdon", Label = "Created On" + ":"}
                },
                BodyAttribute = "description"
            });

            return dictionary;
        }
        public void InsertSearch()
        {
            // A new loader is created on every call and given this view model to load.
            PowerPackLoader loader = new PowerPackLoader();
            loader.Load(this);
        }
        /// <summary>
        /// Runs one round for a single SearchItem. If its Search() starts nothing, the count stays
        /// 0 and IsBusy drops at once. If it starts, IsBusy stays true until SearchCompleteCount
        /// sees exactly one completion.
        /// </summary>
        public void LoadMoreRecords(SearchItem searchItem)
        {
            _searchItemSearchCompleteCount = 0;
            _searchItemSearchCount = 0;
            IsBusy = true;
            if (searchItem.Search())
            {
                _searchItemSearchCount++;
            }
            // This will be the case when there are no more records to search for any object.
            if (_searchItemSearchCount == 0)
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same round logic over every SearchItem. E.g. with three items of which two start, the
        /// view stays busy until the second completion arrives.
        /// </summary>
        public void LoadMoreRecords()
        {
            _searchItemSearchCompleteCount = 0;
            _searchItemSearchCount = 0;
            IsBusy = true;
            foreach (var searchItem in _searchItems)
            {
                if (searchItem.Search())
                {
                    _searchItemSearchCount++;
                }
            }
            // This will be the case when there are no more records to search for any object.
            if (_searchItemSearchCount == 0)
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Tries Helper.OpenEntityFrom with the record's Type and ID, and falls back to
        /// Helper.OpenForm with its type code when that returns false.
        /// </summary>
        public void OpenRecord()
        {
            if (_selectedItem == null)
            {
                MessageBox.Show("Please choose a record.");
                return;
            }
            if (!Helper.OpenEntityFrom(_selectedItem.Type, _selectedItem.ID, null))
            {
                Helper.OpenForm(_selectedItem.TypeCode, _selectedItem.ID);
            }
        }

        /// <summary>
        /// Acts only when regarding is non-null, its ID is not Guid.Empty and TypeName is
        /// non-empty; otherwise it does nothing.
        /// </summary>
        public void OpenRegarding(Regarding regarding)
        {
            if (regarding != null)
            {
                if (regarding.ID != Guid.Empty)
                {
                    if (!string.IsNullOrEmpty(regarding.TypeName))
                    {
                        if (!TelriNia.Xrm.PowerPack.PowerSearch.Helper.OpenEntityFrom(regarding.TypeName, regarding.ID, null))
                        {
                            var entityName = regarding.TypeName.ToLower();
                            var idValue = "?id=" + regarding.ID.ToString();
                            // E.g. TypeName "Account" gives
                            // "/main.aspx?etn=account&extraqs=?id=<guid>&pagetype=entityrecord",
                            // opened through Helper.OpenWindow.
                            var url = "/main.aspx?etn=" + entityName + "&extraqs=" + idValue + "&pagetype=entityrecord";
                            TelriNia.Xrm.PowerPack.PowerSearch.Helper.OpenWindow(url);
                        }
                    }
                }
            }

        }

        public void OpenHelp()
        {
            Helper.OpenHelp();
        }

        /// <summary>
        /// Starts a new round. It clears the shared results, resets both counters, hides the
        /// no-match text and goes busy, then hands each SearchItem the text, status code and
        /// current sort. Records from all items accumulate in the same _results collection.
        /// </summary>
        public void Search()
        {
            _results.Clear();
            _searchItemSearchCompleteCount = 0;
            _searchItemSearchCount = 0;
            NoMatchTextVisibility = false;
            IsBusy = true;
            foreach (var searchItem in _searchItems)
            {
                if (searchItem.Search(_searchText, this._statusCode, _resultsView.SortDescriptions))
                {
                    _searchItemSearchCount++;
                }
            }
            // This will be the case when there are no more records to search for any object.
            if (_searchItemSearchCount == 0)
            {
                IsBusy = false;
            }
        }


        /// <summary>
        /// Only forwards the cancel to each SearchItem. IsBusy and the counters are not touched
        /// here.
        /// </summary>
        public void CancelSearch()
        {
            foreach (var searchItem in _searchItems)
            {
                searchItem.CancelSearch();
            }
        }
        /// <summary>
        /// Shows the raw, unfiltered result count in a message box.
        /// </summary>
        public void Test2()
        {
            MessageBox.Show("Results Count: " + _results.Count);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Handler for every SearchItem's OnSearchCompleted, which can arrive on different threads,
        /// hence the lock around the counter. The equality test ends the round exactly once, e.g.
        /// with three started searches the third completion makes 3 == 3. The UI updates are then
        /// posted to the dispatcher.
        /// </summary>
        private void SearchCompleteCount()
        {
            lock (_lockObject)
            {
                _searchItemSearchCompleteCount++;
                if (_searchItemSearchCompleteCount == _searchItemSearchCount)
                {
                    // SetControlsState enables the toolbar here as well. The dispatched action
                    // below then sets it again based on the result count.
                    IsBusy = false;

                    Action action = () =>
                    {
                        RaisePropertyChanged("NoMatchTextVisibility");
                        RaisePropertyChanged("RecordCountText");
                        // An empty result shows the no-match text and disables the toolbar; any
                        // records enable the toolbar.
                        if (_results.Count == 0)
                        {
                            NoMatchTextVisibility = true;
                            // Disable Toolbar (if any) because no records in the grid
                            ToolbarEnabled = false;
                        }
                        else
                        {
                            // Active Toolbar (if any) because there are records in the gridview
                            ToolbarEnabled = true;
                        }
                        RaiseOnSearchCompleted();
                    };
                    var ignorableResult = Deployment.Current.Dispatcher.BeginInvoke(action);
                }
            }
        }

        /// <summary>
        /// Prefixes the message with the entity name, e.g. "SearchItem: account raised a message:
        /// ...". The sender must be a SearchItem, or the cast throws.
        /// </summary>
        void SearchItem_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            var searchItem = (SearchItem)sender;
            RaiseViewModelMessage(e.Level, "SearchItem: " + searchItem.EntityName + " raised a message: " + e.Message);
        }

        /// <summary>
        /// Enables every input but leaves the toolbar off until a completed search finds records.
        /// </summary>
        private void ResetControlState()
        {
            bool defaultState = true;
            bool toolbarState = false;
            DataGridEnabled = defaultState;
            MenuFilterEnabled = defaultState;
            RefreshButtonEnabled = defaultState;
            SearchBoxEnabled = defaultState;
            StatusDropDownEnabled = defaultState;
            ToolbarEnabled = toolbarState;
        }
        /// <summary>
        /// All six flags follow !_isBusy, including the toolbar.
        /// </summary>
        private void SetControlsState()
        {
            bool state = !_isBusy;
            DataGridEnabled = state;
            MenuFilterEnabled = state;
            RefreshButtonEnabled = state;
            SearchBoxEnabled = state;
            StatusDropDownEnabled = state;
            ToolbarEnabled = state;
        }
        /// <summary>
        /// Activity toolbar buttons are disabled when the selected record is itself an activity
        /// type.
        /// </summary>
        private void OnSelectedItemChanged()
        {
            ToolBarButtonActivitiesEnabled = !SelectedItemIsActivity;
        }

        /// <summary>
        /// Registers BMP, GIF, JPEG and PNG decoders with ImageTools, then starts the layout query.
        /// </summary>
        private void LoadImageTools()
        {
            ImageTools.IO.Decoders.AddDecoder<BmpDecoder>();
            ImageTools.IO.Decoders.AddDecoder<GifDecoder>();
            ImageTools.IO.Decoders.AddDecoder<JpegDecoder>();
            ImageTools.IO.Decoders.AddDecoder<PngDecoder>();
            GetSearchLimit();
        }
        
        /// <summary>
        /// Asks for the ppp_value of the ppp_configuration record whose ppp_name equals
        /// "PowerSearch_JumpBar". The service is passed as async state so the callback can end the
        /// call on the same instance. Errors raised while starting the call are reported through
        /// HandleException.
        /// </summary>
        private void GetSearchLimit()
        {
            try
            {
                var query = new QueryByAttribute();
                query.EntityName = "ppp_configuration";
                query.ColumnSet = new ColumnSet { Columns = new ObservableCollection<string> { "ppp_value" } };
                query.Attributes = new ObservableCollection<string> { "ppp_name" };
                query.Values = new ObservableCollection<object>() { "PowerSearch_JumpBar" };

                var soapService = ServiceUtility.GetSoapService();
                soapService.BeginRetrieveMultiple(query, new AsyncCallback(PowerSearchSetting_RetrieveComplete), soapService);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        /// <summary>
        /// Ends the call on the callback thread, then moves the rest onto the dispatcher, because
        /// LoadView adds to SearchItems, which the UI binds to. Only the first returned record is
        /// used. No records gives a warning, and a null collection does nothing.
        /// </summary>
        void PowerSearchSetting_RetrieveComplete(IAsyncResult result)
        {
            try
            {
                var soapService = (IOrganizationService)result.AsyncState;
                var collection = soapService.EndRetrieveMultiple(result);
                var retrieveComplete = new Action(() => {
                    if (collection != null)
                    {
                        if (collection.Entities.Count > 0)
                        {
                            try
                            {
                                LoadView(collection.Entities[0].GetAttributeValue<string>("ppp_value"));
                            }
                            catch (Exception ex)
                            {
                                HandleException(ex);
                            }
                        }
                        else
                        {
                            RaiseViewModelMessage(ViewModelMessageLevel.Warning, "Cannot find the Power PowerSearch Setting.");
                        }
                    }
                });
                var applyIgnorableResult = Deployment.Current.Dispatcher.BeginInvoke(retrieveComplete);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        /// <summary>
        /// Expects a root whose child elements are named after entities. Each may carry
        /// ppp_powersearch_primaryentity and can contain a label element and an image element, both
        /// read from ppp_label. It can also contain resultViewAttributes, whose descendant
        /// attribute elements give ppp_label as the name and ppp_type as an integer
        /// AttributeTypeCode. A null, empty or whitespace layout adds nothing.
        /// </summary>
        private void LoadView(string layout)
        {
            if (!string.IsNullOrWhiteSpace(layout))
            {
                XDocument document = XDocument.Parse(layout);
                foreach (var element in document.Root.Elements())
                {
                    bool primaryEntity = false;
                    var primaryEntityAttribute = element.Attribute("ppp_powersearch_primaryentity");
                    if (primaryEntityAttribute != null)
                    {
                        // Exact, case-sensitive match against this fixed value. An absent
                        // attribute or any other value leaves the entity non-primary.
                        primaryEntity = (primaryEntityAttribute.Value == "C72A417BC6A0E211B1347CF3FDF96F05" ? true : false);
                    }
                    string entityName = element.Name.LocalName;
                    string entityLabel = null;
                    string entityImageUrl = null;
                    List<SearchAttribute> resultViewAttributes = new List<SearchAttribute>();
                    var labelElement = element.Element("label");
                    if (labelElement != null)
                    {
                        entityLabel = labelElement.Attribute("ppp_label").Value;
                    }
                    var imageUrlElement = element.Element("image");
                    if (imageUrlElement != null)
                    {
                        entityImageUrl = imageUrlElement.Attribute("ppp_label").Value;
                    }

                    var resultViewAttributesRoot = element.Element("resultViewAttributes");
                    if (resultViewAttributesRoot != null)
                    {

                        foreach (var resultViewAttributeElement in resultViewAttributesRoot.Descendants("attribute"))
                        {
                            resultViewAttributes.Add(new SearchAttribute
                            {
                                Name = resultViewAttributeElement.Attribute("ppp_label").Value,
                                Type = (AttributeTypeCode)System.Convert.ToInt32(resultViewAttributeElement.Attribute("ppp_type").Value)
                            });
                        }
                    }
                    // Every SearchItem gets the same page size and the same shared _results
                    // collection, which is how their records meet in one grid.
                    SearchItem searchItem = new SearchItem(entityName,
                                                    entityLabel,
                                                    entityImageUrl,
                                                    primaryEntity,
                                                    resultViewAttributes,
                                                    this._pageSize,
                                                    this._results);
                    // Handlers are attached before Initialize, so events raised during Initialize
                    // already reach this view model.
                    searchItem.OnSearchCompleted += new SearchItem.OnSearchCompletedHandler(SearchCompleteCount);
                    searchItem.ViewModelMessage += new ViewModelMessageEventHandler(SearchItem_ViewModelMessage);
                    searchItem.Initialize();
                    _searchItems.Add(searchItem);
                }
            }
        }
        /// <summary>
        /// Writes the backing fields directly, so no PropertyChanged is raised and SetControlsState
        /// does not run. Bound controls pick up these values only when later notifications fire.
        /// The informational message is sent only when registered is true.
        /// </summary>
        private void DefaultLayout(bool registered)
        {
            _registered = registered;
            _dataGridEnabled = registered;
            _menuFilterEnabled = registered;
            _refreshButtonEnabled = registered;
            _searchBoxEnabled = registered;
            _statusDropDownEnabled = registered;
            _toolbarEnabled = registered;
            _toolBarButtonActivitiesEnabled = registered;
            if (registered)
            {
                RaiseViewModelMessage(ViewModelMessageLevel.Information, "This works best when your primary record type is Account.");
            }
        }
        /// <summary>
        /// Turns any exception into an Error-level view-model message.
        /// </summary>
        private void HandleException(Exception ex)
        {
            RaiseViewModelMessage(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(ex));
        }
        /// <summary>
        /// Fetches name and value of every ppp_configuration record whose ppp_name begins with
        /// "setup_", through a single condition nested inside the criteria.
        /// </summary>
        public void RetrieveSetting()
        {
            try
            {
                QueryExpression query = new QueryExpression();
                query.EntityName = "ppp_configuration";
                query.ColumnSet = new ColumnSet();
                query.ColumnSet.Columns.Add("ppp_name");
                query.ColumnSet.Columns.Add("ppp_value");
                ConditionExpression nameCondition = new ConditionExpression()
                {
                    AttributeName = "ppp_name",
                    Operator = ConditionOperator.BeginsWith,
                    Values = { SettingsId }
                };
                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(nameCondition);

                query.Criteria = new FilterExpression();
                query.Criteria.Filters.Add(filter);

                IOrganizationService soapService = ServiceUtility.GetSoapService();
                soapService.BeginRetrieveMultiple(query, new AsyncCallback(PowerSearchSetting_RetrieveMultipleComplete), soapService);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Runs on the service callback thread. It stops at the first record whose name suffix is
        /// "account". A value of exactly "new" shows the toolbar, and any other value, including
        /// null, hides it. With no such record, IsToolBarVisible keeps its default of true. Errors,
        /// including a null ppp_name, are shown in a message box through the dispatcher.
        /// </summary>
        void PowerSearchSetting_RetrieveMultipleComplete(IAsyncResult result)
        {
            var settingName = string.Empty;
            var settingValue = string.Empty;
            try
            {
                IOrganizationService soapService = (IOrganizationService)result.AsyncState;
                EntityCollection collection = soapService.EndRetrieveMultiple(result);
                if (collection != null)
                {
                    if (collection.Entities.Count > 0)
                    {
                        foreach (var entity in collection.Entities)
                        {
                            settingName = entity.GetAttributeValue<string>("ppp_name");
                            settingValue = entity.GetAttributeValue<string>("ppp_value");
                            // E.g. "setup_ Account " becomes " Account ", then " account ", then
                            // "account" after Trim.
                            var primaryEntityView = settingName.Substring(SettingsId.Length).ToLower().Trim();
                            if (primaryEntityView == "account")
                            {
                                if (settingValue == "new")
                                {
                                    IsToolBarVisible = true;
                                    break;
                                }
                                else
                                {
                                    IsToolBarVisible = false;
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                var applyIgnorableResult = Deployment.Current.Dispatcher.BeginInvoke(() => { MessageBox.Show(string.Format("An error occurred: {0}", ex.Message)); });
            }
        }
        #endregion
    }
}
