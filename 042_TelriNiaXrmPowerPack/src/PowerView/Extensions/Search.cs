/*
 * Searches records of one entity through the Microsoft.Xrm.Sdk organization service and turns each
 * match into a display item, keeping the paging state the server returns. RunQuery builds one
 * QueryExpression from a SearchQuery. GetFilter supplies the conditions, GetColumnSet the columns,
 * GetRelatedEntityQuery an optional chain of inner joins to a central record, and GetOrderQuery
 * the sort order. For the entity name "activity", creation and modification dates come from a
 * separate activitypointer query per record, and the date range is checked in memory by InRange
 * rather than on the server. GetFormattedValue turns raw attribute values into display text, and
 * every RunQuery call replaces Results, so an instance reflects its most recent run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerView.Models;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    /// <summary>
    /// Holds the results and paging state of the latest RunQuery call; all public properties have
    /// private setters and are written only by RunQuery.
    /// </summary>
    public class Search
    {
        /// <summary>
        /// Organization service passed to the constructor; it runs the main query and, for activity
        /// searches, one extra query per returned record.
        /// </summary>
        private IOrganizationService service;

        /// <summary>
        /// Keeps the given service; no query runs until RunQuery is called.
        /// </summary>
        public Search(IOrganizationService service)
        {
            this.service = service;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<ResultItem> results;
        /// <summary>
        /// Display items from the latest run. RunQuery sets a new empty list before anything else,
        /// so after an invalid filter or a null collection it stays empty rather than keeping the
        /// older items.
        /// </summary>
        public List<ResultItem> Results
        {
            get
            {
                return results;
            }
            private set
            {
                results = value;
            }
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool moreRecords;
        /// <summary>
        /// Copied from the returned collection's MoreRecords; when GetFilter returns null or
        /// RetrieveMultiple returns null, it keeps the value from an earlier run.
        /// </summary>
        public bool MoreRecords
        {
            get
            {
                return moreRecords;
            }
            private set
            {
                moreRecords = value;
            }
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string pagingCookie;
        /// <summary>
        /// Cookie from the last collection, meant to be passed back in SearchQuery.PagingCookie
        /// with the next page number; it is left unchanged when no query runs.
        /// </summary>
        public string PagingCookie
        {
            get
            {
                return pagingCookie;
            }
            private set
            {
                pagingCookie = value;
            }
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int totalRecordCount;
        /// <summary>
        /// Server count taken before the in-memory date check for activities, so it can be higher
        /// than the number of items added to Results.
        /// </summary>
        public int TotalRecordCount
        {
            get
            {
                return totalRecordCount;
            }
            private set
            {
                totalRecordCount = value;
            }
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool totalRecordCountLimitExceeded;
        /// <summary>
        /// Copied from the collection; it tells whether TotalRecordCount reached the server's
        /// counting limit.
        /// </summary>
        public bool TotalRecordCountLimitExceeded
        {
            get
            {
                return totalRecordCountLimitExceeded;
            }
            private set
            {
                totalRecordCountLimitExceeded = value;
            }
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private QueryExpression query;
        /// <summary>
        /// Last query sent to the server. It is stored before RetrieveMultiple, so it is still
        /// available when that call throws, and it is not replaced when the filter is invalid.
        /// </summary>
        public QueryExpression Query
        {
            get
            {
                return query;
            }
            private set
            {
                query = value;
            }
        }

        /// <summary>
        /// Run the search query to fetch results
        /// </summary>
        /// <param name="searchQuery">Search Arguments</param>
        public void RunQuery(SearchQuery searchQuery)
        {
            // Cleared first, so a caller that reads Results after a run with an invalid filter
            // sees an empty list.
            Results = new List<ResultItem>();

            // A null filter means the search arguments cannot match anything valid, such as text
            // with no usable mapped attribute or a status search with nothing selected. In that
            // case no server call is made at all.
            FilterExpression filter = GetFilter(searchQuery); // the filter query
            if (filter != null)
            {
                // Paging values come straight from the arguments and a total count is always
                // requested. NoLock asks for a read without shared locks.
                var query = new QueryExpression()
                {
                    EntityName = searchQuery.SearchEntity.EntityName, // Search entity we selected

                    Criteria = filter,
                    ColumnSet = GetColumnSet(searchQuery),
                    PageInfo = new PagingInfo()
                    {
                        Count = searchQuery.PagingCount,
                        PageNumber = searchQuery.PageNumber,
                        PagingCookie = searchQuery.PagingCookie,
                        ReturnTotalRecordCount = true,
                    },
                    NoLock = true
                };
                // The join chain ends in a condition on OneViewIdName equal to OneViewId, so only
                // records related to that central record come back. If RelatedEntityList is empty,
                // GetRelatedEntityQuery returns null, and no link is added.
                var relatedEntityQuery = GetRelatedEntityQuery(searchQuery);
                if (relatedEntityQuery != null)
                    query.LinkEntities.Add(relatedEntityQuery); // Search for records to display in related entity
                // Orders are appended in the order of SortDescriptions; property names that
                // GetOrderQuery does not handle add nothing.
                query.Orders.AddRange(GetOrderQuery(searchQuery));

                // Stored before the call so the exact expression can be inspected afterwards.
                this.Query = query;

                // A single call returns one page of at most PagingCount records.
                EntityCollection collection = service.RetrieveMultiple(query);

                if (collection != null)
                {
                    DateTime createdDT, modifiedDT;
                    var createdOn = "";
                    var modifiedOn = "";
                    var inRange = false;

                    // Each record produces at most one item. Records outside the date range are
                    // skipped, so a page can hold fewer items than PagingCount.
                    foreach (Entity record in collection.Entities)
                    {
                        // For ordinary entities the date range was already applied as a server
                        // condition by GetFilter, so every record counts as in range.
                        if (searchQuery.SearchEntity.EntityName != "activity")
                        {
                            inRange = true;
                            
                            // GetAttributeValue returns default(DateTime) when the column is
                            // absent, so these dates are never null. Formatting that value gives
                            // the server's formatted text if present, or else the culture string
                            // of the minimum date.
                            createdDT = record.GetAttributeValue<DateTime>("createdon");
                            modifiedDT = record.GetAttributeValue<DateTime>("modifiedon");

                            createdOn = GetFormattedValue(record.GetAttributeValue<DateTime>("createdon"), "createdon", record);
                            modifiedOn = GetFormattedValue(record.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", record);
                        }
                        else
                        {
                            // The activity entity queried here is only given activityid as a
                            // column, so the dates are read from activitypointer using the Id of
                            // that reference, with one extra RetrieveMultiple per record.
                            var activityQuery = new QueryExpression("activitypointer");
                            var myactivity = record.GetAttributeValue<EntityReference>("activityid");
                            activityQuery.Criteria.AddCondition("activityid", ConditionOperator.Equal, myactivity.Id);
                            activityQuery.ColumnSet = new ColumnSet(new string[] { "createdon", "modifiedon" }); //query for dates
                            EntityCollection activities = service.RetrieveMultiple(activityQuery);

                            // Only the first returned activitypointer row is read; activityid is
                            // matched with Equal, so at most one row is expected.
                            modifiedOn = GetFormattedValue(activities.Entities[0].GetAttributeValue<DateTime>("modifiedon"), "modifiedon", activities.Entities[0]);
                            createdOn = GetFormattedValue(activities.Entities[0].GetAttributeValue<DateTime>("createdon"), "createdon", activities.Entities[0]);
                            createdDT = activities.Entities[0].GetAttributeValue<DateTime>("createdon");
                            modifiedDT = activities.Entities[0].GetAttributeValue<DateTime>("modifiedon");

                            // Activities are filtered here by the selected date attribute
                            if (searchQuery.DateRange == DateRange.All) //we're searching for All time                           
                                inRange = true;
                            else if (searchQuery.DateFilter == "createdon") //we're searching for date created
                                inRange = InRange(createdDT, searchQuery.DateRange);
                            else if (searchQuery.DateFilter == "modifiedon") //we're searching for modified on
                                inRange = InRange(modifiedDT, searchQuery.DateRange);
                            else
                                inRange = InRange(record.GetAttributeValue<DateTime>(searchQuery.DateFilter), searchQuery.DateRange);
                        }

                        // For activities, a false result from InRange drops the record after it
                        // has already been fetched and counted by the server.
                        if (!inRange)
                            continue;

                        // Name, Detail and DateText are null when the matching mapping attribute
                        // is blank. Date is the raw value cast with as, so it is null when that
                        // attribute is missing or is not a DateTime. Status reads statuscode,
                        // which GetColumnSet only requests when StateCodes is not empty; otherwise
                        // it formats to null.
                        Results.Add(new ResultItem()
                        {
                            // Set the result values
                            Id = record.Id,

                            Name = string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Name) ? null : GetFormattedValue(record.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Name), searchQuery.SearchEntity.AttributeMapping.Name, record),
                            Detail = string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Detail) ? null : GetFormattedValue(record.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Detail), searchQuery.SearchEntity.AttributeMapping.Detail, record),
                            DateText = string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Date) ? null : GetFormattedValue(record.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Date), searchQuery.SearchEntity.AttributeMapping.Date, record),
                            Date = string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Date) ? (DateTime?)null : record.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Date) as DateTime?,
                            Status = GetFormattedValue(record.GetAttributeValue<object>("statuscode"), "statuscode", record),
                            ModifiedOn = modifiedOn,
                            ModifiedOnDate = modifiedDT,
                            CreatedOn = createdOn,
                            CreatedOnDate = createdDT
                        });
                    }

                    // Paging state is copied only from a non-null collection.
                    MoreRecords = collection.MoreRecords;
                    PagingCookie = collection.PagingCookie;
                    TotalRecordCount = collection.TotalRecordCount;
                    TotalRecordCountLimitExceeded = collection.TotalRecordCountLimitExceeded;
                }
            }
        }
        /// <summary>
        /// Tells whether a date falls within a range counted back from the local current date. The
        /// date is shifted forward by the range and compared with today's date. Example with
        /// Last7Days and a date 10 days ago: plus 7 gives 3 days ago, which is before today, so
        /// false; with Last30Days, plus 30 lands in the future, so true. Dates in the future always
        /// pass the "Last" ranges, and DateRange.All, which has no case, returns false; RunQuery
        /// checks All before calling this.
        /// </summary>
        private bool InRange(DateTime dt, DateRange dr)
        {
            var result = false;
            switch (dr)
            {
                case DateRange.Last12Months:
                    // AddMonths keeps the day of month where it can, so a date on 31 May plus 12
                    // months is compared as 31 May of the next year.
                    result = dt.AddMonths(12).Date >= DateTime.Now.Date;
                    break;
                case DateRange.Last6Months:
                    result = dt.AddMonths(6).Date >= DateTime.Now.Date;
                    break;
                case DateRange.Last90Days:
                    result = dt.AddDays(90).Date >= DateTime.Now.Date;
                    break;
                case DateRange.Last30Days:
                    result = dt.AddDays(30).Date >= DateTime.Now.Date;
                    break;
                case DateRange.Last7Days:
                    result = dt.AddDays(7).Date >= DateTime.Now.Date;
                    break;
                case DateRange.Yesterday:
                    // A date matches Yesterday only when its calendar date plus one day equals
                    // today; the time of day is ignored.
                    result = dt.AddDays(1).Date == DateTime.Now.Date;
                    break;
                case DateRange.Today:
                    result = dt.Date == DateTime.Now.Date;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Get the Column Set
        /// </summary>
        /// <param name="searchQuery"></param>
        /// <returns></returns>
        private ColumnSet GetColumnSet(SearchQuery searchQuery)
        {
            // Builds the columns RunQuery reads back from each record; any attribute it later
            // reads but does not request here comes back as null or default.
            var Columns = new ColumnSet();
            if (searchQuery.SearchEntity.EntityName != "activity")
            {
                Columns.AddColumn("createdon");
                Columns.AddColumn("modifiedon");
            }
            else
            {
                // Activity records only carry their id here, and RunQuery uses it to look up the
                // dates in activitypointer.
                Columns.AddColumn("activityid");
            }
            if (searchQuery.SearchEntity.AttributeMapping != null) // If an attribute mapping specified
            {
                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Name))
                {
                    Columns.AddColumn(searchQuery.SearchEntity.AttributeMapping.Name);
                }
                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Detail))
                {
                    Columns.AddColumn(searchQuery.SearchEntity.AttributeMapping.Detail);
                }
                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Date))
                {
                    Columns.AddColumn(searchQuery.SearchEntity.AttributeMapping.Date);
                }
            }
            // statuscode is requested only when the entity has state options, which is also the
            // condition GetFilter uses for the Status sort filter.
            if (searchQuery.SearchEntity.StateCodes.Count > 0) // If the entity in search has status codes
            {
                Columns.AddColumn("statuscode"); // We add the attribute name of the status column
            }
            return Columns;
        }

        /// <summary>
        /// Generate the filters
        /// </summary>
        /// <param name="searchQuery"></param>
        /// <returns></returns>
        private FilterExpression GetFilter(SearchQuery searchQuery)
        {
            // Combines every applicable part with AND. validQuery turns false when a requested
            // part cannot be built, and then the whole method returns null instead of a looser
            // filter that would return too much.
            var validQuery = true;
            var filter = new FilterExpression(LogicalOperator.And);

            // Set search scheme
            // If there is no text specified, this filter shouldn't exist
            if (validQuery && !string.IsNullOrWhiteSpace(searchQuery.Text))
            {
                // This is our Search string filter
                if (searchQuery.SearchEntity.AttributeMapping != null) // And mapping exists
                {
                    string text = searchQuery.Text;
                    // A literal % is bracketed and * is treated as the user's wildcard. A trailing %
                    // is always ensured, giving a starts-with match. Example: "ab*c" becomes
                    // "ab%c%", and "50%" becomes "50[%]%".
                    string wildcardsText = searchQuery.Text.Replace("%", "[%]").Replace("*", "%");
                    // Text that already ends in % after replacement, such as "ab*", becomes "ab%"
                    // and gets no second wildcard.
                    if (!wildcardsText.EndsWith("%"))
                    {
                        wildcardsText += "%";
                    }

                    // Collects at most one condition from each of the Name, Detail and Date
                    // mappings; they are joined with OR, so the text may match any of them.
                    var filters = new List<ConditionExpression>();

                    // Include Name attribute in query where string contains text or vice versa
                    if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Name))
                    {
                        var attribute = new SearchAttribute
                        {
                            Name = searchQuery.SearchEntity.AttributeMapping.Name,
                            Type = searchQuery.SearchEntity.AttributeMapping.NameType
                        };
                        AddNewFilter(attribute, wildcardsText, text, filters);
                    }
                    // Include Detail attribute in query where string contains text or vice versa
                    if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Detail))
                    {
                        var attribute = new SearchAttribute
                        {
                            Name = searchQuery.SearchEntity.AttributeMapping.Detail,
                            Type = searchQuery.SearchEntity.AttributeMapping.DetailType
                        };
                        AddNewFilter(attribute, wildcardsText, text, filters);
                    }
                    // Include Date attribute in query where string contains text or vice versa
                    if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Date))
                    {
                        var attribute = new SearchAttribute
                        {
                            Name = searchQuery.SearchEntity.AttributeMapping.Date,
                            Type = searchQuery.SearchEntity.AttributeMapping.DateType
                        };
                        AddNewFilter(attribute, wildcardsText, text, filters);
                    }

                    // If text was given but no mapped attribute could take it, for example "abc"
                    // against a single Integer attribute, no condition is built and the search is
                    // invalid.
                    if (filters.Count > 0)
                    {
                        var textFilter = new FilterExpression(LogicalOperator.Or);
                        // Link them up
                        textFilter.Conditions.AddRange(filters);
                        filter.AddFilter(textFilter); // And add to the main filter
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
                else
                {
                    // Text with no attribute mapping cannot be searched, so the whole query is
                    // invalid.
                    validQuery = false;
                }
            }

            // This second text filter applies only when Filter is set, is not "none" in any
            // casing, and at least one sort description exists. The first sort description picks
            // the attribute it applies to.
            if (!string.IsNullOrWhiteSpace(searchQuery.Filter) && searchQuery.Filter.ToLower() != "none")
            {
                if (searchQuery.SortDescriptions != null && searchQuery.SortDescriptions.Count > 0)
                {
                    List<ConditionExpression> filters = null;

                    // The blocks below run one after another and CreateFilters replaces the list
                    // through its out parameter, so the last block that applies wins. Example:
                    // with "Attribute Name" and text-typed Name and Detail, the Name list is built
                    // first and then replaced by the Detail list; with "Status", the statuscode
                    // list replaces the Name list.
                    var bySort = searchQuery.SortDescriptions[0].PropertyName;
                    // float and interger type doesnt accept "like" n "not like" conditions
                    if (bySort == "Name" || bySort == "Attribute Name" || bySort == "createdon" || bySort == "modifiedon" || bySort == "Status")
                    {
                        if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Name) && (searchQuery.SearchEntity.AttributeMapping.NameType == AttributeTypeCode.String || searchQuery.SearchEntity.AttributeMapping.NameType == AttributeTypeCode.Memo))
                        {
                            CreateFilters(searchQuery.SearchEntity.AttributeMapping.Name, searchQuery.Filter, out filters);
                        }
                    }
                    // Detail is filtered only when it is a String or Memo attribute, since the
                    // conditions built here use Like.
                    if (bySort == "Attribute Name") // We're searching detail
                    {
                        if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Detail) && (searchQuery.SearchEntity.AttributeMapping.DetailType == AttributeTypeCode.String || searchQuery.SearchEntity.AttributeMapping.DetailType == AttributeTypeCode.Memo))
                        {
                            CreateFilters(searchQuery.SearchEntity.AttributeMapping.Detail, searchQuery.Filter, out filters);
                        }
                    }
                    // The Status filter uses Like on statuscode and depends only on the entity
                    // having state options.
                    if (bySort == "Status")
                    {
                        if (searchQuery.SearchEntity.StateCodes.Count > 0)
                        {
                            CreateFilters("statuscode", searchQuery.Filter, out filters);
                        }
                    }

                    // A null list means no block applied, for example a sort on "createdon" when
                    // Name is not a text attribute, and the whole search then becomes invalid.
                    if (filters != null)
                    {
                        var textFilter = new FilterExpression(LogicalOperator.Or);

                        textFilter.Conditions.AddRange(filters);
                        filter.AddFilter(textFilter); // And add to the main filter 
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
            }

            // Load Status filter
            if (!searchQuery.AllStatus) // If we don't search all
            {
                // When not all statuses are wanted, an empty selection makes the search invalid
                // rather than leaving out the status condition.
                if (searchQuery.SelectedStatus.Count > 0) // If one or more has been selected
                {
                    var options = new List<int>();
                    foreach (string selection in searchQuery.SelectedStatus) // For every selection
                    {
                        foreach (Option state in searchQuery.SearchEntity.StateCodes)
                        {
                            // Selected labels are compared with StateCodes labels by exact,
                            // case-sensitive string equality. A label that matches nothing is
                            // ignored, and two options sharing a label both add their values.
                            if (selection == state.Label) // We're only adding valid options
                            {
                                options.Add(state.Value); // Add the query by their value
                            }
                        }
                    }
                    if (options.Count > 0) // If there are valid options
                    {
                        // The selected values are matched against statecode, even though the
                        // column read for display is statuscode.
                        filter.AddCondition(new ConditionExpression("statecode", ConditionOperator.In, options));
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
                else
                {
                    validQuery = false;
                }
            }

            // For activities no server date condition is added; RunQuery applies the range in
            // memory after reading the dates from activitypointer.
            if (searchQuery.DateRange != DateRange.All) // Filter for dates
            {
                if(searchQuery.SearchEntity.EntityName != "activity")
                    filter.AddCondition(CreateFilter(searchQuery.DateFilter, searchQuery.DateRange));
            }

            // Returns the AND filter only when every requested part was built. A search with no
            // text, no Filter, all statuses and DateRange.All returns an empty filter that matches
            // all records.
            if (validQuery)
                return filter;

            return null;
        }

        /// <summary>
        /// Create and relate the entities to search
        /// </summary>
        /// <param name="searchQuery"></param>
        /// <returns></returns>
        private LinkEntity GetRelatedEntityQuery(SearchQuery searchQuery)
        {
            // Builds a chain of nested inner joins from RelatedEntityList, ending in a condition
            // that the attribute named OneViewIdName equals OneViewId. It returns null when the
            // list is null or empty.
            var oneViewId = searchQuery.OneViewId;
            var oneViewIdName = searchQuery.OneViewIdName;
            var entityList = searchQuery.SearchEntity.RelatedEntityList;

            LinkEntity linkEntity = null;

            if (entityList != null && entityList.Count > 0)
            {
                // le is a placeholder root that only holds the first real link. link always points
                // at the deepest link so far, and each new join is nested under it.
                var le = new LinkEntity();
                var link = le;
                // The list is walked from last to first, so the link attached to the query joins
                // from the last entry's Entity2 on Attribute2, and the first entry's Entity1 ends
                // up deepest. Example with two entries: link from entry 1 is added first, then
                // link from entry 0 is nested inside it.
                for (var i = entityList.Count - 1; i >= 0; i--)
                {
                    var r = entityList[i];

                    // One-to-many and many-to-one relations both give a single join from
                    // Entity2.Attribute2 to Entity1.Attribute1.
                    if (r.Type == ConfigHandler.RELATIONSHIP_TYPE_ONETOMANY || r.Type == ConfigHandler.RELATIONSHIP_TYPE_MANYTOONE)
                    {
                        var nle = new LinkEntity(r.Entity2, r.Entity1, r.Attribute2, r.Attribute1, JoinOperator.Inner);
                        link.LinkEntities.Add(nle);
                        link = nle;
                    }
                    else // N:N - assumptions made
                    {
                        // Join through the intersect entity
                        if (r.Entity1 == r.Entity2)
                        {
                            // For a relation between an entity and itself, the intersect attribute
                            // names cannot be chosen by entity name, so Attribute2 is used on the
                            // way in and Attribute1 on the way out.
                            var nle = new LinkEntity(r.Entity2, r.IntersectEntity.LogicalName, r.Attribute2, r.IntersectEntity.Attribute2, JoinOperator.Inner);
                            link.LinkEntities.Add(nle);
                            link = nle;

                            nle = new LinkEntity(r.IntersectEntity.LogicalName, r.Entity1, r.IntersectEntity.Attribute1, r.Attribute1, JoinOperator.Inner);
                            link.LinkEntities.Add(nle);
                            link = nle;
                        }
                        else
                        {
                            // For two different entities, the intersect attribute is chosen by
                            // matching entity names: if Entity2 is the intersect's Entity2 use its
                            // Attribute2, otherwise Attribute1; the second join mirrors this for
                            // Entity1.
                            var nle = new LinkEntity(r.Entity2, r.IntersectEntity.LogicalName, r.Attribute2, r.Entity2 == r.IntersectEntity.Entity2  ? r.IntersectEntity.Attribute2 : r.IntersectEntity.Attribute1, JoinOperator.Inner);
                            link.LinkEntities.Add(nle);
                            link = nle;

                            nle = new LinkEntity(r.IntersectEntity.LogicalName, r.Entity1, r.Entity1 == r.IntersectEntity.Entity1 ? r.IntersectEntity.Attribute1 : r.IntersectEntity.Attribute2 , r.Attribute1, JoinOperator.Inner);
                            link.LinkEntities.Add(nle);
                            link = nle;
                        }
                    }
                }

                // The central-record condition goes only on the deepest link, so the search
                // returns only records connected to that record through every join.
                link.LinkCriteria = new FilterExpression();
                link.LinkCriteria.Conditions.Add(new ConditionExpression(oneViewIdName, ConditionOperator.Equal, oneViewId));

                // The placeholder root is dropped and its single child, the outermost real link,
                // is returned.
                linkEntity = le.LinkEntities[0];
            }

            return linkEntity;
        }

        /// <summary>
        /// Get Order Query
        /// </summary>
        /// <param name="searchQuery"></param>
        /// <returns></returns>
        private List<OrderExpression> GetOrderQuery(SearchQuery searchQuery)
        {
            // Builds sort orders from SortDescriptions in their given order. Only "Name",
            // "Attribute Name" and "createdon" are handled, and any other property name adds
            // nothing.
            var orders = new List<OrderExpression>();

            List<SortDescription> sortDescription = searchQuery.SortDescriptions;

            if (sortDescription != null)
            {
                foreach (SortDescription s in sortDescription)
                {
                    // A direction is ascending only for the exact string "ASC"; any other value,
                    // including "asc", sorts descending.
                    switch (s.PropertyName)
                    {
                        case "Name":
                            // Order by name attribute description
                            if (searchQuery.SearchEntity.AttributeMapping != null && (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Name)))
                            {
                                orders.Add(new OrderExpression()
                                {
                                    AttributeName = searchQuery.SearchEntity.AttributeMapping.Name,
                                    OrderType = s.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                                });
                            }
                            break;
                        case "Attribute Name":
                            // Order by detail attribute description
                            if (searchQuery.SearchEntity.AttributeMapping != null && (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Detail)))
                            {
                                orders.Add(new OrderExpression()
                                {
                                    AttributeName = searchQuery.SearchEntity.AttributeMapping.Detail,
                                    OrderType = s.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                                });
                            }
                            break;
                        case "createdon":
                            // Order by date attribute description
                            if (searchQuery.SearchEntity.AttributeMapping != null && (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Date)))
                            {
                                // The "createdon" sort uses the mapped Date attribute rather than
                                // the createdon column, and adds nothing when no Date mapping
                                // exists.
                                orders.Add(new OrderExpression()
                                {
                                    AttributeName = searchQuery.SearchEntity.AttributeMapping.Date,
                                    OrderType = s.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                                });
                            }
                            break;
                    }
                }
            }
            return orders;
        }

        /// <summary>
        /// Create filter expression for supplied attribute and send
        /// back modified list of conditions
        /// </summary>
        /// <param name="attribute">SearchAttribute instance</param>
        /// <param name="wildcardsText">Normal text converted to LIKE % ones</param>
        /// <param name="text">Normal text</param>
        /// <param name="conditions">Collection to add new filter to</param>
        private void AddNewFilter(SearchAttribute attribute, string wildcardsText, string text, List<ConditionExpression> conditions)
        {
            // Adds at most one condition for the attribute, chosen by its type. Typed comparisons
            // parse the raw text with the current culture and add nothing when parsing fails.
            // CalendarRules, ManagedProperty, PartyList, Virtual and any unlisted type never add a
            // condition.
            ConditionExpression c = null;
            switch (attribute.Type)
            {
                case AttributeTypeCode.BigInt:
                    // Long filter
                    long l;
                    // Numeric and other typed attributes use Equal on the parsed value, so "12*"
                    // against a BigInt attribute adds no condition, while "12" does.
                    if (long.TryParse(text, out l))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { l }
                        };
                    }
                    break;
                case AttributeTypeCode.Boolean:
                    // Boolean filter
                    bool b;
                    if (bool.TryParse(text, out b))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { b }
                        };
                    }
                    break;
                case AttributeTypeCode.CalendarRules:
                    break;
                // These types are searched through their name attribute with a 'like' condition
                case AttributeTypeCode.Customer:
                // Example: an attribute named ownerid is matched as owneridname Like the wildcard
                // text.
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    // Lookup-like and option types are matched on the attribute name with "name"
                    // appended, using the wildcard text.
                    c = new ConditionExpression()
                    {
                        AttributeName = attribute.Name + "name",
                        Operator = ConditionOperator.Like,
                        Values =
                        {
                            wildcardsText,
                        }
                    };
                    break;
                // These types accept 'like' and 'not-like' conditions
                case AttributeTypeCode.Memo:
                case AttributeTypeCode.String:
                case AttributeTypeCode.EntityName:
                    // Text attributes match the wildcard text directly, giving a starts-with match
                    // unless the user placed * earlier in the text.
                    c = new ConditionExpression()
                    {
                        AttributeName = attribute.Name,
                        Operator = ConditionOperator.Like,
                        Values =
                        {
                            wildcardsText
                        }
                    };
                    break;
                case AttributeTypeCode.DateTime:
                    // Date filter
                    DateTime dt;
                    // A parsed date is compared with Equal, so it matches only the exact stored
                    // value, including its time part.
                    if (DateTime.TryParse(text, out dt))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { dt }
                        };
                    }
                    break;
                case AttributeTypeCode.Decimal:
                case AttributeTypeCode.Money:
                    // Decimal filter
                    decimal m;
                    if (decimal.TryParse(text, out m))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { m }
                        };
                    }
                    break;
                case AttributeTypeCode.Double:
                    // Double filter
                    double dbl;
                    if (double.TryParse(text, out dbl))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { dbl }
                        };
                    }
                    break;
                case AttributeTypeCode.Integer:
                    // Integer filter
                    int i;
                    if (int.TryParse(text, out i))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { i }
                        };
                    }
                    break;
                case AttributeTypeCode.ManagedProperty:
                    break;
                case AttributeTypeCode.PartyList:
                    break;
                case AttributeTypeCode.Uniqueidentifier:
                    // Guid filter
                    Guid g;
                    if (Guid.TryParse(text, out g))
                    {
                        c = new ConditionExpression()
                        {
                            AttributeName = attribute.Name,
                            Operator = ConditionOperator.Equal,
                            Values = { g }
                        };
                    }
                    break;
                case AttributeTypeCode.Virtual:
                    break;
            }

            // Nothing is added when no condition was built; GetFilter checks the list count
            // afterwards to decide whether the search is valid.
            if (c != null)
            {
                conditions.Add(c);
            }
        }

        /// <summary>
        /// Create filters for serach
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="filter"></param>
        /// <param name="filters"></param>
        private void CreateFilters(string attribute, string filter, out List<ConditionExpression> filters)
        {
            // The out parameter always gets a new list, which replaces any list the caller built
            // earlier. The exact text "Yesterday" produces a fixed set of ten Like conditions: the
            // word itself, the seven weekday names, "%Jan%" and "%Feb%". The caller joins them
            // with OR.
            if (filter == "Yesterday")
            {
                filters = new List<ConditionExpression>()
                {
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Yesterday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Sunday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Monday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Tuesday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Wednesday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Thursday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Friday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "Saturday")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "%Jan%")},
                    {new ConditionExpression(attribute, ConditionOperator.Like, "%Feb%")}
                };// We add filters that can be easily identified
            }
            else
            {
                // Any other filter text becomes a single starts-with condition; for example "Acc"
                // becomes Like "Acc%". Wildcard characters in the text are not escaped here.
                filters = new List<ConditionExpression>() { { new ConditionExpression(attribute, ConditionOperator.Like, (filter + "%")) } };
            }
        }

        /// <summary>
        /// Create a filter for supplied attribute and date range
        /// </summary>
        /// <param name="attribute">Attribute to evaluate</param>
        /// <param name="range">Range for queries from today</param>
        /// <returns>Relevant filter</returns>
        private ConditionExpression CreateFilter(string attribute, DateRange range)
        {
            // Turns a range into one server-side relative-date condition on the given attribute.
            // DateRange.All has no case and returns null, so GetFilter only calls this when the
            // range is not All.
            ConditionExpression condition = null;
            switch (range)
            {
                case DateRange.Last12Months:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.LastXMonths,
                        Values = { 12 }
                    };
                    break;
                case DateRange.Last6Months:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.LastXMonths,
                        Values = { 6 }
                    };
                    break;
                case DateRange.Last90Days:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.LastXDays,
                        Values = { 90 }
                    };
                    break;
                case DateRange.Last30Days:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.LastXDays,
                        Values = { 30 }
                    };
                    break;
                case DateRange.Last7Days:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.LastXDays,
                        Values = { 7 }
                    };
                    break;
                case DateRange.Yesterday:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.Yesterday
                    };
                    break;
                case DateRange.Today:
                    condition = new ConditionExpression()
                    {
                        AttributeName = attribute,
                        Operator = ConditionOperator.Today
                    };
                    break;
            }
            return condition;
        }

        /// <summary>
        /// Get the formatted value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="attributeName"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        private string GetFormattedValue(object value, string attributeName, Entity entity)
        {
            // Returns null for a null value. Otherwise it prefers the server's formatted text for
            // the attribute and falls back to a conversion of the raw value that depends on its
            // type.
            string text = null;
            if (value != null)
            {
                // Use formatted values when available.
                if (entity.FormattedValues.ContainsKey(attributeName))
                {
                    text = entity.FormattedValues[attributeName];
                }

                if (text == null)
                {
                    // Convert.GetTypeCode gives Object for SDK types such as EntityReference,
                    // Money and OptionSetValue, and a specific code for primitives such as
                    // DateTime, int or string, which go to the culture-aware conversion below.
                    if (Convert.GetTypeCode(value) == TypeCode.Object)
                    {
                        Type type = value.GetType();
                        if (type == typeof(EntityReference))
                        {
                            // A reference without a Name gives null text.
                            text = ((EntityReference)value).Name;
                        }
                        else if (type == typeof(Money))
                        {
                            text = Convert.ToString(((Money)value).Value, CultureInfo.CurrentCulture);
                        }
                        else if (type == typeof(OptionSetValue))
                        {
                            // Without a formatted value, an option set shows its number, not its
                            // label; for example a value of 1 shows as "1".
                            text = Convert.ToString(((OptionSetValue)value).Value, CultureInfo.CurrentCulture);
                        }
                        else
                        {
                            text = value.ToString();
                        }
                    }
                    else
                    {
                        text = Convert.ToString(value, CultureInfo.CurrentCulture);
                    }
                }
            }

            return text;
        }
    }
}
