/*
 * Runs one page of an organization service query for the records of a search entity that are
 * related to a single record identified by OneViewId, and turns each returned entity into a
 * display-ready ResultItem. RunQuery picks the relationship from the search entity's list. An
 * outlook group entry goes through a separate two-hop query. Otherwise the chosen RelatedEntity's
 * type decides whether the record is reached through an intersect entity, through a direct link,
 * or through a filter on the root entity. CreateColumnSet decides which columns are fetched, and
 * ExtractValue turns each raw attribute into text, preferring the server's formatted value. After
 * a call, the public properties hold the results and paging state for the caller to carry into the
 * next page.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    public class TreeQuery
    {
        /// <summary>
        /// A related entry whose Entity1 and intersect Entity2 both equal this name makes RunQuery
        /// build a separate two-hop query instead of using the relationship type switch.
        /// </summary>
        private const string OutlookGroupEntityName = "outlookgroup";
        /// <summary>
        /// Records of this entity are fetched without createdon and modifiedon.
        /// </summary>
        private const string UntimedEntityName = "untimedentity";

        IOrganizationService _service;
        /// <summary>
        /// Replaced with an empty list at the start of every RunQuery call, so it holds only the
        /// latest page.
        /// </summary>
        public List<ResultItem> Results { get; private set; }
        /// <summary>
        /// RunQuery sets this to the last non outlook group entry in the related entity list, and
        /// the value is kept between calls. The relationship switch reads it, so it must be
        /// non-null whenever no outlook group entry is found.
        /// </summary>
        public RelatedEntity Related { get; set; }
        public Guid RelatedId { get; set; }
        public AttributeMapping AttributeMapping { get; set; }
        /// <summary>
        /// Overwritten with the server's cookie after each run. RunQuery takes the cookie from
        /// SearchQuery instead, so the caller has to pass this value back there to get the next
        /// page.
        /// </summary>
        public string PagingCookie { get; set; }
        public bool MoreRecords { get; private set; }
        public int TotalRecordCount { get; private set; }
        public bool TotalRecordCountLimitExceeded { get; private set; }
        /// <summary>
        /// Assigned only in the relationship type branch, so after an outlook group run it still
        /// holds the query from an earlier call, if there was one.
        /// </summary>
        public QueryExpression Query { get; private set; }

        public TreeQuery(IOrganizationService service)
        {
            _service = service;
        }

        public void RunQuery(SearchQuery searchQuery)
        {
            var entityCollection = new EntityCollection();
            var query = new QueryExpression
            {
                EntityName = searchQuery.SearchEntity.EntityName,
                ColumnSet = CreateColumnSet(searchQuery),
            };
            // Paging comes entirely from searchQuery. ReturnTotalRecordCount is what fills
            // TotalRecordCount and its limit flag after the call.
            query.PageInfo.Count = searchQuery.PagingCount;
            query.PageInfo.PageNumber = searchQuery.PageNumber;
            query.PageInfo.PagingCookie = searchQuery.PagingCookie;
            query.PageInfo.ReturnTotalRecordCount = true;
            query.NoLock = true;
            var rel = new RelatedEntity();

            Results = new List<ResultItem>();
            var relatedSelect = new RelatedEntity();
            var relatedCriteria = new RelatedEntity();

            var outlookGroupEntity = false;

            // IntersectEntity is read only when Entity1 matches, so it must be non-null on entries
            // from outlookgroup. When there are several other entries, each one overwrites Related
            // and the last one wins.
            foreach (var relatedEntity in searchQuery.SearchEntity.RelatedEntityList)
            {
                if (relatedEntity.Entity1 == OutlookGroupEntityName &&
                    relatedEntity.IntersectEntity.Entity2 == OutlookGroupEntityName)
                {
                    relatedCriteria.Entity1 = relatedEntity.Entity1;
                    relatedCriteria.Entity2 = relatedEntity.Entity2;
                    relatedCriteria.Attribute1 = relatedEntity.Attribute1;
                    relatedCriteria.Attribute2 = relatedEntity.Attribute2;
                    relatedSelect.Entity1 = relatedEntity.IntersectEntity.Entity1;
                    relatedSelect.Entity2 = relatedEntity.IntersectEntity.Entity2;
                    relatedSelect.Attribute1 = relatedEntity.IntersectEntity.Attribute1;
                    relatedSelect.Attribute2 = relatedEntity.IntersectEntity.Attribute2;
                    outlookGroupEntity = true;
                }
                else
                {
                    Related = relatedEntity;
                }
            }
            if (outlookGroupEntity)
            {
                // The root is relatedCriteria.Entity2, joined to relatedCriteria.Entity1, which is
                // joined on to the intersect's Entity1. The filter on that innermost link keeps
                // only rows whose intersect Attribute1 equals OneViewId.
                var outlookGroupQuery = new QueryExpression
                {
                    EntityName = relatedCriteria.Entity2
                };
                outlookGroupQuery.LinkEntities.Add(new LinkEntity(relatedCriteria.Entity2, relatedCriteria.Entity1,
                    relatedCriteria.Attribute2, relatedCriteria.Attribute1, JoinOperator.Inner));
                outlookGroupQuery.LinkEntities[0].AddLink(relatedSelect.Entity1, relatedSelect.Attribute2,
                    relatedSelect.Attribute1, JoinOperator.Inner);
                var filter = new FilterExpression(LogicalOperator.And);
                filter.Conditions.Add(new ConditionExpression(relatedSelect.Attribute1, ConditionOperator.Equal,
                    searchQuery.OneViewId));
                outlookGroupQuery.LinkEntities[0].LinkEntities[0].LinkCriteria = filter;
                // Uses the main query's column set and the same paging, so both branches return
                // pages of the same shape.
                outlookGroupQuery.ColumnSet = query.ColumnSet;
                outlookGroupQuery.PageInfo.Count = searchQuery.PagingCount;
                outlookGroupQuery.PageInfo.PageNumber = searchQuery.PageNumber;
                outlookGroupQuery.PageInfo.PagingCookie = searchQuery.PagingCookie;
                outlookGroupQuery.PageInfo.ReturnTotalRecordCount = true;
                outlookGroupQuery.NoLock = true;
                entityCollection = _service.RetrieveMultiple(outlookGroupQuery);
            }
            else
            {
                // A Type that matches none of the cases adds no link or condition, so the search
                // entity is queried without a relationship filter.
                switch (Related.Type)
                {
                    case ConfigHandler.RELATIONSHIP_TYPE_MANYTOMANY:
                        // lnkMtm starts as an anchor that is never sent. Each join is appended
                        // below the current node and lnkMtm then moves to it, so lnkMtm ends at
                        // the deepest link, which receives the filter. Only the anchor's first
                        // child is added to the query.
                        var lnkMtm = new LinkEntity();
                        var rootMtm = lnkMtm;
                        LinkEntity mnLnk;
                        // In a self-referential relationship the intersect attributes can't be
                        // told apart by entity name, so Attribute2 is used on the Entity2 side and
                        // Attribute1 on the Entity1 side.
                        if (Related.Entity1 == Related.Entity2)
                        {
                            /** Entity and Intersect **/
                            var tmpMtm = new LinkEntity(Related.Entity2, Related.IntersectEntity.LogicalName,
                                Related.Attribute2, Related.IntersectEntity.Attribute2, JoinOperator.Inner);
                            lnkMtm.LinkEntities.Add(tmpMtm);
                            lnkMtm = tmpMtm;
                            var tmpMtm2 = new LinkEntity(Related.IntersectEntity.LogicalName, Related.Entity1,
                                Related.IntersectEntity.Attribute1, Related.Attribute1, JoinOperator.Inner);
                            lnkMtm.LinkEntities.Add(tmpMtm2);
                            lnkMtm = tmpMtm2;
                        }
                        else
                        {
                            /** Entity and Intersect **/
                            var tmpMnLnk = new LinkEntity(Related.Entity2, Related.IntersectEntity.LogicalName,
                                Related.Attribute2,
                                Related.Entity2 == Related.IntersectEntity.Entity2
                                    ? Related.IntersectEntity.Attribute2
                                    : Related.IntersectEntity.Attribute1, JoinOperator.Inner);
                            // Each intersect attribute is picked by matching entity names.
                            // Example: with Entity1 contact, Entity2 account, and an intersect
                            // whose Entity1 is account and Entity2 is contact, the first join uses
                            // the intersect's Attribute1 and the second uses its Attribute2.
                            lnkMtm.LinkEntities.Add(tmpMnLnk);
                            lnkMtm = tmpMnLnk;

                            var tmpMnLnk2 = new LinkEntity(Related.IntersectEntity.LogicalName, Related.Entity1,
                                Related.Entity1 == Related.IntersectEntity.Entity1
                                    ? Related.IntersectEntity.Attribute1
                                    : Related.IntersectEntity.Attribute2, Related.Attribute1, JoinOperator.Inner);
                            lnkMtm.LinkEntities.Add(tmpMnLnk2);
                            lnkMtm = tmpMnLnk2;
                        }

                        // The OneViewIdName condition sits on the Entity1 link at the end of the
                        // chain.
                        var filterMtm = new FilterExpression();
                        filterMtm.Conditions.Add(new ConditionExpression(searchQuery.OneViewIdName,
                            ConditionOperator.Equal, searchQuery.OneViewId));
                        lnkMtm.LinkCriteria = filterMtm;
                        mnLnk = rootMtm.LinkEntities[0];
                        query.LinkEntities.Add(mnLnk);
                        break;
                    case ConfigHandler.RELATIONSHIP_TYPE_ONETOMANY:
                        // A single join from Entity2 to Entity1, with the OneViewId condition on
                        // the Entity1 side.
                        var link = new LinkEntity(Related.Entity2, Related.Entity1,
                            Related.Attribute2, Related.Attribute1, JoinOperator.Inner);
                        var filter = new FilterExpression();
                        filter.Conditions.Add(new ConditionExpression(searchQuery.OneViewIdName, ConditionOperator.Equal,
                            searchQuery.OneViewId));
                        link.LinkCriteria = filter;
                        query.LinkEntities.Add(link);
                        break;
                    case ConfigHandler.RELATIONSHIP_TYPE_MANYTOONE:
                        // Replaces the root entity with Entity2 and filters it directly. The
                        // column set is still the one built from the search entity's mapping.
                        query.EntityName = Related.Entity2;
                        query.Criteria.AddCondition(Related.Attribute2, ConditionOperator.Equal,
                            searchQuery.OneViewId);
                        break;
                }
                Query = query;
                entityCollection = _service.RetrieveMultiple(query);
            }

            if (entityCollection != null)
            {
                foreach (var entity in entityCollection.Entities)
                {
                    // Name, Detail and DateText stay null when their mapping field is blank. Date
                    // is also null when the value is not a DateTime. When createdon or modifiedon
                    // is not returned, as for untimedentity, GetAttributeValue<DateTime> gives
                    // DateTime.MinValue. That value is non-null, so ModifiedOn and CreatedOn still
                    // get text.
                    Results.Add(new ResultItem
                    {
                        Id = entity.Id,
                        Name = String.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Name) ? null : ExtractValue(entity.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Name), searchQuery.SearchEntity.AttributeMapping.Name, entity),
                        Detail = String.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Detail) ? null : ExtractValue(entity.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Detail), searchQuery.SearchEntity.AttributeMapping.Detail, entity),
                        DateText = String.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Date) ? null : ExtractValue(entity.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Date), searchQuery.SearchEntity.AttributeMapping.Date, entity),
                        Date = String.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping?.Date) ? null : entity.GetAttributeValue<object>(searchQuery.SearchEntity.AttributeMapping.Date) as DateTime?,
                        Status = ExtractValue(entity.GetAttributeValue<object>("statuscode"), "statuscode", entity),
                        ModifiedOn = ExtractValue(entity.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", entity),
                        ModifiedOnDate = entity.GetAttributeValue<DateTime>("modifiedon"),
                        CreatedOn = ExtractValue(entity.GetAttributeValue<DateTime>("createdon"), "createdon", entity),
                        CreatedOnDate = entity.GetAttributeValue<DateTime>("createdon")
                    });
                }
                // Paging state is copied only when a collection came back. Otherwise the values
                // from the previous call remain.
                MoreRecords = entityCollection.MoreRecords;
                PagingCookie = entityCollection.PagingCookie;
                TotalRecordCount = entityCollection.TotalRecordCount;
                TotalRecordCountLimitExceeded = entityCollection.TotalRecordCountLimitExceeded;
            }
        }

        /// <summary>
        /// statuscode is added when the entity has state codes, so Status can be filled.
        /// </summary>
        private ColumnSet CreateColumnSet(SearchQuery searchQuery)
        {
            var columnSet = new ColumnSet();
            // Because untimedentity skips these columns, RunQuery later reads its timestamps as
            // DateTime.MinValue.
            if (searchQuery.SearchEntity.EntityName != UntimedEntityName)
            {
                columnSet.AddColumn("createdon");
                columnSet.AddColumn("modifiedon");
            }
            // Blank mapping fields are skipped, matching the blank checks in RunQuery that leave
            // those ResultItem fields null.
            if (searchQuery.SearchEntity.AttributeMapping != null)
            {
                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Name))
                {
                    columnSet.AddColumn(searchQuery.SearchEntity.AttributeMapping.Name);
                }

                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Detail))
                {
                    columnSet.AddColumn(searchQuery.SearchEntity.AttributeMapping.Detail);
                }

                if (!string.IsNullOrWhiteSpace(searchQuery.SearchEntity.AttributeMapping.Date))
                {
                    columnSet.AddColumn(searchQuery.SearchEntity.AttributeMapping.Date);
                }
            }
            // A null StateCodes list compares as false here, the same as an empty one.
            if (searchQuery.SearchEntity.StateCodes?.Count > 0)
            {
                columnSet.AddColumn("statuscode");
            }
            return columnSet;
        }

        /// <summary>
        /// Returns null for a null value. Otherwise it prefers the server's formatted text for the
        /// attribute and falls back to converting the raw value.
        /// </summary>
        private string ExtractValue(object value, string logicalName, Entity entity)
        {
            string result = null;
            if (value != null)
            {
                if (entity.FormattedValues.ContainsKey(logicalName))
                {
                    result = entity.FormattedValues[logicalName];
                }

                // This also covers a formatted value that is present but null.
                if (result == null)
                {
                    // Value contains the raw data
                    switch (Convert.GetTypeCode(value))
                    {
                        // Convert.GetTypeCode gives Object for SDK types such as EntityReference,
                        // Money and OptionSetValue, which need unwrapping. Example: an
                        // OptionSetValue of 3 with no formatted value becomes "3", and an
                        // EntityReference gives its Name, which may be null.
                        case TypeCode.Object:
                            Type type = value.GetType();
                            if (type == typeof(EntityReference))
                            {
                                result = ((EntityReference)value).Name;
                            }
                            else if (type == typeof(Money))
                            {
                                result = Convert.ToString(((Money)value).Value);
                            }
                            else if (type == typeof(OptionSetValue))
                            {
                                result = Convert.ToString(((OptionSetValue)value).Value);
                            }
                            else
                            {
                                result = value.ToString();
                            }

                            break;
                        // Strings, numbers and DateTime values go through Convert.ToString, which
                        // uses the current culture.
                        default:
                            result = Convert.ToString(value);
                            break;
                    }
                }
            }
            return result;
        }

        string GetLogicalNameFromSchemaName(string schemaName)
        {
            var result = "";
            var condition = new MetadataConditionExpression
            {
                PropertyName = "SchemaName",
                Value = schemaName,
                ConditionOperator = MetadataConditionOperator.Equals
            };

            var filter = new MetadataFilterExpression(LogicalOperator.And);
            filter.Conditions.Add(condition);

            var properties = new MetadataPropertiesExpression
            {
                AllProperties = true
            };
            var entityQuery = new EntityQueryExpression
            {
                Criteria = filter,
                Properties = properties
            };
            return result;
        }
    }
}
