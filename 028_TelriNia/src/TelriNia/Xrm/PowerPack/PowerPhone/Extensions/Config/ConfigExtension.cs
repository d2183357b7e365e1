/*
 * Serves a configuration screen for a phone lookup feature. Execute reads a command prefix from
 * the parameter string and runs one command: load entity or attribute metadata, load or seed
 * key/value settings kept in po_setup records, rewrite those records from posted JSON, check which
 * related solutions are installed, or test-run each configured entity query. Results are kept in
 * private fields that the DataMember properties expose, and the object is returned as JSON.
 * GetSetup and GetSolutionDetails write through the Settings property, so the settings field must
 * be assigned before either runs. An exception ends the command, leaves Success false and puts its
 * message in ErrorMessage.
 */
using TelriNia.Xrm.Common;
using Hashing;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;
    using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config.AttributeMetadata;

    /// <summary>
    /// Holds the outcome of one Execute call; the DataMember properties are what the JSON reply
    /// carries, and each stays null or default until the matching command fills it.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Filled only by GetEntities, with one entry per entity valid for Advanced Find.
        /// </summary>
        private List<EntityMetadata> entityList;
        /// <summary>
        /// Filled by GetAttributes; stays unset when the requested entity is not found.
        /// </summary>
        private List<AttributeMetadata> attributeList;
        /// <summary>
        /// Created fresh by the FullSetup, Setup and ValidateEntity paths before GetSetup writes
        /// into it; other commands leave it unset.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// The query configuration parsed from the Queries record, or from GetDefaultSetup when no
        /// usable Queries record exists.
        /// </summary>
        private List<ConfigEntity> setupList;
        private List<ValidatedEntityQuery> validatedEntities;
        /// <summary>
        /// Set true only at the end of Execute, when the chosen command returned without throwing.
        /// </summary>
        private bool success = false;
        /// <summary>
        /// Empty unless Execute caught an exception or GetAttributes found no entity; in the second
        /// case Success is still true.
        /// </summary>
        private string errorMessage = "";

        [DataMember]
        public bool Success
        {
            get { return success; }
            // The setter discards its value, so this state can only change from inside the class.
            set { }
        }

        [DataMember]
        public List<EntityMetadata> Entities
        {
            get { return entityList; }
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { }
        }

        [DataMember]
        public List<AttributeMetadata> Attributes
        {
            get { return attributeList; }
            set { }
        }

        [DataMember]
        public Settings Settings
        {
            get { return settings; }
            set { }
        }

        [DataMember]
        public List<ConfigEntity> Setup
        {
            get { return setupList; }
            set { }
        }

        [DataMember]
        public List<ValidatedEntityQuery> ValidateEntity
        {
            get { return validatedEntities; }
            set { }
        }

        /// <summary>
        /// Chooses a command by the start of strParams and runs it, catching every exception so a
        /// reply is always produced. The tests run in order, so "&lt;EntityFromOrg" has to be
        /// excluded from the "&lt;Entity" branch, which would otherwise take it. svc is only handed
        /// on to ValidateEntities.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                if (strParams.StartsWith("<FullSetup"))
                {
                    // Fresh objects are needed first: GetSetup writes into Settings and replaces
                    // setupList only when it reads or seeds a Queries value.
                    settings = new Settings();
                    setupList = new List<ConfigEntity>();
                    // GetSolutionDetails runs last because it writes into the Settings object
                    // created above.
                    GetEntities(pvdr);
                    GetSetup(pvdr);
                    GetSolutionDetails(pvdr);
                }
                else if (strParams.StartsWith("<Setup"))
                {
                    settings = new Settings();
                    setupList = new List<ConfigEntity>();
                    GetSetup(pvdr);
                }
                else if (strParams.StartsWith("<Solution"))
                {
                    // Only entity metadata is loaded; settings and setupList stay unset in the
                    // reply.
                    GetEntities(pvdr);
                }
                else if (strParams.StartsWith("<Settings"))
                {
                    // Everything after the first 11 characters is taken as the entity logical
                    // name. A string shorter than 11 characters makes Substring throw, which the
                    // catch below turns into an error reply, just as an empty remainder does.
                    string entityName = strParams.Substring(11);
                    if (entityName != "")
                    {
                        GetAttributes(pvdr, entityName);
                    }
                    else
                        throw new ArgumentNullException("Empty <Setting> tag");
                }
                else if (strParams.StartsWith("<Entity") && !strParams.StartsWith("<EntityFromOrg"))
                {
                    // The text after the first 11 characters is the Queries JSON, which
                    // UpdateEntity stores without parsing.
                    string setupJson = strParams.Substring(11);
                    if (setupJson != "")
                    {
                        UpdateEntity(pvdr, setupJson);
                    }
                    else
                        throw new ArgumentNullException("Empty <Setup> tag");
                }
                else if (strParams.StartsWith("<EntityFromOrg"))
                {
                    // 14 is the length of "<EntityFromOrg", so the settings JSON is whatever
                    // follows the prefix.
                    string settingsJson = strParams.Substring(14);
                    if (settingsJson != "")
                    {
                        UpdateSettings(pvdr, settingsJson);
                    }
                    else
                        throw new ArgumentNullException("Empty <EntityFromOrg> tag");
                }
                else if (strParams.StartsWith("<ValidateEntity"))
                {

                    ValidateEntities(pvdr, svc);

                }
                else
                {
                    // This constructor takes a parameter name, so the reply's message is the
                    // framework's null-argument text with this string given as the parameter name;
                    // the same holds for the other ArgumentNullException throws above.
                    throw new ArgumentNullException("Invalid argument");
                }

                // Reached only when the command returned normally.
                this.success = true;
            }
            catch (Exception error)
            {
                // The exception is swallowed; only its message reaches the caller.
                this.errorMessage = "Error: " + error.Message;
            }

            return this.ToJSONString();
        }

        /// <summary>
        /// Reloads settings and queries, normalises a fixed sample number as the settings describe,
        /// then runs each configured query with it and records pass or fail per entity. The orgsvc
        /// argument is not used; queries go through a service made from the provider's factory.
        /// </summary>
        private void ValidateEntities(IServiceProvider pvdr, IOrganizationService orgsvc)
        {
            //Get OrgSVC
            IOrganizationServiceFactory orgsvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgSvc = orgsvcFact.CreateOrganizationService(null);

            // A fixed sample: only whether each query runs matters, not what it finds.
            string sampleSearch = "555-0100";
            settings = new Settings();
            setupList = new List<ConfigEntity>();
            // GetSetup may create missing po_setup records, so validating can write to the
            // organisation.
            GetSetup(pvdr);
            List<ConfigEntity> configEntityList = Setup;

            // Only the first prefix in the comma list that matches is removed. With StripPrefix
            // "555" the sample becomes "-0100"; with "1,555" it also becomes "-0100", since "1"
            // does not match and "555" does.
            if (Settings.StripPrefix != null && Settings.StripPrefix != "")
            {
                string[] prefixs = Settings.StripPrefix.Split(',');

                foreach (string prefix in prefixs)
                {
                    if (sampleSearch.StartsWith(prefix))
                    {
                        sampleSearch = sampleSearch.Substring(prefix.Length);
                        break;
                    }
                }
            }

            // Drops every character outside ASCII letters and digits: "-0100" becomes "0100", and
            // an unstripped "555-0100" becomes "5550100".
            sampleSearch = Regex.Replace(sampleSearch, "[^a-zA-Z0-9]", string.Empty);

            validatedEntities = new List<ValidatedEntityQuery>();
            foreach(ConfigEntity ce in configEntityList)
            {
                // Failures are caught inside ValidateEntityQuery, so one bad query does not stop
                // the others.
                validatedEntities.Add(ValidateEntityQuery(ce, orgSvc, sampleSearch));
            }
        }

        /// <summary>
        /// Builds and runs the same kind of search query a configured entity would use and reports
        /// whether it ran. Reads settings.UseWildcard, so settings must already be loaded.
        /// </summary>
        private ValidatedEntityQuery ValidateEntityQuery(ConfigEntity config, IOrganizationService orgsvc, string search)
        {

            ConditionBuilder conditionBuilder = new ConditionBuilder();
            string paddedSearch = conditionBuilder.PadText(search, settings.UseWildcard);
            ValidatedEntityQuery returnEntity = new ValidatedEntityQuery();

            // LogicalName carries the entity's display label, not its logical name.
            returnEntity.LogicalName = config.EntityDisplay;
            try
            {
                // Populate the query.
                QueryExpression query = new QueryExpression();
                query.EntityName = config.EntityName;
                // All conditions from ConditionBuilder must hold together.
                query.Criteria.FilterOperator = LogicalOperator.And;

                // The query is passed by ref, so BuildConditions may change it beyond the
                // conditions it returns.
                query.Criteria.Conditions.AddRange(conditionBuilder.BuildConditions(config, paddedSearch, ref query));
                query.ColumnSet.AddColumns(conditionBuilder.GetAttributeNames(config));
                // NoLock lets the read run without taking shared locks.
                query.NoLock = true;
                // At most 50 rows are fetched; the row count is not checked, so an empty result
                // still passes.
                query.TopCount = 50;

                // perform the search action.
                EntityCollection results = orgsvc.RetrieveMultiple(query);
                if (results == null)
                {
                    // Thrown only to reach the catch below, which turns it into Validate false
                    // with this message.
                    throw new Exception("Entity: " + config.EntityDisplay + " does not have a phone number field, please remove the entity from the config.");
                }

                returnEntity.Validate = true;
            }
            catch (Exception ex)
            {
                // Any error while building or running the query marks the entity invalid and keeps
                // the message.
                returnEntity.Validate = false;
                 returnEntity.Error = ex.Message;
            }

          return  returnEntity;

            
        }

        /// <summary>
        /// Asks the metadata service for every entity valid for Advanced Find, limited to a few
        /// properties, and maps each to a light entry holding a display name, logical name and icon
        /// url.
        /// </summary>
        private void GetEntities(IServiceProvider pvdr)
        {
            //Get OrgSVC
            IOrganizationServiceFactory orgsvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgSvc = orgsvcFact.CreateOrganizationService(null);
            List<EntityMetadata> entities = new List<EntityMetadata>();
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind", MetadataConditionOperator.Equals, true));
            MetadataPropertiesExpression properties = new MetadataPropertiesExpression
            {
                AllProperties = false
            };

            // Only these properties come back; Attributes is requested but not copied into the
            // entries below.
            properties.PropertyNames.AddRange(new[] { "DisplayName", "LogicalName", "ObjectTypeCode", "IsCustomEntity", "IconSmallName", "Attributes" });
            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = properties
            };
            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression
            };

            RetrieveMetadataChangesResponse response = (RetrieveMetadataChangesResponse)orgSvc.Execute(retrieveMetadataChangesRequest);
            foreach (var entity in response.EntityMetadata)
            {
                EntityMetadata entityObject = new EntityMetadata();
               
                // Entities with no label in the user's language keep a null DisplayName.
                if (entity.DisplayName.UserLocalizedLabel != null)
                {
                    entityObject.DisplayName = entity.DisplayName.UserLocalizedLabel.Label;
                }

                entityObject.LogicalName = entity.LogicalName;
                // A custom small icon wins. Otherwise a non-custom entity with a positive type
                // code gets an svg named by that code, e.g. code 2 gives "../../_imgs/svg_2.svg".
                // Anything else, including a null IsCustomEntity, gets the generic custom icon.
                if (!string.IsNullOrWhiteSpace(entity.IconSmallName))
                {
                    entityObject.IconUrl = "../../_Grid/cmds/img/16/" + entity.IconSmallName;
                }
                else if (entity.IsCustomEntity != null && entity.IsCustomEntity.Value == false && entity.ObjectTypeCode > 0)
                {
                    entityObject.IconUrl = "../../_imgs/svg_" + entity.ObjectTypeCode + ".svg";
                }
                else
                    entityObject.IconUrl = "../../_imgs/customobject_16.gif";

                entities.Add(entityObject);
            }
            // Assigned only after the loop completes, so an exception during mapping leaves any
            // earlier list in place.
            this.entityList = entities;
        }

        /// <summary>
        /// Fetches the attributes of one entity by logical name and keeps those valid for Advanced
        /// Find. A missing entity is reported through errorMessage rather than an exception, so
        /// Execute still marks the call successful.
        /// </summary>
        private void GetAttributes(IServiceProvider pvdr, string entityName)
        {
            //Get OrgSVC
            IOrganizationServiceFactory orgsvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgSvc = orgsvcFact.CreateOrganizationService(null);
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Exact match on logical name; only the first returned entity is read below.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));
            MetadataPropertiesExpression properties = new MetadataPropertiesExpression
            {
                AllProperties = false
            };

            properties.PropertyNames.AddRange(new[] { "LogicalName", "DisplayName", "AttributeType", "IsValidForAdvancedFind" });
            AttributeQueryExpression attributeQueryExpression = new AttributeQueryExpression()
            {
                Properties = properties
            };
            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                AttributeQuery = attributeQueryExpression
            };
            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression
            };

            RetrieveMetadataChangesResponse response = (RetrieveMetadataChangesResponse)orgSvc.Execute(retrieveMetadataChangesRequest);
            List<AttributeMetadata> attributes = new List<AttributeMetadata>();
            // An empty result means no entity has that logical name.
            if (!(response.EntityMetadata.Count > 0))
            {
                this.errorMessage = "Entity: " + entityName + " was not found.";
            }
            else
            {
                foreach (var attribute in response.EntityMetadata[0].Attributes)
                {
                    // Attributes hidden from Advanced Find are left out.
                    if (!attribute.IsValidForAdvancedFind.Value)
                        continue;

                    AttributeMetadata attributeObject = new AttributeMetadata();
                    if (attribute.DisplayName.UserLocalizedLabel != null)
                        attributeObject.DisplayName = attribute.DisplayName.UserLocalizedLabel.Label;

                    attributeObject.LogicalName = attribute.LogicalName;
                    // Type is the numeric value of the SDK's AttributeTypeCode and TypeName its
                    // enum name, e.g. a string attribute gives the name "String".
                    attributeObject.Type = (int)attribute.AttributeType.Value;
                    attributeObject.TypeName = attribute.AttributeType.ToString();
                    attributes.Add(attributeObject);
                }
                this.attributeList = attributes;
            }
        }


        /// <summary>
        /// Reads every po_setup record newest first and takes, for each known key, the first value
        /// seen, so the most recently created record wins when a key is duplicated. Keys still
        /// missing afterwards are written back with defaults, so the first call seeds the store.
        /// </summary>
        private void GetSetup(IServiceProvider pvdr)
        {
            //Retrieve setup entity, if not exist create basic setup
            IOrganizationServiceFactory pvdOrgSvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService pvdOrgSvc = pvdOrgSvcFact.CreateOrganizationService(null);

            QueryExpression query = new QueryExpression();
            query.EntityName = "po_setup";
           
            query.Orders.Add(new OrderExpression
            {
                AttributeName = "createdon",
                OrderType = OrderType.Descending
            });
            
            // Only key and value are loaded.
            query.ColumnSet.AddColumns("po_value", "po_key");

            EntityCollection results = pvdOrgSvc.RetrieveMultiple(query);

            // RetrieveMultiple returns a collection even when no rows match, so an empty store
            // takes this branch and gets every default created.
            if (results != null)
            {
                bool recordPageFound = false;
                bool searchPageFound = false;
                bool stripPrefixFound = false;
                bool openNewPhoneFound = false;
                bool useWildcardFound = false;
                bool logIncomingPhoneCallFound = false;
                bool openIncomingPhoneCallLogFound = false;
                bool searchResultParamFound = false;
                bool queriesFound = false;

                foreach (Entity e in results.Entities)
                {
                    string key = e.GetAttributeValue<string>("po_key");
                    string val = e.GetAttributeValue<string>("po_value");

                    // Unknown keys are ignored.
                    switch (key)
                    {
                        case "RecordPage":
                            if (!recordPageFound)
                            {
                                recordPageFound = true;
                                this.Settings.RecordPage = val;
                            }
                            break;
                        case "SearchPage":
                            if (!searchPageFound)
                            {
                                searchPageFound = true;
                                this.Settings.SearchPage = val;
                            }
                            break;
                        case "StripPrefix":
                            if (!stripPrefixFound)
                            {
                                stripPrefixFound = true;
                                this.Settings.StripPrefix = val;
                            }
                            break;
                        case "OpenNewPhone":
                            if (!openNewPhoneFound)
                            {
                                openNewPhoneFound = true;
                                // A flag is true only for the text "true" in any letter case;
                                // blank or other text gives false, e.g. "TRUE" is true and "yes"
                                // is false.
                                this.Settings.OpenNewPhone = string.IsNullOrWhiteSpace(val) ? false : val.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                            break;
                        case "UseWildcard":
                            if (!useWildcardFound)
                            {
                                useWildcardFound = true;
                                this.Settings.UseWildcard = string.IsNullOrWhiteSpace(val) ? false : val.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                            break;
                        case "LogIncomingPhoneCall":
                            if (!logIncomingPhoneCallFound)
                            {
                                logIncomingPhoneCallFound = true;
                                this.Settings.LogIncomingPhoneCall = string.IsNullOrWhiteSpace(val) ? false : val.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                            break;
                        case "OpenIncomingPhoneCallLog":
                            if (!openIncomingPhoneCallLogFound)
                            {
                                openIncomingPhoneCallLogFound = true;
                                this.Settings.OpenIncomingPhoneCallLog = string.IsNullOrWhiteSpace(val) ? false : val.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                            break;
                        case "SearchResultParameters":
                            if (!searchResultParamFound)
                            {
                                searchResultParamFound = true;
                                this.Settings.SearchResultParameters = val;
                            }
                            break;
                        case "Queries":
                            // A blank Queries value counts as missing, so the default query set is
                            // loaded and a new record holding it is created below.
                            if (!queriesFound && val != null && val != "")
                            {
                                queriesFound = true;
                                this.setupList = FromJSON(val);
                            }
                            break;
                    }
                }

                // Each missing key is created with its default and mirrored into Settings, so the
                // reply matches what is now stored.
                if (!recordPageFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "RecordPage";
                    setup["po_value"] = "RecordPage.cshtml";
                    this.Settings.RecordPage = "RecordPage.cshtml";
                    pvdOrgSvc.Create(setup);
                }
                if (!searchPageFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "SearchPage";
                    setup["po_value"] = "RecordPage.cshtml";
                    this.Settings.SearchPage = "RecordPage.cshtml";
                    pvdOrgSvc.Create(setup);
                }
                if (!stripPrefixFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "StripPrefix";
                    setup["po_value"] = "";
                    this.Settings.StripPrefix = "";
                    pvdOrgSvc.Create(setup);
                }
                if (!openNewPhoneFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "OpenNewPhone";
                    setup["po_value"] = "true";
                    this.Settings.OpenNewPhone = true;
                    pvdOrgSvc.Create(setup);
                }
                if (!useWildcardFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "UseWildcard";
                    setup["po_value"] = "true";
                    this.Settings.UseWildcard = true;
                    pvdOrgSvc.Create(setup);
                }
                // LogIncomingPhoneCall and OpenIncomingPhoneCallLog get no default record; when
                // missing they keep whatever value Settings was constructed with.
                if (!searchResultParamFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "SearchResultParameters";
                    setup["po_value"] = "";
                    this.Settings.SearchResultParameters = "";
                    pvdOrgSvc.Create(setup);
                }
                if (!queriesFound)
                {
                    Entity setup = new Entity("po_setup");
                    setup["po_key"] = "Queries";
                    // The same default JSON is both stored and parsed, so the stored and in-memory
                    // queries agree.
                    setup["po_value"] = GetDefaultSetup();
                    this.setupList = FromJSON(GetDefaultSetup());
                    pvdOrgSvc.Create(setup);
                }
            }
            else
                throw new Exception("No return results from po_setup on Config Extension");
        }

        /// <summary>
        /// Replaces the eight settings keys with values from posted JSON: finds all their records,
        /// deletes them, then creates one record per key. The Queries key is not matched, so the
        /// query setup survives.
        /// </summary>
        private void UpdateSettings(IServiceProvider pvdr, string json)
        {
            //Update All Setting
            //Retrieve all exisiting po_setup records and delete
            //Then re-create using given values
            IOrganizationServiceFactory pvdOrgSvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService pvdOrgSvc = pvdOrgSvcFact.CreateOrganizationService(null);

            QueryExpression query = new QueryExpression();
            query.EntityName = "po_setup";

            query.Orders.Add(new OrderExpression
            {
                AttributeName = "createdon",
                OrderType = OrderType.Descending
            });
            
            query.ColumnSet.AddColumns("po_value", "po_key");
            // Or joins the key conditions below, so a record matching any one of the eight keys is
            // returned.
            query.Criteria.FilterOperator = LogicalOperator.Or;
            FilterExpression criteria = query.Criteria;

            ConditionExpression recordPageCondition = new ConditionExpression();
            recordPageCondition.AttributeName = "po_key";
            recordPageCondition.Operator = ConditionOperator.Equal;
            recordPageCondition.Values.Add("RecordPage");
            criteria.AddCondition(recordPageCondition);

            ConditionExpression searchPageCondition = new ConditionExpression();
            searchPageCondition.AttributeName = "po_key";
            searchPageCondition.Operator = ConditionOperator.Equal;
            searchPageCondition.Values.Add("SearchPage");
            criteria.AddCondition(searchPageCondition);

            ConditionExpression stripPrefixCondition = new ConditionExpression();
            stripPrefixCondition.AttributeName = "po_key";
            stripPrefixCondition.Operator = ConditionOperator.Equal;
            stripPrefixCondition.Values.Add("StripPrefix");
            criteria.AddCondition(stripPrefixCondition);

            ConditionExpression openNewPhoneCondition = new ConditionExpression();
            openNewPhoneCondition.AttributeName = "po_key";
            openNewPhoneCondition.Operator = ConditionOperator.Equal;
            openNewPhoneCondition.Values.Add("OpenNewPhone");
            criteria.AddCondition(openNewPhoneCondition);

            ConditionExpression useWildcardCondition = new ConditionExpression();
            useWildcardCondition.AttributeName = "po_key";
            useWildcardCondition.Operator = ConditionOperator.Equal;
            useWildcardCondition.Values.Add("UseWildcard");
            criteria.AddCondition(useWildcardCondition);

            ConditionExpression logIncomingPhoneCallCondition = new ConditionExpression();
            logIncomingPhoneCallCondition.AttributeName = "po_key";
            logIncomingPhoneCallCondition.Operator = ConditionOperator.Equal;
            logIncomingPhoneCallCondition.Values.Add("LogIncomingPhoneCall");
            criteria.AddCondition(logIncomingPhoneCallCondition);

            ConditionExpression openIncomingPhoneCallLogCondition = new ConditionExpression();
            openIncomingPhoneCallLogCondition.AttributeName = "po_key";
            openIncomingPhoneCallLogCondition.Operator = ConditionOperator.Equal;
            openIncomingPhoneCallLogCondition.Values.Add("OpenIncomingPhoneCallLog");
            criteria.AddCondition(openIncomingPhoneCallLogCondition);

            ConditionExpression searchResultParametersCondition = new ConditionExpression();
            searchResultParametersCondition.AttributeName = "po_key";
            searchResultParametersCondition.Operator = ConditionOperator.Equal;
            searchResultParametersCondition.Values.Add("SearchResultParameters");
            criteria.AddCondition(searchResultParametersCondition);

            EntityCollection results = pvdOrgSvc.RetrieveMultiple(query);

            if (results != null)
            {
                // Parsed before any delete, so malformed JSON throws while the old records are
                // still in place.
                Settings setting = FromJSONSettings(json);

                foreach (Entity e in results.Entities)
                {
                    // Every record of each key is removed, so each key ends with a single record
                    // once the creates below succeed.
                    pvdOrgSvc.Delete(e.LogicalName, e.Id);
                }

                Entity recordPageSetup = new Entity("po_setup");
                recordPageSetup["po_key"] = "RecordPage";
                recordPageSetup["po_value"] = setting.RecordPage;
                // Deletes and creates are separate calls; if one fails partway, the keys not yet
                // created are missing, and the next GetSetup creates defaults for those it seeds.
                pvdOrgSvc.Create(recordPageSetup);

                Entity searchPageSetup = new Entity("po_setup");
                searchPageSetup["po_key"] = "SearchPage";
                searchPageSetup["po_value"] = setting.SearchPage;
                pvdOrgSvc.Create(searchPageSetup);

                Entity stripPrefixSetup = new Entity("po_setup");
                stripPrefixSetup["po_key"] = "StripPrefix";
                stripPrefixSetup["po_value"] = setting.StripPrefix;
                pvdOrgSvc.Create(stripPrefixSetup);

                Entity openNewPhoneSetup = new Entity("po_setup");
                openNewPhoneSetup["po_key"] = "OpenNewPhone";
                // Flags are stored as lowercase "true" or "false", which GetSetup reads back
                // case-insensitively.
                openNewPhoneSetup["po_value"] = setting.OpenNewPhone ? "true" : "false";
                pvdOrgSvc.Create(openNewPhoneSetup);

                Entity useWildcardSetup = new Entity("po_setup");
                useWildcardSetup["po_key"] = "UseWildcard";
                useWildcardSetup["po_value"] = setting.UseWildcard ? "true" : "false";
                pvdOrgSvc.Create(useWildcardSetup);

                Entity logIncomingPhoneCallSetup = new Entity("po_setup");
                logIncomingPhoneCallSetup["po_key"] = "LogIncomingPhoneCall";
                logIncomingPhoneCallSetup["po_value"] = setting.LogIncomingPhoneCall ? "true" : "false";
                pvdOrgSvc.Create(logIncomingPhoneCallSetup);

                Entity openIncomingPhoneCallLogSetup = new Entity("po_setup");
                openIncomingPhoneCallLogSetup["po_key"] = "OpenIncomingPhoneCallLog";
                openIncomingPhoneCallLogSetup["po_value"] = setting.OpenIncomingPhoneCallLog ? "true" : "false";
                pvdOrgSvc.Create(openIncomingPhoneCallLogSetup);

                Entity searchResultParametersSetup = new Entity("po_setup");
                searchResultParametersSetup["po_key"] = "SearchResultParameters";
                searchResultParametersSetup["po_value"] = setting.SearchResultParameters;
                pvdOrgSvc.Create(searchResultParametersSetup);
            }
            else
                throw new Exception("No return results from po_setup command / settings");
        }

        /// <summary>
        /// Replaces the stored query setup by deleting every Queries record and creating one
        /// holding the posted JSON. The JSON is not parsed here; GetSetup parses it on the next
        /// read, so a malformed value surfaces as an error there.
        /// </summary>
        private void UpdateEntity(IServiceProvider pvdr, string json)
        {
            //Update PowerPhone setups
            IOrganizationServiceFactory pvdOrgSvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService pvdOrgSvc = pvdOrgSvcFact.CreateOrganizationService(null);

            //Retrieve all exisiting po_setup entity records and delete

            QueryExpression query = new QueryExpression();
            query.EntityName = "po_setup";

            query.Orders.Add(new OrderExpression
            {
                AttributeName = "createdon",
                OrderType = OrderType.Descending
            });
            
            query.ColumnSet.AddColumns("po_value", "po_key");
            // Only Queries records match, so the settings keys are untouched.
            query.Criteria.AddCondition(new ConditionExpression
            {
                AttributeName = "po_key",
                Operator = ConditionOperator.Equal,
                Values = { "Queries" }
            });

            EntityCollection results = pvdOrgSvc.RetrieveMultiple(query);

            if (results != null)
            {


                foreach (Entity e in results.Entities)
                {
                    pvdOrgSvc.Delete(e.LogicalName, e.Id);
                }

                Entity setup = new Entity("po_setup");
                setup["po_key"] = "Queries";
                setup["po_value"] = json;
                pvdOrgSvc.Create(setup);


            }
            else
                throw new Exception("No return results from po_setup command");
        }

        /// <summary>
        /// Deserialises Settings with DataContractJsonSerializer from text encoded as UTF-16
        /// little-endian, an encoding the serializer's reader detects by itself. Malformed input
        /// throws; a JSON null gives null.
        /// </summary>
        private Settings FromJSONSettings(string str)
        {
            Settings configItem = null;
            using (MemoryStream responseStream = new MemoryStream(Encoding.Unicode.GetBytes(str)))
            {
                var serializer = new DataContractJsonSerializer(typeof(Settings));
                configItem = serializer.ReadObject(responseStream) as Settings;
            }
            return configItem;
        }

        /// <summary>
        /// Same as FromJSONSettings but for the list of query entries kept under the Queries key.
        /// </summary>
        private List<ConfigEntity> FromJSON(string str)
        {
            List<ConfigEntity> configItem = null;
            using (MemoryStream responseStream = new MemoryStream(Encoding.Unicode.GetBytes(str)))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<ConfigEntity>));
                configItem = serializer.ReadObject(responseStream) as List<ConfigEntity>;
            }
            return configItem;
        }

        /// <summary>
        /// Looks up four solutions by unique name and records in Settings which global and find
        /// components are installed.
        /// </summary>
        private void GetSolutionDetails(IServiceProvider pvdr)
        {
            IOrganizationServiceFactory pvdOrgSvcFact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService pvdOrgSvc = pvdOrgSvcFact.CreateOrganizationService(null);

            QueryExpression query = new QueryExpression();
            query.ColumnSet.AddColumn("uniquename");
            query.EntityName = "solution";
            // Or makes a solution with any of the four names match.
            query.Criteria.FilterOperator = LogicalOperator.Or;

            FilterExpression criteria = query.Criteria;
            ConditionExpression powerPhoneCondition = new ConditionExpression
            {
                AttributeName = "uniquename",
                Operator = ConditionOperator.Equal,
                Values = { "PowerPhone" }
            };
            criteria.AddCondition(powerPhoneCondition);

            ConditionExpression powerPhone2015ExtensionCondition = new ConditionExpression
            {
                AttributeName = "uniquename",
                Operator = ConditionOperator.Equal,
                Values = { "PowerPhone2015Extension" }
            };
            criteria.AddCondition(powerPhone2015ExtensionCondition);

            ConditionExpression powerPhonePackageCondition = new ConditionExpression
            {
                AttributeName = "uniquename",
                Operator = ConditionOperator.Equal,
                Values = { "PowerPhonePackage" }
            };
            criteria.AddCondition(powerPhonePackageCondition);

            ConditionExpression powerPhoneExtensionCondition = new ConditionExpression
            {
                AttributeName = "uniquename",
                Operator = ConditionOperator.Equal,
                Values = { "PowerPhoneExtension" }
            };
            criteria.AddCondition(powerPhoneExtensionCondition);

            try
            {
                EntityCollection results = pvdOrgSvc.RetrieveMultiple(query);

                if (results != null && results.Entities != null)
                {
                    foreach (Entity e in results.Entities)
                    {
                        string name = e.GetAttributeValue<string>("uniquename");

                        // The package names are written unconditionally, while the plain names
                        // only fill a null value, so the package wins whatever the row order: with
                        // both PowerPhone and PowerPhonePackage installed, GlobalInstalled ends as
                        // "PowerPhonePackage". FindInstalled follows the same rule with the two
                        // extension names.
                        switch (name)
                        {
                            case "PowerPhone":
                                if (Settings.GlobalInstalled == null)
                                {
                                    this.Settings.GlobalInstalled = "PowerPhone";
                                }
                                break;
                            case "PowerPhoneExtension":
                                if (Settings.FindInstalled == null)
                                {
                                    this.Settings.FindInstalled = "PowerPhone";
                                }
                                break;
                            case "PowerPhonePackage":
                                this.Settings.GlobalInstalled = "PowerPhonePackage";
                                break;
                            case "PowerPhone2015Extension":
                                this.Settings.FindInstalled = "PowerPhonePackage";
                                break;
                        }

                    }
                }
                else
                    throw new Exception("No return results from solution");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the query setup stored when no usable Queries record exists: a JSON array of
        /// five entries whose fields FromJSON maps onto ConfigEntity.
        /// </summary>
        private string GetDefaultSetup()
        {
           // Each PhoneNumberFields value is a comma-and-space separated list of attribute names;
           // the empty ones, for po_setup and incident, list no phone attributes.
           return "[{\"EntityName\":\"account\",\"EntityDisplay\":\"Account\",\"LookupType\":\"Account\",\"EntityIcon\":\"../../_imgs/ico_16_1.gif\",\"NameField\":\"name\",\"MobilePhoneField\":\"\",\"PhoneNumberFields\":\"telephone3, telephone1, telephone2, address1_telephone1, address1_telephone2, address1_telephone3, address2_telephone1, address2_telephone2, address2_telephone3\",\"InstalledField\":\"\"},{\"EntityName\":\"contact\",\"EntityDisplay\":\"Contact\",\"LookupType\":\"Contact\",\"EntityIcon\":\"../../_imgs/ico_16_2.gif\",\"NameField\":\"fullname\",\"MobilePhoneField\":\"mobilephone\",\"PhoneNumberFields\":\"telephone1, telephone2, telephone3, address1_telephone1, address1_telephone2, address1_telephone3, address2_telephone1, address2_telephone2, address2_telephone3\",\"InstalledField\":\"\"},{\"EntityName\":\"lead\",\"EntityDisplay\":\"Lead\",\"LookupType\":\"Lead\",\"EntityIcon\":\"../../_imgs/ico_16_4.gif\",\"NameField\":\"fullname\",\"MobilePhoneField\":\"mobilephone\",\"PhoneNumberFields\":\"telephone1, telephone2, telephone3\",\"InstalledField\":\"\"},{\"EntityName\":\"po_setup\",\"EntityDisplay\":\"PowerPhone Setup\",\"LookupType\":\"PowerPhone Setup\",\"EntityIcon\":\"../../_Grid/cmds/img/16/po_setup.gif\",\"NameField\":\"po_key\",\"MobilePhoneField\":\"\",\"PhoneNumberFields\":\"\",\"InstalledField\":\"\"},{\"EntityName\":\"incident\",\"EntityDisplay\":\"Case\",\"LookupType\":\"Case\",\"EntityIcon\":\"../../_imgs/ico_16_112.gif\",\"NameField\":\"ticketnumber\",\"MobilePhoneField\":\"\",\"PhoneNumberFields\":\"\",\"InstalledField\":\"\"}]";
        }
    }
}
