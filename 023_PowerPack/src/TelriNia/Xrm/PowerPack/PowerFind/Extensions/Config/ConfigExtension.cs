/*
 * Serves a PowerFind reading pane configuration request picked by a prefix in the parameter
 * string: listing an entity's Advanced Find attributes, confirming registration, loading the
 * configuration or saving it. The configuration is stored as XML in the value field of a settings
 * record whose name field equals Config_AppId. Loading reads the newest such record; saving writes
 * a new record and then deletes the rest. Each operation sets private fields that the read-only
 * data member properties expose, and the public Execute then returns the base ToJSONString result.
 * The client sends a save as JSON, which is converted into the stored XML form.
 */
namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Config
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.Registration;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Xml.Linq;
    using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config.AttributeMetadata;
    using ConfigAttribute = TelriNia.Xrm.PowerPack.ReadingPane.ConfigAttribute;

    /// <summary>
    /// Only the four properties marked as data members take part in data contract serialization,
    /// because the backing fields carry no attribute.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        private List<ConfigEntity> _entities;
        private List<AttributeMetadata> _attributes;
        /// <summary>
        /// Stays false unless an operation completes. A caught configuration read error or an
        /// unknown entity leaves it false and sets _message.
        /// </summary>
        private bool _success = false;
        private string _message = "";

        // The prefixes that pick an operation; the attribute list's is five characters long and
        // the save's eleven, as Execute cuts them off.
        private const string constAttributesParameterName = "attr:";
        private const string constConfirmParameterName = "confirm";
        private const string constExecuteParameterName = "load";
        private const string constSaveParameterName = "saveConfig:";
        // PowerFind's settings entity and the record there that holds the reading pane configuration.
        private const string ExtensionConfiguration = "ptch_acqfindsetting";
        private const string Attribute_Name = "ptch_name";
        private const string Attribute_Value = "ptch_value";
        private const string Config_AppId = "Reading Pane Configuration";
        private const string ErrorInConfiguration = "The reading pane configuration could not be read.";
        private const string constAppName = "TelriNia PowerFind Extensions - Registration";

        public ConfigExtension()
        { }

        [DataMemberAttribute()]
        public bool Success
        {
            get { return _success; }
            // The setter ignores its value, so the property only reports _success; the empty
            // setter gives it the set accessor that a data member property needs.
            set { }
        }

        [DataMemberAttribute()]
        public string ErrorMessage
        {
            get { return _message; }
            set { }
        }

        [DataMemberAttribute()]
        public List<ConfigEntity> ReadingPaneEntityList
        {
            get { return _entities; }
            // Stays null until a load succeeds; an empty stored configuration yields an empty list
            // instead.
            set { }
        }

        [DataMemberAttribute()]
        public List<AttributeMetadata> Attributes
        {
            // Null unless an attribute request found the entity.
            get { return _attributes; }
            set { }
        }

        /// <summary>
        /// Tests the prefixes in a fixed order and returns the serialized state; a string matching
        /// no prefix throws. StartsWith is case-sensitive here, so "Load" falls through to the
        /// exception.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            if (strParams.StartsWith(constAttributesParameterName))
            {
                // Everything after the first five characters is taken as the entity name. This
                // assumes the matched prefix is five characters long.
                string entityName = strParams.Substring(5);
                // An empty name, as in "attr:" on its own, throws before any metadata call is
                // made.
                if (String.Compare(entityName, "") == 0)
                    throw new ArgumentNullException("License key cannot be empty.");
                
                RetrieveAttributes(pvdr, entityName);
            }
            else if (strParams.StartsWith(constConfirmParameterName))
            {
                // Tells ConfirmRegistration where the registration record lives: the settings
                // entity, its name and value fields, and the name value of the configuration
                // record.
                ConfigEntityInfo configEntityInfo = new ConfigEntityInfo();
                configEntityInfo.EntityName = ExtensionConfiguration;
                configEntityInfo.NameField = Attribute_Name;
                configEntityInfo.ValueField = Attribute_Value;
                configEntityInfo.NameFieldValue = Config_AppId;

                LicenseKeyStatus.ConfirmRegistration(configEntityInfo, constAppName, pvdr);

                // After confirming, loads the configuration the same way the load branch does,
                // creating it if it is absent.
                Execute(pvdr, true);
            }
            else if (strParams.StartsWith(constExecuteParameterName))
            {
                Execute(pvdr, true);
            }
            else if (strParams.StartsWith(constSaveParameterName))
            {
                // For example, "saveConfig:[{...}]" leaves "[{...}]", the JSON list that
                // SaveConfiguration deserializes.
                string strData = strParams.Substring(11);
                if (String.Compare(strData, "") == 0)
                    throw new ArgumentNullException("Data for save cannot be empty.");

                // Rejects placeholder and empty payloads, so "null" and "[]" never reach
                // SaveConfiguration and an empty list is never saved.
                if (String.Compare(strData, "SerializeConfig function has NOT been implemented yet.") == 0 || String.Compare(strData, "null") == 0 || String.Compare(strData, "") == 0 || String.Compare(strData, "[]") == 0)
                    throw new ArgumentException("Provided data is not ready for saving.");

                SaveConfiguration(pvdr, strData);
            }
            else
                throw new ArgumentException("Parameter not defined.");

            // Reached after every branch that did not throw, so the result reflects whatever
            // fields that branch set.
            return ToJSONString();
        }

        #region  Methods

        /// <summary>
        /// Loads the configuration into _entities. createIfNotExists decides whether a missing
        /// record is created with the empty Sample configuration; both callers pass true.
        /// </summary>
        private void Execute(IServiceProvider pvdr, bool createIfNotExists)
        {
            // A null user id asks the factory for a service running as the system user, not the
            // svc passed to the public Execute.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);

            // The In condition with a single value matches only records whose name equals
            // Config_AppId, and with one condition the Or operator changes nothing. Results come
            // newest first, so Entities[0] is the latest record.
            QueryExpression query = new QueryExpression
            {
                EntityName = ExtensionConfiguration,
                ColumnSet = new ColumnSet(Attribute_Name, Attribute_Value),
                Criteria =
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression(Attribute_Name, ConditionOperator.In, Config_AppId)
                    }
                },
                NoLock = true,
                Orders ={
                    new OrderExpression("createdon", OrderType.Descending)
                }
            };

            EntityCollection results = service.RetrieveMultiple(query);

            string configurationString = "";
            if (results != null)
            {
                if (results.Entities.Count != 0)
                {
                    configurationString = results.Entities[0].GetAttributeValue<string>(Attribute_Value);
                    try
                    {
                        // A parse failure leaves _entities unchanged and _success false, and puts
                        // ErrorInConfiguration in _message instead of throwing; an attName without
                        // displayName fails this way too.
                        _entities = ReadConfig(configurationString);
                        _success = true;
                    }
                    catch (Exception)
                    {
                        _message = ErrorInConfiguration;
                    }
                }
                else
                {
                    if (createIfNotExists)
                    {
                        // With no record yet, stores the empty configuration and reads it back,
                        // which gives an empty list.
                        Entity entity = new Entity(ExtensionConfiguration);
                        entity[Attribute_Name] = Config_AppId;

                        string sample = Sample();

                        entity[Attribute_Value] = sample;
                        Guid resultId = service.Create(entity);
                        _entities = ReadConfig(sample);
                        _success = true;
                    }
                    else
                        _success = true;
                }
            }
        }

        /// <summary>
        /// Writes the new record first and only then deletes the older ones, so a failed Create
        /// leaves the existing configuration in place; afterwards only the new record carries
        /// Config_AppId.
        /// </summary>
        private void SaveConfiguration(IServiceProvider pvdr, string data)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);
            // The JSON list becomes objects and then the XML layout that ReadConfig reads, so
            // stored data always has that layout.
            List<ConfigEntity> entities = DeserializeConfig(data);

            Entity entity = new Entity(ExtensionConfiguration);
            entity[Attribute_Name] = Config_AppId;
            entity[Attribute_Value] = SerializeConfigEntities(entities);
            Guid resultId = service.Create(entity);

            QueryExpression query = new QueryExpression
            {
                EntityName = ExtensionConfiguration,
                ColumnSet = new ColumnSet(Attribute_Name, Attribute_Value),
                Criteria =
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                    {
                        new ConditionExpression(Attribute_Name, ConditionOperator.In, Config_AppId)
                    }
                },
                NoLock = true,
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending)
                }
            };
            
            string configurationString = "";
            EntityCollection results = service.RetrieveMultiple(query);
            // Every matching record other than the one just created is deleted, oldest first.
            foreach(Entity ent in results.Entities)
            {
                configurationString = ent.GetAttributeValue<string>(Attribute_Value);
                if (!ent.Id.Equals(resultId))
                    service.Delete(ExtensionConfiguration, ent.Id);
            }

            _success = true;
        }

        /// <summary>
        /// entityName is an entity logical name. The method
        /// fills _attributes with that entity's attributes that are valid for Advanced Find.
        /// </summary>
        private void RetrieveAttributes(IServiceProvider pvdr, string entityName)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);

            // Matches the single entity whose logical name equals entityName. Only the four listed
            // attribute properties are retrieved, so other AttributeMetadata properties would be
            // unset here.
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));

            MetadataPropertiesExpression attributeProperties = new MetadataPropertiesExpression()
            { 
                AllProperties = false
            };
            attributeProperties.PropertyNames.AddRange(new string[] { "LogicalName", "DisplayName", "IsValidForAdvancedFind", "AttributeType" });

            AttributeQueryExpression attributeQuery = new AttributeQueryExpression()
            {
                Properties = attributeProperties
            };

            EntityQueryExpression entityQuery = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                AttributeQuery = attributeQuery
            };

            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQuery
            };

            RetrieveMetadataChangesResponse response = (RetrieveMetadataChangesResponse)service.Execute(retrieveMetadataChangesRequest);

            List<AttributeMetadata> atts = new List<AttributeMetadata>();
            // An unknown logical name returns no metadata. _message is set, _success stays false
            // and _attributes is left as it was.
            if (response.EntityMetadata.Count <= 0)
            {
                _message = "Not a valid exchange mailbox id [" + entityName + "]. There is an issue with your subscription, please contact TelriNia support for more information.";
                return;
            }
            else
            {
                foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata att in response.EntityMetadata[0].Attributes)
                {
                    if (!att.IsValidForAdvancedFind.Value)
                        continue;

                    AttributeMetadata metadata = new AttributeMetadata();
                    // When there is no label in the user's language, DisplayName keeps its
                    // default.
                    if(att.DisplayName.UserLocalizedLabel != null)
                        metadata.DisplayName = att.DisplayName.UserLocalizedLabel.Label;
                    metadata.LogicalName = att.LogicalName;
                    // Type holds the numeric AttributeTypeCode and TypeName holds its enum name,
                    // for example "String" for a text attribute.
                    metadata.Type = (int)att.AttributeType.Value;
                    metadata.TypeName = att.AttributeType.ToString();

                    atts.Add(metadata);
                }

                _attributes = atts;
                _success = true;
            }
        }

        private List<ConfigEntity> DeserializeConfig(string json)
        {
            List<ConfigEntity> config = null;
            // Encoding.Unicode produces UTF-16 little-endian bytes, an encoding that
            // DataContractJsonSerializer detects when it reads.
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(List<ConfigEntity>));
                config = deserializer.ReadObject(ms) as List<ConfigEntity>;
            }
            return config;
        }

        /// <summary>
        /// Builds the stored XML that ReadConfig reads: one element per entity, named after it.
        /// </summary>
        private string SerializeConfigEntities(List<ConfigEntity> entities)
        {
            // For example, an entity email with subject "subject", notes included and one
            // attribute labelled Subject becomes an email element holding subject, includenotes
            // set to true and an attlist with one attName whose displayName is Subject.
            XElement output = new XElement("configuration");
            foreach (ConfigEntity entity in entities)
            {
                XElement attlist = new XElement("attlist");
                // A null attribute list counts as empty and a null label is written as an empty
                // displayName, so ReadConfig always finds the attribute it requires.
                foreach (ConfigAttribute attribute in entity.Attributes ?? new List<ConfigAttribute>())
                    attlist.Add(new XElement("attName", new XAttribute("displayName", attribute.Label ?? ""), attribute.Name));
                // The element name is the entity's logical name, so it must be a valid XML name.
                // Null subject, regarding or body values produce empty elements, which ReadConfig
                // treats as unset.
                output.Add(new XElement(entity.EntityName,
                    new XElement("subject", entity.SubjectAttribute),
                    new XElement("regardingobjectid", entity.RegardingAttribute),
                    new XElement("body", entity.BodyAttribute),
                    new XElement("includenotes", entity.IncludeNotes ? "true" : "false"),
                    attlist));
            }
            return output.ToString();
        }

        /// <summary>
        /// A null or empty string gives an empty list. Otherwise each child of the root becomes one
        /// entity named after its element.
        /// </summary>
        private List<ConfigEntity> ReadConfig(string xml)
        {
            List<ConfigEntity> configEntityList = new List<ConfigEntity>();

            if (!string.IsNullOrEmpty(xml))
            {
                XDocument doc = XDocument.Parse(xml);
                foreach (XElement element in doc.Root.Elements())
                {
                    string entityName = element.Name.LocalName;
                    ConfigEntity entity = new ConfigEntity();
                    entity.EntityName = entityName;
                    entity.Attributes = new List<ConfigAttribute>();

                    XElement currElement = element.Element("subject");
                    if (currElement != null && !string.IsNullOrEmpty(currElement.Value))
                        entity.SubjectAttribute = currElement.Value;

                    currElement = element.Element("regardingobjectid");
                    if (currElement != null && !string.IsNullOrEmpty(currElement.Value))
                        entity.RegardingAttribute = currElement.Value;

                    currElement = element.Element("body");
                    if (currElement != null && !string.IsNullOrEmpty(currElement.Value))
                        entity.BodyAttribute = currElement.Value;

                    currElement = element.Element("includenotes");
                    // Only a value that lowercases to "true" turns notes on; any other value sets
                    // false.
                    if (currElement != null && !string.IsNullOrEmpty(currElement.Value))
                        entity.IncludeNotes = currElement.Value.ToLower() == "true";

                    currElement = element.Element("attlist");
                    if (currElement != null)
                    {
                        // Descendants finds attName elements at any depth under attlist, not only
                        // its direct children.
                        foreach (XElement attElement in currElement.Descendants("attName"))
                        {
                            entity.Attributes.Add(
                                new ConfigAttribute
                                {
                                    Name = attElement.Value,
                                    Label = attElement.Attribute("displayName").Value
                                });
                        }
                    }
                    configEntityList.Add(entity);
                }
            }

            return configEntityList;
        }

        private string Sample()
        {
            // An empty root element, which ReadConfig turns into an empty list.
            return "<configuration></configuration>";
        }

        #endregion
    }
}
