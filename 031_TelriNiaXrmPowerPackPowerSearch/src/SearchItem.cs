/*
 * Runs a paged, asynchronous text search against one entity type through an organization service
 * and appends each match to a result collection shared with the caller. The constructor prepares a
 * QueryExpression with paging and the columns to return. Initialize fetches the entity's metadata,
 * which supplies the display name, type code, primary id attribute and icon that later result rows
 * carry. Search(text, status, orders) resets paging state, rebuilds the criteria and sort order,
 * and requests the first page; the parameterless Search then requests each following page while
 * MoreRecords is true. Service callbacks update rows and most notifications through the
 * dispatcher, and OnSearchCompleted is raised after each page response is handled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TelriNia.Xrm.OrganizationService;
using ImageTools;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    /// <summary>
    /// Binding source for one searchable entity type: most property change notifications are queued
    /// on the dispatcher so that service callbacks can set them from a non-UI thread.
    /// </summary>
    public class SearchItem : INotifyPropertyChanged
    {
        #region Private Variables

        /// <summary>
        /// Component path to an icon inside this assembly, used when no metadata icon or built-in
        /// icon applies, and as the fallback when an icon fails to load.
        /// </summary>
        private const string DefaultIconUrl = "/TelriNia.Xrm.PowerPack.PowerSearch;component/Images/icon.png";

        /// <summary>
        /// Read once at construction and used as the prefix for icon paths built from the
        /// metadata's small icon name.
        /// </summary>
        readonly string _clientUrl = Helper.GetClientUrl();
        bool _includeInSearch = true;
        /// <summary>
        /// Set by CancelSearch and read only in SearchCompleted, where it stops the page number and
        /// cookie from advancing; Clear resets it.
        /// </summary>
        bool _cancelSearch = false;
        /// <summary>
        /// Starts at 1, the first page, and goes up by one after each response that reports more
        /// records.
        /// </summary>
        int _pageNumber = 1;
        /// <summary>
        /// Running count of entities received across all pages of the current search, shown in the
        /// progress text.
        /// </summary>
        int _totalCount = 0;
        /// <summary>
        /// Object type code from metadata; stays 0 until Initialize completes, or when the metadata
        /// has no code.
        /// </summary>
        int _metaDataCode = 0;
        string _primaryIdAttribute = null;
        string _progress = "";
        string _setupProblem = "";
        string _metaDataName = null;
        string _metaDataDisplayName = null;
        string _nameAttribute = null;
        string _detailAttribute = null;
        /// <summary>
        /// Cookie from the previous page, sent with the next page request; null for the first page.
        /// </summary>
        string _pagingCookie = null;
        bool _searchInProgress = false;
        bool _isActivity = false;
        bool _moreRecords = false;
        /// <summary>
        /// True only when the constructor received an entity name, a data collection and a
        /// non-empty attribute list; Search(text, ...) does nothing otherwise.
        /// </summary>
        bool _valid = false;
        /// <summary>
        /// True only while Search(text, ...) issues its first request, so the parameterless Search
        /// can run even though Clear has just set MoreRecords to false.
        /// </summary>
        bool _firstRecords = false;
        /// <summary>
        /// When true, CreateNewQuery can wrap the text filter in a statecode condition chosen by
        /// the status argument.
        /// </summary>
        bool _withStateCode = false;
        List<SearchAttribute> _searchFields = null;
        /// <summary>
        /// Owned by the caller; rows are only ever appended here, on the dispatcher, and never
        /// removed.
        /// </summary>
        ObservableCollection<ResultItem> _data = null;
        /// <summary>
        /// Built once by the constructor; each search overwrites its criteria, orders, page number
        /// and cookie.
        /// </summary>
        QueryExpression _query = null;
        IOrganizationService _service = null;
        ExtendedImage _image = null;

        #endregion

        #region Constructor

        /// <summary>
        /// When any required input is missing, _query stays null and _valid false, so every later
        /// search is skipped. Name and detail attributes are stored only when non-blank, so a null
        /// field later means that column is not shown or sorted. pagingCount becomes the page size.
        /// </summary>
        public SearchItem(string entityName, string nameAttribute, string detailAttribute, bool withStateCode, List<SearchAttribute> searchAttributes, int pagingCount, ObservableCollection<ResultItem> data)
        {
            _metaDataName = entityName;
            if (entityName != null && data != null && searchAttributes != null && searchAttributes.Count > 0)
            {
                _valid = true;
                _searchFields = searchAttributes;
                _data = data;
                _withStateCode = withStateCode;
                
                // createdon and modifiedon are always requested because every result row fills its
                // created and modified values from them.
                QueryExpression query = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = new ColumnSet { Columns = new ObservableCollection<string> { "createdon", "modifiedon" } }
                };
                if(!string.IsNullOrWhiteSpace(nameAttribute))
                {
                    this._nameAttribute = nameAttribute;
                    query.ColumnSet.Columns.Add(nameAttribute);
                }
                if (!string.IsNullOrWhiteSpace(detailAttribute))
                {
                    this._detailAttribute = detailAttribute;
                    query.ColumnSet.Columns.Add(detailAttribute);
                }
                // ReturnTotalRecordCount makes each response carry TotalRecordCount, which the
                // progress text in SearchCompleted reports.
                query.PageInfo = new PagingInfo 
                { 
                    Count = pagingCount, 
                    ReturnTotalRecordCount = true 
                };
                this._query = query;
            }
            else
            {
                _valid = false;
                // The setter queues its notification on the dispatcher, so bindings see this
                // message after construction has finished.
                SetupProblem = "Search Attribute List is null or is empty.";
            }
        }

        #endregion

        #region Public Properties

        #region IncludeInSearch

        /// <summary>
        /// Property that can be changed by the user to include or exclude this search item out of a global search
        /// </summary>
        public bool IncludeInSearch
        {
            // Has no change notification; Search(text, ...) reads it to skip this item entirely.
            get { return _includeInSearch; }
            set { _includeInSearch = value; }
        }

        #endregion

        #region IsActivity

        /// <summary>
        /// Read-only; set from metadata in ExecuteCompleted and false until that callback has run.
        /// </summary>
        public bool IsActivity
        {
            get { return this._isActivity; }
        }

        #endregion

        #region MoreRecords

        /// <summary>
        /// This property is raised to ensure that the more records link is displayed.
        /// </summary>
        public bool MoreRecords
        {
            get { return _moreRecords; }
            set
            {
                // The field changes at once so paging logic sees it immediately, while
                // notifications are queued for the UI thread.
                this._moreRecords = value;
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    RaisePropertyChanged("MoreRecords");
                    // LoadMoreRecordsText is derived from _moreRecords, so it has to be re-raised
                    // together with MoreRecords.
                    RaisePropertyChanged("LoadMoreRecordsText");
                });
            }
        }

        #endregion

        #region EntityName

        /// <summary>
        /// The logical name of the entity this item searches for
        /// </summary>
        public string EntityName
        {
            get { return this._metaDataName; }
        }

        #endregion

        #region LoadMoreRecordsText

        /// <summary>
        /// This property displays the text that can load more records
        /// </summary>
        public string LoadMoreRecordsText
        {
            // Empty string rather than null when there are no more records, so a bound link shows
            // no text.
            get { return _moreRecords ? "Load More Records..." : ""; }
        }

        #endregion

        #region Progress

        /// <summary>
        /// Set the message as progress to display to the user
        /// </summary>
        public string Progress
        {
            get { return _progress; }
            set 
            {
                this._progress = value;
                // Queued on the dispatcher because SearchCompleted sets this from the service
                // callback.
                Deployment.Current.Dispatcher.BeginInvoke(() => RaisePropertyChanged("Progress"));
            }
        }
        
        #endregion

        #region SetupProblem

        /// <summary>
        /// Set the message as setup problem to display to the user
        /// </summary>
        public string SetupProblem
        {
            get { return _setupProblem; }
            set 
            {
                this._setupProblem = value;
                Deployment.Current.Dispatcher.BeginInvoke(() => RaisePropertyChanged("SetupProblem"));
            }
        }

        #endregion

        #region TypeName

        /// <summary>
        /// The display name to display the type of search item typed by
        /// </summary>
        public string TypeName
        {
            get { return _metaDataDisplayName; }
            set 
            { 
                this._metaDataDisplayName = value;
                Deployment.Current.Dispatcher.BeginInvoke(() => RaisePropertyChanged("TypeName"));
            }
        }

        #endregion

        #region Image

        /// <summary>
        /// Image of the entity for display
        /// </summary>
        public ExtendedImage Image
        {
            get { return _image; }
            set
            {
                this._image = value;
                // Raised directly rather than through the dispatcher; the image load handlers
                // already set this property on the dispatcher.
                this.RaisePropertyChanged("Image");
            }
        }

        #endregion

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises on the calling thread and does nothing when there are no subscribers.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
        
        #region OnSearchCompleted

        public event OnSearchCompletedHandler OnSearchCompleted;

        public delegate void OnSearchCompletedHandler();

        /// <summary>
        /// Called from the finally block of SearchCompleted, so it fires once per page response
        /// whether the page succeeded or failed.
        /// </summary>
        public void RaiseOnSearchCompleted()
        {
            if (OnSearchCompleted != null)
                OnSearchCompleted();
        }

        #endregion

        #region ViewModelMessage

        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// Raised on whichever thread reports the error, which for service callbacks is not the UI
        /// thread.
        /// </summary>
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            if (this.ViewModelMessage != null)
            {
                this.ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Resets paging so the next request starts on page 1 with no cookie; neither the result
        /// collection nor the query criteria are cleared here.
        /// </summary>
        public void Clear()
        {
            Progress = "";
            _cancelSearch = false;
            MoreRecords = false;
            _totalCount = 0;
            _pageNumber = 1;
            _pagingCookie = null;
        }

        /// <summary>
        /// Asks for entity-level metadata only, looked up by logical name since MetadataId is
        /// empty. The call is asynchronous and ExecuteCompleted does the rest; the service is
        /// passed as async state so the callback ends the call on the same instance. Only errors
        /// thrown before the request is sent are caught here.
        /// </summary>
        public void Initialize()
        {
            string metaDataTableName = this.EntityName;
            if (!string.IsNullOrWhiteSpace(metaDataTableName))
            {
                try
                {
                    OrganizationRequest request = new OrganizationRequest();
                    request.RequestName = "RetrieveEntity";
                    request["LogicalName"] = metaDataTableName;
                    request["MetadataId"] = Guid.Empty;
                    request["EntityFilters"] = EntityFilters.Entity;
                    request["RetrieveAsIfPublished"] = false;

                    IOrganizationService service = ServiceUtility.GetSoapService();
                    service.BeginExecute(request, ExecuteCompleted, service);
                }
                catch (Exception ex)
                {
                    ReportError(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the first page request was sent. Blank text, an excluded or
        /// invalid item, or text that yields no condition all return false, but Clear has already
        /// run by then. For example "abc" against only integer attributes builds no condition, so
        /// nothing is sent.
        /// </summary>
        public bool Search(string text, int status, SortDescriptionCollection orders)
        {
            bool result = false;
            Clear();
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (_includeInSearch && _valid) 
                {
                    try
                    {
                        if (CreateNewQuery(text, status))
                        {
                            SetOrders(orders);
                            // A fresh service instance per search; SearchCompleted stores the
                            // instance from each response in _service for the next page.
                            _service = ServiceUtility.GetSoapService();
                            // Without this flag the parameterless Search would skip the request,
                            // because Clear has just set MoreRecords to false; it is reset right
                            // after, so later calls need MoreRecords.
                            _firstRecords = true;
                            result = Search();
                            _firstRecords = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportError(ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Requests the next page using the criteria, service, page number and cookie left by the
        /// previous search and response. Returns true when the request was sent; the rows arrive
        /// later in SearchCompleted.
        /// </summary>
        public bool Search()
        {
            bool result = false;
            if (_moreRecords || _firstRecords)
            {
                try
                {
                    _query.PageInfo.PageNumber = _pageNumber;
                    _query.PageInfo.PagingCookie = _pagingCookie;
                    this._service.BeginRetrieveMultiple(_query, SearchCompleted, this._service);
                    result = true;
                }
                catch (Exception ex)
                {
                    ReportError(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Does not stop a request already in flight; SearchCompleted still handles that response
        /// and sets MoreRecords, but leaves the page number and cookie unchanged.
        /// </summary>
        public void CancelSearch()
        {
            this._cancelSearch = true;
        }

        #endregion

        #region Private Methods

        #region Events

        /// <summary>
        /// Assigns the loaded image on the dispatcher. Result rows copy _image when they are
        /// created, so rows added before the icon loads keep the earlier value.
        /// </summary>
        private void Image_LoadingCompleted(object sender, System.EventArgs e)
        {
            ExtendedImage image = (ExtendedImage)sender;
            Deployment.Current.Dispatcher.BeginInvoke(() => Image = image);
        }

        /// <summary>
        /// If the failed URL carries the query suffix that ExecuteCompleted appends to built-in
        /// entity icons, a second Icon.aspx URL built from the type code is tried; any other
        /// failure switches to DefaultIconUrl. Setting UriSource starts a new load that goes
        /// through these same handlers.
        /// </summary>
        private void Image_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
        {
            ExtendedImage image = (ExtendedImage)sender;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                string imageUrl = image.UriSource.ToString();
                if (imageUrl.EndsWith("&_gr=df2717cf04097f8baf71a10eba91b05e"))
                {
                    imageUrl = @"/_Common/Icon.aspx?iconType=ViewRibbonIcon16&objectTypeCode=" + _metaDataCode + "/0704/_imgs/ico_18_9603.gif";
                }
                else
                {
                    imageUrl = DefaultIconUrl;
                }
                image.UriSource = new Uri(imageUrl, UriKind.RelativeOrAbsolute);
            });
        }

        #endregion

        #region OrganizationServiceAsyncCallback

        /// <summary>
        /// Reads the display name, type code (0 when absent), primary id attribute and activity
        /// flag (false when absent). The icon is chosen in order: the metadata's small icon under
        /// the client URL's /_imgs/ folder, then for a non-custom entity with a positive type code
        /// an Icon.aspx URL, else DefaultIconUrl. For example IconSmallName "a.gif" gives
        /// _clientUrl + "/_imgs/a.gif". Any exception here is reported through ReportError.
        /// </summary>
        void ExecuteCompleted(IAsyncResult result)
        {
            try
            {
                var response = ((IOrganizationService)result.AsyncState).EndExecute(result);
                EntityMetadata md = (EntityMetadata)response["EntityMetadata"];

                // Set readonly meta data
                this.TypeName = md.DisplayName.UserLocalizedLabel.Label;
                this._metaDataCode = md.ObjectTypeCode ?? 0;
                this._primaryIdAttribute = md.PrimaryIdAttribute;
                this._isActivity = md.IsActivity.HasValue ? md.IsActivity.Value : false;

                // Get the meta data icon
                string imageUrl = null;
                if (!string.IsNullOrWhiteSpace(md.IconSmallName))
                {
                    imageUrl = _clientUrl + @"/_imgs/" + md.IconSmallName;
                }
                else
                {
                    if (md.IsCustomEntity.HasValue && !md.IsCustomEntity.Value && _metaDataCode > 0)
                    {
                        imageUrl = @"/_Common/Icon.aspx?iconType=ViewRibbonIcon16&objectTypeCode=" + _metaDataCode + "&_gr=df2717cf04097f8baf71a10eba91b05e";
                    }
                    else
                    {
                        imageUrl = DefaultIconUrl;
                    }
                }
                ExtendedImage image = new ExtendedImage();
                // Handlers are attached before UriSource is set so that the load triggered by
                // setting it is observed.
                image.LoadingCompleted += new EventHandler(Image_LoadingCompleted);
                image.LoadingFailed += new EventHandler<UnhandledExceptionEventArgs>(Image_LoadingFailed);
                image.UriSource = new Uri(imageUrl, UriKind.RelativeOrAbsolute);
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// The outer try/finally guarantees OnSearchCompleted fires; the inner catch shows errors
        /// as Progress text rather than as a view-model message. A null collection only raises
        /// completion.
        /// </summary>
        void SearchCompleted(IAsyncResult result)
        {
            try 
            {
                try
                {
                    var service = ((IOrganizationService)result.AsyncState);
                    EntityCollection collection = service.EndRetrieveMultiple(result);
                    if (collection != null)
                    {
                        if (collection.Entities.Count > 0) 
                        {
                            // The count is updated on the callback thread before the rows are
                            // added, so the progress text below already includes this page.
                            _totalCount = _totalCount + collection.Entities.Count;
                            // Rows are built on the dispatcher because _data is bound to the UI;
                            // an exception on one row stops the remaining rows of this page and is
                            // reported.
                            Action updateUI = () =>
                            {
                                try
                                {
                                    foreach (Entity entity in collection.Entities)
                                    {
                                        // ID comes from the primary id attribute learned in
                                        // Initialize; Name and Detail stay null when no attribute
                                        // was configured; created and modified are kept both as
                                        // display text and as DateTime for sorting.
                                        _data.Add(
                                            new ResultItem
                                            {
                                                ID = entity.GetAttributeValue<Guid>(this._primaryIdAttribute),
                                                Type = entity.LogicalName,
                                                TypeCode = this._metaDataCode,
                                                TypeName = this._metaDataDisplayName,
                                                Name = this._nameAttribute == null ? null : ConvertToString(entity.GetAttributeValue<object>(_nameAttribute), _nameAttribute, entity),
                                                Detail = this._detailAttribute == null ? null : ConvertToString(entity.GetAttributeValue<object>(_detailAttribute), _detailAttribute, entity),
                                                ModifiedOn = ConvertToString(entity.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", entity),
                                                ModifiedOnDate = entity.GetAttributeValue<DateTime>("modifiedon"),
                                                CreatedOn = ConvertToString(entity.GetAttributeValue<DateTime>("createdon"), "createdon", entity),
                                                CreatedOnDate = entity.GetAttributeValue<DateTime>("createdon"),
                                                Image = this._image
                                            }
                                        );
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ReportError(ex);
                                }
                            };
                            Deployment.Current.Dispatcher.BeginInvoke(updateUI);
                        }
                        // MoreRecords follows every response, even after a cancel, while paging
                        // state and the service advance only when the search was not cancelled.
                        MoreRecords = collection.MoreRecords;
                        if (collection.MoreRecords && !_cancelSearch)
                        {
                            _pageNumber = _pageNumber + 1;
                            _pagingCookie = collection.PagingCookie;
                            _service = service;
                        }
                        // For example TotalRecordCount 5000 with the limit exceeded and 50 rows
                        // received so far gives "Records 5000+ found. 50 matches."; a total of 0
                        // with no rows gives "Records 0 found.".
                        Progress = "Records " + collection.TotalRecordCount + (collection.TotalRecordCountLimitExceeded ? "+" : "") + " found" + (_totalCount > 0 ? ". " + _totalCount + " matches." : ".");
                    }
                }
                catch (Exception ex)
                {
                    // Errors while ending or reading the response are shown as progress text, not
                    // raised as ViewModelMessage.
                    Progress = "Error during search: " + ex.Message + ".";
                }
            }
            finally 
            {
                RaiseOnSearchCompleted();
            }
        }

        #endregion

        /// <summary>
        /// Builds an OR filter with one condition per attribute that can accept the text. Typed
        /// conditions parse originalText, while Like conditions use the wildcard form. Returns
        /// false and leaves the previous criteria on the query when no attribute produced a
        /// condition.
        /// </summary>
        private bool CreateNewQuery(string searchText, int status)
        {
            bool result = false;

            string originalText = searchText;
            // '%' is bracketed before '*' becomes '%', so a typed '%' is not taken as a wildcard and
            // a user's '*' still is. For example "ab%c*" becomes "ab[%]c%" and then gets no second
            // trailing '%'.
            searchText = searchText.Replace("%", "[%]").Replace("*", "%");
            // The trailing '%' makes Like a prefix match: "abc" becomes "abc%".
            if (!searchText.EndsWith("%"))
                searchText = searchText + "%";

            FilterExpression filter = new FilterExpression { Conditions = new ObservableCollection<ConditionExpression>(), FilterOperator = LogicalOperator.Or };
            foreach (SearchAttribute attribute in _searchFields)
            {
                AddCondition(filter, attribute, searchText, originalText);
            }
            if (filter.Conditions.Count > 0)
            {
                result = true;
                FilterExpression root = filter;
                // A status of -1 selects both active and inactive records
                if (_withStateCode && status != -1)
                {
                    // The new root ANDs the statecode condition with the OR filter nested as a
                    // child. For example status 0 with "abc" gives statecode = 0 AND (any
                    // attribute like "abc%"); any status other than -1 or 0 uses statecode not
                    // equal to 0. Without _withStateCode the status argument is ignored.
                    root = new FilterExpression { Conditions = new ObservableCollection<ConditionExpression>() };
                    if (status == 0)
                    {
                        // Select Active, filter on statecode = 0
                        root.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = "statecode",
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { 0 }
                        });
                    }
                    else
                    {
                        // Select Inactive, filter on statecode != 0
                        root.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = "statecode",
                            Operator = ConditionOperator.NotEqual,
                            Values = new ObservableCollection<object> { 0 }
                        });
                    }
                    root.FilterOperator = LogicalOperator.And;
                    root.Filters = new ObservableCollection<FilterExpression> { filter };
                }
                this._query.Criteria = root;
            }

            return result;
        }


        /// <summary>
        /// A null collection leaves the orders from the previous search on the query; otherwise
        /// they are replaced. Column names map to attributes in the collection's order, Name and
        /// Detail are skipped when no attribute was configured, and unknown names are ignored.
        /// </summary>
        private void SetOrders(SortDescriptionCollection orders)
        {
            if(orders != null)
            {
                QueryExpression expression = this._query;
                expression.Orders = new ObservableCollection<OrderExpression>();
                foreach (SortDescription order in orders)
                {
                    switch (order.PropertyName)
                    {
                        case "Name":
                            if (this._nameAttribute != null)
                            {
                                expression.Orders.Add(new OrderExpression
                                {
                                    AttributeName = this._nameAttribute,
                                    OrderType = order.Direction == ListSortDirection.Ascending ? OrderType.Ascending : OrderType.Descending
                                });
                            }
                            break;
                        case "Detail":
                            if (this._detailAttribute != null)
                            {
                                expression.Orders.Add(new OrderExpression
                                {
                                    AttributeName = this._detailAttribute,
                                    OrderType = order.Direction == ListSortDirection.Ascending ? OrderType.Ascending : OrderType.Descending
                                });
                            }
                            break;
                        case "ModifiedOn":
                                expression.Orders.Add(new OrderExpression
                                {
                                    AttributeName = "modifiedon",
                                    OrderType = order.Direction == ListSortDirection.Ascending ? OrderType.Ascending : OrderType.Descending
                                });
                            break;
                        case "CreatedOn":
                                expression.Orders.Add(new OrderExpression
                                {
                                    AttributeName = "createdon",
                                    OrderType = order.Direction == ListSortDirection.Ascending ? OrderType.Ascending : OrderType.Descending
                                });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Numeric, boolean, date and guid attributes add an equality condition only when the raw
        /// text parses as that type, so "abc" adds nothing for them. Lookup, owner, customer and
        /// option-set attributes match their name attribute with Like; text attributes match with
        /// Like directly. Any other type adds nothing. For example "42" gives Integer = 42 and
        /// String like "42%".
        /// </summary>
        private void AddCondition(FilterExpression filter, SearchAttribute attribute, string searchText, string originalText)
        {
            ConditionExpression condition = null;
            switch (attribute.Type)
            {
                case AttributeTypeCode.BigInt:
                    long xbigint;
                    if (long.TryParse(originalText, out xbigint))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xbigint }
                        };
                    }
                    break;
                case AttributeTypeCode.Boolean:
                    bool xbool;
                    if (bool.TryParse(originalText, out xbool))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xbool }
                        };
                    }
                    break;
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    // The condition targets the attribute name with "name" appended, e.g.
                    // "ownerid" becomes "owneridname", matching the display text instead of the
                    // stored id or value.
                    condition = new ConditionExpression
                    {
                        AttributeName = attribute.Name + "name",
                        Operator = ConditionOperator.Like,
                        Values = new ObservableCollection<object> { searchText }
                    };
                    break;
                case AttributeTypeCode.DateTime:
                    DateTime xdatetime;
                    // DateTime.TryParse uses the current culture, as do the decimal and double
                    // parses below, so the same text can parse differently per user.
                    if (DateTime.TryParse(originalText, out xdatetime))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xdatetime }
                        };
                    }
                    break;
                case AttributeTypeCode.Decimal:
                case AttributeTypeCode.Money:
                    decimal xdecimal;
                    if (decimal.TryParse(originalText, out xdecimal))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xdecimal }
                        };
                    }
                    break;
                case AttributeTypeCode.Double:
                    double xdouble;
                    if (Double.TryParse(originalText, out xdouble))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xdouble }
                        };
                    }
                    break;
                case AttributeTypeCode.Memo:
                case AttributeTypeCode.String:
                case AttributeTypeCode.EntityName:
                    condition = new ConditionExpression
                    {
                        AttributeName = attribute.Name,
                        Operator = ConditionOperator.Like,
                        Values = new ObservableCollection<object> { searchText }
                    };
                    break;
                case AttributeTypeCode.Integer:
                    int xinteger;
                    if (int.TryParse(originalText, out xinteger))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xinteger }
                        };
                    }
                    break;
                case AttributeTypeCode.Uniqueidentifier:
                    Guid xguid;
                    if (Guid.TryParse(originalText, out xguid))
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object> { xguid }
                        };
                    }
                    break;
            }
            if (condition != null)
            {
                filter.Conditions.Add(condition);
            }
        }

        /// <summary>
        /// Returns null for a null value, even when a formatted value exists. Otherwise a server
        /// formatted value stored under the attribute name wins; failing that, primitive values go
        /// through Convert.ToString, an EntityReference gives its Name, Money its amount, an
        /// OptionSetValue its number, and anything else its ToString.
        /// </summary>
        private string ConvertToString(object value, string attributeName, Entity entity)
        {
            string result = null;
            if (value != null)
            {
                FormattedValueCollection formattedValues = entity.FormattedValues;
                var formatObject = formattedValues.Where(cc => cc.Key == attributeName).FirstOrDefault();
                if (formatObject != null)
                {
                    result = formatObject.Value;
                }
                // Could not format the value
                if (result == null)
                {
                    // A type code other than Object covers primitives, strings and DateTime, which
                    // convert directly; only the SDK wrapper types need the checks that follow.
                    if (Convert.GetTypeCode(value) != TypeCode.Object)
                    {
                        result = Convert.ToString(value);
                    }
                    else if (value.GetType() == typeof(EntityReference))
                    {
                        result = ((EntityReference)value).Name;
                    }
                    else if (value.GetType() == typeof(Money))
                    {
                        result = Convert.ToString(((Money)value).Value);
                    }
                    else if (value.GetType() == typeof(OptionSetValue))
                    {
                        result = Convert.ToString(((OptionSetValue)value).Value);
                    }
                    else
                    {
                        result = value.ToString();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the exception as an Error-level ViewModelMessage, with text built by
        /// ServiceUtility.ConvertToString.
        /// </summary>
        private void ReportError(Exception ex)
        {
            RaiseViewModelMessage(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(ex));
        }

        #endregion
    }
}
