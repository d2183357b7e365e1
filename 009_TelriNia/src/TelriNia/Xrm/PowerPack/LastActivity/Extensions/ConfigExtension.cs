/*
 * Serves a configuration interface. A keyword at the start of the request string picks one of
 * three operations, and the result comes back as JSON text. Loading reads entity metadata and the
 * stored activity set. That set is kept as JSON in the friendlyname of a solution record whose
 * uniquename is lastbusinessactivitylab. Loading also aligns the set with registered plugin steps,
 * whose names end in an entity logical name. Publishing replaces the record, then registers or
 * removes steps to match the new set. The private fields carry results between calls within one
 * Execute and are exposed read-only through DataMember properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;
using LastActivityPlugin;

namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    /// <summary>
    /// With DataContract on the class, the DataContract JSON serializer writes only members marked
    /// DataMember; the backing fields below are not written directly.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Entities that support activities, filled by LoadAllActivities. compareAcvititySet looks
        /// entities up here, so this list must be loaded before it runs.
        /// </summary>
        private List<EntityMetadata> _availableActivities;
        private int _solutionComponentCount;
        /// <summary>
        /// The activity set in effect for this call. It comes from the stored record, from the
        /// default set, or from the plugin steps as rebuilt by compareAcvititySet.
        /// </summary>
        private List<EntityMetadata> _activitySetup;
        private bool _success = false;
        /// <summary>
        /// Other methods append to this text rather than overwrite it, and only Execute's catch
        /// blocks replace it. So it can hold progress notes even when Success is true.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// Collects one line for each entity whose steps were added or removed during a publish.
        /// </summary>
        private string _message = "";

        [DataMember]
        public bool Success
        {
            get { return _success; }
            // The empty setter lets the DataContract serializer accept this read-only property,
            // and the same holds for each DataMember property here. Any value read in during
            // deserialization is discarded.
            set { }
        }
        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { }
        }
        [DataMember]
        public string Message
        {
            get { return _message; }
            set { }
        }

        [DataMember]
        public List<EntityMetadata> Activities {
            get
            {
                return _availableActivities;
            }
            set { }
        }
        public ConfigExtension()
        {
            
        }

        [DataMember]
        public int pluginCount {
            get { return _solutionComponentCount; }
            set { }
        }

        [DataMember]
        public List<EntityMetadata> ActivitySetup
        {
            get
            {
                return _activitySetup;
            }
            set { }
        }
        /// <summary>
        /// Sends work by keyword prefix in strParams. LASTBUSINESSACTIVITYRETRIEVE answers with its
        /// OperationResponse; every other path ends in the JSON of this object.
        /// Exceptions are caught here and turned into ErrorMessage with Success left false, so
        /// callers never see a throw.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {

            // Only the retrieve path returns this response; the other paths report through the
            // fields of this object instead.
            OperationResponse<List<ConfigEntity>> response = new OperationResponse<List<ConfigEntity>> { Success = false };

            try
            {
                // StartsWith matches only a prefix, so for the retrieve and load keywords any text
                // after the keyword is ignored.
                if (strParams.StartsWith("LASTBUSINESSACTIVITYRETRIEVE"))
                {
                    response.Data = LoadConfigurationPluginEntity(pvdr);
                    response.Success = true;
                    return JsonSerializer(response);
                }
                else if (strParams.StartsWith("LOADEDITEMS"))
                {
                    // The order matters: LoadSolutionActivities can call compareAcvititySet, which
                    // searches _availableActivities as filled by LoadAllActivities.
                    LoadAllActivities(pvdr);
                    LoadSolutionActivities(pvdr);
                    _success = true;
                    return ToJSONString();
                }else if (strParams.StartsWith("DOPUBLISH")){
                    // Skips the nine-letter keyword plus two more characters, so for example
                    // "DOPUBLISH::{...}" leaves "{...}". A string shorter than 11 characters makes
                    // Substring throw, and the general catch turns that into ErrorMessage.
                    string jsonParams = strParams.Substring(11);
                    if (jsonParams != "") {
                       // SavePluginConfiguration sets _success itself, so it is not set here.
                       SavePluginConfiguration(pvdr, jsonParams);
                        return ToJSONString();
                    }
                    else
                    {
                        throw (new ArgumentNullException("The given parameters are empty!"));
                    }
                }
                else
                {
                    throw (new ArgumentException("This is not the proper extension! Cannot find the right keyword!"));
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                _errorMessage = ex.Message;
                if (ex.Detail != null && !String.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    _errorMessage += "(DETAIL)" + ex.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }
            // Reached only after a caught exception, and the JSON then carries the error text in
            // ErrorMessage.
            return ToJSONString();
        }


        /// <summary>
        /// Gets the sdk message processing step from CRM
        /// </summary>
        /// <param name="service"></param>
        /// <param name="pluginName"></param>
        /// <param name="entityLogicalName"></param>
        /// <param name="messageName"></param>
        /// <returns></returns>
        public EntityCollection getSdkMessageProcessingStep(IOrganizationService service, string pluginName, string entityLogicalName, string messageName)
        {
            // Finds steps by exact name, built as "<plugin>: <message> of <entity>". For example,
            // plugin "P", message "Create" and entity "account" give "P: Create of account"; a
            // step named any other way is not found.
            QueryExpression sdkMessageProcessingStepQuery = new QueryExpression("sdkmessageprocessingstep");
            sdkMessageProcessingStepQuery.ColumnSet.AddColumns("ismanaged", "configuration", "name", "solutionid");
            sdkMessageProcessingStepQuery.Criteria = new FilterExpression();
            sdkMessageProcessingStepQuery.Criteria.AddCondition("name", ConditionOperator.Equal, new object[] {
                         pluginName + ": " + messageName + " of " + entityLogicalName
            });

            return service.RetrieveMultiple(sdkMessageProcessingStepQuery);
        }


        /// <summary>
        /// This method load all the entities. This will be used to choose the entity to be 
        /// </summary>
        /// <param name="pvdr"></param>
        private void LoadAllActivities(IServiceProvider pvdr)
        {
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // With a null user id, the factory's service makes requests as the system user rather
            // than as the calling user; the other loaders here do the same.
            IOrganizationService service = factory.CreateOrganizationService(null);
            List<EntityMetadata> metadataList = new List<EntityMetadata>();
            var qe = new MetadataFilterExpression();
            // Only entities that can have activities are listed.
            qe.Conditions.Add(new MetadataConditionExpression(
                        "HasActivities",
                        MetadataConditionOperator.Equals,
                        true
                        ));
            //Define the properties we're interested in.
            var pe = new MetadataPropertiesExpression
            {
                AllProperties = false
            };
            // Only these properties are filled in on the returned metadata; the others stay unset.
            pe.PropertyNames.AddRange(new string[] {
                "DisplayName",
                "OwnershipType",
                "LogicalName",
                "IsActivity",
                "IsCustomEntity",
                "IconSmallName"
            });
            var entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = qe,
                Properties = pe
            };

            var RetrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQueryExpression
            };



            RetrieveMetadataChangesResponse response = (RetrieveMetadataChangesResponse)service.Execute(RetrieveMetadataChangesRequest);
            // Maps each SDK metadata item into the lighter EntityMetadata type used throughout
            // this class. Entities without a label in the user's language are skipped entirely.
            foreach (Microsoft.Xrm.Sdk.Metadata.EntityMetadata metadata in response.EntityMetadata)
            {
                EntityMetadata metadataData = new EntityMetadata();
                if (metadata.DisplayName.UserLocalizedLabel != null)
                {
                    metadataData.DisplayName = metadata.DisplayName.UserLocalizedLabel.Label;
                    metadataData.LogicalName = metadata.LogicalName;
                    metadataData.IsCustomEntity = metadata.IsCustomEntity.Value;
                    // Icons are chosen by first match. An entity with its own small icon gets
                    // "../" plus that name. Otherwise a non-custom entity with, say, object type
                    // code 1 gets "/_imgs/svg_1.svg". Anything else gets the bundled default
                    // image.
                    if (!String.IsNullOrWhiteSpace(metadata.IconSmallName))
                    {
                        metadataData.IconUrl = "../" + metadata.IconSmallName;
                    }
                    else if (metadata.IsCustomEntity.HasValue && !metadata.IsCustomEntity.Value && metadata.ObjectTypeCode > 0)
                    {
                        metadataData.IconUrl = "/_imgs/svg_" + metadata.ObjectTypeCode + ".svg";
                    }
                    else
                        metadataData.IconUrl = "../ISV/nol_lastactivity/img/extend_entity_black_128.png";
                    metadataList.Add(metadataData);
                }
            }
            // The new list replaces the previous one; it is not merged with it.
            _availableActivities = metadataList;
        }

        /// <summary>
        /// This method loads the solution records that hold the configuration
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private EntityCollection GetEntity(IOrganizationService service)
        {
            // Returns every configuration record, matched by uniquename, so that
            // SavePluginConfiguration can delete all of them before it writes a new one.
            QueryExpression query = new QueryExpression();
            query.EntityName = "solution";
            query.AddOrder("friendlyname", OrderType.Descending);
            query.ColumnSet.AddColumns("friendlyname", "uniquename");
            //Condition
            FilterExpression query_filter1 = new FilterExpression(LogicalOperator.Or);
            query_filter1.AddCondition(new ConditionExpression("uniquename", ConditionOperator.Equal, "lastbusinessactivitylab"));

            query.Criteria.AddFilter(query_filter1);

            // This note stays in the ErrorMessage of the output even when the publish succeeds.
            _errorMessage += "Solution query run.";
            //execute the query
            return service.RetrieveMultiple(query);
        }


        /// <summary>
        /// This method load the solution from Account
        /// </summary>
        /// <param name="pvdr"></param>
        private void LoadSolutionActivities(IServiceProvider pvdr)
        {
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);

            // This query has no filter: it reads every solution, and the loop below picks out the
            // configuration record.
            QueryExpression query = new QueryExpression();
            query.EntityName = "solution";
            query.AddOrder("friendlyname", OrderType.Descending);
            query.ColumnSet.AddColumns("friendlyname", "uniquename");

            EntityCollection result = service.RetrieveMultiple(query);

            if (result != null)
            {
                //Get Entities Steps
                EntityCollection pluginList = UtilFunctions.GetSdkMessageProcessingStepsByPlugin(service, "TelriNia.Xrm.PowerPack.LastActivity.Timeline.Plugins.Track.PostCreate");

                // Becomes true once a configuration record with a non-empty friendlyname has been
                // read, and later matches are then skipped. Because results are sorted by
                // friendlyname descending, the first such record wins.
                bool stepFind = false;
                foreach (Entity e in result.Entities)
                {
                    string uniquename = e.GetAttributeValue<string>("uniquename");
                    string friendlyname = e.GetAttributeValue<string>("friendlyname");
                    if (uniquename == "lastbusinessactivitylab")
                    {
                        if (stepFind)
                        {
                            continue;
                        }
                        if (friendlyname == null || friendlyname == "")
                        {
                            continue;
                        }
                        else
                        {
                            stepFind = true;
                            // A friendlyname that is not valid JSON for the list throws here, and
                            // the error ends up in ErrorMessage.
                            _activitySetup = JsonDeserializer<List<EntityMetadata>>(friendlyname);
                        }
                    }
                    
                }
                // No usable record exists: build a set, register steps only if none exist yet, and
                // store the set in a new record.
                if (!stepFind)
                {
                    //Create new Solution
                    Entity newSolution;
                    if (pluginList != null && pluginList.Entities.Count > 0)
                    {
                        // When steps already exist, the default set is only a starting point.
                        // compareAcvititySet replaces _activitySetup with the entities that
                        // actually have steps, and that result is what gets stored below.
                        var returninfo = compareAcvititySet(service, pluginList, JsonDeserializer<List<EntityMetadata>>(GetSolutionFriendlyName()));
                    }
                    else
                    {
                        // When no steps exist at all, the default set is used as it is and steps
                        // are registered for each of its entities.
                        _activitySetup = JsonDeserializer<List<EntityMetadata>>(GetSolutionFriendlyName());
                        ITracingService tracingService = (ITracingService)pvdr.GetService(typeof(ITracingService));
                        var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                        PluginStepSynchronizer helper = new PluginStepSynchronizer(context, service, tracingService);

                        foreach (EntityMetadata m in _activitySetup)
                        {
                            helper.EnsureStepsRegistered(m.LogicalName);
                        }

                    }
                    
                    newSolution = new Entity("solution");
                    newSolution["uniquename"] = "lastbusinessactivitylab";
                    // The stored record holds the set built just above.
                    newSolution["friendlyname"] = JsonSerializer<List<EntityMetadata>>(_activitySetup);
                    Guid solutionId = service.Create(newSolution);
                }
                else
                {
                  // An existing record is aligned with the steps in memory only; the stored JSON
                  // is not rewritten on this path.
                  var returninfo  = compareAcvititySet(service, pluginList, _activitySetup);
                }
            }
            else
            {
                throw new Exception("Solution QueryError");
            }
        }

        /// <summary>
        /// Builds a new activity set from the plugin steps, not from the given list. Each step's
        /// entity is the last word of its name, so "P: Create of account" gives "account". A step
        /// entity found in activities keeps that entry. Otherwise the entity is taken from
        /// _availableActivities if it is listed there. Entries in activities that have no step are
        /// dropped. The result replaces _activitySetup and is also returned as JSON.
        /// </summary>
        private string compareAcvititySet(IOrganizationService service, EntityCollection pluginList, List<EntityMetadata> activities)
        {
            List<EntityMetadata> newActivitySet = new List<EntityMetadata>();
            if (pluginList != null && pluginList.Entities.Count > 0 )
            {
                foreach (Entity pl in pluginList.Entities)
                {
                    bool plExist = false;
                    //Parse Config here
                    string stepName = pl.Contains("name") && pl["name"] != null ? pl["name"].ToString() : string.Empty;
                    var stepEntityName = !string.IsNullOrEmpty(stepName) ? stepName.Split(' ').Last() : "";
                    // Each step name, and each entity added from _availableActivities, is appended
                    // to _errorMessage, so both show up in ErrorMessage.
                    _errorMessage += stepName + "\r\n";
                    EntityMetadata lastAc = null;
                    foreach (EntityMetadata m in activities)
                    {
                        // After a break, lastAc holds the matching entry. It is read only when
                        // plExist is true, so its value after a full loop with no match does not
                        // matter.
                        lastAc = m;
                        
                        if (stepEntityName == m.LogicalName)
                        {
                            plExist = true;
                            break;
                        }
                    }
                    // A step whose entity is in neither list adds nothing.
                    if (!plExist)
                    {
                        foreach (EntityMetadata m in _availableActivities)
                        {

                            if (stepEntityName == m.LogicalName)
                            { 
                                _errorMessage += "Aggiunto: " + m.LogicalName + "\r\n";
                                newActivitySet.Add(m);
                                break;
                            }
                        }

                    }
                    else
                    {
                        // Keeps the entry from being added twice when several steps name the same
                        // entity.
                        if (!newActivitySet.Contains(lastAc))
                            newActivitySet.Add(lastAc);
                    }
                }
            }
            if (newActivitySet != null) {
                _activitySetup = newActivitySet;
                return JsonSerializer<List<EntityMetadata>>(newActivitySet);
            }
            else
                return "";
        }

        /// <summary>
        /// This method save LastActivity plugin configuration
        /// </summary>
        /// <param name="pvdr"></param>
        /// <param name="payload"></param>
        private void SavePluginConfiguration(IServiceProvider pvdr, string payload)
        {
            try
            {
                CombinedConfig configuration = new CombinedConfig();
                // Encodes the payload as UTF-16 bytes; DataContractJsonSerializer detects that
                // encoding when it reads the stream.
                using (MemoryStream ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(payload)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CombinedConfig));
                    configuration = ser.ReadObject(ms) as CombinedConfig;
                }
                
                // Parsing and serializing happen before any record is deleted, so a payload that
                // fails here leaves the stored configuration as it was.
                string activitySetupJson = JsonSerializer<List<EntityMetadata>>(configuration.ActivitySetup);
                var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(null);
                
                EntityCollection solutionsResult = GetEntity(service);

                string connValue = string.Empty;

                if (solutionsResult != null)
                {
                    // Deletes each matching record that has a friendlyname, then creates one new
                    // record with the new set. The store ends with that record, plus any matches
                    // that had no friendlyname.
                    foreach (Entity e in solutionsResult.Entities)
                    {
                        if (e.Contains("friendlyname") && e.Attributes["friendlyname"] != null)
                        {
                            service.Delete(e.LogicalName, e.Id);
                        }
                    }
                    Entity newSolution = new Entity("solution");
                    newSolution["uniquename"] = "lastbusinessactivitylab";
                    newSolution["friendlyname"] = activitySetupJson;
                    service.Create(newSolution);
                    // Set as soon as the record is saved. If the step updates below fail, the
                    // catch sets this back to false, but the new record stays.
                    _success = true;

                    //here I will update the steps
                    //Get Entities Steps
                    EntityCollection pluginList = UtilFunctions.GetSdkMessageProcessingStepsByPlugin(service, "TelriNia.Xrm.PowerPack.LastActivity.Timeline.Plugins.Track.PostCreate");
                    var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                    ITracingService tracingService = (ITracingService)pvdr.GetService(typeof(ITracingService));

                    var newHelper = new PluginStepSynchronizer(context, service, tracingService);
                    var deleteHelper = new PluginStepRemover(context, service);
                    List<EntityMetadata> newActivityList = configuration.ActivitySetup;
                    List<Guid> newSteps = new List<Guid>();

                    // Registers steps for entities in the new set that have none. For example,
                    // with a new set of account and contact and existing steps for account and
                    // lead, contact gets new steps, the next loop removes lead's steps, and
                    // account is left as it is.
                    foreach (EntityMetadata newActivity in newActivityList)
                    {
                        bool enityFounded = false;
                        foreach (Entity pl in pluginList.Entities)
                        {
                            //Parse Config here
                            string stepName = pl.Contains("name") && pl["name"] != null ? pl["name"].ToString() : string.Empty;
                            var stepEntityName = !string.IsNullOrEmpty(stepName) ? stepName.Split(' ').Last() : "";

                            if (stepEntityName == newActivity.LogicalName)
                            {
                                enityFounded = true;
                                break;
                            }
                        }

                        if (!enityFounded)
                        {
                            //Is a new one I need to create steps for the new entity
                            newHelper.EnsureStepsRegistered(newActivity.LogicalName);
                            _message += "New steps for entity: " + newActivity.LogicalName + "\r\n";
                        }
                    }

                    // Removes the steps of entities that are no longer in the new set.
                    foreach (Entity pl in pluginList.Entities)
                    {

                        bool stepFounded = false;
                        //Parse Config here
                        string stepName = pl.Contains("name") && pl["name"] != null ? pl["name"].ToString() : string.Empty;
                        var stepEntityName = !string.IsNullOrEmpty(stepName) ? stepName.Split(' ').Last() : "";

                        // A step with no name is never matched. The empty check on stepEntityName
                        // below then keeps it from being removed.
                        if (!string.IsNullOrEmpty(stepName))
                        {
                            foreach (EntityMetadata newActivity in newActivityList)
                            {
                                if (stepEntityName == newActivity.LogicalName)
                                {
                                    stepFounded = true;
                                    break;
                                }
                            }
                        }

                        if (!stepFounded)
                        {
                            if (!string.IsNullOrEmpty(stepEntityName))
                            {
                                deleteHelper.RemoveStepsForEntity(stepEntityName);
                                _message += "Deleted step: " + stepEntityName + "\r\n";
                            }
                        }
                    }

                    _success = true;
                }
                else
                {
                    throw (new Exception("Application QueryError"));
                }
            }
            catch (Exception e)
            {
              // Marks the failure and rethrows, so the catch in Execute records the message.
              _success = false;
              throw e;
            }
        }


        /// <summary>
        /// This method load the plugin configuration from the CRM
        /// </summary>
        /// <param name="pvdr"></param>
        /// <returns></returns>
        private List<ConfigEntity> LoadConfigurationPluginEntity(IServiceProvider pvdr)
        {

            // Returns each configuration record as a name/value pair, with missing attributes
            // given as empty strings. If no record exists, the list is empty.
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);

            string fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                  <entity name='solution'>
                                    <attribute name='uniquename' />
                                    <attribute name='friendlyname' />
                                    <filter type='and'>
                                      <condition attribute='uniquename' operator='eq' value='lastbusinessactivitylab' />
                                    </filter>
                                  </entity>
                                </fetch> ";

            var result = service.RetrieveMultiple(new FetchExpression(fetchxml)).Entities;

            List<ConfigEntity> configList = new List<ConfigEntity>();
            foreach (Entity e in result)
            {
                var configEntity = new ConfigEntity();
                configEntity.Name = e.Contains("uniquename") && e.Attributes["uniquename"] != null ? e.Attributes["uniquename"].ToString() : string.Empty;
                configEntity.Value = e.Contains("friendlyname") && e.Attributes["friendlyname"] != null ? e.Attributes["friendlyname"].ToString() : string.Empty;

                configList.Add(configEntity);
            }

            _success = true;

            return configList;
        }


        /// <summary>
        /// Parses JSON text into a list of ConfigEntity. The result is null if the parsed object is
        /// not such a list.
        /// </summary>
        private List<ConfigEntity> JsonDeserializer(string input)
        {
            List<ConfigEntity> deserializedResult = null;

            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(input)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<ConfigEntity>));
                deserializedResult = ser.ReadObject(ms) as List<ConfigEntity>;
            }
            return deserializedResult;
        }

        /// <summary>
        /// The type argument only selects this overload over the non-generic one. Parsing is always
        /// into List&lt;EntityMetadata&gt;, and the stream is disposed even if ReadObject throws.
        /// </summary>
        private List<EntityMetadata> JsonDeserializer<T>(string input)
        {
            List<EntityMetadata> deserializedResult = null;
            MemoryStream ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(input));
            try
            {
               
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<EntityMetadata>));
                deserializedResult = ser.ReadObject(ms) as List<EntityMetadata>;
            }
            finally
            {
                ms?.Dispose();
            }

            return deserializedResult;
        }


        public static string JsonSerializer<T>(T t)
        {
            MemoryStream ms = new MemoryStream();

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            ser.WriteObject(ms, t);
            // Rewinds the stream after writing. Without this, ReadToEnd would start at the end and
            // return an empty string.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            return sr.ReadToEnd();
        }


        private string GetSolutionFriendlyName()
        {
            // The default activity set, with lead, account and contact, in the same JSON shape
            // that the configuration record stores.
            return "[{\"DisplayName\":\"Lead\",\"LogicalName\":\"lead\",\"IconUrl\":\"/_imgs/svg_4.svg\",\"IsCustomEntity\":false},{\"DisplayName\":\"Account\",\"LogicalName\":\"account\",\"IconUrl\":\"/_imgs/svg_1.svg\",\"IsCustomEntity\":false},{\"DisplayName\":\"Contact\",\"LogicalName\":\"contact\",\"IconUrl\":\"/_imgs/svg_2.svg\",\"IsCustomEntity\":false}]";
        }

        private static string ConvertToJsonToString(object objToConvert)
        {
            MemoryStream result = new MemoryStream();
            // Works like JsonSerializer but takes the type from the object at run time, so a null
            // argument throws before anything is written.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(objToConvert.GetType());
            serializer.WriteObject(result, objToConvert);
            // then convert result to string
            result.Position = 0;
            StreamReader reader = new StreamReader(result);
            return reader.ReadToEnd();
        }

        private bool IsEmptyString(string value)
        {
            // Returns true only for an actual empty string; null and whitespace both give false.
            if (string.Compare(value, "") == 0)
                return true;
            else
                return false;
        }
    }


}
