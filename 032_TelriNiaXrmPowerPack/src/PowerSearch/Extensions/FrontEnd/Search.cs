/*
 * Runs one paged text search against a single entity through the organization service and turns
 * each returned record into a ResultItem of display strings and dates. RunQuery asks GetCriteria
 * for a filter, which builds one condition per searchable attribute through AddFilterCondition and
 * may add a category filter (via TryGetSortCategory and ApplySortCategoryFilter) and a state
 * filter. RunQuery then adds sort orders and columns, calls RetrieveMultiple, and maps each entity
 * through ConvertToString. The output properties are only filled by RunQuery, so it must be called
 * before they are read.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;


namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    /// <summary>
    /// Holds one query and one service for its whole life; each RunQuery call builds a fresh
    /// Results list from the same query.
    /// </summary>
    public class Search
    {
        /// <summary>
        /// Supplies the entity mapping, search text, filter, status, sort descriptions and paging
        /// values read by every step.
        /// </summary>
        private readonly SearchQuery _query;
        private readonly IOrganizationService _service;

        public Search(SearchQuery searchQuery,IOrganizationService service)
        {
            _query = searchQuery;
            _service=service;
        }

        /// <summary>
        /// Null until RunQuery runs; an empty list afterwards means either no usable criteria or no
        /// matching records.
        /// </summary>
        public List<ResultItem> Results { get; private set; }
        /// <summary>
        /// The four paging properties are copied from the last service response and are not reset
        /// when RunQuery returns early.
        /// </summary>
        public bool MoreRecords { get; private set; }
        public string PagingCookie { get; private set; }
        public int TotalRecordCount { get; private set; }
        public bool TotalRecordCountLimitExceeded { get; private set; }

        public void RunQuery()
        {

            Results = new List<ResultItem>();

            // GetCriteria returns null when no search attribute can use the text (for example text
            // "abc" with only numeric attributes) or when a requested category filter cannot be
            // applied.
            var criteria = GetCriteria(_query);

            // Returning here skips the service call and leaves Results empty.
            if (criteria == null) return;

            var search = new QueryExpression
            {
                EntityName = _query.SearchEntity.EntityName,
                Criteria = criteria
            };

            AddSortOrders(_query, search);

            // Both dates are always requested because every ResultItem fills its ModifiedOn and
            // CreatedOn fields.
            search.ColumnSet.AddColumns("createdon", "modifiedon");
            if (!string.IsNullOrWhiteSpace(_query.SearchEntity.MappingName))
            {
                search.ColumnSet.AddColumn(_query.SearchEntity.MappingName);
            }
            if (!string.IsNullOrWhiteSpace(_query.SearchEntity.MappingDetail))
            {
                search.ColumnSet.AddColumn(_query.SearchEntity.MappingDetail);
            }

            // Page number and cookie come straight from the caller, so moving to the next page
            // means passing back the PagingCookie this class exposed.
            search.PageInfo.Count = _query.PagingCount;
            search.PageInfo.PageNumber = _query.PageNumber;
            search.PageInfo.PagingCookie = _query.PagingCookie;
            // Needed so TotalRecordCount and TotalRecordCountLimitExceeded are filled in the
            // response.
            search.PageInfo.ReturnTotalRecordCount = true;
            // Asks the server to read without taking shared locks.
            search.NoLock = true;

            var results = _service.RetrieveMultiple(search);

            if (results != null)
            {
                foreach (var item in results.Entities)
                {
                    // GetAttributeValue<DateTime> yields DateTime.MinValue for a missing date, and
                    // a boxed DateTime is never null, so ConvertToString always produces text for
                    // the two date fields.
                    Results.Add(new ResultItem
                    {
                        Id = item.Id,
                        Name = string.IsNullOrWhiteSpace(_query.SearchEntity.MappingName)? null : ConvertToString(item.GetAttributeValue<object>(_query.SearchEntity.MappingName),_query.SearchEntity.MappingName,item),
                        Detail = string.IsNullOrWhiteSpace(_query.SearchEntity.MappingDetail)? null : ConvertToString(item.GetAttributeValue<object>(_query.SearchEntity.MappingDetail),_query.SearchEntity.MappingDetail,item),
                        ModifiedOn = ConvertToString(item.GetAttributeValue<DateTime>("modifiedon"),"modifiedon",item),
                        ModifiedOnDate = item.GetAttributeValue<DateTime>("modifiedon"),
                        CreatedOn = ConvertToString(item.GetAttributeValue<DateTime>("createdon"),"createdon",item),
                        CreatedOnDate = item.GetAttributeValue<DateTime>("createdon")
                    });
                }

                MoreRecords = results.MoreRecords;
                PagingCookie = results.PagingCookie;
                TotalRecordCount = results.TotalRecordCount;
                TotalRecordCountLimitExceeded = results.TotalRecordCountLimitExceeded;
            }
        }

        /// <summary>
        /// Maps the front-end sort names onto entity attributes and adds them in list order, so the
        /// first description becomes the primary order. Only the exact text "ASC" gives ascending;
        /// any other direction, including "asc", gives descending. Unknown property names are
        /// ignored.
        /// </summary>
        private void AddSortOrders(SearchQuery searchQuery, QueryExpression search)
        {
            if (searchQuery.SortDescriptions == null) return;

            foreach (var sortDescription in searchQuery.SortDescriptions)
            {
                switch (sortDescription.PropertyName)
                {
                    // "name" sorts by the mapped name attribute and is skipped when no mapping is
                    // set.
                    case "name":
                        if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.MappingName))
                        {
                            search.Orders.Add(new OrderExpression
                            {
                                AttributeName = searchQuery.SearchEntity.MappingName,
                                OrderType = sortDescription.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                            });
                        }

                        break;
                    // "Id" sorts by the mapped detail attribute, not by the record id.
                    case "Id":
                        if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.MappingDetail))
                        {
                            search.Orders.Add(new OrderExpression
                            {
                                AttributeName = searchQuery.SearchEntity.MappingDetail,
                                OrderType = sortDescription.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                            });
                        }
                        break;
                    case "modifiedon":
                        search.Orders.Add(new OrderExpression
                        {
                            AttributeName = "modifiedon",
                            OrderType = sortDescription.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                        });
                        break;
                    case "createdon":
                        search.Orders.Add(new OrderExpression
                        {
                            AttributeName = "createdon",
                            OrderType = sortDescription.Direction == "ASC" ? OrderType.Ascending : OrderType.Descending
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the final filter or returns null. The text is turned into a LIKE pattern: a
        /// literal "%" is escaped as "[%]", "*" becomes "%", and a trailing "%" is added if
        /// missing. Example: "ab*c" becomes "ab%c%", and "50%" becomes "50[%]%". Text must be
        /// non-null because Replace is called on it directly.
        /// </summary>
        private FilterExpression GetCriteria(SearchQuery searchQuery)
        {
            // The raw text is kept because the typed attributes parse it; the rewritten pattern
            // would no longer parse as a number or id.
            var text = searchQuery.Text;
            var searchText = searchQuery.Text.Replace("%", "[%]").Replace("*", "%");

            if (!searchText.EndsWith("%"))
            {
                searchText += "%";
            }

            FilterExpression criteria = null;

            var filterConditions = new List<ConditionExpression>();
            foreach (var column in searchQuery.SearchEntity.SearchAttributes)
            {
                AddFilterCondition(filterConditions, column, searchText, text);
            }

            // With no usable conditions the criteria stays null and RunQuery sends no query.
            if (filterConditions.Count > 0)
            {
                // A blank filter or "all" in any letter case means no category filter.
                var hasFilter = !string.IsNullOrWhiteSpace(searchQuery.Filter) && searchQuery.Filter.ToLower() != "all";
                List<ConditionExpression> additionalFilterCriteria = null;
                ConditionExpression stateConditionExpression = null;

                // When a category filter is asked for but the first sort cannot carry it, criteria
                // stays null and the search returns nothing.
                if (!hasFilter || TryGetSortCategory(searchQuery, out additionalFilterCriteria))
                {
                    // Status -1 means any state; 0 keeps records with statecode 0; any other value
                    // keeps the rest.
                    if (searchQuery.SearchEntity.WithStateCode && searchQuery.Status != -1)
                    {
                        stateConditionExpression = searchQuery.Status == 0
                            ? new ConditionExpression("statecode", ConditionOperator.Equal, 0)
                            : new ConditionExpression("statecode", ConditionOperator.NotEqual, 0);
                    }

                    // The result is an AND of the category conditions, the state condition and an
                    // OR group of text conditions. Example: filter "A", status 0, two string
                    // columns gives name like "A%" AND statecode = 0 AND (col1 like text OR col2
                    // like text).
                    if (hasFilter || stateConditionExpression != null)
                    {
                        criteria = new FilterExpression(LogicalOperator.And);

                        if (hasFilter)
                        {
                            // "Favorites" yields ten conditions, which must be ORed among
                            // themselves; a single prefix condition is added straight to the AND.
                            if (additionalFilterCriteria.Count > 1)
                            {
                                var additionalFilter = new FilterExpression(LogicalOperator.Or);
                                additionalFilter.Conditions.AddRange(additionalFilterCriteria);
                                criteria.AddFilter(additionalFilter);
                            }
                            else
                            {
                                criteria.Conditions.AddRange(additionalFilterCriteria);
                            }
                        }
                        if (stateConditionExpression != null)
                        {
                            criteria.AddCondition(stateConditionExpression);
                        }

                        var textFilter = new FilterExpression(LogicalOperator.Or);
                        textFilter.Conditions.AddRange(filterConditions);
                        criteria.AddFilter(textFilter);

                    }
                    else
                    {
                        // Without a category or state filter, a record matches when any one
                        // searchable attribute matches.
                        criteria = new FilterExpression(LogicalOperator.Or);
                        criteria.Conditions.AddRange(filterConditions);
                    }
                }
            }

            return criteria;
        }

        /// <summary>
        /// Only the first sort description decides the category column. "name", "createdon" and
        /// "modifiedon" put the filter on the mapped name attribute, "Id" puts it on the mapped
        /// detail attribute, and either needs that attribute to be String or Memo so a LIKE prefix
        /// fits. Otherwise returns false with conditions left null.
        /// </summary>
        private bool TryGetSortCategory(SearchQuery searchQuery,out List<ConditionExpression> conditions)
        {
            conditions = null;
            if (searchQuery.SortDescriptions != null && searchQuery.SortDescriptions.Count > 0)
            {
                var sortBy = searchQuery.SortDescriptions[0].PropertyName;

                if (((sortBy == "name") || (sortBy == "createdon") || (sortBy == "modifiedon")) &&
                    !string.IsNullOrWhiteSpace(searchQuery.SearchEntity.MappingName) &&
                    ((searchQuery.SearchEntity.MappingNameType == AttributeTypeCode.String) ||
                        (searchQuery.SearchEntity.MappingNameType == AttributeTypeCode.Memo)))
                {
                    ApplySortCategoryFilter(searchQuery.SearchEntity.MappingName, searchQuery.Filter,
                        out conditions);
                    return true;
                }

                if ((sortBy == "Id") && !string.IsNullOrWhiteSpace(searchQuery.SearchEntity.MappingDetail) &&
                    ((searchQuery.SearchEntity.MappingDetailType == AttributeTypeCode.String) ||
                    (searchQuery.SearchEntity.MappingDetailType == AttributeTypeCode.Memo)))
                {
                    ApplySortCategoryFilter(searchQuery.SearchEntity.MappingDetail, searchQuery.Filter,out conditions);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// "Favorites" (exact case) matches values that start with any digit 0 to 9; any other
        /// filter matches values starting with that text, so filter "B" gives like "B%".
        /// </summary>
        private void ApplySortCategoryFilter(string mappingName, string filter,out List<ConditionExpression> conditions)
        {
            if (filter == "Favorites")
            {
                conditions = new List<ConditionExpression>
                    {
                        new ConditionExpression(mappingName, ConditionOperator.Like, "0%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "1%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "2%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "3%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "4%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "5%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "6%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "7%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "8%"),
                        new ConditionExpression(mappingName, ConditionOperator.Like, "9%")
                    };
            }
            else
            {
                conditions = new List<ConditionExpression>
                    {
                        new ConditionExpression(mappingName, ConditionOperator.Like, $"{filter}%")
                    };
            }
        }

        /// <summary>
        /// Adds at most one condition for a column, chosen by its attribute type. Text types use
        /// LIKE with the wildcard pattern. Numeric, boolean, date and id types parse the raw text
        /// and add an Equal condition only when parsing succeeds. Calendar rules, managed property,
        /// party list, virtual and any unlisted type add nothing.
        /// </summary>
        private void AddFilterCondition(List<ConditionExpression> filterConditions, SearchAttribute column, string searchText,
            string text)
        {
            ConditionExpression condition = null;
            switch (column.Type)
            {
                case AttributeTypeCode.BigInt:
                    {
                        // Text "42" matches a value of 42, while "4*" fails to parse and adds no
                        // condition.
                        if (long.TryParse(text, out long numericValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { numericValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.Boolean:
                    {
                        if (bool.TryParse(text, out bool boolValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { boolValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.CalendarRules:
                    break;
                case AttributeTypeCode.Customer:
                // Lookup, owner, option and state columns are searched through the attribute name
                // with "name" appended, so "ownerid" is matched as "owneridname".
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    {
                        condition  = new ConditionExpression
                        {
                            AttributeName = $"{column.Name}name",
                            Operator = ConditionOperator.Like,
                            Values = {searchText}
                        };
                        break;
                    }
                case AttributeTypeCode.DateTime:
                    {
                        // DateTime.TryParse uses the current culture; a date-only input parses to
                        // midnight, and Equal then compares against that exact moment.
                        if (DateTime.TryParse(text, out DateTime dateValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { dateValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.Decimal:
                case AttributeTypeCode.Money:
                    {
                        // Money columns share the decimal path, so the text is compared as a plain
                        // decimal amount.
                        if (decimal.TryParse(text, out decimal decimalValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { decimalValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.Double:
                    {
                        if (double.TryParse(text, out double doubleValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { doubleValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.String:
                case AttributeTypeCode.EntityName:
                case AttributeTypeCode.Memo:
                    {
                        condition = new ConditionExpression
                        {
                            AttributeName = column.Name,
                            Operator = ConditionOperator.Like,
                            Values = { searchText }
                        };
                        break;
                    }
                case AttributeTypeCode.Integer:
                    {
                        if (int.TryParse(text, out int intValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { intValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.ManagedProperty:
                    break;
                case AttributeTypeCode.PartyList:
                    break;
                case AttributeTypeCode.Uniqueidentifier:
                    {
                        // Only a complete, well-formed id parses, so partial ids add no condition.
                        if (Guid.TryParse(text, out Guid guidValue))
                        {
                            condition = new ConditionExpression
                            {
                                AttributeName = column.Name,
                                Operator = ConditionOperator.Equal,
                                Values = { guidValue }
                            };
                        }
                        break;
                    }
                case AttributeTypeCode.Virtual:
                    break;
            }
            // Skipping null keeps the caller's condition count equal to the number of usable
            // conditions.
            if (condition != null)
            {
                filterConditions.Add(condition);
            }
        }

        /// <summary>
        /// Returns null for a null attribute. Otherwise it prefers the server's formatted value
        /// (labels, formatted money and dates) and falls back to converting the raw value by its
        /// type.
        /// </summary>
        private string ConvertToString(object attribute, string attributeName, Entity entity)
        {
            string textValue = null;

            if (attribute != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                {
                    textValue = entity.FormattedValues[attributeName];
                }

                if (textValue == null)
                {
                    // Primitives, strings, decimals and DateTime have a non-Object type code and
                    // convert directly; Guid reports Object and so ends in the final ToString
                    // branch.
                    if (Convert.GetTypeCode(attribute) != TypeCode.Object)
                    {
                        textValue = Convert.ToString(attribute);
                    }
                    else
                    {
                        var type = attribute.GetType();
                        if (type == typeof(EntityReference))
                        {
                            // Uses the reference's display name, which may itself be null, rather
                            // than its id.
                            textValue = ((EntityReference)attribute).Name;
                        }
                        else if (type == typeof(Money))
                        {
                            textValue = Convert.ToString(((Money)attribute).Value);
                        }
                        else if (type == typeof(OptionSetValue))
                        {
                            // Without a formatted value only the option's integer code can be
                            // shown, not its label.
                            textValue = Convert.ToString(((OptionSetValue)attribute).Value);
                        }
                        else
                        {
                            textValue = attribute.ToString();
                        }
                    }
                }
            }

            return textValue;
        }
    }
}
