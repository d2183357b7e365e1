/*
 * Serves two kinds of request from a grid front end, each passed as one prefixed string: "search:"
 * followed by JSON runs a view's FetchXml with paging, sorting, quick find, jump bar and sub-grid
 * filters added, and returns the rows; "view:" followed by JSON reads a view's layout and returns
 * a description of each column, built from attribute metadata. Execute confirms registration
 * first, then dispatches on the prefix. The private methods write their results into private
 * fields, which the read-only data-contract properties expose, and Execute finishes by serializing
 * the whole object with ToJSONString. View definitions, metadata, access rights and CSS settings
 * are read through a service created from the plugin's factory with a null user id. Only the final
 * record query runs through the service passed into Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    using System.Runtime.Serialization;
    using Common;
    using Microsoft.Xrm.Sdk.Metadata.Query;

    /// <summary>
    /// Only the [DataMember] properties are serialized. Their setters are empty, so anything
    /// assigned to them is discarded, and values change only through the backing fields that
    /// Execute and its helpers fill.
    /// </summary>
    [DataContract]
    public class SearchExtension : DrariVan
    {
        /// <summary>
        /// Stays false unless Execute reaches the end of its try block without an exception.
        /// </summary>
        private bool _success = false;
        /// <summary>
        /// Error text is appended, never replaced, and each message is prefixed with "ERROR: " in
        /// Execute.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// Stays null for a "view:" request, and also when the record query returns no collection.
        /// </summary>
        private List<Record> _records;
        /// <summary>
        /// Set from the collection's TotalRecordCount. It is only filled because GetFetchString
        /// adds returntotalrecordcount="true" to the fetch.
        /// </summary>
        private int _totalRecords = 0;
        /// <summary>
        /// Set from TotalRecordCountLimitExceeded, which tells the client that TotalRecords is
        /// capped and is not the real total.
        /// </summary>
        private bool _totalExceeded = false;
        /// <summary>
        /// Created and filled only when the search sends no sort of its own. It then holds the
        /// view's original order elements, so the client can show the sort currently in effect.
        /// </summary>
        private List<Sort> _sort;
        /// <summary>
        /// Copied from the collection so the client knows whether another page exists.
        /// </summary>
        private bool _moreRecords;
        /// <summary>
        /// Display name of the attribute the jump bar filtered on. It stays null when the filter is
        /// "All" or no jump attribute could be chosen.
        /// </summary>
        private string _filter;
        /// <summary>
        /// Filled only by GetViewColumns, in the same order as the layout cells.
        /// </summary>
        private List<Column> _columns;
        /// <summary>
        /// Filled by GetCustomCSSSettings, and only after a successful search.
        /// </summary>
        private List<CustomCSSConfiguration> _customCSSSettings;

        /// <summary>
        /// Each property below follows the same pattern: a getter over its field and a setter that
        /// ignores its value.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { }
        }
        
        [DataMember]
        public List<Record> Records
        {
            get { return _records; }
            set { }
        }

        [DataMember]
        public int TotalRecords
        {
            get { return _totalRecords; }
            set { }
        }

        [DataMember]
        public bool TotalExceeded
        {
            get { return _totalExceeded; }
            set { }
        }

        [DataMember]
        public List<Sort> Sort
        {
            get { return _sort; }
            set { }
        }

        [DataMember]
        public bool MoreRecords
        {
            get { return _moreRecords; }
            set { }
        }

        [DataMember]
        public string Filter
        {
            get { return _filter; }
            set { }
        }

        [DataMember]
        public List<Column> Columns
        {
            get { return _columns; }
            set { }
        }

        [DataMember]
        public List<CustomCSSConfiguration> customCSSSettings
        {
            get { return _customCSSSettings; }
            set { }
        }

        /// <summary>
        /// Returns JSON in every case, because exceptions are caught here and turned into
        /// ErrorMessage with Success left false. Any fields filled before the failure are still
        /// serialized.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // Runs before the parameters are parsed, so an exception thrown here ends the
                // request with an error message and no search or view work is done.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo()
                {
                    EntityName = "popg_powergridconfiguration",
                    NameField = "popg_name",
                    ValueField = "popg_value",
                    NameFieldValue = "License"
                }, "PG", pvdr);

                // A null strParams makes StartsWith throw, and the catch below reports that as an
                // error like any other failure.
                if (strParams.StartsWith("search:"))
                {
                    // Strips the seven characters of "search:". For example, "search:{...}" leaves
                    // "{...}" to deserialize.
                    var search = strParams.Substring(7);

                    if (search != "")
                    {
                        //Execute the Search
                        SearchRecords(pvdr, DeserializeSearch(search), svc);
                        // The JSON is deserialized a second time for the CSS lookup. Because this
                        // call comes after SearchRecords, a failed search skips it.
                        GetCustomCSSSettings(svc, pvdr, DeserializeSearch(search));
                    }
                    else
                        throw new Exception("parameters");
                }
                else if (strParams.StartsWith("view:"))
                {
                    // Strips the five characters of "view:".
                    var view = strParams.Substring(5);

                    if (view != "")
                    {
                        // A view request fills only _columns. Records, sort and CSS settings stay
                        // null.
                        GetViewColumns(svc, pvdr, DeserializeView(view));
                    }
                    else
                        throw new Exception("parameters");
                }
                else
                {
                    // Reached when the string starts with neither known prefix.
                    throw new ArgumentNullException("parameters");
                }

                // Set only after the chosen branch completes, so a partial result never reports
                // success.
                _success = true;
            }
            catch (Exception error)
            {
                // The message of any caught exception is reported, including the plain
                // "parameters" thrown above for an empty payload.
                _errorMessage += "ERROR: " + error.Message;
            }

            // Serializes this object. The client gets Success, ErrorMessage and whichever result
            // fields were filled.
            return ToJSONString();
        }

        /// <summary>
        /// Reads the view's FetchXml, rewrites it with GetFetchString and runs it through
        /// serviceUserContext. Each returned entity becomes a Record holding reading pane values,
        /// column values and, when search.CanEdit is set, edit and delete flags.
        /// </summary>
        private void SearchRecords(IServiceProvider pvdr, Search search, IOrganizationService serviceUserContext)
        {
            // This service comes from the factory with a null user id. It is used for the view
            // lookup, the metadata calls and the access check, but not for the record query.
            var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);
            // Provides UserId for the access check below. This is the execution context's user,
            // not search.UserId.
            var executionContext = (IExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            Entity view;
            // Personal selects a userquery (personal view) by ViewId. Otherwise a savedquery
            // (system view) is read.
            if (search.Personal)
                view = service.Retrieve("userquery", search.ViewId, new ColumnSet("fetchxml"));
            else
                view = service.Retrieve("savedquery", search.ViewId, new ColumnSet("fetchxml"));
            
            // Guards a null result before fetchxml is read from the view.
            if (view == null)
                throw new Exception("View not found. Please check configuration and re-save if necessary.");

            string fetch = view.GetAttributeValue<string>("fetchxml");
            // The page, sort, reading pane columns and filters requested by the client are merged
            // into the view's FetchXml here.
            fetch = GetFetchString(fetch, search, service);

            //Execute the generated FetchXml. Store results in serialized object to return to JScript
            EntityCollection records = serviceUserContext.RetrieveMultiple(new FetchExpression(fetch));
            // Without a collection, _records stays null and the paging fields keep their defaults.
            if (records != null)
            {
                _records = new List<Record>();
                _totalRecords = records.TotalRecordCount;
                _totalExceeded = records.TotalRecordCountLimitExceeded;
                // MoreRecords together with the page number lets the client decide whether to
                // offer a next page.
                _moreRecords = records.MoreRecords;
                
                //loop through each record to serialize the necessary data
                try
                {
                    // Records are added in the order the query returned them, which reflects the
                    // sort written into the fetch.
                    foreach (Entity entity in records.Entities)
                    {                        
                        Record record = new Record();
                        // Only the record id is stored. Any other value the client needs must come
                        // through a reading pane attribute or a column.
                        record.Id = entity.Id;

                        // Each reading pane field is optional. A null configuration leaves the
                        // matching Record property unset rather than empty.
                        if (search.ReadingPane.Description != null)
                            record.Description = GetAttributeValue(search.ReadingPane.Description.LogicalName, entity, null);
                        if (search.ReadingPane.Subject != null)
                            record.Subject = GetAttributeValue(search.ReadingPane.Subject.LogicalName, entity, null);
                        if (search.ReadingPane.Regarding != null)
                            record.Regarding = GetAttributeValue(search.ReadingPane.Regarding.LogicalName, entity, null);

                        // One Value per configured reading pane attribute, carrying the user's
                        // display label as its DisplayName.
                        record.Attributes = new List<Value>();
                        foreach (var display in search.ReadingPane.Attributes)
                        {       
                            record.Attributes.Add(GetAttributeValue(display.LogicalName, entity, display.UserDisplay));
                        }

                        record.Columns = new List<Value>();
                        // One Value per name in search.Columns, in the same order. A column
                        // missing from the row still produces a Value, with only its LogicalName
                        // set.
                        foreach (var c in search.Columns)
                        {
                            record.Columns.Add(GetAttributeValue(c, entity, null));
                        }

                        //We need to check whether the user has permissions...
                        if (search.CanEdit && entity.Contains("statecode"))
                        {
                            // statecode is present here only because GetFetchString added it for
                            // entities that have the attribute.
                            int statecode = entity.GetAttributeValue<OptionSetValue>("statecode").Value;

                            // Only records in a state listed by StateCodeEditable get an access
                            // check. For records in any other state, the edit and delete flags are
                            // not touched.
                            if (StateCodeEditable(search.Entity, statecode))
                            {
                                //Check whether user has the ability to update the record.
                                //Retrieve the access rights the user has on the record. If the current user can update, they can update the record.
                                //If the user isn't shared the record and isn't the owner, it throws a security exception.

                                var request = new RetrievePrincipalAccessRequest();
                                // The principal is the user from the plugin execution context, and
                                // the target is this row of search.Entity.
                                request.Principal = new EntityReference("systemuser", executionContext.UserId);
                                request.Target = new EntityReference(search.Entity, entity.Id);

                                RetrievePrincipalAccessResponse response = null;

                                // A failing access request does not stop the loop. That one record
                                // simply gets neither right.
                                try
                                {
                                    response = (RetrievePrincipalAccessResponse)service.Execute(request);
                                }
                                catch (Exception)
                                {
                                    //If this fails, the user is given neither editable nor deletable rights.
                                    record.Deletable = false;
                                    record.Editable = false;
                                }
                                
                                // The two rights are set independently. For example, a user with
                                // write access but no delete access gets Editable true while
                                // Deletable is left as it was.
                                if (response != null)
                                {
#pragma warning disable 618
                                    if (response.AccessRights.HasFlag(AccessRights.DeleteAccess))
#pragma warning restore 618
                                        record.Deletable = true;
#pragma warning disable 618
                                    if (response.AccessRights.HasFlag(AccessRights.WriteAccess))
#pragma warning restore 618
                                        record.Editable = true;
                                }
                            }
                        }
                        else if (search.CanEdit)
                        {
                            //Let's assume they can edit.
                            record.Editable = true;
                        }

                        // The record is added only after all its flags are decided, so an
                        // exception while building a record leaves it out.
                        _records.Add(record);
                    }
                }
                catch (Exception)
                {
                    // Any exception from the loop reaches Execute unchanged and becomes the error
                    // message there.
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Modifies the view's fetch based on the search configuration.
        /// Conditions with the "eq-userid" operator are changed to "eq" with the current user as value.
        /// Adds paging, sorting, the reading pane attributes, the search, jump bar and sub-grid filters.
        /// </summary>
        /// <param name="fetch"></param>
        /// <param name="search"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private string GetFetchString(string fetch, Search search, IOrganizationService service)
        {
            // Holds the first order attribute found in the view. The jump bar falls back to it
            // when the requested sort is on a type that a "like" filter cannot match.
            string sortAttribute = null;
            // Built before the entity loop but attached inside it, so that it lands on the
            // matching entity element.
            XElement searchFilter = null;

            // Parsing throws on malformed FetchXml, and Execute reports that as an error.
            XElement fetchXml = XElement.Parse(fetch);

            //Replace the current user condition with the user id
            foreach (XElement condition in fetchXml.Descendants("condition"))
            {
                // Example: <condition attribute="ownerid" operator="eq-userid"/> becomes
                // operator="eq" with value set to search.UserId, which comes from the client's
                // JSON.
                if ((string)condition.Attribute("operator") == "eq-userid")
                {
                    condition.Add(new XAttribute("value", search.UserId));
                    condition.Attribute("operator").Value = "eq";
                }
            }

            //set the page size, pagingcookie, and total record count
            fetchXml.Add(new XAttribute("page", search.Page),
                         new XAttribute("count", search.PageSize),
                         new XAttribute("returntotalrecordcount", true));

            // A list is created only when the client sent no sort. It is filled from the view's
            // order elements in the loop below.
            if (search.Sort == null)
                _sort = new List<Sort>();

            //Remove any existing sort orders. Store the sort order in the results.
            foreach (XElement order in fetchXml.Descendants("order").ToList())
            {
                // Captured in both branches, so the view's first order attribute is known even
                // when the client's sort replaces it.
                if (sortAttribute == null)
                    sortAttribute = (string)order.Attribute("attribute");

                // When the client supplies a sort, every existing order is removed, and the
                // client's orders are added to the matching entity further down.
                if (search.Sort != null)
                {
                    order.Remove();
                }
                else
                {
                    // Records the view's order in the result, so the client shows the sort that
                    // the query actually uses.
                    _sort.Add(new Sort()
                    {
                        Name = (string)order.Attribute("attribute"),
                        Order = ((bool)order.Attribute("descending") == true) ? "descending" : "ascending"
                    });
                }
            }

            //Use the first sort to get the attribute type of sort attribute, then generate jump bar filter
            if (search.Filter != "All")
            {
                // Stays null when there is no sort at all, in which case no jump bar filter is
                // built and _filter stays null.
                string jumpAttr = null;
                Type attrType = null;

                //Without a sort in the search, the view's order is used
                var sorts = search.Sort ?? _sort;
                // The client's sort takes priority. Without one, the view's sort captured above is
                // used.
                if (sorts.Count != 0)
                {
                    // Only the first sort decides the jump attribute. Its metadata type is
                    // compared against exact metadata classes.
                    attrType = GetAttributeType(service, search.Entity, sorts[0].Name);

                    //See if this is one of the types the jump bar can't filter on
                    if (attrType == typeof(DecimalAttributeMetadata) || attrType == typeof(MoneyAttributeMetadata) ||
                        attrType == typeof(IntegerAttributeMetadata) || attrType == typeof(DoubleAttributeMetadata) || attrType == typeof(DateTimeAttributeMetadata))
                    {
                        //Use the view's sort attribute instead
                        jumpAttr = sortAttribute;
                        // Example: sorting on a money column makes the jump bar use the view's
                        // first order attribute instead, and that attribute's type drives the
                        // "name" suffix below.
                        attrType = GetAttributeType(service, search.Entity, jumpAttr);
                    }
                    else
                    {
                        // A text-like sort attribute is used directly for the jump bar.
                        jumpAttr = sorts[0].Name;
                    }
                }

                // Set before the "name" suffix is added, so the display name always belongs to the
                // real attribute.
                if (jumpAttr != null)
                {
                    //Add the friendly name of the attribute being filtered
                    _filter = GetDisplayName(service, search.Entity, jumpAttr);
                    
                    //If it's a lookup, option set, boolean or state and status, use the "Name" attribute instead
                    if (attrType == typeof(LookupAttributeMetadata) || attrType == typeof(BooleanAttributeMetadata) ||
                        attrType == typeof(StateAttributeMetadata) || attrType == typeof(StatusAttributeMetadata) ||
                        attrType == typeof(PicklistAttributeMetadata))
                    {
                        // Example: ownerid becomes owneridname, so the "like" condition matches
                        // the label text rather than the stored id or number.
                        jumpAttr += "name";
                    }
                    
                    // The resulting "or" filter is combined with the entity's other filters
                    // through the element that contains it.
                    searchFilter = MakeJumpBarFilter(service, search.Filter, jumpAttr);
                }
            }

            //go to the entity and add the necessary columns
            foreach (var entity in fetchXml.Descendants("entity"))
            {
                // Only the first entity element whose name equals search.Entity is changed,
                // because the loop breaks after it.
                if ((string)entity.Attribute("name") == search.Entity)
                {
                    // Reading pane attributes are added so that SearchRecords finds their values
                    // in the results, even when the view's columns do not include them.
                    if (search.ReadingPane.Description != null)
                        entity.Add(MakeAttributeElement(search.ReadingPane.Description.LogicalName));
                    if (search.ReadingPane.Regarding != null)
                        entity.Add(MakeAttributeElement(search.ReadingPane.Regarding.LogicalName));
                    if (search.ReadingPane.Subject != null)
                        entity.Add(MakeAttributeElement(search.ReadingPane.Subject.LogicalName));
                    foreach (var attribute in search.ReadingPane.Attributes)
                    {
                        entity.Add(MakeAttributeElement(attribute.LogicalName));
                    }

                    //Add state code
                    try
                    {
                        // Used only as an existence check. Entities without statecode throw a
                        // FaultException here, the attribute is not requested, and SearchRecords
                        // then takes its no-statecode branch.
                        GetAttributeType(service, search.Entity, "statecode");
                        entity.Add(MakeAttributeElement("statecode"));
                    }
                    catch (FaultException)
                    {
                    }

                    //Add sort
                    if (search.Sort != null)
                    {
                        // Client orders are appended in the sequence given, after the view's
                        // orders were removed above.
                        foreach (var sort in search.Sort)
                        {
                            entity.Add(MakeOrderElement(sort.Name, sort.Order == "descending"));
                        }
                    }

                    //Add search filter
                    if (search.Input.Replace("*", "").Replace("%", "") != "")
                    {
                        // Reached only when the input contains something other than "*" and "%".
                        // For example, "*" or "%%" adds no quick find filter.
                        XElement filter = GetSearchFilter(service, search.Entity, search.Input);
                        // Null when the entity has no usable quick find view, or when every quick
                        // find condition was dropped.
                        if (filter != null) entity.Add(filter);
                    }
                    
                    // The jump bar filter is added as its own "or" filter beside the quick find
                    // filter, so a row must satisfy both.
                    if (searchFilter != null)
                        entity.Add(searchFilter);

                    break;
                }
            }

            // A sub-grid must show only rows related to the parent record, so a condition is added
            // on the referencing attribute.
            if (search.SubGrid)
            {
                // Element takes the root entity of the fetch, which is not necessarily the entity
                // the loop above changed.
                var entity = fetchXml.Element("entity");
                // Only the first direct filter child is used, so the new condition takes on that
                // filter's type.
                var filter = entity.Element("filter");

                if (filter == null)
                {
                    entity.Add(new XElement("filter",
                        new XAttribute("type", "and")));
                }

                // Read again because the filter added above was created inline and not kept in a
                // variable.
                filter = entity.Element("filter");
                // Example: ReferencingAttribute "parentcustomerid" with PrimaryEntityId set to the
                // parent's id gives operator="eq" on that id.
                filter.Add(new XElement("condition",
                    new XAttribute("attribute", search.ReferencingAttribute),
                    new XAttribute("operator", "eq"),
                    new XAttribute("value", search.PrimaryEntityId)));
            }
            
            // Remove all quickfind flags from the filters.
            foreach (var filter in fetchXml.Descendants("filter"))
            {
                // Writes "false" on every filter element, including the one copied from the quick
                // find view, so no filter in the final fetch still has isquickfindfields set to
                // "1".
                filter.SetAttributeValue("isquickfindfields", false);
            }

            // Returned as a string for a FetchExpression. The formatting does not affect the
            // query.
            return fetchXml.ToString();
        }
        
        /// <summary>
        /// Searches the system views of the entity whose querytype is quick find. The first such
        /// view with FetchXml supplies the conditions, which MakeFilterElement rewrites for the
        /// search text.
        /// </summary>
        private XElement GetSearchFilter(IOrganizationService service, string entityName, string search)
        {
            var query = new QueryExpression();
            query.EntityName = "savedquery";
            query.ColumnSet = new ColumnSet("name", "fetchxml");
            query.Criteria.FilterOperator = LogicalOperator.And;
            query.Criteria.AddCondition(new ConditionExpression()
            {
                AttributeName = "returnedtypecode",
                Operator = ConditionOperator.Equal,
                Values = { entityName }
            });
            
            query.Criteria.AddCondition(new ConditionExpression()
            {
                AttributeName = "querytype",
                Operator = ConditionOperator.Equal,
                Values = { Microsoft.Crm.Sdk.SavedQueryQueryType.QuickFindSearch }
            });
            
            //See if there are any relevant views
            var views = service.RetrieveMultiple(query);
            
            // No quick find view means no quick find filter, and the search runs without one.
            if (views != null && views.Entities.Count > 0)
            {
                // Returns on the first view that has FetchXml, so any later quick find views are
                // ignored.
                foreach (Entity view in views.Entities)
                {
                    string fetch = view.GetAttributeValue<string>("fetchxml");
                    if (fetch == null)
                        continue;
                   
                    // A null from MakeFilterElement is returned as is. A later view is not tried.
                    return MakeFilterElement(fetch, search, service, entityName);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Reads the grid's columns from the view's layoutxml: display name, width, type, whether it is required, sortable
        /// and editable by the user, and its choices (options, lookup targets) or numeric range.
        /// A column of a linked entity is named "alias.attribute"; LinkAttribute is the view entity's attribute it links from.
        /// </summary>
        private void GetViewColumns(IOrganizationService serviceUserContext, IServiceProvider pvdr, ViewEntity view)
        {
            // View and metadata reads use the service created with a null user id. The user's own
            // rights matter only through the field-security check.
            var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            // One request reads both the fetch, which resolves linked aliases, and the layout,
            // which defines the cells.
            Entity query = service.Retrieve(view.Personal ? "userquery" : "savedquery", view.Id, new ColumnSet("fetchxml", "layoutxml"));
            XDocument fetch = XDocument.Parse(query.GetAttributeValue<string>("fetchxml"));
            XDocument layout = XDocument.Parse(query.GetAttributeValue<string>("layoutxml"));

            _columns = new List<Column>();
            // Each layout cell becomes one column, in layout order.
            foreach (XElement cell in layout.Descendants("cell"))
            {
                var column = new Column();
                column.Name = (string)cell.Attribute("name");
                column.Attribute = column.Name;
                // Width defaults to 100 when the cell has no width attribute.
                column.Width = (int?)cell.Attribute("width") ?? 100;
                // Sorting is turned off only when disableSorting is exactly "1". Any other value
                // or a missing attribute leaves it sortable.
                column.Sortable = (string)cell.Attribute("disableSorting") != "1";
                column.Align = "left";

                string entity = view.EntityName;
                // Example: "a_1.fullname" looks up link-entity alias a_1. The entity becomes that
                // link's name, Attribute becomes "fullname", and LinkAttribute becomes the link's
                // "to" attribute. Linked columns are never sortable.
                if (column.Name.Contains("."))
                {
                    string[] link = GetLinkEntity(column.Name.Split('.')[0], fetch);
                    entity = link[0];
                    column.Attribute = column.Name.Split('.')[1];
                    column.LinkAttribute = link[1];
                    column.Sortable = false;
                }

                // Metadata is read from the linked entity for linked columns and from the view's
                // entity for all others.
                var metadata = GetAttributeMetadata(service, entity, column.Attribute);
                column.Display = metadata.DisplayName.UserLocalizedLabel.Label;
                if (column.LinkAttribute != null)
                    column.Display += " (" + GetDisplayName(service, view.EntityName, column.LinkAttribute) + ")";
                column.Type = metadata.AttributeType.ToString();
                // TypeCode is the numeric value of the AttributeTypeCode, while Type is its name.
                column.TypeCode = (int)metadata.AttributeType.Value;
                // Only ApplicationRequired and SystemRequired count. Recommended and None give
                // false.
                column.Required = metadata.RequiredLevel != null && (metadata.RequiredLevel.Value == AttributeRequiredLevel.ApplicationRequired
                    || metadata.RequiredLevel.Value == AttributeRequiredLevel.SystemRequired);
                // All of the following must hold: not linked, valid for update, not listed in
                // ReadOnlyFields, and either not secured or allowed by field security.
                // AccessToField is called only for secured fields.
                column.Editable = column.LinkAttribute == null && metadata.IsValidForUpdate == true
                    && (view.ReadOnlyFields == null || !IsFieldReadOnly(view.ReadOnlyFields, column.Attribute))
                    && (metadata.IsSecured != true || AccessToField(pvdr, view.UserId, entity, column.Attribute));

                // Option-set style attributes, which includes picklist, state and status, list
                // every option. Default marks the option equal to DefaultFormValue.
                if (metadata is EnumAttributeMetadata)
                {
                    var options = (EnumAttributeMetadata)metadata;
                    column.Data = options.OptionSet.Options.Select(o => new Option()
                    {
                        Name = o.Label.UserLocalizedLabel.Label,
                        Value = o.Value.Value,
                        Default = o.Value == options.DefaultFormValue
                    }).ToList();
                }
                else if (metadata is BooleanAttributeMetadata)
                {
                    var boolean = (BooleanAttributeMetadata)metadata;
                    // Boolean options are sent with 0 for the false label and 1 for the true
                    // label, matching the 0/1 values GetAttributeValue produces for booleans.
                    column.Data = new List<Option>()
                    {
                        new Option() { Name = boolean.OptionSet.FalseOption.Label.UserLocalizedLabel.Label, Value = 0, Default = boolean.DefaultValue == false },
                        new Option() { Name = boolean.OptionSet.TrueOption.Label.UserLocalizedLabel.Label, Value = 1, Default = boolean.DefaultValue == true }
                    };
                }
                else if (metadata is LookupAttributeMetadata)
                {
                    // Each lookup target becomes an Option of logical name and object type code.
                    // Targets whose request returned no response are dropped.
                    column.Data = ((LookupAttributeMetadata)metadata).Targets.Select(t => GetEntityTypeCode(service, t)).Where(o => o != null).ToList();
                }
                else
                {
                    // Number types get one Interval with their range. Decimal, double and money
                    // also get precision, and integer and big integer do not.
                    Interval interval = null;
                    if (metadata is IntegerAttributeMetadata)
                        interval = new Interval() { Min = ((IntegerAttributeMetadata)metadata).MinValue.Value, Max = ((IntegerAttributeMetadata)metadata).MaxValue.Value };
                    else if (metadata is BigIntAttributeMetadata)
                        interval = new Interval() { Min = ((BigIntAttributeMetadata)metadata).MinValue.Value, Max = ((BigIntAttributeMetadata)metadata).MaxValue.Value };
                    else if (metadata is DecimalAttributeMetadata)
                    {
                        var dec = (DecimalAttributeMetadata)metadata;
                        interval = new Interval() { Min = dec.MinValue.Value, Max = dec.MaxValue.Value, Precision = dec.Precision.Value };
                    }
                    else if (metadata is DoubleAttributeMetadata)
                    {
                        var dub = (DoubleAttributeMetadata)metadata;
                        // Double and money ranges are converted to decimal so that every Interval
                        // uses the same numeric type.
                        interval = new Interval() { Min = (decimal)dub.MinValue.Value, Max = (decimal)dub.MaxValue.Value, Precision = dub.Precision.Value };
                    }
                    else if (metadata is MoneyAttributeMetadata)
                    {
                        var money = (MoneyAttributeMetadata)metadata;
                        interval = new Interval() { Min = (decimal)money.MinValue.Value, Max = (decimal)money.MaxValue.Value, Precision = money.Precision.Value };
                    }

                    // Other types, such as text or dates, leave Data unset and keep left
                    // alignment.
                    if (interval != null)
                    {
                        column.Data = new List<Interval>() { interval };
                        column.Align = "right";
                    }
                }

                _columns.Add(column);
            }
        }

        /// <summary>
        /// Reads custom CSS records for this view. Both the user's own record and the view's
        /// default are returned when they exist, and the client decides how to combine them.
        /// </summary>
        private void GetCustomCSSSettings(IOrganizationService serviceUserContext, IServiceProvider pvdr, Search search)
        {
            // Created empty first, so a query that finds nothing still produces an empty list
            // rather than null.
            _customCSSSettings = new List<CustomCSSConfiguration> { };

            var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            string viewId = search.ViewId.ToString();
            string userId = search.UserId.ToString();

            QueryExpression query = new QueryExpression();
            query.EntityName = "popg_powergridcustomcssconfiguration";
            query.ColumnSet = new ColumnSet();
            query.ColumnSet.Columns.Add("popg_name");
            query.ColumnSet.Columns.Add("popg_value");
            query.Criteria = new FilterExpression();

            FilterExpression filterExpression = query.Criteria.AddFilter(LogicalOperator.Or);
            // Example: user id "1111…" and view id "2222…" give the name "{1111…}_2222…".
            // Guid.ToString has no braces, so they are added here.
            filterExpression.AddCondition("popg_name", ConditionOperator.Equal, new object[] { ("{" + userId + "}_" + viewId) });
            // The default record for the view is named "default_" followed by the view id.
            filterExpression.AddCondition("popg_name", ConditionOperator.Equal, new object[] { ("default_" + viewId) });

            EntityCollection powergridcustomcssconfigurations = service.RetrieveMultiple(query);

            // Rows are copied in the order returned. No ranking between the user and default
            // records is applied here.
            if (powergridcustomcssconfigurations != null)
            {
                foreach (var cssRecord in powergridcustomcssconfigurations.Entities)
                {
                    CustomCSSConfiguration cssConfig = new CustomCSSConfiguration();
                    cssConfig.name = cssRecord.GetAttributeValue<string>("popg_name");
                    cssConfig.value = cssRecord.GetAttributeValue<string>("popg_value");
                    // The record id is read from the primary key attribute, although the column
                    // set names only popg_name and popg_value.
                    cssConfig.id = cssRecord.GetAttributeValue<Guid>("popg_powergridcustomcssconfigurationid").ToString();

                    _customCSSSettings.Add(cssConfig);
                }
            }
        }

        /// <summary>
        /// Decides whether the given user may both update and create the secured attribute, using
        /// field permissions of the field security profiles linked to that user.
        /// </summary>
        private bool AccessToField(IServiceProvider pvdr, Guid id, string entity, string attribute)
        {
            var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            QueryExpression query = new QueryExpression
            {
                EntityName = "fieldpermission",
                ColumnSet = new ColumnSet("attributelogicalname", "cancreate", "canupdate"),
                Criteria =
                {
                    Conditions =
                    {
                        new ConditionExpression
                        {
                            // Only the entity is filtered on the server. The attribute is matched
                            // on the client in the loop below.
                            AttributeName = "entityname",
                            Operator = ConditionOperator.Equal,
                            Values = {entity}
                        }
                    }
                },
                LinkEntities =
                {
                    new LinkEntity
                    {
                        LinkFromEntityName = "fieldpermission",
                        LinkToEntityName = "fieldsecurityprofile",
                        LinkFromAttributeName = "fieldsecurityprofileid",
                        LinkToAttributeName = "fieldsecurityprofileid",
                        LinkEntities =
                        {
                            new LinkEntity
                            {
                                // The innermost link restricts the permissions to profiles that
                                // include the given system user id.
                                LinkFromEntityName = "fieldsecurityprofile",
                                LinkToEntityName = "systemuser",
                                LinkCriteria =
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal, id)
                                    }
                                }
                            }
                        }
                    }
                }
            };

            EntityCollection result = service.RetrieveMultiple(query);

            if (result != null)
            {
                foreach (Entity permission in result.Entities)
                {
                    // The first permission row for the attribute decides the answer, so with
                    // several matching profiles only one of them is consulted.
                    if (permission.GetAttributeValue<string>("attributelogicalname") == attribute)
                    {
                        // Both canupdate and cancreate must be Allowed. For example, update
                        // allowed but create not allowed gives false.
                        if (permission.GetAttributeValue<OptionSetValue>("canupdate").Value == FieldPermissionType.Allowed &&
                            permission.GetAttributeValue<OptionSetValue>("cancreate").Value == FieldPermissionType.Allowed)
                            return true;

                        return false;
                    }
                }

                // No permission row for the attribute means no access.
                return false;
            }
            else
                throw new Exception("AccessToField returned null.");
        }

        /// <summary>
        /// The JSON text is encoded to UTF-16 bytes and read by DataContractJsonSerializer.
        /// Malformed JSON throws, and Execute reports the failure.
        /// </summary>
        private Search DeserializeSearch(string jsonString)
        {
            Search search = null;

            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.Unicode.GetBytes(jsonString)))
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Search));
                // The "as" cast yields null if the serializer returns anything other than a
                // Search.
                search = ser.ReadObject(ms) as Search;
            }

            return search;
        }

        /// <summary>
        /// Same approach as DeserializeSearch, but for the "view:" payload.
        /// </summary>
        private ViewEntity DeserializeView(string jsonString)
        {
            ViewEntity view = null;

            using (var ms = new System.IO.MemoryStream(System.Text.Encoding.Unicode.GetBytes(jsonString)))
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ViewEntity));
                view = ser.ReadObject(ms) as ViewEntity;
            }

            return view;
        }

        /// <summary>
        /// Produces &lt;attribute name="…"/&gt; for the entity element of the fetch.
        /// </summary>
        private XElement MakeAttributeElement(string attr)
        {
            var element = new XElement("attribute");
            element.Add(new XAttribute("name", attr));

            return element;
        }

        /// <summary>
        /// The bool is written as "true" or "false" in the descending attribute.
        /// </summary>
        private XElement MakeOrderElement(string attr, bool descending)
        {
            var element = new XElement("order");
            element.Add(new XAttribute("attribute", attr),
                        new XAttribute("descending", descending));

            return element;
        }

        /// <summary>
        /// Creates a filter based on the fetch filter that has isquickfindfields = 1
        /// </summary>
        /// <param name="fetch"></param>
        /// <param name="search"></param>
        /// <param name="service"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        private XElement MakeFilterElement(string fetch, string search, IOrganizationService service, string entity)
        {
            //Convert * to %
            search = search.Replace("*", "%");
            // The quick find view's fetch is parsed on its own, so its filter can be rewritten
            // without touching the view.
            var document = XDocument.Parse(fetch);
            
            //Go through each filter and see if there is condition using isquickfindfields
            foreach (var filter in document.Descendants("filter"))
            {
                // Only the first filter flagged with isquickfindfields="1" is used. Its conditions
                // are rewritten in place.
                if ((string)filter.Attribute("isquickfindfields") == "1")
                {
                    // ToArray takes a snapshot because conditions may be removed while the loop
                    // runs.
                    foreach (XElement condition in filter.Descendants("condition").ToArray())
                    {
                        string attr = (string)condition.Attribute("attribute");
                        // Every condition starts from the same search text, with "*" already
                        // turned into "%".
                        string attrVal = search;

                        Type attrType = GetAttributeType(service, entity, attr);
                        // A null type drops the condition. The metadata call throws rather than
                        // returning null for most failures.
                        if (attrType == null)
                        {
                            condition.Remove();
                            continue;
                        }

                        //Test for each type. If "value" is not set, we have to set it. 
                        if (attrType == typeof(LookupAttributeMetadata) || attrType == typeof(BooleanAttributeMetadata) ||
                            attrType == typeof(StateAttributeMetadata) || attrType == typeof(StatusAttributeMetadata) ||
                            attrType == typeof(PicklistAttributeMetadata))
                        {
                            // Example: input "smi" against a lookup becomes attribute "…name" with
                            // value "smi%", so the label text is matched.
                            attr += "name";
                            attrVal += "%";
                        }
                        else if (attrType == typeof(DecimalAttributeMetadata) || attrType == typeof(MoneyAttributeMetadata))
                        {
                            decimal dec;
                            // Example: "12.5" is kept as a decimal, but "12%", from input "12*",
                            // fails to parse and the condition is dropped. Parsing uses the
                            // current culture.
                            if (!decimal.TryParse(attrVal, out dec)) 
                            {
                                condition.Remove(); // If the search text is not a decimal, remove this condition
                                continue;
                            }
                            attrVal = dec.ToString();
                        }
                        else if (attrType == typeof(IntegerAttributeMetadata))
                        {
                            int num;
                            if (!int.TryParse(attrVal, out num))
                            {
                                condition.Remove();
                                continue;
                            }
                            // Normalising through int removes formatting such as a leading "+"
                            // before the value is written back.
                            attrVal = num.ToString();
                        }
                        else if (attrType == typeof(DoubleAttributeMetadata))
                        {
                            double dub;
                            if (!double.TryParse(attrVal, out dub))
                            {
                                condition.Remove();
                                continue;
                            }
                            // The double is written back with the current culture's formatting.
                            attrVal = dub.ToString();
                        }
                        else if (attrType == typeof(DateTimeAttributeMetadata))
                        {
                            DateTime dt;
                            if (!DateTime.TryParse(attrVal, out dt))
                            {
                                condition.Remove();
                                continue;
                            }
                            // The parsed date is written back in the current culture's default
                            // date and time format.
                            attrVal = dt.ToString();
                        }
                        else //Default condition (string)
                        {
                            // Example: input "smi" on a text field gives value "smi%", which keeps
                            // the view's own operator.
                            attrVal += "%";
                        }

                        // Only attribute and value change. The operator stays as the quick find
                        // view defined it.
                        condition.SetAttributeValue("attribute", attr);
                        condition.SetAttributeValue("value", attrVal);
                    }

                    // When every condition was dropped, returning null keeps an empty filter out
                    // of the fetch.
                    if (filter.Elements().Count() == 0)
                        return null;
                    // The filter still belongs to the parsed quick find document. Adding it to the
                    // search fetch therefore places a copy there.
                    return filter;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes a jump bar selection and creates the filter for the query.
        /// </summary>
        /// <param name="filter">
        /// The jump bar value selected by the user. "#" filters on values starting with a digit.
        /// </param>
        /// <param name="attribute">
        /// The attribute the filter is applied to.
        /// </param>
        /// <returns>
        /// A XElement filter to be added to the fetchXml.
        /// </returns>
        private XElement MakeJumpBarFilter(IOrganizationService service, string filter, string attribute)
        {
            // An "or" filter, so that for "#" any one of the digit conditions matches.
            var search = new XElement("filter");
            search.SetAttributeValue("type", "or");
            if (filter != "#")
            {
                var searchValue = new XElement("condition");
                searchValue.SetAttributeValue("attribute", attribute);
                searchValue.SetAttributeValue("operator", "like");
                // Example: "B" gives a condition with operator "like" and value "B%".
                searchValue.SetAttributeValue("value", (filter = filter + "%"));
                search.Add(searchValue);
            }
            else
            {
                // "#" becomes ten conditions, "0%" to "9%", so values starting with any digit
                // match.
                for (int i = 0; i < 10; i++)
                {
                    var searchValue = new XElement("condition");
                    searchValue.SetAttributeValue("attribute", attribute);
                    searchValue.SetAttributeValue("operator", "like");
                    searchValue.SetAttributeValue("value", (i.ToString() + "%"));
                    search.Add(searchValue);
                }
            }

            return search;
        }

        /// <summary>
        /// Converts one attribute of an entity into a Value with Data, DisplayValue and a type tag.
        /// A missing attribute gives a Value with only LogicalName and DisplayName set.
        /// </summary>
        private Value GetAttributeValue(string attributeName, Entity entity, string display)
        {
            var attrValue = entity.GetAttributeValue<object>(attributeName);

            var value = new Value();
            value.LogicalName = attributeName;
            value.DisplayName = display;

            if (attrValue != null)
            {
                //Special case - handle linked attributes.
                var type = attrValue.GetType();
                // Values from link-entity columns arrive wrapped in AliasedValue and are unwrapped
                // before their type is checked.
                if (type == typeof(AliasedValue))
                {
                    attrValue = ((AliasedValue)attrValue).Value;
                    type = attrValue.GetType();
                }

                // Primitive types such as bool, numbers, strings and DateTime take the first
                // branch. SDK types and Guid report TypeCode.Object and take the second.
                if (Convert.GetTypeCode(attrValue) != TypeCode.Object)
                {
                    // Booleans use the formatted label, for example "Yes", as the name, and 1 or 0
                    // as the value.
                    if (type == typeof(bool))
                    {
                        value.Data = new Option()
                        {
                            Name = entity.FormattedValues[attributeName],
                            Value = (bool)attrValue ? 1 : 0
                        };
                        value.DisplayValue = ((Option)value.Data).Name;
                        value.Type = "boolean";
                    }
                    else
                    {
                        // DateTime uses the platform's formatted value rather than the raw UTC
                        // value. Every other primitive is converted with Convert.ToString.
                        if (type == typeof(DateTime))
                            value.Data = entity.FormattedValues[attributeName];
                        else
                            value.Data = Convert.ToString(attrValue);

                        value.DisplayValue = (string)value.Data;

                        // Int32, Int64 and double are tagged "number", and decimal is tagged
                        // "decimal". Everything else in this branch, such as string or DateTime,
                        // is tagged "string".
                        if (type == typeof(Int32) || type == typeof(Int64) || type == typeof(double))
                            value.Type = "number";
                        else if (type == typeof(decimal))
                        {
                            value.Type = "decimal";
                        }
                        else
                            value.Type = "string";
                    }
                }
                else
                {
                    // Lookups keep the target's name, id and entity name, so the client can
                    // display and open the referenced record.
                    if (type == typeof(EntityReference))
                    {
                        var entityReference = (EntityReference)attrValue;
                        value.Data = new Reference()
                        {
                            Name = entityReference.Name,
                            Id = entityReference.Id,
                            Entity = entityReference.LogicalName
                        };
                        value.DisplayValue = ((Reference)value.Data).Name;

                        value.Type = "reference";
                    }
                    else if (type == typeof(Money))
                    {
                        // Money is unwrapped to its decimal value, and its display text is the
                        // plain decimal without currency formatting.
                        value.Data = ((Money)attrValue).Value;
                        value.DisplayValue = ((decimal)value.Data).ToString();

                        value.Type = "money";
                    }
                    else if (type == typeof(OptionSetValue))
                    {
                        // Option sets use the formatted label as the name and the raw integer as
                        // the value.
                        value.Data = new Option()
                        {
                            Name = entity.FormattedValues[attributeName],
                            Value = ((OptionSetValue)attrValue).Value
                        };
                        value.DisplayValue = ((Option)value.Data).Name;
                        value.Type = "option";
                    }
                    else if (type == typeof(EntityCollection))
                    {
                        // Activity party lists are processed party by party. An empty collection
                        // leaves Data null and DisplayValue unset.
                        EntityCollection results = (EntityCollection)attrValue;

                        foreach (Entity result in results.Entities)
                        {
                            //Party list
                            if (!(value.Data is List<Reference>))
                                value.Data = new List<Reference>();
                            // Parties that resolve to a record are collected as references, and
                            // the column then displays as "Party List".
                            var partyId = result.GetAttributeValue<EntityReference>("partyid");
                            if (partyId != null)
                            {
                                ((List<Reference>)value.Data).Add(new Reference()
                                                                  {
                                                                      Entity = partyId.LogicalName,
                                                                      Id = partyId.Id,
                                                                      Name = partyId.Name
                                                                  });
                                value.DisplayValue = "Party List";
                                value.Type = "party";
                            }
                            else
                            {
                                //Email
                                var usedAddr = result.GetAttributeValue<string>("addressused");
                                // A party without a partyid but with an address shows that address
                                // as plain text.
                                if (usedAddr != null)
                                {
                                    value.Data = usedAddr;
                                    value.DisplayValue = ((string)value.Data);
                                    value.Type = "string";
                                }
                                else
                                {
                                    // A party with neither a partyid nor an address gets a fixed
                                    // placeholder text.
                                    value.Data = "Unable to populate column";
                                    value.DisplayValue = (string)value.Data;
                                    value.Type = "string";
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other object type falls back to its ToString text, tagged "string".
                        value.Data = attrValue.ToString();
                        value.DisplayValue = (string)value.Data;
                        value.Type = "string";
                    }
                }
            }

            return value;
        }

        //Get type for filter. Returns null if no response is returned.
        private Type GetAttributeType(IOrganizationService service, string entity, string attr)
        {
            // RetrieveAsIfPublished false means only published metadata is read.
            RetrieveAttributeRequest request = new RetrieveAttributeRequest()
                                                {
                                                    EntityLogicalName = entity,
                                                    LogicalName = attr,
                                                    RetrieveAsIfPublished = false
                                                };
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)service.Execute(request);

            if (attributeResponse != null)
            {
                // Returns the runtime metadata subclass, for example StringAttributeMetadata.
                // Callers compare exact types, so any subclass they do not list takes their
                // default branch.
                return attributeResponse.AttributeMetadata.GetType();
            }
            else
                return null;
        }

        /// <summary>
        /// Same request as GetAttributeType, but returns the user-localized display label. It falls
        /// back to the logical name only when no response object comes back.
        /// </summary>
        private string GetDisplayName(IOrganizationService service, string entity, string attr)
        {
            RetrieveAttributeRequest request = new RetrieveAttributeRequest()
            {
                EntityLogicalName = entity,
                LogicalName = attr,
                RetrieveAsIfPublished = false
            };
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)service.Execute(request);

            if (attributeResponse != null)
            {
                return attributeResponse.AttributeMetadata.DisplayName.UserLocalizedLabel.Label;
            }
            else
                return attr;
        }

        /// <summary>
        /// Returns the full metadata for GetViewColumns, which reads labels, required level, update
        /// validity, security and ranges from it.
        /// </summary>
        private Microsoft.Xrm.Sdk.Metadata.AttributeMetadata GetAttributeMetadata(IOrganizationService service, string entity, string attr)
        {
            RetrieveAttributeRequest request = new RetrieveAttributeRequest()
            {
                EntityLogicalName = entity,
                LogicalName = attr,
                RetrieveAsIfPublished = false
            };
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)service.Execute(request);

            if (attributeResponse != null)
                return attributeResponse.AttributeMetadata;
            else
                throw new Exception("Cound not get Attribute Metadata. Entity: " + entity + ", Attribute: " + attr);
        }

        //Take alias and fetch, get entity name and relationship.
        private string[] GetLinkEntity(string alias, XDocument fetch)
        {
            //Get the link entity from the FetchXml doc
            foreach (var linkEntity in fetch.Descendants("link-entity"))
            {
                // Returns the link's entity name and its "to" attribute, which is the attribute of
                // the parent element it joins from.
                if ((string)linkEntity.Attribute("alias") == alias)
                {
                    return new string[] { (string)linkEntity.Attribute("name"), (string)linkEntity.Attribute("to") };
                }
            }

            // An unmatched alias yields two empty strings instead of null.
            return new string[] { "", "" };
        }

        /// <summary>
        /// Returns type code as well as entity name. Returns null if type code could not be retrieved.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        private Option GetEntityTypeCode(IOrganizationService service, string entity)
        {
            // EntityFilters.Entity asks only for entity-level metadata, which is enough for the
            // object type code, without loading attributes.
            RetrieveEntityRequest request = new RetrieveEntityRequest();
            request.EntityFilters = EntityFilters.Entity;
            request.LogicalName = entity;
            request.RetrieveAsIfPublished = false;
            RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)service.Execute(request);

            if (entityResponse != null)
            {
                // Name carries the logical name and Value the object type code, the same Option
                // shape used for option set choices.
                return new Option()
                       {
                           Name = entityResponse.EntityMetadata.LogicalName,
                           Value = entityResponse.EntityMetadata.ObjectTypeCode.Value
                       };
            }
            else
                return null;
        }

        /// <summary>
        /// Exact, case-sensitive comparison on LogicalName. The first match returns true.
        /// </summary>
        private bool IsFieldReadOnly(List<Config.AttributeMetadata> fields, string field)
        {
            foreach (var metadata in fields)
            {
                if (field == metadata.LogicalName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lists, per entity, the statecode values for which SearchRecords checks edit and delete
        /// rights. For example, a quote with statecode 1 returns true, while any unlisted entity
        /// with statecode 1 returns false.
        /// </summary>
        private bool StateCodeEditable(string entity, int statecode)
        {
            switch (entity)
            {
                case "activitypointer":
                    if (statecode == 0 || statecode == 3)
                        return true;
                    break;
                case "appointment":
                    if (statecode == 0 || statecode == 3)
                        return true;
                    break;
                case "kbarticle":
                    if (statecode == 1 || statecode == 2)
                        return true;
                    break;
                case "contract":
                    if (statecode == 0 || statecode == 2)
                        return true;
                    break;
                case "contractdetail":
                    if (statecode == 0 || statecode == 1)
                        return true;
                    break;
                case "quote":
                    if (statecode == 0 || statecode == 1)
                        return true;
                    break;
                case "serviceappointment":
                    if (statecode == 0 || statecode == 3)
                        return true;
                    break;
                default:
                    // Entities without their own case count only statecode 0.
                    if (statecode == 0)
                        return true;
                    break;
            }

            return false;
        }
    }
}
