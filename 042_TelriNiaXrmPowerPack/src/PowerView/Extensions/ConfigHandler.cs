/*
 * Keeps the view setup in records of one key/value entity and turns that setup into data for the
 * front end. Each entity's setup is stored as JSON under a key made of CONFIG_PREFIX plus its
 * logical name. All field mappings are stored together as one JSON list under the CONFIG_MAPPING
 * key. The read methods deserialize these records and then add display names, icons, state labels
 * and relationship details through RetrieveMetadataChangesRequest calls. When no new-format setup
 * exists, RetrieveSetup first migrates old XML records and then falls back to built-in defaults,
 * saving what it builds. No static state is kept; caches are dictionaries passed down the call
 * chain and live for one call only.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System;
using System.Text;
using TelriNia.Xrm.PowerPack.ReadingPane;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd.AttributeMetadata;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    public partial class ConfigHandler
    {
        /// <summary>
        /// Icon path that GetIconUrl returns for the transactioncurrency entity. It overrides
        /// whatever icon that entity's metadata names.
        /// </summary>
        private const string TRANSACTIONCURRENCY_ICON_URL = "/WebResources/poov_/ico_16_4700_d.gif";
        /// <summary>
        /// Key prefix for each new-format per-entity setup record. For example, the setup for
        /// account is stored under "conf2-account", and the value is the JSON from
        /// EntityOneViewConfig.ToJsonString.
        /// </summary>
        public const string CONFIG_PREFIX = "conf2-";
        /// <summary>
        /// Exact key of the single record that holds the whole ConfigMapping list as a JSON array.
        /// Both the save and the read paths look this record up by equality, not by prefix.
        /// </summary>
        public const string CONFIG_MAPPING = "FieldMapping";
        /// <summary>
        /// Prefix of the older setup records, whose values are XML. Only CreateDefaultConfig reads
        /// them. SaveOneViewConfig never matches or deletes them, because "conf-" does not begin
        /// with "conf2-".
        /// </summary>
        public const string CONFIG_OLD_PREFIX = "conf-";
        /// <summary>
        /// Key of the older reading pane record. CreateDefaultConfig passes its value to
        /// ReadingPaneService.ParseConfig and attaches the result to the migrated mappings.
        /// </summary>
        public const string CONFIG_READINGPANE = "ReadingPane";

        /// <summary>
        /// Logical names of the key/value config entity and its two text columns. Every query and
        /// write in this class goes through these three names.
        /// </summary>
        private const string CONFIG_ENTITY_NAME = "poov_config";
        private const string ATTRIBUTE_KEY = "poov_key";
        private const string ATTRIBUTE_VALUE = "poov_value";
        /// <summary>
        /// Every config query sorts by this column in ascending order. Loops that break on the
        /// first match therefore pick the oldest record with a key, while loops that overwrite pick
        /// the newest.
        /// </summary>
        private const string ATTRIBUTE_CREATEDON = "createdon";

        /// <summary>
        /// Type tags written into RelationshipMetadata.Type and RelatedEntity.Type.
        /// GetRelationshipMetadataList uses them to choose how it builds the display name and which
        /// attributes it fills.
        /// </summary>
        public const string RELATIONSHIP_TYPE_ONETOMANY = "1:N";
        public const string RELATIONSHIP_TYPE_MANYTOONE = "N:1";
        public const string RELATIONSHIP_TYPE_MANYTOMANY = "N:N";

        /// <summary>
        /// Writes the setups and/or the mapping list sent by the client, each gated by its own
        /// request flag. Per-entity setups are upserted by key, and stored setups missing from the
        /// request are deleted. The mapping list is upserted as one record. Both parts work from a
        /// single query result taken before any write.
        /// </summary>
        public static void SaveOneViewConfig(ConfigSaveRequest request, IOrganizationService adminService)
        {
            // Matches only new-format setup records and the mapping record. Old "conf-" records,
            // the ReadingPane record and any other keys are never fetched here, so they are
            // neither updated nor deleted.
            var query = new QueryExpression
            {
                EntityName = CONFIG_ENTITY_NAME,
                ColumnSet = new ColumnSet(ATTRIBUTE_KEY, ATTRIBUTE_VALUE),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression(ATTRIBUTE_KEY, ConditionOperator.BeginsWith, CONFIG_PREFIX),
                        new ConditionExpression(ATTRIBUTE_KEY, ConditionOperator.Equal, CONFIG_MAPPING)
                    }
                },
                Orders =
                {
                    new OrderExpression(ATTRIBUTE_CREATEDON, OrderType.Ascending)
                },
                NoLock = true
            };
            // This snapshot is not refreshed after the writes below. Records created in this call
            // are therefore absent from it, and the delete pass cannot remove them.
            var entityCollection = adminService.RetrieveMultiple(query).Entities;
            if (request.SaveOneViewConfig)
            {
                var configList = request.OneViewConfigList;
                // For each requested setup, the first stored record whose key equals CONFIG_PREFIX
                // plus the entity name is found. Because of the createdon ordering, that is the
                // oldest such record.
                foreach (var config in configList)
                {
                    // Guid.Empty marks "no stored record". It decides below between Create and
                    // Update.
                    var oldId = Guid.Empty;
                    foreach (var e in entityCollection)
                    {
                        // A record without a key compares as an empty string, so it never matches
                        // a "conf2-" key.
                        if ((e.GetAttributeValue<string>(ATTRIBUTE_KEY) ?? "") == CONFIG_PREFIX + config.EntityName)
                        {
                            oldId = e.Id;
                            break;
                        }
                    }
                    // The create path sets both key and value. The update path sends only the
                    // value, because the key of the found record already matches.
                    if (oldId.Equals(Guid.Empty))
                    {
                        var entity = new Entity(CONFIG_ENTITY_NAME)
                        {
                            [ATTRIBUTE_KEY] = CONFIG_PREFIX + config.EntityName,
                            [ATTRIBUTE_VALUE] = config.ToJsonString()
                        };
                        adminService.Create(entity);
                    }
                    else
                    {
                        var entity = new Entity(CONFIG_ENTITY_NAME)
                        {
                            Id = oldId,
                            [ATTRIBUTE_VALUE] = config.ToJsonString()
                        };
                        adminService.Update(entity);
                    }
                }
                // Delete pass. Every fetched record is removed unless it is the mapping record or
                // its key matches one of the requested setups. For example, with stored
                // conf2-account and conf2-contact and a request holding only account, the contact
                // record is deleted. An empty request list deletes every fetched per-entity
                // record.
                foreach (var e in entityCollection)
                {
                    var key = e.GetAttributeValue<string>(ATTRIBUTE_KEY) ?? "";
                    // The mapping record starts as "keep", so the setup list can never delete it.
                    var shouldDelete = key != CONFIG_MAPPING;
                    foreach (var config in configList)
                    {
                        if (key == CONFIG_PREFIX + config.EntityName)
                        {
                            shouldDelete = false;
                            break;
                        }
                    }
                    if (shouldDelete)
                    {
                        adminService.Delete(CONFIG_ENTITY_NAME, e.Id);
                    }
                }
            }
            // This runs whether or not SaveOneViewConfig was set. The entire MappingConfigList
            // replaces the stored JSON, so entries left out of the request are lost from the
            // stored list.
            if (request.SaveMappingConfig)
            {
                // The list is serialized into memory and read back as text. Resetting Position to
                // 0 is required, because otherwise ReadToEnd would start at the end of the written
                // data and return an empty string.
                var memoryStream = new MemoryStream();
                var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                serializer.WriteObject(memoryStream, request.MappingConfigList);
                memoryStream.Position = 0;
                var reader = new StreamReader(memoryStream);
                var jsonString = reader.ReadToEnd();

                // Upserts the first record with the mapping key, which is the oldest one in
                // createdon order. If no such record exists, a new one is created with the key.
                var oldId = Guid.Empty;
                foreach (var e in entityCollection)
                {
                    var key = e.GetAttributeValue<string>(ATTRIBUTE_KEY) ?? "";
                    if (key == CONFIG_MAPPING)
                    {
                        oldId = e.Id;
                        break;
                    }
                }
                if (oldId.Equals(Guid.Empty))
                {
                    var entity = new Entity(CONFIG_ENTITY_NAME)
                    {
                        [ATTRIBUTE_KEY] = CONFIG_MAPPING,
                        [ATTRIBUTE_VALUE] = jsonString
                    };
                    adminService.Create(entity);
                }
                else
                {
                    var entity = new Entity(CONFIG_ENTITY_NAME)
                    {
                        Id = oldId,
                        [ATTRIBUTE_VALUE] = jsonString
                    };
                    adminService.Update(entity);
                }
            }
        }
        /// <summary>
        /// Loads everything one view needs for a base entity: its setup, metadata for every entity
        /// reached in its relationship tree, the distinct state labels of those entities, and the
        /// mappings and reading panes limited to those entities. Outputs stay empty, or null for
        /// the setup, when no setup record exists.
        /// </summary>
        public static void RetrieveOneViewConfig(string baseEntityName, IOrganizationService adminService, 
            out EntityOneViewConfig entityOneViewConfig,
            out List<EntityMetadata> entityList,
            out List<string> stateCodeLabelList,
            out List<TelriNia.Xrm.PowerPack.ReadingPane.ConfigEntity> readingPaneList)
        {
            // The outputs start empty so the caller gets lists rather than nulls. If no setup or
            // no related entity is found, the caller receives empty lists, and readingPaneList
            // stays exactly as RetrieveEntityConfig returned it, unfiltered.
            entityList = new List<EntityMetadata>();
            stateCodeLabelList = new List<string>();
            List<AttributeMapping> attributeMappingList;
            // RetrieveEntityConfig reads the setup record and the mapping record in one query. The
            // mappings arrive as two flat lists that are filtered further down.
            RetrieveEntityConfig(baseEntityName, adminService, out entityOneViewConfig, out attributeMappingList, out readingPaneList);
            if (entityOneViewConfig != null && entityOneViewConfig.RelatedEntityList != null)
            {
                var entityNames = new List<string>();
                // AddEntity walks each top-level node and its descendants and collects every
                // Entity2. Names reached through several branches appear more than once.
                foreach (var re in entityOneViewConfig.RelatedEntityList)
                {
                    AddEntity(re, entityNames);
                }
                if (entityNames.Count > 0)
                {
                    // A single metadata request covers all collected names. Entities that are not
                    // found are simply absent from the response.
                    var response = GetEntityMetadataByNameList(entityNames, adminService);
                    if (response != null && response.EntityMetadata != null)
                    {
                        // Converts the SDK metadata into the front-end type. A null IsActivity
                        // becomes false, a null ObjectTypeCode becomes 0, and StateCodes comes
                        // from the state attribute options that GetEntityMetadataByNameList
                        // requested.
                        entityList = response.EntityMetadata.Select((e) =>
                        {
                            return new EntityMetadata
                            {
                                DisplayName = GetLocalizedLabel(e.DisplayName),
                                IconUrl = GetIconUrl(e),
                                IsActivity = e.IsActivity == true,
                                LogicalName = e.LogicalName,
                                ObjectTypeCode = e.ObjectTypeCode == null ? 0 : (int)e.ObjectTypeCode,
                                PrimaryIdAttribute = e.PrimaryIdAttribute,
                                StateCodes = GetState(e)
                            };
                        }).ToList();
                        // Flattens the state options of all entities into their labels and removes
                        // duplicates. For example, entities with Active/Inactive and Active/Closed
                        // give Active, Inactive and Closed, each listed once.
                        stateCodeLabelList = entityList.SelectMany(e => e.StateCodes).Select(c => c.Label).Distinct().ToList();

                        // Deduplication is needed because Join yields one result per matching
                        // pair. Without it, a mapping whose entity appears twice in the tree would
                        // be returned twice.
                        var distinctEntityNames = entityNames.Distinct().ToList();
                        // Inner join on entity name, so only mappings and reading panes for
                        // entities in this setup's tree are kept. Everything else is dropped,
                        // including any mapping whose EntityName is null.
                        entityOneViewConfig.AttributeMappingList = attributeMappingList.Join(distinctEntityNames, a => a.EntityName, e => e, (a, e) => a).ToList();
                        readingPaneList = readingPaneList.Join(distinctEntityNames, a => a.EntityName, e => e, (a, e) => a).ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the data for the setup screen: every stored setup, relationship details for every
        /// relationship used in those setups, the stored mapping list, and the list of customizable
        /// entities. If no new-format setup is found, it creates defaults and saves them.
        /// </summary>
        public static void RetrieveSetup(IOrganizationService adminService, out List<EntityOneViewConfig> entityOneViewConfigList, out List<RelationshipMetadata> relationshipMetadataList, 
            out List<ConfigMapping> configMappingList, out List<EntityMetadata> entityList)
        {
            entityOneViewConfigList = new List<EntityOneViewConfig>();
            configMappingList = new List<ConfigMapping>();
                // No key filter is applied, so old "conf-" and ReadingPane records are fetched
                // too. CreateDefaultConfig needs them in case a migration happens.
                var query = new QueryExpression
                {
                    EntityName = CONFIG_ENTITY_NAME,
                    ColumnSet = new ColumnSet(ATTRIBUTE_KEY, ATTRIBUTE_VALUE),
                    Orders =
                    {
                        new OrderExpression(ATTRIBUTE_CREATEDON, OrderType.Ascending)
                    },
                    NoLock = true
                };
            var entities = adminService.RetrieveMultiple(query);
            if (entities != null && entities.Entities.Count > 0)
            {
                foreach (var entity in entities.Entities)
                {
                    var key = entity.GetAttributeValue<string>(ATTRIBUTE_KEY) ?? "";
                    // Each mapping record replaces configMappingList. If several exist, the last
                    // one in createdon order wins.
                    if (key == CONFIG_MAPPING)
                    {
                        var value = entity.GetAttributeValue<string>(ATTRIBUTE_VALUE);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                        // The JSON text is encoded as UTF-16 bytes before deserialization. The
                        // same pattern is used for every stored JSON value in this class.
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(value)))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                            configMappingList = (serializer.ReadObject(stream) as List<ConfigMapping>);
                        }
                        }
                    }
                    else if (key.StartsWith(CONFIG_PREFIX))
                        {
                        // Per-entity setup records with a blank value are skipped. A value that
                        // does not deserialize to EntityOneViewConfig is left out of the list.
                        var value = entity.GetAttributeValue<string>(ATTRIBUTE_VALUE);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(value)))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(EntityOneViewConfig));
                            var oneViewConfig = serializer.ReadObject(stream) as EntityOneViewConfig;
                            if (oneViewConfig != null)
                            {
                                entityOneViewConfigList.Add(oneViewConfig);
                            }
                        }
                    }
                        }
                        }
                // Migration from old records runs only when records exist but none of them yielded
                // a new-format setup.
                if (entityOneViewConfigList.Count == 0)
                {
                    CreateDefaultConfig(entities.Entities, entityOneViewConfigList, configMappingList, adminService);
                }
            }
            // The built-in defaults are used when the list is still empty. This covers both an
            // empty config table and a migration that produced nothing.
            if (entityOneViewConfigList.Count == 0)
            {
                CreateDefaultConfigFromOldSettings(entityOneViewConfigList, configMappingList, adminService);
            }

            // Flattens all setup trees into one set of relationships keyed by "SchemaName-Type". A
            // relationship reached at several depths, or by several setups, is therefore listed
            // once, with its first occurrence kept.
            var metadataList = new Dictionary<string, RelationshipMetadata>();
            // A setup with a null RelatedEntityList counts as having no relationships.
            foreach (var relatedEntity in entityOneViewConfigList.SelectMany(m => m.RelatedEntityList ?? new List<RelatedEntity>()))
            {
                RetrieveMetadata(relatedEntity, metadataList);
            }
            // GetRelationshipMetadataList appends the deduplicated relationships. It then fills
            // their display names, icons and activity flags from one metadata request.
            relationshipMetadataList = new List<RelationshipMetadata>();
            GetRelationshipMetadataList(metadataList.Values.ToList(), relationshipMetadataList, adminService);

            // The entity list offers only customizable entities. Properties not named below are
            // not requested and stay unset on the returned metadata.
            var filter = new MetadataFilterExpression(LogicalOperator.And);
            filter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));

            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "LogicalName", "DisplayName", "ObjectTypeCode", "PrimaryIdAttribute", "IconSmallName", "IsActivity", "IsCustomEntity" }
            };

            var entityQuerySearch = new EntityQueryExpression
            {
                Criteria = filter,
                Properties = entityProperties
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };

            // The `as` cast gives null for any other response type, and entityList then stays
            // empty.
            var retrieveMetadataChangesResponse = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
            entityList = new List<EntityMetadata>();
            if (retrieveMetadataChangesResponse != null && retrieveMetadataChangesResponse.EntityMetadata != null)
            {
                // Unlike RetrieveOneViewConfig, StateCodes is not set here. The query also does
                // not request attributes.
                entityList = retrieveMetadataChangesResponse.EntityMetadata.Select(e => new EntityMetadata
                {
                    DisplayName = GetLocalizedLabel(e.DisplayName),
                    IconUrl = GetIconUrl(e),
                    IsActivity = e.IsActivity == true,
                    LogicalName = e.LogicalName,
                    ObjectTypeCode = e.ObjectTypeCode == null ? 0 : (int)e.ObjectTypeCode,
                    PrimaryIdAttribute = e.PrimaryIdAttribute,
                }).ToList();
            }
        }
        /// <summary>
        /// Lists every customizable relationship of one entity in a shared shape.
        /// Entity1/Attribute1 is the side of the queried entity, and Entity2/Attribute2 is the
        /// other side. GetRelationshipMetadataList then adds display details. If the entity is not
        /// found, nothing is added.
        /// </summary>
        public static void RetrieveRelationships(string entityName, IOrganizationService adminService, out List<RelationshipMetadata> relationshipList)
        {
            relationshipList = new List<RelationshipMetadata>();
            // Only customizable relationships are returned. Relationships that fail this filter
            // are missing from all three collections.
            var relationshipFilter = new MetadataFilterExpression(LogicalOperator.And);
            relationshipFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));

            var relationshipProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "SchemaName", "ReferencedEntity", "ReferencedAttribute", "ReferencingEntity", "ReferencingAttribute", "Entity1LogicalName", "Entity1IntersectAttribute", "Entity2LogicalName", "Entity2IntersectAttribute", "IntersectEntityName" }
            };

            var relationshipQuery = new RelationshipQueryExpression
            {
                Criteria = relationshipFilter,
                Properties = relationshipProperties
            };

            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // The entity is matched by exact logical name. At most one entity is expected, and
            // only the first result is used below.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));

            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "ManyToOneRelationships", "ManyToManyRelationships", "OneToManyRelationships" }
            };

            var entityQuerySearch = new EntityQueryExpression
            {
                RelationshipQuery = relationshipQuery,
                Criteria = entityFilter,
                Properties = entityProperties
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };

            var response = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;

            // This stays null when the entity is not found. GetRelationshipMetadataList treats
            // null as "no relationships" and adds nothing.
            IEnumerable<RelationshipMetadata> list = null;
            if (response != null && response.EntityMetadata != null && response.EntityMetadata.Count > 0)
            {
                var entity = response.EntityMetadata[0];
                // Combines one-to-many, many-to-one and many-to-many relationships in that order.
                // For many-to-many, the queried entity is moved into Entity1. For example, with
                // entityName "contact" and SDK Entity1 "account" and Entity2 "contact", the result
                // has Entity1 "contact" and Entity2 "account". IntersectEntity keeps the SDK
                // order, and the null attributes are later set to primary id attributes.
                list = entity.OneToManyRelationships.Select(c => new RelationshipMetadata
                {
                    Type = RELATIONSHIP_TYPE_ONETOMANY,
                    SchemaName = c.SchemaName,
                    Entity1 = c.ReferencedEntity,
                    Attribute1 = c.ReferencedAttribute,
                    Entity2 = c.ReferencingEntity,
                    Attribute2 = c.ReferencingAttribute,
                }).Union(entity.ManyToOneRelationships.Select(c => new RelationshipMetadata
                {
                    Type = RELATIONSHIP_TYPE_MANYTOONE,
                    SchemaName = c.SchemaName,
                    Entity1 = c.ReferencingEntity,
                    Attribute1 = c.ReferencingAttribute,
                    Entity2 = c.ReferencedEntity,
                    Attribute2 = c.ReferencedAttribute
                })).Union(entity.ManyToManyRelationships.Select(c => new RelationshipMetadata
                {
                    Type = RELATIONSHIP_TYPE_MANYTOMANY,
                    SchemaName = c.SchemaName,
                    Entity1 = entityName == c.Entity1LogicalName ? c.Entity1LogicalName : c.Entity2LogicalName,
                    Attribute1 = null,
                    Entity2 = entityName == c.Entity1LogicalName ? c.Entity2LogicalName : c.Entity1LogicalName,
                    Attribute2 = null,
                    IntersectEntity = new IntersectEntity
                    {
                        Entity1 = c.Entity1LogicalName,
                        Attribute1 = c.Entity1IntersectAttribute,
                        Entity2 = c.Entity2LogicalName,
                        Attribute2 = c.Entity2IntersectAttribute,
                        LogicalName = c.IntersectEntityName
                    }
                }));
            }
            // Appends the relationships to relationshipList and fills in display names and icons
            // for each.
            GetRelationshipMetadataList(list, relationshipList, adminService);
        }
        /// <summary>
        /// Returns the stored field mappings and the display names of the entities they refer to.
        /// </summary>
        public static void RetrieveMapping(IOrganizationService adminService, 
            out List<ConfigMapping> mappingList, 
            out List<EntityMetadata> entityList)
        {
            // LoadConfig immediately replaces this empty list, so the initial value only matters
            // if LoadConfig throws.
            mappingList = new List<ConfigMapping>();
            entityList = new List<EntityMetadata>();
            // LoadConfig reads only the first mapping record in createdon order.
            LoadConfig(adminService, out mappingList);
            // Deserialization can return null through the `as` cast. This keeps the output
            // non-null.
            if (mappingList == null)
                mappingList = new List<ConfigMapping>();
            // Used as a set of distinct entity names taken from the mappings. The values are
            // unused.
            var entityNameHash = new Dictionary<string, string>();
            foreach (var mapping in mappingList)
            {
                // Mappings without an Attribute part are skipped and add no entity name.
                if (mapping.Attribute != null && !entityNameHash.ContainsKey(mapping.Attribute.EntityName))
                {
                    entityNameHash.Add(mapping.Attribute.EntityName, null);
                }
            }
            if (entityNameHash.Count > 0)
            {
                var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
                // Requests all mapped entities at once through an In condition on logical name.
                entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, entityNameHash.Select(kvp => kvp.Key).ToArray()));

                var entityProperties = new MetadataPropertiesExpression
                {
                    AllProperties = false,
                    PropertyNames = { "DisplayName", "LogicalName"}
                };

                var entityQuerySearch = new EntityQueryExpression
                {
                    Criteria = entityFilter,
                    Properties = entityProperties
                };

                var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
                {
                    Query = entityQuerySearch
                };
                var retrieveMetadataChangesResponse = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
                if (retrieveMetadataChangesResponse != null && retrieveMetadataChangesResponse.EntityMetadata != null)
                {
                    // Only the display name and logical name are requested. Mapped entities that
                    // no longer exist are simply missing from entityList.
                    entityList = retrieveMetadataChangesResponse.EntityMetadata.Select(e => new EntityMetadata
                    {
                        DisplayName = GetLocalizedLabel(e.DisplayName),
                        LogicalName = e.LogicalName,
                    }).ToList();
                }
            }
        }
        /// <summary>
        /// Returns the customizable attributes of one entity, each with its localized display name,
        /// logical name, numeric AttributeTypeCode and the enum's name. The list is empty if the
        /// entity is not found.
        /// </summary>
        public static void RetrieveAttributes(string entityName, IOrganizationService adminService, out List<AttributeMetadata> attributeList)
        {
            attributeList = new List<AttributeMetadata>();
            #region Entity
            // Restricts the query to the single named entity and asks only for its Attributes
            // collection. The attribute query below decides which attributes fill it.
            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));

            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "Attributes" }
            };
            #endregion Entity

            #region Attribute
            // Property names requested for each attribute. The mapping code below needs exactly
            // these three.
            const string METADATA_ATTRIBUTES_DisplayName = "DisplayName";
            const string METADATA_ATTRIBUTES_AttributeType = "AttributeType";
            const string METADATA_ATTRIBUTES_LogicalName = "LogicalName";

            var attributeProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { METADATA_ATTRIBUTES_AttributeType, METADATA_ATTRIBUTES_DisplayName, METADATA_ATTRIBUTES_LogicalName }
            };
            var attributeFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Only customizable attributes are included.
            attributeFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));

            var attributeQuery = new AttributeQueryExpression
            {
                Criteria = attributeFilter,
                Properties = attributeProperties,
            };
            #endregion Attribute

            var entityQuerySearch = new EntityQueryExpression
            {
                Criteria = entityFilter,
                Properties = entityProperties,
                AttributeQuery = attributeQuery
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };
            var retrieveMetadataChangesResponse = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;

            if (retrieveMetadataChangesResponse != null && retrieveMetadataChangesResponse.EntityMetadata != null && retrieveMetadataChangesResponse.EntityMetadata.Count > 0)
            {
                var entity = retrieveMetadataChangesResponse.EntityMetadata[0];
                // Type holds the numeric AttributeTypeCode and TypeName holds its enum name.
                // GetOldAttribute later casts Type back to AttributeTypeCode.
                attributeList = entity.Attributes.Select(a => new AttributeMetadata
                {
                    DisplayName = GetLocalizedLabel(a.DisplayName),
                    LogicalName = a.LogicalName,
                    Type = (int)a.AttributeType,
                    TypeName = a.AttributeType.ToString()

                }).ToList();
            }
        }
        /// <summary>
        /// Migrates old records into new-format ones. Each "conf-" XML record becomes an
        /// EntityOneViewConfig that is added to the caller's list and saved under a "conf2-" key.
        /// Attribute mappings collected from all old records are saved as one mapping record, with
        /// reading panes taken from the old ReadingPane record. The three dictionaries are shared
        /// by all records of this call.
        /// </summary>
        private static void CreateDefaultConfig(DataCollection<Entity> oldConfigEntities, List<EntityOneViewConfig> entityOneViewConfigList, List<ConfigMapping> configMappingList, IOrganizationService adminService)
        {
            if (oldConfigEntities != null)
            {
                var attributeDictionary = new Dictionary<string, AttributeMapping>();
                var relationshipMetadataDictionary = new Dictionary<string, List<RelationshipMetadata>>();
                var attributeMetadataDictionary = new Dictionary<string, List<AttributeMetadata>>();
                // This stays empty when no old ReadingPane record exists. If several exist, the
                // last one in createdon order wins.
                var readingPaneConfig = "";
                foreach (var oldConfigEntity in oldConfigEntities)
                {
                    var key = oldConfigEntity.GetAttributeValue<string>(ATTRIBUTE_KEY);
                    var value = oldConfigEntity.GetAttributeValue<string>(ATTRIBUTE_VALUE);
                    // Records with a blank key are ignored.
                    if (!string.IsNullOrWhiteSpace(key))
                        {
                        if (key.StartsWith(CONFIG_OLD_PREFIX))
                        {
                            // The old value is XML. GetOneOldViewConfig returns null when it is
                            // blank or no relationship in it could be resolved.
                            var oneViewConfig = GetOneOldViewConfig(value, attributeDictionary, relationshipMetadataDictionary, attributeMetadataDictionary, adminService);
                            if (oneViewConfig != null)
                            {
                                entityOneViewConfigList.Add(oneViewConfig);
                                // The migrated setup is already in the caller's list. A failed
                                // Create is swallowed, so the caller still sees the setup even
                                // when it was not saved.
                                try
                                {
                                    var entity = new Entity(CONFIG_ENTITY_NAME)
                                    {
                                        [ATTRIBUTE_KEY] = CONFIG_PREFIX + oneViewConfig.EntityName,
                                        [ATTRIBUTE_VALUE] = oneViewConfig.ToJsonString()
                                    };
                                    adminService.Create(entity);
                                }
                                catch { }
                            }
                        }
                        else if (key == CONFIG_READINGPANE)
                            {
                            readingPaneConfig = value;
                        }
                        }
                        }
                // Mappings are written whenever any were collected, with their ReadingPane entry
                // when an old ReadingPane record exists.
                if (attributeDictionary.Count > 0)
                {
                    // Matches one parsed reading pane entry to each migrated attribute mapping by
                    // entity name. FirstOrDefault leaves ReadingPane null when there is no match.
                    var readingPaneList = ReadingPaneService.ParseConfig(readingPaneConfig);
                    // Iterates a copy of the dictionary values, one mapping per entity, since
                    // GetOldAttribute keeps only the first mapping for each entity name.
                    foreach (var attribute in attributeDictionary.Values.ToList())
                    {
                        configMappingList.Add(new ConfigMapping
                        {
                            Attribute = attribute,
                            ReadingPane = readingPaneList.Where(c => c.EntityName == attribute.EntityName).FirstOrDefault()
                        });
                    }
                    // Serializes all of configMappingList, including any entries it held before
                    // this call, not only the migrated ones.
                    var memoryStream = new MemoryStream();
                    var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                    serializer.WriteObject(memoryStream, configMappingList);
                    memoryStream.Position = 0;
                    var reader = new StreamReader(memoryStream);
                    var jsonString = reader.ReadToEnd();
                    // A failed Create of the mapping record is swallowed. configMappingList still
                    // holds the migrated mappings.
                    try
                    {
                        var entity = new Entity(CONFIG_ENTITY_NAME)
                        {
                            [ATTRIBUTE_KEY] = CONFIG_MAPPING,
                            [ATTRIBUTE_VALUE] = jsonString
                        };
                        adminService.Create(entity);
                }
                    catch { }
            }
        }
        }
        /// <summary>
        /// Turns one old XML setup into an EntityOneViewConfig and adds its attribute mappings to
        /// attributeDictionary. The root must carry "entity", "fieldMapped" and "markComplete"
        /// attributes; reading .Value of a missing one throws. The result is null when the XML is
        /// blank or no relationship resolves.
        /// </summary>
        private static EntityOneViewConfig GetOneOldViewConfig(string xml, 
            Dictionary<string, AttributeMapping> attributeDictionary, 
            Dictionary<string, List<RelationshipMetadata>> relationshipMetadataDictionary, 
            Dictionary<string, List<AttributeMetadata>> attributeMetadataDictionary, 
            IOrganizationService adminService)
        {
            EntityOneViewConfig oneViewConfig = null;
            var relatedEntityList = new List<RelatedEntity>();
            if (!string.IsNullOrWhiteSpace(xml))
            {
                var xDoc = XDocument.Parse(xml);
                var entityName = xDoc.Root.Attribute("entity").Value;
                // The flags are true only for the exact lowercase text "true". Any other text,
                // such as "True", counts as false.
                var isFieldMapped = xDoc.Root.Attribute("fieldMapped").Value.Equals("true");
                var isMarkComplete = xDoc.Root.Attribute("markComplete").Value.Equals("true");
                // Missing child elements give null. GetOldRelationships and GetOldAttribute both
                // do nothing for a null node.
                var relationNode = xDoc.Root.Element("relations");
                var fieldMappingsNode = xDoc.Root.Element("fieldMappings");
                var fieldMappedNode = xDoc.Root.Element("fieldMapped");
                var markCompleteNode = xDoc.Root.Element("markComplete");

                //Get Relations
                GetOldRelationships(entityName, isFieldMapped, isMarkComplete, relationNode, fieldMappingsNode, fieldMappedNode, relatedEntityList, relationshipMetadataDictionary, adminService);

                //Get Mappings
                GetOldAttribute(fieldMappingsNode, attributeDictionary, attributeMetadataDictionary, adminService);
                // All three nodes feed the same dictionary, so an entity that appears in more than
                // one of them keeps the mapping from the first node that resolved it.
                GetOldAttribute(fieldMappedNode, attributeDictionary, attributeMetadataDictionary, adminService);
                GetOldAttribute(markCompleteNode, attributeDictionary, attributeMetadataDictionary, adminService);
            }
            // Every top-level relationship is found in the root entity's one-to-many list, so
            // Entity1 of the first one is the root entity, and Attribute1 is the attribute it is
            // referenced by. Without any resolved relationship, no setup is produced.
            if (relatedEntityList.Count > 0)
            {
                oneViewConfig = new EntityOneViewConfig
                {
                    EntityName = relatedEntityList[0].Entity1,
                    PrimaryIdName = relatedEntityList[0].Attribute1,
                    RelatedEntityList = relatedEntityList
                };
            }
            return oneViewConfig;
        }
        /// <summary>
        /// Recursively builds RelatedEntity trees from old relation elements. Each element is
        /// matched to a one-to-many relationship of entityName, where the related entity is the
        /// element's "entity" and the referencing attribute is its "primaryAttribute". Unmatched
        /// elements and their subtrees are skipped.
        /// </summary>
        private static void GetOldRelationships(string entityName, bool isFieldMapped, bool isMarkComplete, XElement relationNode, XElement fieldMappingNode, XElement markCompleteNode, 
            List<RelatedEntity> relatedEntityList, 
            Dictionary<string, List<RelationshipMetadata>> relationshipMetadataDictionary, 
            IOrganizationService adminService)
        {
            if (relationNode != null)
            {
                // Each relation element must have "entity" and "primaryAttribute" attributes,
                // otherwise .Value throws.
                foreach (var node in relationNode.Elements("relation"))
                {
                    var relatedEntityName = node.Attribute("entity").Value;
                    var primaryAttribute = node.Attribute("primaryAttribute").Value;
                    var relationshipMetadata = GetOldRelationshipMetadata(entityName, relatedEntityName, primaryAttribute, relationshipMetadataDictionary, adminService);
                    if (relationshipMetadata != null)
                    {
                        var relatedEntity = new RelatedEntity
                        {
                            Attribute1 = relationshipMetadata.Attribute1,
                            Attribute2 = relationshipMetadata.Attribute2,
                            Entity1 = relationshipMetadata.Entity1,
                            Entity2 = relationshipMetadata.Entity2,
                            Related = new List<RelatedEntity>(),
                            SchemaName = relationshipMetadata.SchemaName,
                            Type = relationshipMetadata.Type
                        };
                        // The node is added before recursing, and its children are collected into
                        // its own Related list.
                        relatedEntityList.Add(relatedEntity);
                        var hasMappings = false;
                        // hasMappings comes from the first relation element in fieldMappingNode
                        // whose entity equals the child entity. It becomes both flags for the
                        // child level, so the markCompleteNode block below runs for a child only
                        // when that element's fieldMapped is "true".
                        if (fieldMappingNode != null)
                        {
                            foreach (var fieldMapping in fieldMappingNode.Elements("relation"))
                            {
                                if (fieldMapping.Attribute("entity").Value == relationshipMetadata.Entity2)
                                {
                                    hasMappings = fieldMapping.Attribute("fieldMapped").Value.Equals("true");
                                    break;
                                }
                            }
                        }
                        // Recurses into the element's nested "relations" node using the child
                        // entity as the new parent. A leaf has no such node, so the recursive call
                        // adds nothing from relationNode.
                        GetOldRelationships(relationshipMetadata.Entity2, hasMappings, hasMappings, node.Element("relations"), fieldMappingNode, markCompleteNode, relatedEntity.Related, relationshipMetadataDictionary, adminService);
                    }
                }
            }
            // Adds a one-to-many relationship from entityName to each entity listed in
            // markCompleteNode whose referencing attribute is "statuscode". These entries get no
            // children.
            if (isFieldMapped && markCompleteNode != null)
            {
                foreach (var node in markCompleteNode.Elements("relation"))
                {
                    var relatedEntityName = node.Attribute("entity").Value;
                    var relationshipMetadata = GetOldRelationshipMetadata(entityName, relatedEntityName, "statuscode", relationshipMetadataDictionary, adminService);
                    if (relationshipMetadata != null)
                    {
                        var relatedEntity = new RelatedEntity
                        {
                            Attribute1 = relationshipMetadata.Attribute1,
                            Attribute2 = relationshipMetadata.Attribute2,
                            Entity1 = relationshipMetadata.Entity1,
                            Entity2 = relationshipMetadata.Entity2,
                            Related = new List<RelatedEntity>(),
                            SchemaName = relationshipMetadata.SchemaName,
                            Type = relationshipMetadata.Type
                        };
                        relatedEntityList.Add(relatedEntity);
                    }
                }
            }
            // Adds the relationship from entityName to transactioncurrency through
            // "regardingobjectid" when it exists in the metadata. It is a top-level entry without
            // children.
            if (isMarkComplete)
            {
                var relationshipMetadata = GetOldRelationshipMetadata(entityName, "transactioncurrency", "regardingobjectid", relationshipMetadataDictionary, adminService);
                if (relationshipMetadata != null)
                {
                    var relatedEntity = new RelatedEntity
                    {
                        Attribute1 = relationshipMetadata.Attribute1,
                        Attribute2 = relationshipMetadata.Attribute2,
                        Entity1 = relationshipMetadata.Entity1,
                        Entity2 = relationshipMetadata.Entity2,
                        Related = new List<RelatedEntity>(),
                        SchemaName = relationshipMetadata.SchemaName,
                        Type = relationshipMetadata.Type
                    };
                    relatedEntityList.Add(relatedEntity);
                }
            }
                }
        /// <summary>
        /// Finds the one-to-many relationship from entityName to the entity "navigation" whose
        /// referencing attribute is "attribute". Each entity's customizable one-to-many list is
        /// fetched once and cached in the passed dictionary, so repeated lookups for the same
        /// parent cost no further requests.
        /// </summary>
        private static RelationshipMetadata GetOldRelationshipMetadata(string entityName, string navigation, string attribute, Dictionary<string, List<RelationshipMetadata>> relationshipMetadataDictionary, IOrganizationService adminService)
        {
            List<RelationshipMetadata> list = null;
            // A cache hit reuses the list fetched earlier in the same migration run.
            if (relationshipMetadataDictionary.ContainsKey(entityName))
                {
                list = relationshipMetadataDictionary[entityName];
            }
                    else
                    {
                var relationshipFilter = new MetadataFilterExpression(LogicalOperator.And);
                relationshipFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));
                var relationshipProperties = new MetadataPropertiesExpression
                {
                    AllProperties = false,
                    PropertyNames = { "SchemaName", "ReferencedEntity", "ReferencedAttribute", "ReferencingEntity", "ReferencingAttribute" }
                };

                var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
                entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));
                var relationshipQuery = new RelationshipQueryExpression
                {
                    Criteria = relationshipFilter,
                    Properties = relationshipProperties
                };
                var entityProperties = new MetadataPropertiesExpression
                {
                    AllProperties = false,
                    PropertyNames = { "OneToManyRelationships" }
                };

                var entityQuerySearch = new EntityQueryExpression
                {
                    RelationshipQuery = relationshipQuery,
                    Criteria = entityFilter,
                    Properties = entityProperties
                };
                var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
                {
                    Query = entityQuerySearch
                };

                // When the entity is not found, nothing is cached, so a later lookup for it sends
                // the request again.
                var response = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
                if (response != null && response.EntityMetadata != null && response.EntityMetadata.Count > 0)
                {
                    var entity = response.EntityMetadata[0];
                    list = entity.OneToManyRelationships.Select(c => new RelationshipMetadata
                    {
                        Type = RELATIONSHIP_TYPE_ONETOMANY,
                        SchemaName = c.SchemaName,
                        Entity1 = c.ReferencedEntity,
                        Attribute1 = c.ReferencedAttribute,
                        Entity2 = c.ReferencingEntity,
                        Attribute2 = c.ReferencingAttribute,
                    }).ToList();
                    relationshipMetadataDictionary[entityName] = list;
                }
            }
            // Returns null when the entity is not found or no relationship matches both the child
            // entity and the attribute.
            if (list == null)
                return null;
            // For example, entityName "opportunity", navigation "quote" and attribute
            // "opportunityid" return the relationship in which quote.opportunityid references
            // opportunity. If nothing matches, the result is null.
            return list.Where(c => c.Entity2 == navigation && c.Attribute2 == attribute).FirstOrDefault();
                    }
        /// <summary>
        /// Looks up one attribute of an entity by logical name and returns null when the entity has
        /// no customizable attribute of that name. The list comes from the dictionary when present,
        /// otherwise from RetrieveAttributes.
        /// </summary>
        private static AttributeMetadata GetOldAttributeMetadata(string entityName, string attributeName, Dictionary<string, List<AttributeMetadata>> attributeMetadataDictionary, IOrganizationService adminService)
        {
            List<AttributeMetadata> list = null;
            if (attributeMetadataDictionary.ContainsKey(entityName))
            {
                list = attributeMetadataDictionary[entityName];
            }
            else
            {
                RetrieveAttributes(entityName, adminService, out list);
            }
            return list.Where(c => c.LogicalName == attributeName).FirstOrDefault();
                    }
        /// <summary>
        /// Builds one AttributeMapping per entity from old relation elements: Name comes from the
        /// "navigation" attribute and Detail from the "primaryAttribute" attribute, each looked up
        /// in the entity's metadata. Both XML attributes must be present, otherwise .Value throws.
        /// </summary>
        private static void GetOldAttribute(XElement root,
            Dictionary<string, AttributeMapping> attributeDictionary,
            Dictionary<string, List<AttributeMetadata>> attributeMetadataDictionary,
            IOrganizationService adminService)
        {
            if (root != null)
            {
                foreach (var node in root.Elements("relation"))
                {
                    var entityName = node.Attribute("entity").Value;
                    // The first element that yields a mapping for an entity wins, across every
                    // node and every old record sharing this dictionary.
                    if (!attributeDictionary.ContainsKey(entityName))
                    {
                        var nameAttribute = GetOldAttributeMetadata(entityName, node.Attribute("navigation").Value, attributeMetadataDictionary, adminService);
                        var detailAttribute = GetOldAttributeMetadata(entityName, node.Attribute("primaryAttribute").Value, attributeMetadataDictionary, adminService);
                        // A mapping is stored only if at least one of the two attributes exists.
                        // If neither does, nothing is stored, and a later element for the same
                        // entity may still produce one.
                        if (nameAttribute != null || detailAttribute != null)
                        {
                            // A missing attribute leaves its name null and its type set to
                            // AttributeTypeCode.String, so both type fields are always set.
                            var attributeMapping = new AttributeMapping
                            {
                                Detail = detailAttribute == null ? null : detailAttribute.LogicalName,
                                DetailType = (AttributeTypeCode)(detailAttribute == null ? (int)AttributeTypeCode.String : detailAttribute.Type),
                                EntityName = entityName,
                                Name = nameAttribute == null ? null : nameAttribute.LogicalName,
                                NameType = (AttributeTypeCode)(nameAttribute == null ? (int)AttributeTypeCode.String : nameAttribute.Type)
                            };
                            attributeDictionary.Add(entityName, attributeMapping);
                        }
            }
        }
            }
        }
        /// <summary>
        /// Last fallback: built-in setups and, when no mapping is loaded, a built-in mapping list
        /// are added to the caller's lists and saved. Failed creates are ignored.
        /// </summary>
        private static void CreateDefaultConfigFromOldSettings(List<EntityOneViewConfig> entityOneViewConfigList, List<ConfigMapping> configMappingList, IOrganizationService adminService)
        {
            // Four built-in setups in the old XML format, each keyed by its own name. When one
            // yields a setup, the XML itself is saved under that key as the record value.
            var keyValueList = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("account_potentialcustomers", @"<relations entity='opportunity' fieldMapped='true' widgetMapped='true' markComplete='true'><relation entity='account' fieldMapped='false' markComplete='false' navigation='parentaccountid' primaryAttribute='accountid' /><relation entity='campaign' fieldMapped='true' markComplete='false' navigation='campaignid' primaryAttribute='campaignid' /><relation entity='contact' fieldMapped='true' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='lead' fieldMapped='true' markComplete='false' navigation='originatingleadid' primaryAttribute='leadid'><relations /></relation><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='true' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote_closing' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='true' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='quoteid'><relations><relation entity='opportunity' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='quote_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='tas_af_gri_registration' fieldMapped='true' markComplete='false' navigation='new_cusotmerid' primaryAttribute='accountid' /></relations>"),
                new KeyValuePair<string, string>("contact_potentialcustomers", @"<relations entity='opportunity' fieldMapped='true' widgetMapped='true' markComplete='true'><relation entity='account' fieldMapped='false' markComplete='false' navigation='parentaccountid' primaryAttribute='accountid' /><relation entity='campaign' fieldMapped='true' markComplete='false' navigation='campaignid' primaryAttribute='campaignid' /><relation entity='contact' fieldMapped='true' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='lead' fieldMapped='true' markComplete='false' navigation='originatingleadid' primaryAttribute='leadid'><relations /></relation><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='true' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote_closing' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='true' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='opportunityid'><relations><relation entity='opportunity' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote' fieldMapped='false' markComplete='false' navigation='currentsituation' primaryAttribute='quoteid'><relations><relation entity='opportunity' fieldMapped='false' markComplete='false' navigation='opportunityid' primaryAttribute='opportunityid'><relations><relation entity='opportunity_competitors' fieldMapped='false' markComplete='false' navigation='competitorid' primaryAttribute='competitorid' /><relation entity='opportunity_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='opportunity_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='quote_customer_accounts' fieldMapped='false' markComplete='false' navigation='accountid' primaryAttribute='accountid' /><relation entity='quote_customer_contacts' fieldMapped='false' markComplete='false' navigation='contactid' primaryAttribute='contactid' /></relations></relation></relations></relation><relation entity='tas_af_gri_registration' fieldMapped='true' markComplete='false' navigation='new_cusotmerid' primaryAttribute='contactid' /></relations>"),
                new KeyValuePair<string, string>("incident_knowledgebaserecord", @"<relations entity='incidentresolution' fieldMapped='true' widgetMapped='true' markComplete='true'><relation entity='incident' fieldMapped='true' markComplete='false' navigation='incidentid' primaryAttribute='incidentid' /></relations>"),
                new KeyValuePair<string, string>("knowledgearticle_subjects", @"<relations entity='knowledgearticle' fieldMapped='true' widgetMapped='true' markComplete='false'><relation entity='knowledgebaserecord' fieldMapped='false' markComplete='false' navigation='objectid' primaryAttribute='knowledgearticleid'><relations><relation entity='incident' fieldMapped='false' markComplete='false' navigation='*_1' primaryAttribute='incidentid' /><relation entity='incidentresolution' fieldMapped='false' markComplete='false' navigation='*_1' primaryAttribute='incidentresolutionid' /></relations></relation><relation entity='knowledgebaserecord' fieldMapped='false' markComplete='false' navigation='objectid' primaryAttribute='knowledgearticleid'><relations><relation entity='incident' fieldMapped='false' markComplete='false' navigation='*_2' primaryAttribute='incidentid' /><relation entity='incidentresolution' fieldMapped='false' markComplete='false' navigation='*_2' primaryAttribute='incidentresolutionid' /></relations></relation></relations>"),
            };
            // New empty caches are passed for each entry, so metadata is fetched again for every
            // built-in setup. Mappings collected from these XML strings are discarded.
            foreach (var kvp in keyValueList)
            {
                // Each value is an old XML setup and goes through the same reader as old "conf-"
                // records, and only the entries that yield an object are added and saved.
                var oneViewConfig = GetOneOldViewConfig(kvp.Value, new Dictionary<string, AttributeMapping>(), new Dictionary<string, List<RelationshipMetadata>>(), new Dictionary<string, List<AttributeMetadata>>(), adminService);
                // Built-in setups whose relationships do not resolve in this organization are
                // skipped and not saved.
                if (oneViewConfig != null)
                {
                    entityOneViewConfigList.Add(oneViewConfig);
                    try
                    {
                        var entity = new Entity(CONFIG_ENTITY_NAME)
                        {
                            [ATTRIBUTE_KEY] = kvp.Key,
                            [ATTRIBUTE_VALUE] = kvp.Value
                        };
                        adminService.Create(entity);
                    }
                    catch { }
                }
            }
            // Built-in mapping list as JSON, in the same shape DataContractJsonSerializer produces
            // for List<ConfigMapping>. It is saved as-is under the mapping key.
            var mappingString =
                @"
[{""Attribute"":{""Detail"":""firstname"",""DetailType"":7,""EntityName"":""contact"",""Name"":""fullname"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""fullname"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""firstname"",""AttributeType"":7,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""emailaddress1"",""AttributeType"":15,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""telephone1"",""AttributeType"":15,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""contactid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""contact"",""Rows"":[{""ColumnId"":""fullname"",""Header"":""Full Name"",""Type"":14},{""ColumnId"":""firstname"",""Header"":""First Name"",""Type"":7},{""ColumnId"":""emailaddress1"",""Header"":""Email"",""Type"":15},{""ColumnId"":""telephone1"",""Header"":""Business Phone"",""Type"":15}],""Sort"":""\""contact\"".fullname"",""Type"":3,""View"":""Potential Customer View""}},{""Attribute"":{""Detail"":""emailaddress1"",""DetailType"":15,""EntityName"":""account"",""Name"":""name"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""name"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""emailaddress1"",""AttributeType"":15,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""telephone1"",""AttributeType"":15,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""accountid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""account"",""Rows"":[{""ColumnId"":""name"",""Header"":""Account Name"",""Type"":14},{""ColumnId"":""emailaddress1"",""Header"":""Email"",""Type"":15},{""ColumnId"":""telephone1"",""Header"":""Business Phone"",""Type"":15}],""Sort"":""\""account\"".name"",""Type"":3,""View"":""Potential Customer View""}},{""Attribute"":{""Detail"":""subjecttitle"",""DetailType"":15,""EntityName"":""subject"",""Name"":""title"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""title"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""subjecttitle"",""AttributeType"":15,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""subjectid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""subject"",""Rows"":[{""ColumnId"":""title"",""Header"":""Article Title"",""Type"":14},{""ColumnId"":""subjecttitle"",""Header"":""Subject"",""Type"":15}],""Sort"":""\""subject\"".title"",""Type"":3,""View"":""Knowledge Base Subject Articles""}},{""Attribute"":{""Detail"":""contact.fullname"",""DetailType"":14,""EntityName"":""incident"",""Name"":""title"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""title"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""fullname"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":""primarycontactid"",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""createdon"",""AttributeType"":21,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""incidentid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""incident"",""Rows"":[{""ColumnId"":""title"",""Header"":""Title"",""Type"":14},{""ColumnId"":""fullname"",""Header"":""Primary Contact"",""Type"":14},{""ColumnId"":""createdon"",""Header"":""Created On"",""Type"":21}],""Sort"":""\""incident\"".title"",""Type"":3,""View"":""Active Cases""}},{""Attribute"":{""Detail"":""a_f63ee206d2e9e5118019005056aa6b25.fullname"",""DetailType"":14,""EntityName"":""opportunity"",""Name"":""name"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""name"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""fullname"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""estimatedclosedate"",""AttributeType"":21,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""opportunityid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""opportunity"",""Rows"":[{""ColumnId"":""name"",""Header"":""Topic"",""Type"":14},{""ColumnId"":""fullname"",""Header"":""Contact"",""Type"":14},{""ColumnId"":""estimatedclosedate"",""Header"":""Est. Close Date"",""Type"":21}],""Sort"":""\""opportunity\"".name"",""Type"":3,""View"":""Closed Opportunities View""}},{""Attribute"":{""Detail"":""contact.fullname"",""DetailType"":14,""EntityName"":""opportunity"",""Name"":""name"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""name"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""fullname"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""estimatedclosedate"",""AttributeType"":21,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""opportunityid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""opportunity"",""Rows"":[{""ColumnId"":""name"",""Header"":""Topic"",""Type"":14},{""ColumnId"":""fullname"",""Header"":""Contact"",""Type"":14},{""ColumnId"":""estimatedclosedate"",""Header"":""Est. Close Date"",""Type"":21}],""Sort"":""\""opportunity\"".name"",""Type"":3,""View"":""Open Opportunities""}},{""Attribute"":{""Detail"":""contact.modifiedon"",""DetailType"":17,""EntityName"":""task"",""Name"":""subject"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""subject"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""modifiedon"",""AttributeType"":17,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":""modifiedonbehalfby"",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""description"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""targethistoryid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""task"",""Rows"":[{""ColumnId"":""subject"",""Header"":""Subject"",""Type"":14},{""ColumnId"":""modifiedon"",""Header"":""Last Updated By"",""Type"":17},{""ColumnId"":""description"",""Header"":""Description"",""Type"":14}],""Sort"":""\""task\"".modifiedon"",""Type"":3,""View"":""Marketing List Activities""}},{""Attribute"":{""Detail"":""subjecttitle"",""DetailType"":14,""EntityName"":""knowledgearticle"",""Name"":""title"",""NameType"":14},""ReadingPane"":{""Columns"":[{""Attribute"":""title"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":true,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""subjecttitle"",""AttributeType"":14,""Display"":true,""PageOffset"":-1,""Primary"":false,""RelationshipName"":""subject_knowledgearticles"",""Type"":null,""UsePSName"":false,""year"":null},{""Attribute"":""knowledgearticleid"",""AttributeType"":0,""Display"":false,""PageOffset"":-1,""Primary"":false,""RelationshipName"":"""",""Type"":null,""UsePSName"":false,""year"":null}],""EntityName"":""knowledgearticle"",""Rows"":[{""ColumnId"":""title"",""Header"":""Article Title"",""Type"":14},{""ColumnId"":""subjecttitle"",""Header"":""Subject"",""Type"":14}],""Sort"":""\""knowledgearticle\"".modifiedon"",""Type"":3,""View"":""Active Articles""}}]
";
            // The built-in list is parsed even when it will not be used.
            List<ConfigMapping> defaultMappingList = null;
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(mappingString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                defaultMappingList = serializer.ReadObject(stream) as List<ConfigMapping>;
            }
            // The defaults are applied only when the caller has no mappings at all, whether loaded
            // or migrated. Existing mappings are never mixed with the built-in ones.
            if (defaultMappingList != null && configMappingList.Count == 0)
            {
                configMappingList.AddRange(defaultMappingList);
                try
                {
                    var entity = new Entity(CONFIG_ENTITY_NAME)
                    {
                        [ATTRIBUTE_KEY] = CONFIG_MAPPING,
                        [ATTRIBUTE_VALUE] = mappingString
                    };
                    adminService.Create(entity);
                }
                catch { }
            }
        }
        /// <summary>
        /// Appends the given relationships to relationshipMetadataList and fills in display details
        /// for every entry of that list from one metadata request. The request covers all involved
        /// entities and, for one-to-many and many-to-one, the involved attributes. A null input
        /// adds nothing, but the request is still sent.
        /// </summary>
        private static void GetRelationshipMetadataList(IEnumerable<RelationshipMetadata> relationships, List<RelationshipMetadata> relationshipMetadataList, IOrganizationService adminService)
        {
            // Both dictionaries are used as sets of distinct names, and their values are unused.
            var entityNameHash = new Dictionary<string, string>();
            var attributeNameHash = new Dictionary<string, string>();
            if (relationships != null)
            {
                foreach (var relationship in relationships)
                {
                    relationshipMetadataList.Add(relationship);
                    // Many-to-many entries contribute both ends and the intersect entity. Their
                    // attributes are null at this point, so none are collected.
                    if (relationship.Type == RELATIONSHIP_TYPE_MANYTOMANY)
                    {
                        if (!entityNameHash.ContainsKey(relationship.Entity1))
                        {
                            entityNameHash.Add(relationship.Entity1, null);
                        }
                        if (!entityNameHash.ContainsKey(relationship.Entity2))
                        {
                            entityNameHash.Add(relationship.Entity2, null);
                        }
                        if (!entityNameHash.ContainsKey(relationship.IntersectEntity.LogicalName))
                        {
                            entityNameHash.Add(relationship.IntersectEntity.LogicalName, null);
                        }
                    }
                    else
                    {
                        // One-to-many and many-to-one entries contribute both entities and both
                        // attribute names. The attribute names are needed for the labels used
                        // below.
                        if (!entityNameHash.ContainsKey(relationship.Entity1))
                        {
                            entityNameHash.Add(relationship.Entity1, null);
                        }
                        if (!entityNameHash.ContainsKey(relationship.Entity2))
                        {
                            entityNameHash.Add(relationship.Entity2, null);
                        }
                        if (!attributeNameHash.ContainsKey(relationship.Attribute1))
                        {
                            attributeNameHash.Add(relationship.Attribute1, null);
                        }
                        if (!attributeNameHash.ContainsKey(relationship.Attribute2))
                        {
                            attributeNameHash.Add(relationship.Attribute2, null);
                        }
                    }
                }
            }

            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // One request covers every collected entity through an In condition. Entities that are
            // not found are missing from the response and end up as "Unknown" below.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, entityNameHash.Select(kvp => kvp.Key).ToArray()));

            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "DisplayName", "DisplayCollectionName", "LogicalName", "ObjectTypeCode", "IconSmallName", "IsActivity", "IsCustomEntity", "PrimaryIdAttribute", "SchemaName" }
            };

            var entityQuerySearch = new EntityQueryExpression
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };

            // Attributes are requested only when names were collected. The filter matches logical
            // names on every listed entity, so a name such as "accountid" comes back from each
            // entity that has it.
            if (attributeNameHash.Count > 0)
            {
                var attributeFilter = new MetadataFilterExpression(LogicalOperator.And);
                attributeFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, attributeNameHash.Select(kvp => kvp.Key).ToArray()));

                var attributeProperties = new MetadataPropertiesExpression
                {
                    AllProperties = false,
                    PropertyNames = { "DisplayName", "EntityLogicalName", "LogicalName" }
                };

                entityQuerySearch.AttributeQuery = new AttributeQueryExpression
                {
                    Criteria = attributeFilter,
                    Properties = attributeProperties
                };
                // "Attributes" must be in the entity properties for the filtered attributes to be
                // returned with each entity.
                entityProperties.PropertyNames.Add("Attributes");
            }

            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };

            var response = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
            if (response != null && response.EntityMetadata != null)
            {
                // Walks the whole output list, so entries that were already in it before this call
                // are processed again.
                foreach (var relationship in relationshipMetadataList)
                {
                    var entity1 = response.EntityMetadata.Where(e => e.LogicalName == relationship.Entity1).FirstOrDefault();
                    var entity2 = response.EntityMetadata.Where(e => e.LogicalName == relationship.Entity2).FirstOrDefault();
                    // One-to-many label is the child's plural name followed by the lookup's label.
                    // For example, "Contacts" and "Company Name" give "Contacts (Company Name)".
                    // An attribute not found gives "Contacts ()", because Format writes null as
                    // empty.
                    if (relationship.Type == RELATIONSHIP_TYPE_ONETOMANY)
                    {
                        if (entity2 == null)
                        {
                            relationship.DisplayName = "Unknown";
                        }
                        else
                        {
                            var collectionName = GetLocalizedLabel(entity2.DisplayCollectionName);
                            var attributeName = entity2.Attributes.Where(a => a.LogicalName == relationship.Attribute2).Select(a => GetLocalizedLabel(a.DisplayName)).FirstOrDefault();
                            relationship.DisplayName = string.Format("{0} ({1})", collectionName, attributeName);
                            relationship.ChildDisplayName = GetLocalizedLabel(entity2.DisplayName);
                            relationship.IconUrl = GetIconUrl(entity2);
                            relationship.IsActivity = entity2.IsActivity == true;
                        }
                    }
                    else if (relationship.Type == RELATIONSHIP_TYPE_MANYTOONE)
                    {
                        // Many-to-one label is the lookup's label on Entity1 followed by the
                        // target's name. For example, "Parent Account (Account)". A missing target
                        // gives "Unknown Entity", and a missing label gives "Unknown Attribute".
                        var childName = "Unknown Entity";
                        if (entity2 != null)
                        {
                            childName = GetLocalizedLabel(entity2.DisplayName);
                            relationship.ChildDisplayName = childName;
                            relationship.IconUrl = GetIconUrl(entity2);
                            relationship.IsActivity = entity2.IsActivity == true;
                        }
                        if (entity1 == null)
                        {
                            relationship.DisplayName = "Unknown";
                        }
                        else
                        {
                            var attributeName = entity1.Attributes.Where(a => a.LogicalName == relationship.Attribute1).Select(a => GetLocalizedLabel(a.DisplayName)).FirstOrDefault();
                            relationship.DisplayName = (attributeName ?? "Unknown Attribute") + " (" + childName + ")";
                        }
                    }
                    else if (relationship.Type == RELATIONSHIP_TYPE_MANYTOMANY)
                    {
                        // Many-to-many label is the other entity's plural name followed by the
                        // intersect entity's display name, or its schema name when the display
                        // name is blank. If the intersect entity is not found, the parentheses
                        // stay empty.
                        var childEntity = entity2;
                        if (childEntity == null)
                        {
                            relationship.DisplayName = "Unknown";
                        }
                        else
                        {
                            var collectionName = GetLocalizedLabel(childEntity.DisplayCollectionName);
                            var intersectName = "";
                            var intersectEntity = response.EntityMetadata.Where(e => e.LogicalName == relationship.IntersectEntity.LogicalName).FirstOrDefault();
                            if (intersectEntity != null)
                            {
                                intersectName = GetLocalizedLabel(intersectEntity.DisplayName);
                                if (string.IsNullOrWhiteSpace(intersectName))
                                {
                                    intersectName = intersectEntity.SchemaName;
                                }
                            }
                            relationship.DisplayName = collectionName + " (" + intersectName + ")";
                            relationship.ChildDisplayName = GetLocalizedLabel(childEntity.DisplayName);
                            relationship.IconUrl = GetIconUrl(childEntity);
                            relationship.IsActivity = childEntity.IsActivity == true;
                        }
                        // Many-to-many entries had null attributes. Each side's primary id
                        // attribute is filled in here, whether or not the display name could be
                        // built.
                        if (entity1 != null)
                            relationship.Attribute1 = entity1.PrimaryIdAttribute;
                        if (entity2 != null)
                            relationship.Attribute2 = entity2.PrimaryIdAttribute;
                    }
                }
            }
        }
        /// <summary>
        /// Flattens a RelatedEntity tree into the dictionary, one RelationshipMetadata per
        /// "SchemaName-Type" key. The first occurrence is kept and children are always visited.
        /// Null nodes are ignored.
        /// </summary>
        private static void RetrieveMetadata(RelatedEntity relatedEntity, Dictionary<string, RelationshipMetadata> metadataList)
        {
            if (relatedEntity != null)
            {
                if (!metadataList.ContainsKey(relatedEntity.SchemaName + "-" + relatedEntity.Type))
                {
                    metadataList.Add(relatedEntity.SchemaName + "-" + relatedEntity.Type, new RelationshipMetadata
                    {
                        Attribute1 = relatedEntity.Attribute1,
                        Attribute2 = relatedEntity.Attribute2,
                        Entity1 = relatedEntity.Entity1,
                        Entity2 = relatedEntity.Entity2,
                        IntersectEntity = relatedEntity.IntersectEntity,
                        SchemaName = relatedEntity.SchemaName,
                        Type = relatedEntity.Type
                    });
                }
                if (relatedEntity.Related != null)
                {
                    foreach (var child in relatedEntity.Related)
                    {
                        RetrieveMetadata(child, metadataList);
                    }
                }
            }
        }
        /// <summary>
        /// Appends the Entity2 of a node and then of all its descendants, in pre-order. Duplicates
        /// are kept; RetrieveOneViewConfig removes them before joining.
        /// </summary>
        private static void AddEntity(RelatedEntity relatedEntity, List<string> entityNames)
        {
            if (relatedEntity != null)
            {
                entityNames.Add(relatedEntity.Entity2);
                if (relatedEntity.Related != null)
                {
                    foreach (var child in relatedEntity.Related)
                    {
                        AddEntity(child, entityNames);
                    }
                }
            }
        }
        /// <summary>
        /// Collects the distinct Attribute1/Attribute2 names and the schema names of a whole
        /// RelatedEntity tree into the two dictionaries, which are used as sets.
        /// </summary>
        private static void GetAttributes(RelatedEntity relatedEntity, Dictionary<string, string> attributeList, Dictionary<string, string> schemaNameList)
        {
            if (relatedEntity != null)
            {
                if (!attributeList.ContainsKey(relatedEntity.Attribute1))
                {
                    attributeList.Add(relatedEntity.Attribute1, null);
                }
                if (!attributeList.ContainsKey(relatedEntity.Attribute2))
                {
                    attributeList.Add(relatedEntity.Attribute2, null);
                }
                if (!schemaNameList.ContainsKey(relatedEntity.SchemaName))
                {
                    schemaNameList.Add(relatedEntity.SchemaName, null);
                }
                if (relatedEntity.Related != null)
                {
                    foreach (var child in relatedEntity.Related)
                    {
                        GetAttributes(child, attributeList, schemaNameList);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the mapping list from the oldest record with the mapping key. The list is empty
        /// when no record or a blank value exists, and null when the JSON does not deserialize to
        /// the list type.
        /// </summary>
        private static void LoadConfig(IOrganizationService adminService, out List<ConfigMapping> configMappingList)
        {
            configMappingList = new List<ConfigMapping>();
            {
                var query = new QueryExpression
                {
                    EntityName = CONFIG_ENTITY_NAME,
                    ColumnSet = new ColumnSet(ATTRIBUTE_KEY, ATTRIBUTE_VALUE),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.Or,
                        Conditions =
                        {
                            new ConditionExpression(ATTRIBUTE_KEY, ConditionOperator.Equal, CONFIG_MAPPING)
                        }
                    },
                    Orders =
                    {
                        new OrderExpression(ATTRIBUTE_CREATEDON, OrderType.Ascending)
                    },
                    NoLock = true
                };
                var entities = adminService.RetrieveMultiple(query);
                var jsonString = "";
                if (entities != null && entities.Entities.Count > 0)
                {
                    jsonString = entities.Entities[0].GetAttributeValue<string>(ATTRIBUTE_VALUE);
                    if (!string.IsNullOrWhiteSpace(jsonString))
                    {
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
                        {
                            var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                            configMappingList = serializer.ReadObject(stream) as List<ConfigMapping>;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the setup of one entity and the mapping list in a single query. It returns the
        /// setup, which is null if absent, and splits the mappings into their attribute parts and
        /// reading pane parts.
        /// </summary>
        private static void RetrieveEntityConfig(string baseEntityName, IOrganizationService adminService,
            out EntityOneViewConfig entityOneViewConfig,
            out List<AttributeMapping> attributeMappingList,
            out List<TelriNia.Xrm.PowerPack.ReadingPane.ConfigEntity> readingPaneList)
        {
            entityOneViewConfig = null;
            attributeMappingList = new List<AttributeMapping>();
            readingPaneList = new List<TelriNia.Xrm.PowerPack.ReadingPane.ConfigEntity>();
            // For example, "account" gives the key "conf2-account". The In condition fetches this
            // key and the mapping key together.
            var configKey = CONFIG_PREFIX + baseEntityName;
            var query = new QueryExpression
            {
                EntityName = CONFIG_ENTITY_NAME,
                ColumnSet = new ColumnSet(ATTRIBUTE_KEY, ATTRIBUTE_VALUE),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression(ATTRIBUTE_KEY, ConditionOperator.In, new object[] { configKey, CONFIG_MAPPING })
                    }
                },
                Orders =
                {
                    new OrderExpression(ATTRIBUTE_CREATEDON, OrderType.Ascending)
                },
                NoLock = true
            };
            var configJson = "";
            var mappingJson = "";
            var entities = adminService.RetrieveMultiple(query);
            if (entities != null)
            {
                if (entities.Entities.Count != 0)
                {
                    // The loop overwrites the variables on each match, so with duplicate keys the
                    // newest record in createdon order wins. Records with other keys cannot appear
                    // because of the filter.
                    foreach (var entity in entities.Entities)
                    {
                        var key = entity.GetAttributeValue<string>(ATTRIBUTE_KEY);
                        if (key == configKey)
                        {
                            configJson = entity.GetAttributeValue<string>(ATTRIBUTE_VALUE);
                        }
                        else if (key == CONFIG_MAPPING)
                        {
                            mappingJson = entity.GetAttributeValue<string>(ATTRIBUTE_VALUE);
                        }
                    }
                }
                // entityOneViewConfig stays null when the setup record is missing or blank.
                if (!string.IsNullOrWhiteSpace(configJson))
                {
                    using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(configJson)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(EntityOneViewConfig));
                        entityOneViewConfig = serializer.ReadObject(stream) as EntityOneViewConfig;
                    }
                }
                if (!string.IsNullOrWhiteSpace(mappingJson))
                {
                    List<ConfigMapping> mappingList = null;
                    using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(mappingJson)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<ConfigMapping>));
                        mappingList = serializer.ReadObject(stream) as List<ConfigMapping>;
                    }
                    // Mappings are split into two lists, and null parts are skipped. The lists are
                    // therefore not index-aligned, and callers match entries by EntityName.
                    if (mappingList != null)
                    {
                        foreach (var mapping in mappingList)
                        {
                            if (mapping.Attribute != null)
                            {
                                attributeMappingList.Add(mapping.Attribute);
                            }
                            if (mapping.ReadingPane != null)
                            {
                                readingPaneList.Add(mapping.ReadingPane);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Requests metadata for the named entities together with their state attribute and its
        /// option set. GetState needs these. The attribute filter keeps all other attributes out of
        /// the response.
        /// </summary>
        private static RetrieveMetadataChangesResponse GetEntityMetadataByNameList(List<string> entityList, IOrganizationService adminService)
        {
            var globalAttributeFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Only attributes of type State are returned, so each entity's Attributes contains at
            // most its state field.
            globalAttributeFilter.Conditions.Add(new MetadataConditionExpression("AttributeType", MetadataConditionOperator.Equals, AttributeTypeCode.State));
            var globalAttributeProperties = new MetadataPropertiesExpression
            {
                AllProperties = false
            };
            // OptionSet must be requested, or GetState finds no options.
            globalAttributeProperties.PropertyNames.AddRange("IsIntersect", "AttributeType", "OptionSet");
            var globalAttributeQuery = new AttributeQueryExpression
            {
                Criteria = globalAttributeFilter,
                Properties = globalAttributeProperties
            };

            var filter = new MetadataFilterExpression(LogicalOperator.And);
            filter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, entityList.ToArray()));

            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "Attributes", "LogicalName", "DisplayName", "ObjectTypeCode", "PrimaryIdAttribute", "IconSmallName", "IsActivity", "IsCustomEntity" }
            };

            var entityQuerySearch = new EntityQueryExpression
            {
                AttributeQuery = globalAttributeQuery,
                Criteria = filter,
                Properties = entityProperties
            };

            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };

            return adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
        }
        /// <summary>
        /// Requests, in one call, every customizable entity with its customizable attributes and
        /// relationships. It returns the raw response, which is null for a response of another
        /// type.
        /// </summary>
        private static RetrieveMetadataChangesResponse RetrieveAllMetadata(IOrganizationService adminService)
        {
            var attributeFilter = new MetadataFilterExpression(LogicalOperator.And);
            attributeFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));
            var attributeProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "AttributeType", "DisplayName", "LogicalName" }
            };
            var attributeQuery = new AttributeQueryExpression
            {
                Criteria = attributeFilter,
                Properties = attributeProperties
            };

            var relationshipFilter = new MetadataFilterExpression(LogicalOperator.And);
            relationshipFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));
            var relationshipProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "SchemaName", "ReferencedEntity", "ReferencedAttribute", "ReferencingEntity", "ReferencingAttribute", "Entity1LogicalName", "Entity1IntersectAttribute", "Entity2LogicalName", "Entity2IntersectAttribute", "IntersectEntityName" }
            };
            var relationshipQuery = new RelationshipQueryExpression
            {
                Criteria = relationshipFilter,
                Properties = relationshipProperties
            };

            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("iscustomizable", MetadataConditionOperator.Equals, true));
            var entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false,
                PropertyNames = { "Attributes", "LogicalName", "DisplayName", "DisplayCollectionName", "ObjectTypeCode", "PrimaryIdAttribute", "IconSmallName", "IsActivity", "IsCustomEntity", "ManyToOneRelationships", "ManyToManyRelationships", "OneToManyRelationships" }
            };

            var entityQuerySearch = new EntityQueryExpression
            {
                AttributeQuery = attributeQuery,
                RelationshipQuery = relationshipQuery,
                Criteria = entityFilter,
                Properties = entityProperties
            };

            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQuerySearch
            };

            return adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
        }
        /// <summary>
        /// Returns the label in the calling user's language, or an empty string when the label or
        /// its user-localized part is missing. It never returns null.
        /// </summary>
        private static string GetLocalizedLabel(Label label)
        {
            if (label != null && label.UserLocalizedLabel != null && label.UserLocalizedLabel.Label != null)
            {
                return label.UserLocalizedLabel.Label;
            }
            return "";
        }
        /// <summary>
        /// Picks an icon path in this order: the fixed path for transactioncurrency, then the
        /// entity's IconSmallName under /WebResources/, then the standard icon for a system entity
        /// with a positive ObjectTypeCode, and finally a generic SVG. For example, a system entity
        /// with type code 2 and no IconSmallName gives "/_imgs/ico_16_2.gif".
        /// </summary>
        private static string GetIconUrl(Microsoft.Xrm.Sdk.Metadata.EntityMetadata md)
        {
            string iconUrl = null;
            switch (md.LogicalName)
            {
                case "transactioncurrency":
                    iconUrl = TRANSACTIONCURRENCY_ICON_URL;
                    break;
                default:
                    break;
            }
            if (iconUrl == null)
            {
                if (!string.IsNullOrWhiteSpace(md.IconSmallName))
                {
                    iconUrl = "/WebResources/" + md.IconSmallName;
                }
                else if (md.IsCustomEntity == false && md.ObjectTypeCode > 0)
                {
                    iconUrl = "/_imgs/ico_16_" + md.ObjectTypeCode + ".gif";
                }
                else
                {
                    iconUrl = "/_imgs/svg_2.svg";
                }
            }
            return iconUrl;
        }
        /// <summary>
        /// Lists the options of the entity's first State-type attribute as Option entries with
        /// localized label and value. A null value becomes -1. The list is empty when the metadata
        /// has no attributes, no state attribute or no options.
        /// </summary>
        private static List<Option> GetState(Microsoft.Xrm.Sdk.Metadata.EntityMetadata md)
        {
            var stateCodes = new List<Option>();
            if (md.Attributes != null)
            {
                var stateCodeAttribute = md.Attributes.Where((a) => a.AttributeType == AttributeTypeCode.State).FirstOrDefault();
                if (stateCodeAttribute != null)
                {
                    // The cast gives null for an attribute that is not StateAttributeMetadata, and
                    // the list then stays empty.
                    var stateCodeOptions = stateCodeAttribute as StateAttributeMetadata;
                    if (stateCodeOptions != null && stateCodeOptions.OptionSet != null && stateCodeOptions.OptionSet.Options != null)
                    {
                        stateCodes = stateCodeOptions.OptionSet.Options.Select((c) => new Option
                        {
                            Label = GetLocalizedLabel(c.Label),
                            Value = c.Value == null ? -1 : (int)c.Value,

                        }).ToList();
                    }
                }
            }
            return stateCodes;
        }
    }
}
