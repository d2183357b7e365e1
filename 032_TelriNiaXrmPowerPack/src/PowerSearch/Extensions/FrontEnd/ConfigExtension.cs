/*
 * Serves configuration requests from a front end for search and reading-pane settings, which are
 * stored as rows of the po_configuration entity. Execute reads a command prefix from the parameter
 * string and runs one handler. Each handler creates its own organization service from the factory
 * in the service provider and fills private fields, and Execute then returns the result of
 * ToJSONString. There are three named rows: "Create" holds the search configuration XML, "Empty"
 * holds the reading-pane XML and "Enable" holds the toolbar flag. Saving turns posted JSON into
 * those XML strings, and loading parses the XML back into SearchEntityMetadata enriched by one
 * metadata request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack.Registration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System.Net;
using AttributeTypeCode = Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode;

namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    /// <summary>
    /// Marked as a data contract so that only the [DataMember] properties below form the response
    /// shape. Each property returns a private field that the handlers set.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        public ConfigExtension()
        {
        }
        /// <summary>
        /// Icon path used for "systemuser" and as the last fallback in FillEntitiesData when an
        /// entity has neither its own small icon nor a usable built-in type code.
        /// </summary>
        private const string WebstratimgIcon = "/WebResources/po_/ico_16_4700_d.gif";
        // The po_configuration rows' name field, the toolbar row's "No", the lists "save-search-or-pane|" names,
        // and the element, attribute and value names of the Create row (<searchconfig><ENTITY isSuspended="..">
        // <mapname name=".." type=".."/><mapdetail name=".." type=".."/><searchattributes><attribute name=".."
        // type=".."/>...) and of the Empty row (the reading pane's, which ReadingPaneService.ParseConfig reads).
        private const string PowerSearchConfigurationName = "po_name";
        /// <summary>
        /// Only this exact value turns the toolbar off: Confirmation and LoadConfiguration compare
        /// against it case-sensitively, so "no" or "NO" leave the toolbar shown.
        /// </summary>
        private const string PowerSearchConfigurationValueNo = "No";
        /// <summary>
        /// Parameter suffixes accepted by "save-search-or-pane|": "Search" stores Enable=Yes and
        /// "Pane" stores Enable=No.
        /// </summary>
        private const string SearchEntityListParamName = "Search";
        private const string PaneEntityListParamName = "Pane";
        private const string PowerSearchConfigurationFieldSearchConfig = "searchconfig";
        private const string PowerSearchConfigurationSearchEntityWithStateCodeField = "isSuspended";
        private const string PowerSearchConfigurationMapNameName = "mapname";
        private const string PowerSearchConfigurationMapDetailName = "mapdetail";
        private const string PowerSearchConfigurationFieldNameName = "name";
        /// <summary>
        /// The concatenation yields "mapname name", so writing "&lt;" + this + "=\"x\"" produces
        /// the element start "&lt;mapname name=\"x\"" in a single step; the next constant works the
        /// same way for mapdetail.
        /// </summary>
        private const string PowerSearchConfigurationNameMapNameField = PowerSearchConfigurationMapNameName + " " + PowerSearchConfigurationFieldNameName;
        private const string PowerSearchConfigurationDetailMapEntityName = PowerSearchConfigurationMapDetailName + " " + PowerSearchConfigurationFieldNameName;
        private const string PowerSearchConfigurationFieldTypeName = "type";
        private const string PowerSearchConfigurationFieldSearchAttributes = "searchattributes";
        /// <summary>
        /// Aliases read by ParseSearchConfig: it looks up the "searchattributes" child and then
        /// every "attribute" descendant inside it.
        /// </summary>
        private const string PowerSearchConfigurationAttributeName = PowerSearchConfigurationFieldSearchAttributes;
        private const string PowerSearchConfigurationFieldAttribute = "attribute";
        private const string PowerSearchConfigurationAttributesName = PowerSearchConfigurationFieldAttribute;
        private const string PowerSearchConfigurationFieldSubject = "subject";
        private const string PowerSearchConfigurationFieldRegarding = "regarding";
        private const string PowerSearchConfigurationFieldBody = "body";
        private const string PowerSearchConfigurationFieldIncludeNotes = "includenotes";
        private const string PowerSearchConfigurationFieldAttributes = "attributes";
        private const string PowerSearchConfigurationValueTrue = "true";
        private const string PowerSearchConfigurationValueFalse = "false";
        /// <summary>
        /// Becomes true only as the last step of a handler that ran to the end, so any exception
        /// caught in Execute leaves it false.
        /// </summary>
        private bool success = false;
        [DataMember]
        public bool Success
        {
            get
            {
                return success;
            }
            // The empty setter throws away assigned values, so only this class's own methods
            // change the field behind the property; the other [DataMember] properties follow the
            // same pattern.
            set { }
        }
        /// <summary>
        /// Starts empty and is set by Execute's catch blocks, by an unknown "save-search-or-pane|"
        /// suffix, or by LoadEntityMetadata when the entity is not found.
        /// </summary>
        private string errorMessage = "";
        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set { }
        }
        /// <summary>
        /// Reading-pane entities parsed from the "Empty" row by Confirmation; it stays null for
        /// commands that do not run Confirmation.
        /// </summary>
        private List<ReadingPane.ConfigEntity> readingPaneEntityList;
        [DataMember]
        public List<ReadingPane.ConfigEntity> ReadingPaneEntityList
        {
            get
            {
                return readingPaneEntityList;
            }
            set { }
        }
        /// <summary>
        /// Search entities parsed from the "Create" row by Confirmation, each with the metadata
        /// attached by FillEntitiesData.
        /// </summary>
        private List<SearchEntityMetadata> searchEntityMetadataList;
        [DataMember]
        public List<SearchEntityMetadata> SearchEntityMetadataList
        {
            get
            {
                return searchEntityMetadataList;
            }
            set { }
        }
        /// <summary>
        /// Activity entities (display name and logical name) that FetchReadingPaneConfig fills.
        /// </summary>
        private List<EntityMetadata> entities;
        [DataMember]
        public List<EntityMetadata> Entities
        {
            get
            {
                return entities;
            }
            set { }
        }
        /// <summary>
        /// Attributes of a single entity that LoadEntityMetadata fills, limited to those valid for
        /// advanced find.
        /// </summary>
        private List<AttributeMetadata> attributes;
        [DataMember]
        public List<AttributeMetadata> Attributes
        {
            get
            {
                return attributes;
            }
            set { }
        }
        /// <summary>
        /// Defaults to true. Confirmation and LoadConfiguration set it to false only when the
        /// stored "Enable" value is exactly "No".
        /// </summary>
        private bool showToolbar = true;
        [DataMember]
        public bool ShowToolbar
        {
            get
            {
                return showToolbar;
            }
            set { }
        }
        /// <summary>
        /// Dispatches on the prefix of strParams, and the branch order matters only because each
        /// prefix is checked in turn. Any exception thrown in the try block ends up as text in
        /// ErrorMessage, and every path returns ToJSONString, so the caller always receives a
        /// response object rather than an exception.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Sets the process-wide protocol for outgoing HTTP connections to TLS 1.2 before any
            // handler runs, including the license confirmation call in the "trial|" branch.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // A registration request returns the search configuration, the reading-pane
                // configuration, the toolbar flag and the activity entity list together in one
                // response.
                if (strParams.StartsWith("registration|"))
                {
                    Confirmation(pvdr, strParams);
                    FetchReadingPaneConfig(pvdr);
                }
                else if (strParams.StartsWith("config-readingpane"))
                {
                    FetchReadingPaneConfig(pvdr);
                }
                else if (strParams.StartsWith("trial|"))
                {
                    // Confirms the trial registration against the "LicenseKey" row of
                    // po_configuration before the configuration is read. If this throws
                    // NoCurrentRegistrationException, Confirmation is skipped and the message goes
                    // to ErrorMessage.
                    LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
                    {
                        EntityName = "po_configuration",
                        NameField = "po_name",
                        ValueField = "po_value",
                        NameFieldValue = "LicenseKey"
                    }, "po_getTrial.aspx", pvdr);
                    Confirmation(pvdr, strParams);
                }
                else if (strParams.StartsWith("create-configuration-entities"))
                {
                    CreateConfigurationEntities(pvdr);
                }
                else if (strParams.StartsWith("load-configuration"))
                {
                    LoadConfiguration(pvdr);
                }
                else if (strParams.StartsWith("load-entity-metadata|"))
                {
                    // 21 is the length of "load-entity-metadata|", so for
                    // "load-entity-metadata|account" the name is "account". A bare prefix leaves
                    // "" and is rejected below.
                    var name = strParams.Substring(21);
                    if (name == "")
                    {
                        throw new ArgumentNullException("Missing entity name");
                    }
                    LoadEntityMetadata(pvdr, name);
                }
                else if (strParams.StartsWith("load-attribute-metadata|"))
                {
                    // 24 is the length of "load-attribute-metadata|". The remainder is passed to
                    // SaveConfiguration as the JSON text to deserialize and store, not as an
                    // entity name.
                    var name = strParams.Substring(24);
                    if (name == "")
                    {
                        throw new ArgumentNullException("Missing entity name");
                    }
                    SaveConfiguration(pvdr, name);
                }
                else if (strParams.StartsWith("save-search-or-pane|"))
                {
                    // 20 is the length of "save-search-or-pane|". For example,
                    // "save-search-or-pane|Pane" gives "Pane", which maps to "No".
                    var searchOrPane = strParams.Substring(20);
                    var enableValue = "";
                    if (string.Compare(searchOrPane, SearchEntityListParamName) == 0) enableValue = "Yes";
                    else if (string.Compare(searchOrPane, PaneEntityListParamName) == 0) enableValue = PowerSearchConfigurationValueNo;
                    // An unknown suffix writes nothing, sets ErrorMessage and leaves Success
                    // false, without throwing.
                    if (string.Compare(enableValue, "") != 0) SaveToolbarSetting(pvdr, enableValue);
                    else errorMessage = "Invalid Param Name " + searchOrPane;
                }
                else
                {
                    throw new ArgumentException("Wrong Params");
                }
            }
            catch (NoCurrentRegistrationException ncrex)
            {
                errorMessage = ncrex.Message;
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                errorMessage = fex.Message;
                // Adds the fault's detail message when it has one, e.g. "X Details: Y", so the
                // caller sees the server-side reason as well.
                if (fex.Detail != null && !string.IsNullOrWhiteSpace(fex.Detail.Message))
                {
                    errorMessage = errorMessage + " Details: " + fex.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return ToJSONString();
        }
        /// <summary>
        /// Creates any missing "Create", "Empty" or "Enable" row with default content and leaves
        /// existing rows untouched, so calling it a second time writes nothing. It only checks
        /// whether each name is present, so duplicate rows are neither counted nor removed.
        /// </summary>
        private void CreateConfigurationEntities(IServiceProvider pvdr)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            // Reads only the three row names. The ascending order has no effect on the result,
            // because the loop only records which names it saw.
            var queryC = new QueryExpression
            {
                EntityName = "po_configuration",
                ColumnSet = new ColumnSet("po_name"),
                Criteria =
                        {
                            FilterOperator = LogicalOperator.Or,
                            Conditions =
                                {
                                    new ConditionExpression("po_name", ConditionOperator.In, new object[] { "Create", "Empty", "Enable"} )
                                }
                        },
                Orders =
                        {
                            new OrderExpression(PowerSearchConfigurationName, OrderType.Ascending),
                        },
                NoLock = true
            };
            var configurations = osn.RetrieveMultiple(queryC);
            if (configurations != null)
            {
                bool bConfigEmptyExists = false,
                    bConfigCreateExists = false,
                    bConfigEnableExists = false;
                if (configurations.Entities.Count > 0)
                {
                    foreach (var item in configurations.Entities)
                    {
                        string lbl = item.GetAttributeValue<string>("po_name");
                        if (lbl == "Create")
                        {
                            bConfigCreateExists = true;
                        }
                        else if (lbl == "Empty")
                        {
                            bConfigEmptyExists = true;
                        }
                        else if (lbl == "Enable")
                        {
                            bConfigEnableExists = true;
                        }
                    }
                }
                // Each missing row is created on its own, so if a later Create call fails, the
                // rows written before it remain and Success stays false.
                if (!bConfigEmptyExists)
                {
                    var entity = new Entity("po_configuration");
                    entity["po_name"] = "Empty";
                    entity["po_value"] = GetConfigPaneEmptyValue();
                    osn.Create(entity);

                }
                if (!bConfigCreateExists)
                {
                    var entity = new Entity("po_configuration");
                    entity["po_name"] = "Create";
                    entity["po_value"] = GetConfigCreate();
                    osn.Create(entity);
                }
                if (!bConfigEnableExists)
                {
                    var entity = new Entity("po_configuration");
                    entity["po_name"] = "Enable";
                    // A new installation starts with the toolbar shown.
                    entity["po_value"] = "Yes";
                    osn.Create(entity);
                }
                success = true;
            }
        }
        /// <summary>
        /// Reads the three named rows and fills the reading-pane list, the search entity list and
        /// the toolbar flag. strParams is passed on so that ParseSearchConfig can apply a
        /// "getOneEntity|" filter.
        /// </summary>
        private void Confirmation(IServiceProvider pvdr, string strParams)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            var queryC = new QueryExpression
            {
                EntityName = "po_configuration",
                ColumnSet = new ColumnSet("po_name", "po_value"),
                Criteria =
                        {
                            FilterOperator = LogicalOperator.Or,
                            Conditions =
                                {
                                    new ConditionExpression("po_name", ConditionOperator.In, new object[] { "Create", "Empty", "Enable"} )
                                }
                        },
                Orders =
                        {
                            new OrderExpression(PowerSearchConfigurationName, OrderType.Ascending)
                        },
                NoLock = true
            };
            // Stay "" when their row is missing. An empty "Create" value makes ParseSearchConfig
            // return an empty list without querying metadata.
            string CreateValue = "", ConfigPaneValue = "";
            var configurations = osn.RetrieveMultiple(queryC);
            if (configurations != null)
            {
                if (configurations.Entities.Count > 0)
                {
                    foreach (var item in configurations.Entities)
                    {
                        string lbl = item.GetAttributeValue<string>("po_name");
                        if (lbl == "Create")
                        {
                            CreateValue = item.GetAttributeValue<string>("po_value");
                        }
                        else if (lbl == "Empty")
                        {
                            ConfigPaneValue = item.GetAttributeValue<string>("po_value");
                        }
                        else if (lbl == "Enable")
                        {
                            // Any value except exactly "No", including "Yes", an empty value or
                            // "no", shows the toolbar. If several "Enable" rows exist, the last
                            // one processed decides.
                            showToolbar = (string.Compare(item.GetAttributeValue<string>("po_value"), PowerSearchConfigurationValueNo) == 0) ? false : true;
                        }
                    }
                }
                // The reading-pane XML is parsed by ReadingPaneService, and
                // ParseSearchNPaneConfig's first overload writes it in the matching layout.
                readingPaneEntityList = ReadingPaneService.ParseConfig(ConfigPaneValue);
                searchEntityMetadataList = ParseSearchConfig(CreateValue, osn, strParams);
                success = true;
            }
        }
        /// <summary>
        /// Default value for a new "Empty" row: a root element with no entities.
        /// </summary>
        private string GetConfigPaneEmptyValue()
        {
            return "<searchconfig></searchconfig>";
        }
        /// <summary>
        /// Default value for a new "Create" row: a root element with no entities, containing only a
        /// line break, which ParseSearchConfig reads as an empty list.
        /// </summary>
        private string GetConfigCreate()
        {
            return @"<searchconfig>
</searchconfig>";
        }
        /// <summary>
        /// Lists every activity entity by logical name and by display name in the user's language.
        /// The result replaces the Entities field.
        /// </summary>
        private void FetchReadingPaneConfig(IServiceProvider pvdr)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            List<EntityMetadata> Entities = new List<EntityMetadata>();
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // Filters the metadata to entities whose IsActivity is true and requests only the
            // three properties it needs, to keep the response small.
            entityFilter.Conditions.Add(new MetadataConditionExpression("IsActivity", MetadataConditionOperator.Equals, true));
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            entityProperties.PropertyNames.AddRange(new string[] { "ObjectTypeCode", "LogicalName", "DisplayName" });
            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression,
            };
            var response = (RetrieveMetadataChangesResponse)osn.Execute(retrieveMetadataChangesRequest);
            foreach (var entityMetadata in response.EntityMetadata)
            {
                var entity = new EntityMetadata();
                // Entities without a label in the user's language keep the default DisplayName of
                // the project's EntityMetadata type rather than falling back to the logical name.
                if (entityMetadata.DisplayName.UserLocalizedLabel != null)
                {
                    entity.DisplayName = entityMetadata.DisplayName.UserLocalizedLabel.Label;
                }
                entity.LogicalName = entityMetadata.LogicalName;
                Entities.Add(entity);
            }
            entities = Entities;
            success = true;
        }
        /// <summary>
        /// Loads the attributes of one entity for the front end's attribute picker. It filters by
        /// exact logical name and takes the first result, which is the only one expected.
        /// </summary>
        private void LoadEntityMetadata(IServiceProvider pvdr, string entityName)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            entityProperties.PropertyNames.AddRange(new string[] { "LogicalName", "ObjectTypeCode", "DisplayName", "IsActivity" });
            MetadataPropertiesExpression attributeProperties = new MetadataPropertiesExpression { AllProperties = false };
            // Only the attribute properties read in the loop below are requested.
            attributeProperties.PropertyNames.AddRange(new string[] { "LogicalName", "DisplayName", "IsValidForAdvancedFind", "AttributeType" });
            AttributeQueryExpression attributeQuery = new AttributeQueryExpression
            {
                Properties = attributeProperties
            };
            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                AttributeQuery = attributeQuery
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression,
            };
            var entityResponse = (RetrieveMetadataChangesResponse)osn.Execute(retrieveMetadataChangesRequest);
            var attributeList = new List<AttributeMetadata>();
            if (entityResponse.EntityMetadata.Count > 0)
            {
                foreach (var item in entityResponse.EntityMetadata[0].Attributes)
                {
                    // Skips attributes that cannot be used in advanced find, so the list matches
                    // what a search can query.
                    if (!item.IsValidForAdvancedFind.Value) continue;
                    var am = new AttributeMetadata();
                    if (item.DisplayName.UserLocalizedLabel != null) am.DisplayName = item.DisplayName.UserLocalizedLabel.Label;
                    am.LogicalName = item.LogicalName;
                    // Type holds the numeric AttributeTypeCode value and TypeName its enum name,
                    // e.g. "String" for a text attribute, so the front end can send the number
                    // back in the "type" attributes of the search XML.
                    am.Type = (int)item.AttributeType.Value;
                    am.TypeName = item.AttributeType.ToString();
                    attributeList.Add(am);
                }

                attributes = attributeList;
                success = true;
            }
            else
            {
                // An unknown logical name gives an empty result rather than a fault, so the
                // handler reports it here and leaves Success false.
                errorMessage = "Unable to load attributes " + entityName + ". Does the entity exists?";
            }
        }
        /// <summary>
        /// Replaces the stored search and pane configuration with the posted JSON. The JSON is
        /// parsed before any row is touched, so malformed JSON throws before anything is deleted.
        /// After that, every "Create" and "Empty" row is deleted and exactly one of each is
        /// recreated.
        /// </summary>
        private void SaveConfiguration(IServiceProvider pvdr, string json)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            var config = ParseSearchConfig(json);
            var qr = new QueryExpression
            {
                EntityName = "po_configuration",
                ColumnSet = new ColumnSet("po_name"),
            };
            // Reads every po_configuration row and filters by name in memory, so duplicate
            // "Create" or "Empty" rows are removed too.
            var configurations = osn.RetrieveMultiple(qr).Entities;
            foreach (var e in configurations)
            {
                if (string.Compare(e["po_name"].ToString(), "Create") == 0 ||
                    string.Compare(e["po_name"].ToString(), "Empty") == 0)
                {
                    osn.Delete("po_configuration", e.Id);
                }
            }

            // The search list becomes the "Create" row and the pane list becomes the "Empty" row.
            // Both XML strings are built before the first Create call.
            var entity = new Entity("po_configuration");
            entity["po_name"] = "Create";
            entity["po_value"] = ParseSearchNPaneConfig(config.Search);
            var paneConfiguration = new Entity("po_configuration");
            paneConfiguration["po_name"] = "Empty";
            paneConfiguration["po_value"] = ParseSearchNPaneConfig(config.Pane);
            osn.Create(entity);
            osn.Create(paneConfiguration);
            success = true;
        }
        /// <summary>
        /// Deletes every "Enable" row and writes a single new one with the given value ("Yes" or
        /// "No" from Execute), so at most one flag row remains afterwards.
        /// </summary>
        private void SaveToolbarSetting(IServiceProvider pvdr, string enableValue)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            var qr = new QueryExpression
            {
                EntityName = "po_configuration",
                ColumnSet = new ColumnSet("po_name"),
            };
            var configurations = osn.RetrieveMultiple(qr).Entities;
            foreach (var e in configurations)
            {
                if (string.Compare(e["po_name"].ToString(), "Enable") == 0)
                {
                    osn.Delete("po_configuration", e.Id);
                }
            }

            var entity = new Entity("po_configuration");
            entity["po_name"] = "Enable";
            entity["po_value"] = enableValue;
            osn.Create(entity);

            success = true;
        }
        /// <summary>
        /// Loads the toolbar flag and repairs it where needed. The first "Enable" row holding
        /// exactly "Yes" or "No" decides and ends the method. Rows with any other value are deleted
        /// as they are met, and if no valid row is found, a new "Enable"="Yes" row is created and
        /// the toolbar is shown.
        /// </summary>
        private void LoadConfiguration(IServiceProvider pvdr)
        {
            var ofc = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var osn = ofc.CreateOrganizationService(null);
            var qr = new QueryExpression
            {
                EntityName = "po_configuration",
                ColumnSet = new ColumnSet("po_name", "po_value"),
                Orders =
                        {
                            new OrderExpression(PowerSearchConfigurationName, OrderType.Descending)
                        }
            };
            var configurations = osn.RetrieveMultiple(qr);
            var entities = configurations.Entities;
            // Example: a single "Enable" row with value "maybe" is deleted, the loop ends, and the
            // code below creates "Enable"="Yes" with ShowToolbar true.
            foreach (var e in entities)
            {
                if (string.Compare(e["po_name"].ToString(), "Enable") == 0)
                {
                    if (string.Compare(e["po_value"].ToString(), "Yes") == 0)
                    {
                        showToolbar = true;
                        success = true;
                        return;
                    }
                    // The comparison is case-sensitive, so "no" counts as invalid and is deleted
                    // and replaced by "Yes".
                    if (string.Compare(e["po_value"].ToString(), PowerSearchConfigurationValueNo) == 0)
                    {
                        showToolbar = false;
                        success = true;
                        return;
                    }
                    osn.Delete("po_configuration", e.Id);
                }
            }

            // Reached when no "Enable" row exists or all of them held invalid values.
            var entity = new Entity("po_configuration");
            entity["po_name"] = "Enable";
            entity["po_value"] = "Yes";
            osn.Create(entity);
            showToolbar = true;
            success = true;
        }
        /// <summary>
        /// Deserializes the posted JSON into ConfigSave, whose Search and Pane lists
        /// SaveConfiguration writes out.
        /// </summary>
        private ConfigSave ParseSearchConfig(string str)
        {
            ConfigSave settings = null;
            // The string is encoded as UTF-16 bytes, which the JSON serializer reads from the
            // stream.
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(str));
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ConfigSave));
                // The "as" cast gives null rather than throwing if the result is not a ConfigSave.
                // Malformed JSON throws from ReadObject, and the finally block still disposes the
                // stream.
                settings = serializer.ReadObject(ms) as ConfigSave;
            }
            finally
            {
                ms.Dispose();
            }
            return settings;
        }
        /// <summary>
        /// True only for exactly "". A null string compares as less than "" and returns false.
        /// </summary>
        private bool ParseSearchConfigIsEmpty(string str)
        {
            if (string.Compare(str, "") == 0) return true;
            else return false;
        }
        /// <summary>
        /// Builds the reading-pane XML, for example
        /// &lt;searchconfig&gt;&lt;email&gt;&lt;subject&gt;subject&lt;/subject&gt;&lt;regarding&gt;regardingobjectid&lt;/regarding&gt;&lt;body&gt;description&lt;/body&gt;&lt;includenotes&gt;false&lt;/includenotes&gt;&lt;attributes/&gt;&lt;/email&gt;&lt;/searchconfig&gt;.
        /// Each entity name becomes an element, and every text value and label is escaped.
        /// </summary>
        private String ParseSearchNPaneConfig(List<ReadingPane.ConfigEntity> lstReadingPaneEntityList)
        {
            // Add searchConfig XML code.
            string xml = "";
            xml += "<"+ PowerSearchConfigurationFieldSearchConfig + ">";
            foreach (ReadingPane.ConfigEntity item in lstReadingPaneEntityList)
            {
                xml += "<" + EscapeXml(item.EntityName) + ">";
                xml += "<" + PowerSearchConfigurationFieldSubject + ">" + EscapeXml(item.SubjectAttribute) + "</" + PowerSearchConfigurationFieldSubject + ">";
                xml += "<" + PowerSearchConfigurationFieldRegarding + ">" + EscapeXml(item.RegardingAttribute) + "</" + PowerSearchConfigurationFieldRegarding + ">";
                xml += "<" + PowerSearchConfigurationFieldBody + ">" + EscapeXml(item.BodyAttribute) + "</" + PowerSearchConfigurationFieldBody + ">";
                // includenotes is always written, as the literal text "true" or "false".
                if (item.IncludeNotes)
                {
                    xml += "<" + PowerSearchConfigurationFieldIncludeNotes + ">" + PowerSearchConfigurationValueTrue + "</" + PowerSearchConfigurationFieldIncludeNotes + ">";
                }
                else
                    xml += "<" + PowerSearchConfigurationFieldIncludeNotes + ">" + PowerSearchConfigurationValueFalse + "</" + PowerSearchConfigurationFieldIncludeNotes + ">";
                // An entity with no extra attributes gets a self-closing <attributes/>; otherwise
                // each attribute is written as <attribute label="Label">name</attribute>.
                if (item.Attributes.Count > 0)
                {
                    xml += "<" + PowerSearchConfigurationFieldAttributes + ">";
                    foreach (ReadingPane.ConfigAttribute sattr in item.Attributes)
                    {
                        xml += "<" + PowerSearchConfigurationFieldAttribute + " label=\"" + EscapeXml(sattr.Label) + "\">" + EscapeXml(sattr.Name) + "</" + PowerSearchConfigurationFieldAttribute + ">";
                    }
                    xml += "</" + PowerSearchConfigurationFieldAttributes + ">";
                }
                else
                    xml += "<" + PowerSearchConfigurationFieldAttributes + "/>";
                xml += "</" + EscapeXml(item.EntityName) + ">";
            }
            xml += "</" + PowerSearchConfigurationFieldSearchConfig + ">";
            return xml;
        }
        /// <summary>
        /// Builds the search XML that the ParseSearchConfig overload with three parameters reads
        /// back, for example &lt;searchconfig&gt;&lt;account isSuspended="true"&gt;&lt;mapname
        /// name="name" type="N"/&gt;&lt;mapdetail name="x"
        /// type="M"/&gt;&lt;searchattributes&gt;&lt;attribute name="a"
        /// type="K"/&gt;&lt;/searchattributes&gt;&lt;/account&gt;&lt;/searchconfig&gt;, where the
        /// type values are the numeric AttributeTypeCode values.
        /// </summary>
        private String ParseSearchNPaneConfig(List<SearchEntity> lstSearchEntityList)
        {
            // Add searchConfig XML code.
            string xml = "";
            xml += "<" + PowerSearchConfigurationFieldSearchConfig + ">";
            foreach (SearchEntity item in lstSearchEntityList)
            {
                xml += "<" + EscapeXml(item.EntityName);
                // isSuspended is always written, and its literal "true" is the only value the
                // reader treats as true.
                if (item.WithStateCode)
                    xml += " " + PowerSearchConfigurationSearchEntityWithStateCodeField + "=\"" + PowerSearchConfigurationValueTrue + "\">";
                else
                    xml += " " + PowerSearchConfigurationSearchEntityWithStateCodeField + "=\"" + PowerSearchConfigurationValueFalse + "\">";
                // The mapname and mapdetail elements are always written, so a round trip always
                // finds them, with their name attribute holding the escaped mapping name.
                xml += "<" + PowerSearchConfigurationNameMapNameField + "=\"" + EscapeXml(item.MappingName) + "\" " + PowerSearchConfigurationFieldTypeName + "=\"" 
                    + ((int)item.MappingNameType).ToString() + "\"/>";
                xml += "<" + PowerSearchConfigurationDetailMapEntityName + "=\"" + EscapeXml(item.MappingDetail) + "\" " + PowerSearchConfigurationFieldTypeName + "=\"" 
                    + ((int)item.MappingDetailType).ToString() + "\"/>";
                xml += "<" + PowerSearchConfigurationFieldSearchAttributes + ">";
                // An empty attribute list still yields an empty
                // <searchattributes></searchattributes> element.
                if (item.SearchAttributes.Count > 0)
                {
                    foreach (SearchAttribute sattr in item.SearchAttributes)
                    {
                        xml += "<" + PowerSearchConfigurationFieldAttribute + " name=\"" + EscapeXml(sattr.Name) + "\" "+ PowerSearchConfigurationFieldTypeName + "=\"" 
                            + ((int)sattr.Type).ToString() + "\"/>";
                    }
                }
                xml += "</" + PowerSearchConfigurationFieldSearchAttributes + ">";
                xml += "</" + EscapeXml(item.EntityName) + ">";
            }
            xml += "</" + PowerSearchConfigurationFieldSearchConfig + ">";
            return xml;
        }
        /// <summary>
        /// Replaces the five XML special characters with entity references, so values written into
        /// text and attribute positions cannot break the markup.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return System.Security.SecurityElement.Escape(value);
        }
        /// <summary>
        /// Turns the "Create" XML into SearchEntityMetadata entries. Each child of the root is one
        /// entity, named by its element name. An optional "getOneEntity|" filter from strParams
        /// then narrows the list, and the remaining entries get metadata from FillEntitiesData.
        /// Empty or whitespace XML returns an empty list with no service call.
        /// </summary>
        private List<SearchEntityMetadata> ParseSearchConfig(string searchConfigXml, IOrganizationService service, string strParams)
        {
            List<SearchEntityMetadata> searchEntityList = new List<SearchEntityMetadata>();
            if (!string.IsNullOrWhiteSpace(searchConfigXml))
            {
                List<string> lstEntities = new List<string>();
                var document = XDocument.Parse(searchConfigXml);
                // lstEntities collects the same names in the same order as searchEntityList, so
                // both lists can be filtered the same way and the names sent in a single metadata
                // query.
                foreach (var e in document.Root.Elements())
                {
                    bool withStateCode = false;
                    var attribIsSuspended = e.Attribute("isSuspended");
                    if (attribIsSuspended != null)
                    {
                        // Only the exact text "true" turns this on; a missing attribute or any
                        // other value leaves it false.
                        withStateCode = (attribIsSuspended.Value == "true");
                    }
                    var entityName = e.Name.LocalName;
                    string sMapName = null;
                    AttributeTypeCode sMapNameType = AttributeTypeCode.String;
                    string sMapDetail = null;
                    AttributeTypeCode sMapDetailType = AttributeTypeCode.String;
                    var searchAttributes = new List<SearchAttribute>();
                    // mapname and mapdetail are optional. When one is missing, its name stays null
                    // and its type stays String. When one is present, its name and type attributes
                    // must both exist, and the type must be an integer, or the parse throws and
                    // Execute reports the error.
                    var mapNames = e.Element(PowerSearchConfigurationMapNameName);
                    if (mapNames != null)
                    {
                        sMapName = mapNames.Attribute(PowerSearchConfigurationFieldNameName).Value;
                        sMapNameType =  ((AttributeTypeCode)System.Convert.ToInt32(mapNames.Attribute(PowerSearchConfigurationFieldTypeName).Value));
                    }
                    var mapDetails = e.Element(PowerSearchConfigurationMapDetailName);
                    if (mapDetails != null)
                    {
                        sMapDetail = mapDetails.Attribute(PowerSearchConfigurationFieldNameName).Value;
                        sMapDetailType = ((AttributeTypeCode)System.Convert.ToInt32(mapDetails.Attribute(PowerSearchConfigurationFieldTypeName).Value));
                    }
                    var searchAttrs = e.Element(PowerSearchConfigurationAttributeName);
                    if (searchAttrs != null)
                    {

                        // Descendants finds "attribute" elements at any depth under
                        // searchattributes. Each needs a name and a numeric type, which is cast to
                        // AttributeTypeCode.
                        foreach (var attributeElement in searchAttrs.Descendants(PowerSearchConfigurationAttributesName))
                        {
                            searchAttributes.Add(new SearchAttribute
                            {
                                Name = attributeElement.Attribute(PowerSearchConfigurationFieldNameName).Value,
                                Type = ((AttributeTypeCode)System.Convert.ToInt32(attributeElement.Attribute(PowerSearchConfigurationFieldTypeName).Value))
                            });
                        }
                    }
                    searchEntityList.Add(new SearchEntityMetadata
                    {
                        SearchEntity = new SearchEntity
                        {
                            EntityName = entityName,
                            MappingDetail = sMapDetail,
                            MappingDetailType = sMapDetailType,
                            MappingName = sMapName,
                            MappingNameType = sMapNameType,
                            SearchAttributes = searchAttributes,
                            WithStateCode = withStateCode
                        },
                    });
                    lstEntities.Add(entityName);
                }
                // Example: for strParams "registration|getOneEntity|account,contact|x", the text
                // after the marker is cut at the next "|" and split on commas, giving account and
                // contact. Only entities with those exact, case-sensitive names are kept.
                if (strParams.Contains("getOneEntity|"))
                {
                    var valuesEntities = strParams.Substring(strParams.IndexOf("getOneEntity|") + "getOneEntity|".Length).Split('|')[0].Split(',');
                    List<ReadingPane.ConfigEntity> filterReadingPaneEntities = new List<ReadingPane.ConfigEntity>();
                    foreach (string item in valuesEntities)
                    {
                        ReadingPane.ConfigEntity en = new ReadingPane.ConfigEntity();
                        en.EntityName = item;
                        filterReadingPaneEntities.Add(en);
                    }
                    // Keep only the requested entities
                    searchEntityList.RemoveAll(delegate (SearchEntityMetadata item) { return !filterReadingPaneEntities.Exists(c => c.EntityName == item.SearchEntity.EntityName); });
                    lstEntities.RemoveAll(delegate (string item) { return !filterReadingPaneEntities.Exists(c => c.EntityName == item); });
                }
                // Runs only for non-empty XML and after filtering, so metadata is fetched with a
                // single request for the entities that are returned.
                FillEntitiesData(lstEntities, searchEntityList, service);
            }
            return searchEntityList;
        }
        /// <summary>
        /// Fetches metadata for all the named entities in one RetrieveMetadataChanges call and
        /// attaches display name, activity flag, type code, primary id and an icon URL to the
        /// matching configuration entry. Entries whose entity is not returned keep EntityMetadata
        /// unset.
        /// </summary>
        private void FillEntitiesData(List<string> entityNames, List<SearchEntityMetadata> lstSearchEntityMetadata, IOrganizationService service)
        {
            var entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            // The In condition takes the whole array of names, so one request covers every
            // configured entity.
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.In, entityNames.ToArray()));
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression { AllProperties = false };
            entityProperties.PropertyNames.AddRange(new string[] 
            { "LogicalName", "ObjectTypeCode", "PrimaryIdAttribute", "DisplayName", "IsActivity", "IsCustomEntity", "IconSmallName" });
            var entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };
            var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression,
            };
            var responseWithMetadata = service.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;
            if (responseWithMetadata != null && responseWithMetadata.EntityMetadata != null)
            {
                foreach (var metadataEntity in responseWithMetadata.EntityMetadata)
                {
                    // The break below stops at the first entry with a matching name, so if an
                    // entity appears twice in the configuration, only its first entry receives
                    // metadata.
                    foreach (var configEntity in lstSearchEntityMetadata)
                    {
                        if (configEntity.SearchEntity.EntityName == metadataEntity.LogicalName)
                        {
                            // Falls back to the logical name when there is no label in the user's
                            // language, to false when IsActivity is unset, and to 0 when
                            // ObjectTypeCode is unset; 0 also rules out the built-in icon path
                            // below.
                            configEntity.EntityMetadata = new EntityMetadata
                            {
                                DisplayName = metadataEntity.DisplayName.UserLocalizedLabel != null ? metadataEntity.DisplayName.UserLocalizedLabel.Label : metadataEntity.LogicalName,
                                IsActivity = metadataEntity.IsActivity ?? false,
                                LogicalName = metadataEntity.LogicalName,
                                ObjectTypeCode = metadataEntity.ObjectTypeCode ?? 0,
                                PrimaryIdAttribute = metadataEntity.PrimaryIdAttribute,
                            };
                            string sIconUrl = null;

                            // "systemuser" always uses the fixed icon path, whatever icon its
                            // metadata names.
                            switch (metadataEntity.LogicalName)
                            {
                                case "systemuser":
                                    sIconUrl = WebstratimgIcon;
                                    break;
                                default:
                                    break;
                            }

                            if (sIconUrl == null)
                            {
                                // Icon order: the entity's own small icon web resource comes
                                // first. Next, for a non-custom entity with a positive type code,
                                // the built-in image, e.g. code 1 gives "/_imgs/ico_16_1.gif".
                                // Otherwise the fixed icon is used.
                                if (!string.IsNullOrWhiteSpace(metadataEntity.IconSmallName))
                                {
                                    sIconUrl = "/WebResources/" + metadataEntity.IconSmallName;
                                }
                                else
                                {
                                    // An entity whose IsCustomEntity is unset is treated like a
                                    // custom one and gets the fixed icon.
                                    if (metadataEntity.IsCustomEntity.HasValue && !(metadataEntity.IsCustomEntity.Value) && configEntity.EntityMetadata.ObjectTypeCode >0)
                                    {
                                        sIconUrl = "/_imgs/ico_16_" + configEntity.EntityMetadata.ObjectTypeCode.ToString()+ ".gif";
                                    }
                                    else
                                    {
                                        sIconUrl = WebstratimgIcon;
                                    }
                                }
                            }
                            configEntity.EntityMetadata.IconUrl = sIconUrl;
                            break;
                        }
                    }
                }
            }
        }
    }
}
