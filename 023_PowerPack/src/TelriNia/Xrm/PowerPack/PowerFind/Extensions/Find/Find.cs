/*
 * Runs a paged text search across a list of Dataverse/CRM entity types and collects the matches
 * into one flat list plus one count summary per entity. GetRecords clears the shared _records and
 * _totals lists, then calls SearchEntity once for each entity name. SearchEntity builds a
 * QueryExpression from View, Filter, Sorting, Page and Search, and hands it to an entity-specific
 * method. That method adds its columns and search conditions, runs the query, and appends to the
 * shared lists. GetTotals only reads what the last GetRecords call left behind, so it must be
 * called after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Find
{
    /// <summary>
    /// Set the public properties before calling GetRecords, because every query is built from them.
    /// One instance holds the results of its latest GetRecords call, and each new call replaces
    /// them.
    /// </summary>
    public class Find
    {
        /// <summary>
        /// Flat result list that every entity's search appends to. GetRecords replaces it at the
        /// start of each run.
        /// </summary>
        private List<FindRecord> _records;
        /// <summary>
        /// One entry per searched entity that reached its result handling. TotalRecords is -1 when
        /// the query threw and 0 when it returned null.
        /// </summary>
        private List<Total> _totals;

        public Find()
        {
        }

        /// <summary>
        /// Accepted values are "filtered" (no letter filter), "unfiltered", or a single character
        /// that the first sort column must begin with. Any other value makes SearchEntity throw.
        /// </summary>
        public string Filter { get; set; }
        public string View { get; set; }
        /// <summary>
        /// Sorting[0] also chooses the column for the character filter, so the list needs at least
        /// one entry whenever Filter is not "filtered". Each entry's ColumnName must be one that
        /// GetFilterField accepts.
        /// </summary>
        public List<Sort> Sorting { get; set; }
        public string Search { get; set; }
        public List<string> Entities { get; set; }
        /// <summary>
        /// Passed straight through as the query's page number. Each entity is paged on its own at
        /// 25 rows, so one call can return up to 25 records per entity.
        /// </summary>
        public int Page { get; set; }

        /// <summary>
        /// Returns the combined records for every name in Entities, in the order the entities are
        /// listed. An ArgumentException raised while building a query (bad View, Filter, sort
        /// column or direction) is not caught here and leaves this method. A failed
        /// RetrieveMultiple is caught per entity and recorded in the totals.
        /// </summary>
        public List<FindRecord> GetRecords(IOrganizationService service)
        {
            // Replacing both lists here, rather than clearing them, keeps results from an earlier
            // call out of this one. A list returned earlier is also left unchanged.
            _records = new List<FindRecord>();
            _totals = new List<Total>();

            // Names are lowercased so that "Account" and "account" route the same way. A name
            // matching none of the four supported entities adds neither records nor a total.
            foreach (var entity in Entities)
            {
                SearchEntity(service, entity.ToLower());
            }

            return _records;
        }

        /// <summary>
        /// Returns the list filled by the most recent GetRecords call, or null if GetRecords has
        /// not run yet.
        /// </summary>
        public List<Total> GetTotals()
        {
            return _totals;
        }

        /// <summary>
        /// Builds a fresh query for one entity in a fixed order: paging, then the view state
        /// filter, then the optional character filter, then sort orders. It then derives the
        /// general LIKE pattern and the phone pattern. The entity-specific method appends the
        /// search conditions and runs the query.
        /// </summary>
        private void SearchEntity(IOrganizationService service, string entity)
        {
            var query = new QueryExpression {EntityName = entity};

            // 25 rows per page. ReturnTotalRecordCount lets the Total report how many rows match
            // overall, not just on this page.
            query.PageInfo.Count = 25;
            query.PageInfo.PageNumber = Page;
            query.PageInfo.ReturnTotalRecordCount = true;
            // NoLock asks for a read without taking shared locks, which suits a read-only search.
            query.NoLock = true;

            // The top-level criteria are ANDed, so the view filter, the character filter and the
            // entity's OR-ed search group must all match.
            query.Criteria = new FilterExpression(LogicalOperator.And);

            // Only a statecode condition is added here. "active" keeps statecode 0, "unqualified"
            // keeps every other statecode, and "all" adds nothing.
            switch (View)
            {
                case "all":
                    break;
                case "active":
                    var sActive = new FilterExpression(LogicalOperator.And);
                    sActive.Conditions.Add(new ConditionExpression
                    {
                        AttributeName = "statecode",
                        Operator = ConditionOperator.Equal,
                        Values = {0}
                    });
                    query.Criteria.AddFilter(sActive);
                    break;
                case "unqualified":
                    var sUnqualified = new FilterExpression(LogicalOperator.And);
                    sUnqualified.Conditions.Add(new ConditionExpression
                    {
                        AttributeName = "statecode",
                        Operator = ConditionOperator.NotEqual,
                        Values = {0}
                    });
                    query.Criteria.AddFilter(sUnqualified);
                    break;
                // An unrecognised View stops the whole GetRecords call, not just this entity.
                default:
                    throw new ArgumentException("Invalid View");
            }

            // With "filtered" this whole block is skipped, so Sorting is not read here.
            if (Filter != "filtered")
            {
                // A single character such as "B" becomes a begins-with "B" condition on the first
                // sort column. "unfiltered" goes to the multi-condition OR branch in
                // FilterCharacter.
                if (Filter == "unfiltered" || Filter.Length == 1)
                {
                    // The column name is mapped per entity. A "name" sort on a lead filters on
                    // firstname, while on a contact it uses fullname.
                    var filterAttr = GetFilterField(Sorting[0].ColumnName, entity);

                    var filter = FilterCharacter(filterAttr, Filter);

                    query.Criteria.AddFilter(filter);
                }
                else
                {
                    throw new ArgumentException("Invalid Filter");
                }
            }

            // Each sort column goes through the same per-entity mapping as the filter. An unknown
            // column or direction throws ArgumentException here.
            foreach (Sort s in Sorting)
            {
                query.Orders.Add(SortOrder(GetFilterField(s.ColumnName, entity), s.Direction));
            }

            // Literal % signs typed by the user are removed first, then spaces become wildcards.
            // "john smith" becomes "john%smith", and the next two lines turn it into
            // "%john%smith%".
            var searchPattern = Search.Replace("%", "").Replace(" ", "%");

            // Padding only when missing avoids a doubled "%%". " ab" becomes "%ab", which already
            // starts with %, so only the trailing % is added.
            if (!searchPattern.StartsWith("%")) searchPattern = "%" + searchPattern;
            if (!searchPattern.EndsWith("%")) searchPattern += "%";

            // Keeps only digits, so "(555) 123-4567" becomes "5551234567" (10 characters).
            var formattedPhoneSearch = Regex.Replace(Search, @"\D", "");

            // Only 7- or 10-digit inputs get a phone pattern, and anything else sets it to null so
            // callers skip the phone conditions. Wildcards are placed between the digit groups so
            // that stored numbers with any separators still match.
            if (formattedPhoneSearch.Length == 7 || formattedPhoneSearch.Length == 10)
            {
                // Worked trace for 10 digits: "5551234567" becomes "555123%4567", then
                // "555%123%4567", then "%555%123%4567%". The insert at 6 has to come before the
                // insert at 3, because the earlier insert would shift the later position.
                if (formattedPhoneSearch.Length == 10)
                    formattedPhoneSearch = formattedPhoneSearch.Insert(6, "%");
                // For 7 digits: "1234567" becomes "123%4567", and then "%123%4567%" after the
                // outer wildcards.
                formattedPhoneSearch = formattedPhoneSearch.Insert(3, "%");
                formattedPhoneSearch = formattedPhoneSearch.Insert(0, "%");
                formattedPhoneSearch += "%";
            }
            else
                formattedPhoneSearch = null;


            // Each branch adds its own columns and OR conditions to the query built above. The
            // query object is created fresh for every entity, so nothing carries over between
            // them.
            switch (entity)
            {
                case "account":
                    SearchAccount(service, entity, query, searchPattern, formattedPhoneSearch);
                    break;
                case "contact":
                    SearchContact(service, entity, query, searchPattern, formattedPhoneSearch);
                    break;
                case "lead":
                    SearchLead(service, entity, query, searchPattern, formattedPhoneSearch);
                    break;
                case "opportunity":
                    SearchOpportunity(service, entity, query, searchPattern, formattedPhoneSearch);
                    break;
            }

        }

        /// <summary>
        /// Searches accounts with the padded text pattern q, and with qPhone when it is not null.
        /// It maps each row to a FindRecord and records one Total for "account". Company is taken
        /// from the primary contact lookup's display name.
        /// </summary>
        private void SearchAccount(IOrganizationService service, string entity, QueryExpression query, string q,
            string qPhone)
        {
            // searchPattern should already be padded with % on either size
            query.ColumnSet.AddColumns("name", "primarycontactid", "emailaddress1", "telephone1");

            #region Search Conditions

            // The conditions are OR-ed, so a match in any one listed field is enough. The group is
            // then ANDed with the view and character filters on query.Criteria.
            var accountSearch = new FilterExpression(LogicalOperator.Or);
            accountSearch.Conditions.AddRange(GenerateConditions(q, "name", "emailaddress1", "telephone1", "name",
                "otherphone1", "otherphone2", "otherphone3", "otherphone4", "otherphone5", "otherphone6",
                "otherphone7", "otherphone8"));

            // qPhone is null unless the search held exactly 7 or 10 digits, so phone-only
            // conditions are added just for phone-like input.
            if (qPhone != null)
            {
                accountSearch.Conditions.AddRange(GenerateConditions(qPhone, "telephone1", "otherphone1",
                    "otherphone2", "otherphone3", "otherphone4", "otherphone5", "otherphone6", "otherphone7",
                    "otherphone8"));
            }

            query.Criteria.AddFilter(accountSearch);

            #endregion

            // The catch below adds a -1 total and returns, so this method never reaches the
            // mapping code with a failed query.
            EntityCollection qResults = null;

            try
            {
                qResults = service.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                // -1 in both counts marks this entity as failed while the other entities still
                // run. No records are added for it.
                _totals.Add(new Total
                {
                    Entity = "account",
                    Records = -1,
                    TotalRecords = -1,
                    Exceeded = false
                });

                return;
            }

            // A null result set is reported as zero records rather than as a failure.
            if (qResults != null)
            {
                foreach (Entity e in qResults.Entities)
                {
                    // Each attribute is read only when the entity contains it, so columns absent
                    // from the returned entity become null.
                    _records.Add(new FindRecord
                    {
                        Id = e.Id,
                        Name = e.Contains("name") ? e.GetAttributeValue<string>("name") : null,
                        Company = e.Contains("primarycontactid")
                            ? e.GetAttributeValue<EntityReference>("primarycontactid").Name
                            : null,
                        Email = e.Contains("emailaddress1") ? e.GetAttributeValue<string>("emailaddress1") : null,
                        Phone = e.Contains("telephone1") ? e.GetAttributeValue<string>("telephone1") : null,
                        Type = "account"
                    });
                }

                // Records is the count on this page (at most 25). TotalRecords is the server's
                // overall match count, and Exceeded is its flag for when that count hit the
                // server's limit.
                _totals.Add(new Total
                {
                    Entity = "account",
                    Records = qResults.Entities.Count,
                    TotalRecords = qResults.TotalRecordCount,
                    Exceeded = qResults.TotalRecordCountLimitExceeded
                });
            }
            else
            {
                _totals.Add(new Total
                {
                    Entity = "account",
                    Records = 0,
                    TotalRecords = 0,
                    Exceeded = false
                });
            }
        }

        /// <summary>
        /// Searches leads in the same way as accounts, over firstname, lastname, companyname, email
        /// and telephone1. The phone pattern is tried only against telephone1.
        /// </summary>
        private void SearchLead(IOrganizationService service, string entity, QueryExpression query, string q,
            string qPhone)
        {
            // searchPattern should already be padded with % on either size
            query.ColumnSet.AddColumns("firstname", "lastname", "companyname", "emailaddress1", "telephone1");

            #region Search Conditions

            var leadSearch = new FilterExpression(LogicalOperator.Or);
            leadSearch.Conditions.AddRange(GenerateConditions(q, "firstname", "lastname", "companyname", "emailaddress1",
                "telephone1"));

            // Leads get one phone condition, against telephone1, with the same null rule for
            // qPhone.
            if (qPhone != null)
                leadSearch.Conditions.AddRange(GenerateConditions(qPhone, "telephone1"));

            query.Criteria.AddFilter(leadSearch);

            #endregion

            EntityCollection qResults = null;

            try
            {
                qResults = service.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                _totals.Add(new Total
                {
                    Entity = "lead",
                    Records = -1,
                    TotalRecords = -1,
                    Exceeded = false
                });

                return;
            }

            if (qResults != null)
            {
                foreach (Entity e in qResults.Entities)
                {
                    // Name is firstname + " " + lastname, with "" standing in for a missing part.
                    // A lead with neither part gets the single space " ".
                    _records.Add(new FindRecord
                    {
                        Id = e.Id,
                        Name =
                            (e.Contains("firstname") ? e.GetAttributeValue<string>("firstname") : "") + " " +
                            (e.Contains("lastname") ? e.GetAttributeValue<string>("lastname") : ""),
                        Company = e.Contains("companyname") ? e.GetAttributeValue<string>("companyname") : null,
                        Email = e.Contains("emailaddress1") ? e.GetAttributeValue<string>("emailaddress1") : null,
                        Phone = e.Contains("telephone1") ? e.GetAttributeValue<string>("telephone1") : null,
                        Type = "lead"
                    });
                }

                _totals.Add(new Total
                {
                    Entity = "lead",
                    Records = qResults.Entities.Count,
                    TotalRecords = qResults.TotalRecordCount,
                    Exceeded = qResults.TotalRecordCountLimitExceeded
                });
            }
            else
            {
                _totals.Add(new Total
                {
                    Entity = "lead",
                    Records = 0,
                    TotalRecords = 0,
                    Exceeded = false
                });
            }
        }

        /// <summary>
        /// Searches contacts over fullname, email, telephone1, the parent customer lookup and the
        /// otherphone fields. Company comes from the parent customer's display name.
        /// </summary>
        private void SearchContact(IOrganizationService service, string entity, QueryExpression query, string q,
            string qPhone)
        {
            // searchPattern should already be padded with % on either size
            query.ColumnSet.AddColumns("fullname", "parentcustomerid", "emailaddress1", "telephone1");

            #region Search Conditions

            var contactSearch = new FilterExpression(LogicalOperator.Or);
            contactSearch.Conditions.AddRange(GenerateConditions(q, "fullname", "emailaddress1", "telephone1",
                "parentcustomerid", "otherphone1", "otherphone2", "otherphone3", "otherphone4", "otherphone5",
                "otherphone6", "otherphone7", "otherphone8"));

            if (qPhone != null)
                contactSearch.Conditions.AddRange(GenerateConditions(qPhone, "telephone1", "otherphone1",
                    "otherphone2", "otherphone3", "otherphone4", "otherphone5", "otherphone6", "otherphone7",
                    "otherphone8"));

            query.Criteria.AddFilter(contactSearch);

            #endregion


            EntityCollection qResults = null;

            try
            {
                qResults = service.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                _totals.Add(new Total
                {
                    Entity = "contact",
                    Records = -1,
                    TotalRecords = -1,
                    Exceeded = false
                });

                return;
            }

            if (qResults != null)
            {
                foreach (Entity e in qResults.Entities)
                {
                    // Unlike the other entities, a contact with no parent customer gets Company =
                    // "" rather than null.
                    _records.Add(new FindRecord
                    {
                        Id = e.Id,
                        Name = e.Contains("fullname") ? e.GetAttributeValue<string>("fullname") : null,
                        Company = e.Contains("parentcustomerid")
                            ? e.GetAttributeValue<EntityReference>("parentcustomerid").Name
                            : "",
                        Email = e.Contains("emailaddress1") ? e.GetAttributeValue<string>("emailaddress1") : null,
                        Phone = e.Contains("telephone1") ? e.GetAttributeValue<string>("telephone1") : null,
                        Type = "contact"
                    });
                }

                _totals.Add(new Total
                {
                    Entity = "contact",
                    Records = qResults.Entities.Count,
                    TotalRecords = qResults.TotalRecordCount,
                    Exceeded = qResults.TotalRecordCountLimitExceeded
                });
            }
            else
            {
                _totals.Add(new Total
                {
                    Entity = "contact",
                    Records = 0,
                    TotalRecords = 0,
                    Exceeded = false
                });
            }
        }

        /// <summary>
        /// Searches opportunities with the same structure as contacts. Name, Company, Email and
        /// Phone are read from fullname, companyname, emailaddress1 and telephone1 when present.
        /// </summary>
        private void SearchOpportunity(IOrganizationService service, string entity, QueryExpression query, string q,
            string qPhone)
        {
            // searchPattern should already be padded with % on either size
            query.ColumnSet.AddColumns("fullname", "companyname", "emailaddress1", "telephone1");

            #region Search Conditions

            // The same OR group as the other entities, so one matching field is enough. It is
            // ANDed with the view and character filters.
            var opportunitySearch = new FilterExpression(LogicalOperator.Or);
            opportunitySearch.Conditions.AddRange(GenerateConditions(q, "fullname", "emailaddress1", "telephone1",
                "companyname", "otherphone1", "otherphone2", "otherphone3", "otherphone4", "otherphone5",
                "otherphone6", "otherphone7", "otherphone8"));

            if (qPhone != null)
                opportunitySearch.Conditions.AddRange(GenerateConditions(qPhone, "telephone1", "otherphone1",
                    "otherphone2", "otherphone3", "otherphone4", "otherphone5", "otherphone6", "otherphone7",
                    "otherphone8"));

            query.Criteria.AddFilter(opportunitySearch);

            #endregion

            EntityCollection qResults = null;

            try
            {
                qResults = service.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                _totals.Add(new Total
                {
                    Entity = "opportunity",
                    Records = -1,
                    TotalRecords = -1,
                    Exceeded = false
                });

                return;
            }


            if (qResults != null)
            {
                foreach (Entity e in qResults.Entities)
                {
                    _records.Add(new FindRecord
                    {
                        Id = e.Id,
                        Name = e.Contains("fullname") ? e.GetAttributeValue<string>("fullname") : null,
                        Company = e.Contains("companyname") ? e.GetAttributeValue<string>("companyname") : null,
                        Email = e.Contains("emailaddress1") ? e.GetAttributeValue<string>("emailaddress1") : null,
                        Phone = e.Contains("telephone1") ? e.GetAttributeValue<string>("telephone1") : null,
                        Type = "opportunity"
                    });
                }

                _totals.Add(new Total
                {
                    Entity = "opportunity",
                    Records = qResults.Entities.Count,
                    TotalRecords = qResults.TotalRecordCount,
                    Exceeded = qResults.TotalRecordCountLimitExceeded
                });
            }
            else
            {
                _totals.Add(new Total
                {
                    Entity = "opportunity",
                    Records = 0,
                    TotalRecords = 0,
                    Exceeded = false
                });
            }
        }

        /// <summary>
        /// Translates a UI column name into the attribute used for filtering and sorting on a given
        /// entity. Unknown fields or unsupported entity names throw ArgumentException, and that
        /// exception leaves GetRecords.
        /// </summary>
        private string GetFilterField(string field, string entity)
        {
            switch (field)
            {
                // "name" sorts and filters on firstname for leads, and on fullname for contacts
                // and opportunities.
                case "name":
                    switch (entity)
                    {
                        case "account":
                            return "name";
                        case "lead":
                            return "firstname";
                        case "contact":
                        case "opportunity":
                            return "fullname";
                        default:
                            throw new ArgumentException("Invalid search configuration");
                    }
                // The company column maps to name on account, the parentcustomerid lookup on
                // contact, and companyname on lead and opportunity.
                case "primarycontactid":
                    switch (entity)
                    {
                        case "account":
                            return "name";
                        case "contact":
                            return "parentcustomerid";
                        case "lead":
                        case "opportunity":
                            return "companyname";
                        default:
                            throw new ArgumentException("Invalid search configuration");
                    }
                case "emailaddress1":
                    switch (entity)
                    {
                        case "lead":
                            return "emailaddress1";
                        case "account":
                        case "contact":
                        case "opportunity":
                            return "emailaddress1";
                        default:
                            throw new ArgumentException("Invalid search configuration");
                    }
                case "telephone1":
                    switch (entity)
                    {
                        case "lead":
                            return "telephone1";
                        case "account":
                        case "contact":
                        case "opportunity":
                            return "telephone1";
                        default:
                            throw new ArgumentException("Invalid search configuration");
                    }
                default:
                    throw new ArgumentException("Invalid search configuration");
            }
        }

        /// <summary>
        /// Builds the character filter for one column. "unfiltered" gets an OR group that contains
        /// a begins-with condition on the criteria string itself plus one condition for each digit
        /// 0–9. Any other value gets a single begins-with condition on that value.
        /// </summary>
        private FilterExpression FilterCharacter(string columnName, string criteria)
        {
            // Only the exact string "unfiltered" takes this branch. A single-character Filter
            // always goes to the AND filter at the end.
            if (criteria == "unfiltered")
            {
                var filter = new FilterExpression(LogicalOperator.Or);
                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {criteria}
                });

                // The ten digit conditions make the group also match values that start with 0
                // through 9.
                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"0"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"1"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"2"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"3"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"4"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"5"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"6"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"7"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"8"}
                });

                filter.Conditions.Add(new ConditionExpression
                {
                    AttributeName = columnName,
                    Operator = ConditionOperator.BeginsWith,
                    Values = {"9"}
                });

                return filter;
            }

            // A one-condition filter, where the And operator changes nothing. "B" keeps rows whose
            // column begins with "B".
            var propFilter = new FilterExpression(LogicalOperator.And);
            propFilter.Conditions.Add(new ConditionExpression
            {
                AttributeName = columnName,
                Operator = ConditionOperator.BeginsWith,
                Values = {criteria}
            });

            return propFilter;
        }

        /// <summary>
        /// Only the exact lowercase strings "asc" and "desc" are accepted. Anything else, including
        /// "ASC" or null, throws ArgumentException.
        /// </summary>
        private OrderExpression SortOrder(string columnName, string direction)
        {
            var oe = new OrderExpression {AttributeName = columnName};

            if (direction == "asc")
            {
                oe.OrderType = OrderType.Ascending;
            }
            else if (direction == "desc")
            {
                oe.OrderType = OrderType.Descending;
            }
            else throw new ArgumentException("Invalid Order Direction");

            return oe;
        }

        /// <summary>
        /// Returns one LIKE condition per field name, all with the same term and in the given
        /// order. An empty field list gives an empty list. The callers put these into an OR filter,
        /// so any single field may match.
        /// </summary>
        private List<ConditionExpression> GenerateConditions(string term, params string[] fields)
        {
            var conditions = new List<ConditionExpression>();

            // A field that appears twice gets two identical conditions, which does not change
            // which rows match an OR group.
            foreach (var f in fields)
            {
                conditions.Add(new ConditionExpression
                {
                    AttributeName = f,
                    Operator = ConditionOperator.Like,
                    Values = {term}
                });
            }
            return conditions;
        }
    }
}
