/*
 * Serves the grid's client-side requests. Execute reads a prefix from the parameter string and
 * runs metadata queries, loads or saves the stored configuration, or builds a per-user
 * configuration. Each step writes private fields that back the serialized properties. The shared
 * state is _setup: RetrieveConfig loads it, CheckUserPermissions trims it and sets privilege
 * flags, GetViews attaches views to it, and in the related-entity path ParseEntityList replaces
 * it. Order matters because later steps read what earlier ones wrote. Stored JSON lives in
 * configuration records named "Configuration" and "ActivityConfiguration", which are created from
 * built-in defaults when missing. Failures become ErrorMessage, and the object is serialized to
 * the returned string either way.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search;
using TelriNia.Xrm.PowerPack.Registration;
using Relationship = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search.Relationship;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config
{

    /// <summary>
    /// Every property is a [DataMember] whose setter discards the value, so state can only change
    /// through the private backing fields. Execute fills those fields and then calls ToJSONString,
    /// inherited from DrariVan, to produce the response.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Stays false unless the whole branch chosen in Execute finishes without an exception.
        /// </summary>
        private bool _success = false;
        [DataMember]
        public bool Success { get { return _success; } set { } }

        /// <summary>
        /// Entities valid for Advanced Find, filled by RetrieveEntities for the "entities" and
        /// "configANDentities" requests; otherwise left null.
        /// </summary>
        private List<EntityMetadata> _entities;
        [DataMember]
        public List<EntityMetadata> Entities { get { return _entities; } set { } }

        /// <summary>
        /// Activity entities, filled by RetrieveActivities for the "activities" and
        /// "configANDentities" requests.
        /// </summary>
        private List<EntityMetadata> _activities;
        [DataMember]
        public List<EntityMetadata> Activities { get { return _activities; } set { } }

        /// <summary>
        /// Empty on success. After a caught exception it holds "ERROR: " plus the exception text.
        /// RetrieveAttributes also sets it, without throwing, when no entity matches, so Success
        /// can be true while this is non-empty.
        /// </summary>
        private string _errorMessage = "";
        [DataMember]
        public string ErrorMessage { get { return _errorMessage; } set { } }

        /// <summary>
        /// Assigned only when RetrieveAttributes finds the entity; it stays null when the name
        /// matches nothing.
        /// </summary>
        private List<AttributeMetadata> _attributes;
        [DataMember]
        public List<AttributeMetadata> Attributes { get { return _attributes; } set { } }

        /// <summary>
        /// The working list of configured grid entities. RetrieveConfig loads it from stored JSON
        /// or the default. In the "config:" path it is then trimmed by permissions, given views,
        /// and possibly replaced by one entry per relationship.
        /// </summary>
        private List<ConfigEntity> _setup;
        [DataMember]
        public List<ConfigEntity> Setup { get { return _setup; } set { } }

        /// <summary>
        /// Activity entities chosen in the stored "ActivityConfiguration" record, or the built-in
        /// default list when none is stored.
        /// </summary>
        private List<EntityMetadata> _activitySetup;
        [DataMember]
        public List<EntityMetadata> ActivitySetup { get { return _activitySetup; } set { } }

        /// <summary>
        /// The user's paging limit from the usersettings row, or 50 when no row is found.
        /// </summary>
        private int _pageSize;
        [DataMember]
        public int PageSize { get { return _pageSize; } set { } }

        /// <summary>
        /// This and the following locale fields are copied from usersettings columns of matching
        /// names by GetUserSettings. Integer columns missing from the row read as 0, and string
        /// columns as null.
        /// </summary>
        private int _currencyDecimalPrecision;
        [DataMember]
        public int CurrencyDecimalPrecision { get { return _currencyDecimalPrecision; } set { } }

        private string _currencySymbol;
        [DataMember]
        public string CurrencySymbol { get { return _currencySymbol; } set { } }

        private string _decimalSymbol;
        [DataMember]
        public string DecimalSymbol { get { return _decimalSymbol; } set { } }

        private string _numberSeparator;
        [DataMember]
        public string NumberSeparator { get { return _numberSeparator; } set { } }

        private string _numberGroupFormat;
        [DataMember]
        public string NumberGroupFormat { get { return _numberGroupFormat; } set { } }

        private string _dateFormatString;
        [DataMember]
        public string DateFormatString { get { return _dateFormatString; } set { } }

        private string _dateSeparator;
        [DataMember]
        public string DateSeparator { get { return _dateSeparator; } set { } }

        /// <summary>
        /// Copied as the raw integer from the negativeformatcode column; it is not translated here.
        /// </summary>
        private int _negativeFormatCode;
        [DataMember]
        public int NegativeFormatCode { get { return _negativeFormatCode; } set { } }

        private string _timeFormatString;
        [DataMember]
        public string TimeFormatString { get { return _timeFormatString; } set { } }

        private string _timeSeparator;
        [DataMember]
        public string TimeSeparator { get { return _timeSeparator; } set { } }

        /// <summary>
        /// String form of the user id resolved in the "config:" branch, either parsed from the
        /// request or taken from the plugin context.
        /// </summary>
        private string _userId;
        [DataMember]
        public string UserId { get { return _userId; } set { } }

        /// <summary>
        /// One-to-many relationships from the selected entity to configured entities, built by
        /// GetEntityRelationships and consumed by ParseEntityList.
        /// </summary>
        private List<Relationship> _entityRelationships;
        [DataMember]
        public List<Relationship> EntityRelationships { get { return _entityRelationships; } set { } }

        /// <summary>
        /// Main Execute function called by javascript. Examines strParams to see what calls are needed.
        /// </summary>
        /// <param name="strParams">Passed from the client side.</param>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="svc">Organization Service.</param>
        /// <returns>Serialization of the ConfigExtension class.</returns>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Everything, including the service lookup, runs inside this try, so the caller always
            // gets a JSON string rather than an exception.
            try
            {
                
                // The context is only used as a fallback source for the user id when the "config:"
                // request does not carry one.
                IPluginExecutionContext context = (IPluginExecutionContext)
                    pvdr.GetService(typeof(IPluginExecutionContext));

                // "configANDentities" loads what the configuration screen needs: all entities, all
                // activities and the stored configuration. Its prefix differs from "config:" at
                // index 6, so the two branches never overlap.
                if (strParams.StartsWith("configANDentities"))
                {
                    // Fresh empty lists are set first, so if RetrieveConfig throws before
                    // assigning, the response carries empty lists rather than stale or null ones.
                    _setup = new List<ConfigEntity>();
                    _activitySetup = new List<EntityMetadata>();

                    // These three calls are independent of each other; each writes only its own
                    // field.
                    RetrieveEntities(pvdr);
                    RetrieveActivities(pvdr);
                    RetrieveConfig(pvdr);
                }
                else if (strParams.StartsWith("config:"))
                {
                    #region License Registration Confirmation 
                    // Runs before any configuration is read. It passes the entity, name field,
                    // value field and the "License" record name, plus "PG". If it throws, the
                    // catch below reports the error and no data is returned.
                    LicenseKeyStatus.ConfirmRegistration(
                        new ConfigEntityInfo { EntityName = "popg_powergridconfiguration", NameField = "popg_name", ValueField = "popg_value", NameFieldValue = "License" }, "PG",
                        pvdr);
                    #endregion
                    //Get User Id
                    Guid userId = Guid.Empty;
                    // Expected layout: 7 characters of "config:", one character at index 7, a
                    // 36-character hyphenated GUID at indexes 8 to 43, one character at index 44,
                    // then the entity name from index 45. For example,
                    // "config:{11111111-2222-3333-4444-555555555555}account" yields that GUID and
                    // "account". A bare "config:" leaves Substring(7) empty and falls back to the
                    // context user.
                    if (!String.IsNullOrEmpty(strParams.Substring(7)))
                    {
                        // If the string is shorter than 44 characters, Substring throws
                        // ArgumentOutOfRangeException. If the 36 characters are not a valid GUID,
                        // the constructor throws FormatException. Either way the catch reports it.
                        userId = new Guid(strParams.Substring(8, 36));
                    }
                    else
                    {
                        // No GUID in the request, so the calling user from the plugin context is
                        // used.
                        userId = context.UserId;
                    }
                    _userId = userId.ToString();

                    _setup = new List<ConfigEntity>();
                    _activitySetup = new List<EntityMetadata>();
                    // RetrieveConfig must come first because the next three calls all read _setup.
                    // Trimming by permissions before GetViews means views are only queried for
                    // entities the user can read.
                    RetrieveConfig(pvdr);
                    // Removes entries the user cannot read and sets Create, Write and Delete
                    // flags. It also fills EntityDisplay from entity metadata.
                    CheckUserPermissions(pvdr, userId);
                    // Uses svc as passed in by the caller, while the other helpers create their
                    // own service from the factory with a null user id.
                    GetViews(svc, userId);
                    // Fills the paging and locale fields sent with the configuration.
                    GetUserSettings(pvdr, userId);

                    //Everything after the user id is the selected entity.
                    string entityList = strParams.Length > 45 ? strParams.Substring(45) : "";

                    // A non-empty value means the grid shows records related to this selected
                    // entity rather than the plain configured list.
                    if (entityList != "" && entityList != null)
                    {

                        //Get related entity Relationships
                        GetEntityRelationships(pvdr, entityList);

                        // The result replaces _setup completely. An entity with two lookups to the
                        // selected entity now appears twice, once per lookup field, and configured
                        // entities with no such relationship drop out.
                        List<ConfigEntity> relEntities = ParseEntityList(pvdr, entityList);
                        _setup = relEntities;

                        // Passes _setup itself as the list, so the display names are written onto
                        // the entries that will be returned.
                        PopulateFieldDisplayNames(pvdr, _setup, entityList); 

                        foreach (ConfigEntity ec in _setup)
                        {
                            // Builds the label from the plural name and the lookup field label.
                            // For example, plural "Contacts" and field "Company Name" give
                            // "Contacts (Company Name)", which tells apart two entries for the
                            // same entity.
                            ec.EntityDisplay = ec.EntityPluralName + " (" + ec.RelatedFieldDisplay + ")";
                        }                        
                    }      

                    // Runs in both cases, so the plain configured list is also returned ordered by
                    // its display label. List.Sort does not keep the relative order of equal
                    // labels.
                    _setup.Sort((x, y) => x.EntityDisplay.CompareTo(y.EntityDisplay));
                }
                else if (strParams.StartsWith("entities"))
                {
                    // Only _entities is filled, and no stored configuration is read or created.
                    RetrieveEntities(pvdr);
                }
                else if (strParams.StartsWith("activities"))
                {
                    RetrieveActivities(pvdr);
                }
                else if (strParams.StartsWith("attributes:"))
                {
                    // "attributes:" is 11 characters, so the remainder is the entity's logical
                    // name, e.g. "attributes:account" gives "account".
                    string entityName = strParams.Substring(11);
                    if (entityName != "")
                    {
                        RetrieveAttributes(pvdr, entityName);
                    }
                    else
                    {
                        // An empty name fails the request so the caller sees Success false with
                        // this exception in ErrorMessage.
                        throw new ArgumentNullException("attributes");
                    }
                }
                else if (strParams.StartsWith("saveConfig:"))
                {
                    //11 characters represent above in parameter, everything after is the actual config.
                    string config = strParams.Substring(11);
                    // "saveConfig:" is also 11 characters. The remainder must be the JSON of a
                    // CombinedConfig, holding both the entity and activity setups.
                    if (config != "")
                    {
                        SaveConfig(pvdr, config);
                    }
                    else
                    {
                        throw new ArgumentNullException("save config");
                    }
                }
                else
                {
                    // Any unrecognised prefix fails the request the same way.
                    throw new ArgumentNullException("parameters");
                }
                // Reached only when the chosen branch has finished; an exception skips this line
                // and leaves Success false.
                _success = true;

            }
            catch (Exception e)
            {
                // Exception.ToString includes the exception type, message and stack trace, not
                // just the message.
                _errorMessage = "ERROR: " + e.ToString();
            }
            // Serialization happens after both success and failure, so the client always receives
            // the current field values.
            string json = ToJSONString();
            return json;
        }

        /// <summary>
        /// Retrieves list of entities with basic information.
        /// </summary>
        /// <param name="pvdr">Service Provider.</param>
        private void RetrieveEntities(IServiceProvider pvdr)
        {
            // Each helper builds its own organization service from the plugin's factory, passing a
            // null user id rather than the requesting user's.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            List<EntityMetadata> list = new List<EntityMetadata>();

            // Only entities marked valid for Advanced Find are returned by the metadata query.
            MetadataFilterExpression entityFilterBasic = new MetadataFilterExpression(LogicalOperator.And);
            entityFilterBasic.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind", MetadataConditionOperator.Equals, true));
            // Define the query expression and write clause.
            MetadataPropertiesExpression properties = new MetadataPropertiesExpression { AllProperties = false };
            // Limiting the properties keeps the metadata response small. Properties not listed
            // come back unset on the returned objects, so only these six are read below.
            properties.PropertyNames.AddRange("DisplayName", "LogicalName", "OwnershipType", "IconSmallName", "ObjectTypeCode", "IsCustomEntity");
            EntityQueryExpression entityQueryBasic = new EntityQueryExpression() { Criteria = entityFilterBasic, Properties = properties };

            //Retreive the data and pass in to client
            RetrieveMetadataChangesRequest request = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryBasic
            };

            // RetrieveMetadataChangesRequest is used with a query and no client version stamp, so
            // it returns the full matching set.
            RetrieveMetadataChangesResponse resp = (RetrieveMetadataChangesResponse)service.
                Execute(request);

            // Each SDK metadata object is reduced to the lighter EntityMetadata carrying a display
            // name, logical name, type code and icon URL.
            foreach (var em in resp.EntityMetadata)
            {
                EntityMetadata tEM = new EntityMetadata();
                
                // The user-language label can be null when the entity has no label in that
                // language; DisplayName is then left unset instead of failing.
                if (em.DisplayName.UserLocalizedLabel != null)
                    tEM.DisplayName = em.DisplayName.UserLocalizedLabel.Label;
                tEM.LogicalName = em.LogicalName;
                // ObjectTypeCode is a nullable integer on the SDK object; the cast reads its
                // value.
                tEM.TypeCode =(int) em.ObjectTypeCode;
                // Icon choice, in order: an IconSmallName web resource, then a built-in image
                // named after the type code for system entities, then one fixed fallback image.
                // For example, IconSmallName "new_/icons/x.png" gives
                // "/WebResources/new_/icons/x.png", and a non-custom entity with type code 2 gives
                // "/_imgs/ico_16_2.gif".
                if (!String.IsNullOrWhiteSpace(em.IconSmallName))
                {
                    tEM.IconUrl = "/WebResources/" + em.IconSmallName;
                }
                else
                {
                    if (em.IsCustomEntity.HasValue && !em.IsCustomEntity.Value && em.ObjectTypeCode > 0)
                    {
                        tEM.IconUrl = "/_imgs/ico_16_" + em.ObjectTypeCode + ".gif";
                    }
                    else
                        tEM.IconUrl = "/_imgs/ico_16_4700_d.gif";
                }

                // The recurring appointment master entity is left out of the selectable list even
                // though it passes the filter.
                if (em.LogicalName.ToString() != "recurringappointmentmaster")
                {                
                        list.Add(tEM);                    
                }
            }
            // The field is assigned only after the loop completes, so an exception part-way leaves
            // the previous value in place.
            _entities = list;
        }

        /// <summary>
        /// Gets Relationship metadata for entity to be displayed on grid.
        /// </summary>
        /// <param name="pvdr">Service Provider.</param>
        /// <param name="relEntity">Entity name for entity we're going to display subgrid.</param>
        private void GetEntityRelationships(IServiceProvider pvdr, string relEntity)
        {
            // Service for metadata queries, created with a null user id like the other helpers.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            //Get related entities so we can exclude
            string[] relatedEntities = _setup.Where(i => !i.DisableSubGrid).Select(i => i.EntityName).ToArray();

            // The relationship filter keeps one-to-many relationships whose "one" side is the
            // selected entity and whose "many" side is an allowed configured entity.
            MetadataFilterExpression selectedEntityFilterCriteria = new MetadataFilterExpression(LogicalOperator.And);
            selectedEntityFilterCriteria.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind",
                MetadataConditionOperator.Equals, true));

            //Entity to display Relationships for
            selectedEntityFilterCriteria.Conditions.Add(new MetadataConditionExpression("ReferencedEntity",
                MetadataConditionOperator.Equals, relEntity));
            //Entities already being displayed
            selectedEntityFilterCriteria.Conditions.Add(new MetadataConditionExpression("ReferencingEntity",
                MetadataConditionOperator.In, relatedEntities));

            // AllProperties is true, so every relationship property is returned, including the
            // attribute names read below.
            MetadataPropertiesExpression selectedEntityProperties = new MetadataPropertiesExpression();
            selectedEntityProperties.AllProperties = true;
            selectedEntityProperties.PropertyNames.AddRange("SchemaName", "ReferencedAttribute", "ReferencedEntity", "ReferencingAttribute", "ReferencingEntity");

            RelationshipQueryExpression relQuery = new RelationshipQueryExpression
            {
                Criteria = selectedEntityFilterCriteria,
                Properties = selectedEntityProperties
            };

            //Get Related Entities Filter
            MetadataFilterExpression entityFilterCriteria = new MetadataFilterExpression(LogicalOperator.Or);
            // The entity filter is an Or, so an entity matches if any one condition holds.
            // Relationships are still read only from entities whose list contains the selected
            // entity as the referenced side, which the loop below checks.
            entityFilterCriteria.Conditions.Add(new MetadataConditionExpression("LogicalName",
                MetadataConditionOperator.Equals, relEntity));
            entityFilterCriteria.Conditions.Add(new MetadataConditionExpression("LogicalName",
                MetadataConditionOperator.In, relatedEntities));
            entityFilterCriteria.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind",
                MetadataConditionOperator.Equals, true));

            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression();
            entityProperties.AllProperties = false;
            // One-to-many relationships are requested so the selected entity's outgoing
            // relationships are available. The collection name supplies plural labels for the
            // referencing entities.
            entityProperties.PropertyNames.AddRange("OneToManyRelationships", "DisplayCollectionName");


            EntityQueryExpression entityQuery = new EntityQueryExpression
            {
                RelationshipQuery = relQuery,
                Criteria = entityFilterCriteria,
                Properties = entityProperties
            };

            RetrieveMetadataChangesRequest retrieveRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQuery
            };

            // The result is cast with "as", so any other response type becomes null.
            RetrieveMetadataChangesResponse resp = service.Execute(retrieveRequest)
                as RetrieveMetadataChangesResponse;
            // Rebuilt on every call so relationships from an earlier request never leak into this
            // one.
            _entityRelationships = new List<Relationship>();
            foreach (var em in resp.EntityMetadata)
            {
                // A one-to-many relationship is listed on its referenced entity. Checking
                // ReferencedEntity keeps only those starting from the selected entity, one
                // Relationship per lookup attribute.
                for (int i = 0; i < em.OneToManyRelationships.Length; i++)
                {
                    if (em.OneToManyRelationships[i].ReferencedEntity == relEntity)
                    {
                        Relationship rel = new Relationship();
                        // The metadata values are already strings; ToString just copies them into
                        // the lighter Relationship type.
                        rel.ReferencedAttribute = em.OneToManyRelationships[i].ReferencedAttribute.ToString();
                        rel.ReferencedEntity = em.OneToManyRelationships[i].ReferencedEntity.ToString();
                        rel.ReferencingAttribute = em.OneToManyRelationships[i].ReferencingAttribute.ToString();
                        rel.ReferencingEntity = em.OneToManyRelationships[i].ReferencingEntity.ToString();
                        _entityRelationships.Add(rel);
                    }
                }
            }

            //Get the plural name for each referencing entity.
            foreach (Relationship rel in _entityRelationships)
            {
                // Matches each relationship to its referencing entity's metadata to take the
                // plural label. The name stays unset when that entity has no label in the user's
                // language.
                foreach (var em in resp.EntityMetadata)
                {
                    if (rel.ReferencingEntity == em.LogicalName && em.DisplayCollectionName.UserLocalizedLabel != null)
                    {
                        rel.EntityPluralName = em.DisplayCollectionName.UserLocalizedLabel.Label;
                    }
                }
            }
        }

        /// <summary>
        /// Populates display names for the relation and possibly Fields.
        /// </summary>
        /// <param name="pvdr">Service Provider.</param>
        /// <param name="rel">List of ConfigEntity objects.</param>
        /// <param name="relEntity">Name of the selected entity.</param>
        private void PopulateFieldDisplayNames(IServiceProvider pvdr, List<ConfigEntity> rel, string relEntity)
        {
            // Service for the display-name metadata query.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                           pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            //Get a collection of all referencing entities as well as their fields.
            Dictionary<string, string> refEntities = new Dictionary<string, string>();
            // Both dictionaries are used only as sets of distinct keys; their values stay null.
            Dictionary<string, string> refFields = new Dictionary<string, string>();

            // The selected entity is added first. Dictionary.Add throws on a duplicate key, which
            // is why the loop checks ContainsKey before each add.
            refEntities.Add(relEntity, null);

            foreach (ConfigEntity ce in rel)
            {
                // Several entries can share an entity name after ParseEntityList, so duplicates
                // are skipped here.
                if (!refEntities.ContainsKey(ce.EntityName))
                {
                    refEntities.Add(ce.EntityName, null);
                }
                // Likewise, several entries can point at the same lookup field name; it is queried
                // once.
                if (!refFields.ContainsKey(ce.RelatedFieldName))
                {
                    refFields.Add(ce.RelatedFieldName, null);
                }
            }

            //Get the names of the referencing attributes for the selected entity.
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Restricts the metadata query to the selected entity and every configured referencing
            // entity.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, refEntities.Select(i => i.Key).ToArray()));

            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression();
            entityProperties.AllProperties = false;
            // Only labels and names are needed from the entities themselves.
            entityProperties.PropertyNames.AddRange("DisplayName", "LogicalName");

            EntityQueryExpression entityQuery = new EntityQueryExpression();
            entityQuery.Criteria = entityFilter;
            entityQuery.Properties = entityProperties;

            //Get Display Names for Attributes as well IF there are any (this should pretty much always be the case for well setup systems).
            if (refFields.Count > 0)
            {
                //Get referenced attribute names
                MetadataFilterExpression attributeFilter = new MetadataFilterExpression(LogicalOperator.And);
                // Filters attributes by logical name across every entity in the query, so a field
                // name present on several of those entities is returned once per entity.
                attributeFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, refFields.Select(i => i.Key).ToArray()));

                MetadataPropertiesExpression attributeProperties = new MetadataPropertiesExpression();
                attributeProperties.AllProperties = false;
                attributeProperties.PropertyNames.AddRange("DisplayName");

                AttributeQueryExpression attributeQuery = new AttributeQueryExpression();
                attributeQuery.Criteria = attributeFilter;
                attributeQuery.Properties = attributeProperties;
                entityQuery.AttributeQuery = attributeQuery;

                // Attributes must be in the entity property list, or the attribute query's results
                // are not returned on each entity.
                entityProperties.PropertyNames.Add("Attributes");
            }

            //Retreive the data and pass in to client
            RetrieveMetadataChangesRequest request = new RetrieveMetadataChangesRequest()
            {
                Query = entityQuery
            };

            // One metadata round trip returns the entities together with the matching lookup
            // attributes.
            var resp = service.Execute(request)
                as RetrieveMetadataChangesResponse;


            // Iterates _setup, which is the same list Execute passed in as rel.
            foreach (ConfigEntity ce in _setup)
            {

                foreach (var em in resp.EntityMetadata)
                {
                    // Matching is by attribute logical name only. When several returned entities
                    // carry an attribute of that name, the label from the last one in the response
                    // is the one kept.
                    for (int i = 0; i < em.Attributes.Length; i++)
                    {
                        if (ce.RelatedFieldName == em.Attributes[i].LogicalName)
                        {
                            // Sets the label used later to build each entry's EntityDisplay in
                            // Execute.
                            ce.RelatedFieldDisplay = em.Attributes[i].DisplayName.UserLocalizedLabel.Label;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ConfigEntity for each relationship whose referencing entity is configured.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="relEntity">relation entity name.</param>
        /// <returns>List of ConfigEntity objects.</returns>
        private List<ConfigEntity> ParseEntityList(IServiceProvider pvdr, string relEntity)
        {
            // Builds new entries instead of changing _setup, because _setup is still being
            // enumerated in the inner loop.
            List<ConfigEntity> relEntities = new List<ConfigEntity>();

            // Produces one entry per matching (relationship, configured entity) pair. For example,
            // two lookups from contact to account yield two contact entries that differ in
            // RelatedFieldName.
            foreach (Relationship refRel in _entityRelationships)
            {
                foreach (ConfigEntity ce in _setup)
                {
                    if (ce.EntityName == refRel.ReferencingEntity)
                    {
                        // Each copy starts from the configured entry's settings, including
                        // privileges and views. Views is a list reference, so copies of the same
                        // entity share one list.
                        ConfigEntity rel = new ConfigEntity();
                        rel.CreatePrivilege = ce.CreatePrivilege;
                        rel.DeletePrivilege = ce.DeletePrivilege;
                        rel.DisableEditing = ce.DisableEditing;
                        rel.DisablePrimaryGrid = ce.DisablePrimaryGrid;
                        rel.DisableSubGrid = ce.DisableSubGrid;
                        rel.EntityDisplay = ce.EntityDisplay;
                        rel.EntityName = ce.EntityName;
                        rel.EntityPluralName = ce.EntityPluralName;
                        rel.IconUrl = ce.IconUrl;
                        rel.ReadingPane = ce.ReadingPane;
                        rel.ReadOnlyFields = ce.ReadOnlyFields;
                        rel.RelatedFieldDisplay = ce.RelatedFieldDisplay;
                        rel.RelatedFieldName = ce.RelatedFieldName;
                        rel.TypeCode = ce.TypeCode;
                        rel.Views = ce.Views;
                        rel.WritePrivilege = ce.WritePrivilege;
                        // The relationship's plural label and lookup attribute replace the values
                        // taken from the configured entry; only these two fields set by this copy
                        // differ between copies.
                        rel.EntityPluralName = refRel.EntityPluralName;
                        rel.RelatedFieldName = refRel.ReferencingAttribute;

                        relEntities.Add(rel);
                    }
                }
            }
            // The caller assigns this list to _setup, replacing the unrelated entries.
            return relEntities;
        }

        /// <summary>
        /// Gets Activity entities as EntityMetadata for display in config screen. Only needs known basic information.
        /// </summary>
        /// <param name="pvdr">Service Provider.</param>
        private void RetrieveActivities(IServiceProvider pvdr)
        {
            // Service for the activity metadata query.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            List<EntityMetadata> activities = new List<EntityMetadata>();
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Both conditions must hold: valid for Advanced Find and flagged as an activity.
            entityFilter.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind", MetadataConditionOperator.Equals, true));
            entityFilter.Conditions.Add(new MetadataConditionExpression("IsActivity", MetadataConditionOperator.Equals, true));
            // Define the query expression and write clause.

            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            // Only these properties are requested; the others come back unset.
            entityProperties.PropertyNames.AddRange("DisplayName", "LogicalName", "IconSmallName", "IsActivity", "ObjectTypeCode", "IsCustomEntity");
            EntityQueryExpression entityQuery = new EntityQueryExpression() {Criteria = entityFilter, Properties = entityProperties };

            //Retreive the data and pass in to client
            RetrieveMetadataChangesRequest request = new RetrieveMetadataChangesRequest()
            {
                Query = entityQuery
            };

            RetrieveMetadataChangesResponse resp = (RetrieveMetadataChangesResponse)service.
                Execute(request);

            // Builds the same lightweight EntityMetadata shape as RetrieveEntities.
            foreach (var em in resp.EntityMetadata)
            {
                EntityMetadata tEM = new EntityMetadata();
                // Unlike RetrieveEntities, an activity with no label in the user's language is
                // left out entirely rather than added without a name.
                if (em.DisplayName.UserLocalizedLabel != null)
                {
                    tEM.DisplayName = em.DisplayName.UserLocalizedLabel.Label;
                    tEM.LogicalName = em.LogicalName;
                    // The same three-step icon choice as RetrieveEntities: web resource, then
                    // type-code image for system entities, then the fixed fallback image.
                    if (!String.IsNullOrWhiteSpace(em.IconSmallName))
                    {
                        tEM.IconUrl = "/WebResources/" + em.IconSmallName;
                    }
                    else
                    {
                        if (em.IsCustomEntity.HasValue && !em.IsCustomEntity.Value && em.ObjectTypeCode > 0)
                        {
                            tEM.IconUrl = "/_imgs/ico_16_" + em.ObjectTypeCode + ".gif";
                        }
                        else
                            tEM.IconUrl = "/_imgs/ico_16_4700_d.gif";
                    }
                    // Type codes are not set on activities here, unlike the entity list.
                    activities.Add(tEM);
                }
            }

            // Assigned after the loop, so the field keeps its old value if the query fails.
            _activities = activities;

        }

        /// <summary>
        /// Retreives config stored in entity.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        private void RetrieveConfig(IServiceProvider pvdr)
        {
            // Service for reading and, when needed, creating configuration records.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);
            //Get configuration

            QueryExpression q = new QueryExpression()
            {
                EntityName = "popg_powergridconfiguration",
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending)
                },
                ColumnSet = new ColumnSet(
                    new String[]
                    {
                        "popg_value", "popg_name"
                    })
            };

            //Collection should have one record associated
            EntityCollection res = service.RetrieveMultiple(q);
            // The query above sorts by createdon ascending, so the oldest record of each name is
            // seen first. A null collection is treated as a hard failure.
            if (res != null)
            {
                // These flags make sure each kind of configuration is loaded at most once.
                bool hasConfigEntity = false;
                bool hasActivityConfigEntity = false;
                //Don't re-assign
                foreach (Entity e in res.Entities)
                {
                    // Records with other names, such as the license record, pass through the
                    // switch untouched.
                    string name = e.GetAttributeValue<string>("popg_name");
                    string value = e.GetAttributeValue<string>("popg_value");



                    // Inside the foreach, "continue" moves to the next record, while "break" only
                    // leaves the switch.
                    switch (name)
                    {
                        case "Configuration":
                            // A later record with the same name is ignored, so the oldest
                            // non-empty one wins.
                            if (hasConfigEntity)
                            {
                                continue;
                            }
                            // An empty value is skipped rather than deserialized, letting a newer
                            // non-empty record of the same name be used instead.
                            if (string.IsNullOrEmpty(value))
                            {
                                continue;
                            }
                            hasConfigEntity = true;                            
                            // Invalid JSON throws a SerializationException, which fails the whole
                            // request through Execute's catch.
                            _setup = DeserializeConfig(value);
                            break;
                        case "ActivityConfiguration":
                            if (hasActivityConfigEntity)
                            {
                                continue;
                            }
                            if (string.IsNullOrEmpty(value))
                            {
                                continue;
                            }
                            hasActivityConfigEntity = true;                            
                            _activitySetup = DeserializeActivityConfig(value);
                            break;
                    }
                }
                // No usable "Configuration" record was found. A new record is created holding the
                // built-in default, so on first run two records are added. A record whose value is
                // empty stays alongside the new one.
                if (!hasConfigEntity)
                {
                    //Create Entity
                    Entity configEntity = new Entity("popg_powergridconfiguration");
                    configEntity["popg_name"] = "Configuration";
                    configEntity["popg_value"] = GetDefaultConfig();
                    // Deserializing the same default string keeps _setup identical to what is
                    // being stored.
                    _setup = DeserializeConfig(GetDefaultConfig());
                    service.Create(configEntity);
                }
                // Same handling for the activity configuration, using its own default list.
                if (!hasActivityConfigEntity)
                {
                    //Create Entity
                    Entity configEntity = new Entity("popg_powergridconfiguration");
                    configEntity["popg_name"] = "ActivityConfiguration";
                    configEntity["popg_value"] = GetDefaultActivityConfig();
                    _activitySetup = DeserializeActivityConfig(GetDefaultActivityConfig());
                    service.Create(configEntity);
                }

            }
            else throw new Exception("Failed to get config, null returned from search.");
        }

        /// <summary>
        /// Retrieves list of fields as AttributeMetadata for display on client.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="entityName">Entity to filter on.</param>
        private void RetrieveAttributes(IServiceProvider pvdr, string entityName)
        {
            // Service for the attribute metadata query.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            //EntityMetadata Any single item array implictly cast to IEnumerable (Convenient for other tasks).
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Logical names are unique, so at most one entity matches.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));

            //Define Attribute Properties of the EntityMetadata we want.

            MetadataPropertiesExpression MDSubproperty = new MetadataPropertiesExpression { AllProperties = false };
            // Only these attribute properties are returned. IsValidForAdvancedFind is needed to
            // filter the list below.
            MDSubproperty.PropertyNames.AddRange("LogicalName", "DisplayName", "AttributeType", "IsValidForAdvancedFind");
            AttributeQueryExpression attrQueryExpress = new AttributeQueryExpression { Properties = MDSubproperty };
            // The attribute query has no criteria, so every attribute of the entity is returned
            // and filtered in code.
            EntityQueryExpression entityQuery = new EntityQueryExpression() { Criteria = entityFilter, AttributeQuery = attrQueryExpress };

            //Retreive the data and pass in to client
            RetrieveMetadataChangesRequest request = new RetrieveMetadataChangesRequest()
            {
                Query = entityQuery
            };

            // Cast directly, so an unexpected response type throws InvalidCastException.
            RetrieveMetadataChangesResponse resp = (RetrieveMetadataChangesResponse)service.
                Execute(request);

            List<AttributeMetadata> list = new List<AttributeMetadata>();
            // Zero results means the name matched no entity. This is reported through ErrorMessage
            // without an exception, so Success still becomes true.
            if (resp.EntityMetadata.Count > 0)
            {
                // Only the first, and only possible, entity's attributes are read.
                foreach (var attr in resp.EntityMetadata[0].Attributes)
                {
                    //Right now don't allow advanced find only attributes
                    if (!attr.IsValidForAdvancedFind.Value) continue;

                    AttributeMetadata am = new AttributeMetadata();
                    if (attr.DisplayName.UserLocalizedLabel != null)
                        am.DisplayName = attr.DisplayName.UserLocalizedLabel.Label;
                    am.LogicalName = attr.LogicalName;
                    // AttributeType is a nullable enum. Type gets its numeric value and TypeName
                    // its name, e.g. a string field gives TypeName "String".
                    am.Type = (int)attr.AttributeType.Value;
                    am.TypeName = attr.AttributeType.ToString();

                    // Attributes without a user-language label are still added, just without a
                    // display name.
                    list.Add(am);
                }
                _attributes = list;
            }
            else
            {
                // _attributes stays null in this case.
                _errorMessage = "No Entity with name '" + entityName + "' found.";
            }
        }

        /// <summary>
        /// Saves config to stored entity.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="configJson">Configuration to save.</param>
        private void SaveConfig(IServiceProvider pvdr, string configJson)
        {
            //Deserialize json to entities
            CombinedConfig combined = new CombinedConfig();
            // The JSON text is turned into UTF-16 bytes, which DataContractJsonSerializer detects
            // and reads.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(configJson)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CombinedConfig));
                // The payload must match the CombinedConfig data contract; otherwise ReadObject
                // throws and Execute reports the error.
                combined = ser.ReadObject(stream) as CombinedConfig;
            }
            //Serialize entity back to json for sdk usage.
            string entitySetupJson = JsonSerializer(combined.EntitySetup);
            // Each half is serialized on its own so it can be stored in its own record and read
            // back by DeserializeConfig and DeserializeActivityConfig.
            string activitySetupJson = JsonSerializer(combined.ActivitySetup);

            // Service for replacing the configuration records.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);
            //Get configuration

            QueryExpression q = new QueryExpression()
            {
                EntityName = "popg_powergridconfiguration",
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending)
                },
                ColumnSet = new ColumnSet(
                    new String[]
                    {
                        "popg_value", "popg_name"
                    })
            };

            // Only the two configuration names are selected, so records with other names, such as
            // the license, are not deleted.
            FilterExpression filter = new FilterExpression(LogicalOperator.Or);
            filter.AddCondition(new ConditionExpression("popg_name", ConditionOperator.Equal, "Configuration"));
            filter.AddCondition(new ConditionExpression("popg_name", ConditionOperator.Equal, "ActivityConfiguration"));
            q.Criteria.AddFilter(filter);

            //Collection can return 0,1 or 2 records.
            EntityCollection res = service.RetrieveMultiple(q);

            // The result can hold zero, one or several records, including duplicates of either
            // name.
            if (res != null)
            {
                //Delete current entities
                foreach (Entity e in res.Entities)
                {
                    // Every matching record is deleted first, which leaves exactly one record of
                    // each name after the two creates below.
                    service.Delete(e.LogicalName, e.Id);
                }

                //Create Entity for main config
                Entity configEntity = new Entity("popg_powergridconfiguration");
                // The entity setup is stored under the name RetrieveConfig looks for.
                configEntity["popg_name"] = "Configuration";
                configEntity["popg_value"] = entitySetupJson;
                service.Create(configEntity);

                //Create entity for activity configuration
                Entity activityEntity = new Entity("popg_powergridconfiguration");
                // The activity setup is stored under its own name, matching RetrieveConfig's
                // second case.
                activityEntity["popg_name"] = "ActivityConfiguration";
                activityEntity["popg_value"] = activitySetupJson;
                service.Create(activityEntity);
            }
            else throw new Exception("Failed to save ActivityConfig. res is null.");

        }

        /// <summary>
        /// Populates the views in ConfigEntity based on user locale.
        /// </summary>
        /// <param name="service"> IOrganizationService.</param>
        /// <param name="userId">Current user.</param>
        private void GetViews(IOrganizationService service, Guid userId)
        {
            // Runs two queries per configured entity, one for personal views and one for system
            // views. Views already on an entry are replaced by a new list.
            foreach (ConfigEntity ce in _setup)
            {
                //Get views
                ce.Views = new List<ViewEntity>();

                // Personal views; only the name and the FetchXML, used as a filter below, are
                // needed.
                QueryExpression q = new QueryExpression()
                {
                    EntityName = "userquery",
                    ColumnSet = new ColumnSet("name", "fetchxml"),
                };

                //Get only saved (not as a duplicate or deleted)
                q.Criteria.FilterOperator = LogicalOperator.And;
                // returnedtypecode holds the entity's logical name, e.g. "account".
                q.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "returnedtypecode",
                    Operator = ConditionOperator.Equal,
                    Values = { ce.EntityName }
                });
                // statecode 0 keeps active views only.
                q.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "statecode",
                    Operator = ConditionOperator.Equal,
                    Values = { 0 }
                });

                // Personal views are read with the caller-supplied svc, not the factory service.
                EntityCollection results = service.RetrieveMultiple(q);

                if (results != null)
                {
                    // Entries without FetchXML are skipped and not offered as views.
                    foreach (Entity e in results.Entities)
                    {
                        //Exlude advanced find queries (fetch value is null)
                        if (e.GetAttributeValue<string>("fetchxml") == null) continue;

                        // Personal views never set Default, so it keeps its initial value.
                        ce.Views.Add(new ViewEntity()
                        {
                            Id = e.Id,
                            Name = e.GetAttributeValue<string>("name"),
                            Personal = true
                        });
                    }
                }

                //Get System Views
                QueryExpression systemViewQuery = new QueryExpression()
                {
                    EntityName = "savedquery",
                    ColumnSet = new ColumnSet("name", "fetchxml", "isdefault"),
                };

                //Get only saved (not as a duplicate or deleted)
                systemViewQuery.Criteria.FilterOperator = LogicalOperator.And;
                // System views use the same entity and active-state filters as personal views.
                systemViewQuery.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "returnedtypecode",
                    Operator = ConditionOperator.Equal,
                    Values = { ce.EntityName }
                });
                // Active system views only.
                systemViewQuery.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "statecode",
                    Operator = ConditionOperator.Equal,
                    Values = { 0 }
                });
                //Only return Public Search Views.
                systemViewQuery.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "querytype",
                    Operator = ConditionOperator.Equal,
                    Values = { Microsoft.Crm.Sdk.SavedQueryQueryType.MainApplicationView }
                });

                // The querytype condition above limits system views to main application views.
                EntityCollection systemViews = service.RetrieveMultiple(systemViewQuery);

                if (systemViews != null)
                {
                    foreach (Entity e in systemViews.Entities)
                    {
                        //Exlude advanced find queries (fetch value is null)
                        if (e.GetAttributeValue<string>("fetchxml") == null) continue;

                        // isdefault marks the entity's default public view; a missing value reads
                        // as false.
                        ce.Views.Add(new ViewEntity()
                        {
                            Id = e.Id,
                            Name = e.GetAttributeValue<string>("name"),
                            Personal = false,
                            Default = e.GetAttributeValue<bool>("isdefault")
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Gets User Settings related to seeing data based on locale.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="id">Current user id.</param>
        private void GetUserSettings(IServiceProvider pvdr, Guid id)
        {
            // Service for reading the user's settings.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            // The listed columns map one-to-one onto the locale fields sent to the client.
            QueryExpression q = new QueryExpression()
                {
                    EntityName = "usersettings",
                    ColumnSet = new ColumnSet("paginglimit", "currencydecimalprecision", "currencysymbol", "numbergroupformat", "numberseparator", 
                        "decimalsymbol", "dateformatstring", "dateseparator", "negativeformatcode", "timeformatstring", "timeseparator")
                };

            // Filters by the resolved user id, not necessarily the calling user.
            q.Criteria.AddCondition(new ConditionExpression()
                {
                    AttributeName = "systemuserid",
                    Operator = ConditionOperator.Equal,
                    Values = { id }
                });

            EntityCollection result = service.RetrieveMultiple(q);
            // At most one row is used; the loop breaks after the first.
            if (result != null && result.Entities.Count > 0)
            {
                foreach (Entity e in result.Entities)
                {
                    //Preferences
                    _pageSize = e.GetAttributeValue<int>("paginglimit");
                    // Integer columns that are absent read as 0 through GetAttributeValue.
                    _currencyDecimalPrecision = e.GetAttributeValue<int>("currencydecimalprecision");
                    // String columns that are absent read as null.
                    _currencySymbol = e.GetAttributeValue<string>("currencysymbol");
                    _numberGroupFormat = e.GetAttributeValue<string>("numbergroupformat");
                    _numberSeparator = e.GetAttributeValue<string>("numberseparator");
                    _decimalSymbol = e.GetAttributeValue<string>("decimalsymbol");
                    _dateFormatString = e.GetAttributeValue<string>("dateformatstring");
                    _dateSeparator = e.GetAttributeValue<string>("dateseparator");
                    _negativeFormatCode = e.GetAttributeValue<int>("negativeformatcode");
                    _timeFormatString = e.GetAttributeValue<string>("timeformatstring");
                    _timeSeparator = e.GetAttributeValue<string>("timeseparator");
                    break;
                }
            }
            else
            {
                // Without a settings row, only the page size gets a fallback; the other locale
                // fields keep their defaults.
                _pageSize = 50;
            }
        }

        /// <summary>
        /// Checks and sets current user's permissions on client.
        /// </summary>
        /// <param name="pvdr">Service provider.</param>
        /// <param name="id">Current users Id.</param>
        private void CheckUserPermissions(IServiceProvider pvdr, Guid id)
        {
            // Service used both for the user's privileges and for each entity's privilege
            // metadata.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                    pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            // Returns the privileges granted to the given user through their roles.
            RetrieveUserPrivilegesRequest userPrivReq = new RetrieveUserPrivilegesRequest
            {
                UserId = id
            };

            // Cast directly, so an unexpected response type throws InvalidCastException.
            RetrieveUserPrivilegesResponse res = (RetrieveUserPrivilegesResponse)
                service.Execute(userPrivReq);
            if (res != null)
            {
                // Enumerates a ToList copy because entries are removed from _setup inside the
                // loop. Removing from the list being enumerated would throw
                // InvalidOperationException.
                foreach (ConfigEntity ce in _setup.ToList())
                {
                    // One metadata call per entity. It also sets EntityDisplay on the entry as a
                    // side effect.
                    var entityPrivileges = GetEntityMetadataPrivileges(service, ce);
                    //Create privilege is not returned by RetrieveUserPrivileges, as well as Delete (for some reason "Write" is returned as matching a lot of the time.
                    foreach (var priv in entityPrivileges)
                    {

                        // An entity the user cannot read is dropped, and the loop stops checking
                        // its other privileges.
                        if (priv.PrivilegeType == PrivilegeType.Read)
                        {
                            // Matches on privilege id only, so a grant at any depth counts.
                            if (!HasPrivilege(res.RolePrivileges, priv.PrivilegeId))
                            {
                                _setup.Remove(ce);
                                break;
                            }
                        }
                        // Each flag is set to true when the user holds the matching privilege id.
                        if (priv.PrivilegeType == PrivilegeType.Create)
                        {
                            if (HasPrivilege(res.RolePrivileges, priv.PrivilegeId))
                                ce.CreatePrivilege = true;
                        }
                        if (priv.PrivilegeType == PrivilegeType.Write)
                        {
                            if (HasPrivilege(res.RolePrivileges, priv.PrivilegeId))
                                ce.WritePrivilege = true;
                        }
                        if (priv.PrivilegeType == PrivilegeType.Delete)
                        {
                            if (HasPrivilege(res.RolePrivileges, priv.PrivilegeId))
                                ce.DeletePrivilege = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simple check against user's privileges.
        /// </summary>
        /// <param name="privileges">User privileges.</param>
        /// <param name="privilege">Privilege we're looking for.</param>
        /// <returns>True if privilege exists, false if not.</returns>
        private bool HasPrivilege(Microsoft.Crm.Sdk.Messages.RolePrivilege[] privileges, Guid privilege)
        {
            // A linear scan; an empty array returns false.
            foreach (Microsoft.Crm.Sdk.Messages.RolePrivilege rp in privileges)
            {
                if (rp.PrivilegeId == privilege) return true;
            }
            return false;
        }

        /// <summary>
        /// Get Entity Metadata based privileges.
        /// </summary>
        /// <param name="service">IOrganizationService.</param>
        /// <param name="entity">Entity to get privileges for.</param>
        /// <returns>SecurityPrivilege array.</returns>
        private SecurityPrivilegeMetadata[] GetEntityMetadataPrivileges(IOrganizationService service, ConfigEntity entity)
        {
            // Requests only the privilege part of the entity metadata for the entry's logical
            // name.
            RetrieveEntityRequest req = new RetrieveEntityRequest();
            req.LogicalName = entity.EntityName;
            req.EntityFilters = EntityFilters.Privileges;
            // Throws if the logical name does not exist, which Execute's catch reports.
            RetrieveEntityResponse res = (RetrieveEntityResponse)service.Execute(req);
            if (res != null)
            {
                //Grab display name here so we don't have to do another service call to get it later.
                if (res.EntityMetadata.DisplayName.UserLocalizedLabel != null)
                    entity.EntityDisplay = res.EntityMetadata.DisplayName.UserLocalizedLabel.Label;
                // The display label, when present, is copied first so the grid has a name without
                // a second metadata call.
                return res.EntityMetadata.Privileges;
            }
            else throw new Exception("Failed to get metadata privileges for entity: " + entity.ToString());
        }

        /// <summary>
        /// WhoAmIRequest to get current user Id.
        /// </summary>
        /// <param name="svc">IOrganizationService.</param>
        /// <returns>GUID representative of current user id.</returns>
        private Guid WhoAmIReq(IOrganizationService svc)
        {
            // Returns the id of the user the given service runs as.
            try
            {
                WhoAmIRequest userRequest = new WhoAmIRequest();
                WhoAmIResponse userResponse = (WhoAmIResponse)svc.Execute(userRequest);
                return userResponse.UserId;
            }
            catch (Exception ex)
            {
                // The new exception carries only the original message, not the original exception
                // or its stack trace.
                throw new Exception("Exception Message: " + ex.Message);
            }

        }


        /// <summary>
        /// Deserializes a JSON string to a list of ConfigEntity objects.
        /// </summary>
        /// <param name="jsonString">Fully serialized list of ConfigEntity objects.</param>
        /// <returns>List of ConfigEntities.</returns>
        private List<ConfigEntity> DeserializeConfig(string jsonString)
        {
            // Converts the JSON to UTF-16 bytes for DataContractJsonSerializer. Invalid JSON
            // throws, and Execute's catch reports it.
            List<ConfigEntity> config = null;
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<ConfigEntity>));
                config = ser.ReadObject(stream) as List<ConfigEntity>;
            }
            return config;
        }

        /// <summary>
        /// Same as DeserializeConfig but for the activity list stored under
        /// "ActivityConfiguration".
        /// </summary>
        private List<EntityMetadata> DeserializeActivityConfig(string jsonString)
        {
            List<EntityMetadata> config = null;
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<EntityMetadata>));
                config = ser.ReadObject(stream) as List<EntityMetadata>;
            }
            return config;
        }

        /// <summary>
        /// Serializes any data-contract object to a JSON string; SaveConfig uses it to store each
        /// half of the configuration.
        /// </summary>
        public static string JsonSerializer<T>(T t)
        {
            MemoryStream ms = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            ser.WriteObject(ms, t);
            // Rewinding is required, because after WriteObject the stream is positioned at its end
            // and ReadToEnd would return an empty string.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            // DataContractJsonSerializer writes UTF-8, which the StreamReader reads back as text.
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Fully Serialized list of ConfigEntity objects for the case other default entities are selected during initial setup.
        /// </summary>
        /// <returns>ConfigEntity list.</returns>
        private string GetDefaultConfig()
        {
            // The built-in entity setup stored when no "Configuration" record exists. It holds
            // account, contact and lead entries with icons, reading-pane fields and empty view
            // lists, in the shape DeserializeConfig reads.
            return "[{\"EntityName\":\"account\",\"EntityDisplay\":\"Account\",\"IconUrl\":\"/_imgs/ico_16_1.gif\",\"Views\":[],\"ReadingPane\":{\"Subject\":{\"LogicalName\":\"name\",\"DisplayName\":\"Account Name\",\"UserDisplay\":\"Account Name\",\"Type\":14,\"TypeName\":\"String\"},\"Regarding\":{\"LogicalName\":\"primarycontactid\",\"DisplayName\":\"Primary Contact\",\"UserDisplay\":\"Primary Contact\",\"Type\":6,\"TypeName\":\"Lookup\"},\"Attributes\":[{\"LogicalName\":\"address1_line1\",\"DisplayName\":\"Address 1: Street 1\",\"UserDisplay\":\"Address 1: Street 1\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_city\",\"DisplayName\":\"Address 1: City\",\"UserDisplay\":\"Address 1: City\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_stateorprovince\",\"DisplayName\":\"Address 1: State/Province\",\"UserDisplay\":\"Address 1: State/Province\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_postalcode\",\"DisplayName\":\"Address 1: ZIP/Postal Code\",\"UserDisplay\":\"Address 1: ZIP/Postal Code\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"telephone1\",\"DisplayName\":\"Main Phone\",\"UserDisplay\":\"Main Phone\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"emailaddress1\",\"DisplayName\":\"E-mail\",\"UserDisplay\":\"E-mail\",\"Type\":14,\"TypeName\":\"String\"}],\"Description\":{\"LogicalName\":\"description\",\"DisplayName\":\"Description\",\"UserDisplay\":\"Description\",\"Type\":7,\"TypeName\":\"Memo\"}}},{\"EntityName\":\"contact\",\"EntityDisplay\":\"Contact\",\"IconUrl\":\"/_imgs/ico_16_2.gif\",\"Views\":[],\"ReadingPane\":{\"Subject\":{\"LogicalName\":\"fullname\",\"DisplayName\":\"Full Name\",\"UserDisplay\":\"Full Name\",\"Type\":14,\"TypeName\":\"String\"},\"Regarding\":{\"LogicalName\":\"parentcustomerid\",\"DisplayName\":\"Parent Customer\",\"UserDisplay\":\"Parent Customer\",\"Type\":1,\"TypeName\":\"Customer\"},\"Attributes\":[{\"LogicalName\":\"address1_line1\",\"DisplayName\":\"Address 1: Street 1\",\"UserDisplay\":\"Address 1: Street 1\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_city\",\"DisplayName\":\"Address 1: City\",\"UserDisplay\":\"Address 1: City\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_stateorprovince\",\"DisplayName\":\"Address 1: State/Province\",\"UserDisplay\":\"Address 1: State/Province\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_postalcode\",\"DisplayName\":\"Address 1: ZIP/Postal Code\",\"UserDisplay\":\"Address 1: ZIP/Postal Code\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"address1_telephone1\",\"DisplayName\":\"Address 1: Phone\",\"UserDisplay\":\"Address 1: Phone\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"telephone1\",\"DisplayName\":\"Business Phone\",\"UserDisplay\":\"Business Phone\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"emailaddress1\",\"DisplayName\":\"E-mail\",\"UserDisplay\":\"E-mail\",\"Type\":14,\"TypeName\":\"String\"}],\"Description\":{\"LogicalName\":\"description\",\"DisplayName\":\"Description\",\"UserDisplay\":\"Description\",\"Type\":7,\"TypeName\":\"Memo\"}}},{\"EntityName\":\"lead\",\"EntityDisplay\":\"Lead\",\"IconUrl\":\"/_imgs/ico_16_4.gif\",\"Views\":[],\"ReadingPane\":{\"Subject\":{\"LogicalName\":\"fullname\",\"DisplayName\":\"Name\",\"UserDisplay\":\"Name\",\"Type\":14,\"TypeName\":\"String\"},\"Regarding\":{\"LogicalName\":\"companyname\",\"DisplayName\":\"Company Name\",\"UserDisplay\":\"Company Name\",\"Type\":14,\"TypeName\":\"String\"},\"Attributes\":[{\"LogicalName\":\"statuscode\",\"DisplayName\":\"Status Reason\",\"UserDisplay\":\"Status Reason\",\"Type\":13,\"TypeName\":\"Status\"},{\"LogicalName\":\"telephone1\",\"DisplayName\":\"Business Phone\",\"UserDisplay\":\"Business Phone\",\"Type\":14,\"TypeName\":\"String\"},{\"LogicalName\":\"emailaddress1\",\"DisplayName\":\"E-mail\",\"UserDisplay\":\"E-mail\",\"Type\":14,\"TypeName\":\"String\"}],\"Description\":{\"LogicalName\":\"description\",\"DisplayName\":\"Description\",\"UserDisplay\":\"Description\",\"Type\":7,\"TypeName\":\"Memo\"}}}]";
        }

        /// <summary>
        /// Fully Serialized list of EntityMetadata objects for the case other default activity entities are selected during initial setup.
        /// </summary>
        /// <returns>EntityMetadata list.</returns>
        private string GetDefaultActivityConfig()
        {
            // The built-in activity setup stored when no "ActivityConfiguration" record exists:
            // eight activity entities with icon paths, TypeCode 0 and null views. The escaped "\/"
            // in JSON reads back as a plain "/".
            return "[{\"DisplayName\":\"Appointment\",\"IconUrl\":\"\\/_imgs/ico_16_4201.gif\",\"LogicalName\":\"appointment\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Campaign Response\",\"IconUrl\":\"\\/_imgs/ico_16_4401.gif\",\"LogicalName\":\"campaignresponse\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Email\",\"IconUrl\":\"\\/_imgs/ico_16_4202.gif\",\"LogicalName\":\"email\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Fax\",\"IconUrl\":\"\\/_imgs/ico_16_4204.gif\",\"LogicalName\":\"fax\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Letter\",\"IconUrl\":\"\\/_imgs/ico_16_4207.gif\",\"LogicalName\":\"letter\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Phone Call\",\"IconUrl\":\"\\/_imgs/ico_16_4210.gif\",\"LogicalName\":\"phonecall\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Service Activity\",\"IconUrl\":\"/_imgs/ico_16_4214.gif\",\"LogicalName\":\"serviceappointment\",\"TypeCode\":0,\"Views\":null},{\"DisplayName\":\"Task\",\"IconUrl\":\"\\/_imgs/ico_16_4212.gif\",\"LogicalName\":\"task\",\"TypeCode\":0,\"Views\":null}]";
        }
    }
}
