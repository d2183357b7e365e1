namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.DeploymentWizard
{
    using TelriNia.Xrm.Common;
    using Helper;
    using Library;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Class Name     :   DeploymentWizard
    /// <para>Purpose  :   Deploy the definition of PAN</para>
    /// <para>Version  :   1.0.0.1. </para>
    /// </summary>

    #region Class Description

    /// <summary>
    /// This class is used to create plugin only once in destination organization where PAN is being used.
    /// </summary>

    #endregion Class Description

    public class DeploymentWizard : DrariVan
    {
        /// <summary>
        /// Taken from the service provider at the start of Execute and used by every helper for
        /// tracing. IgnoreDataMember keeps it out of the serialized result.
        /// </summary>
        [IgnoreDataMember]
        private ITracingService offlineTraceService;

        /// <summary>
        /// Holds the ids of the jp_attribute rows that ReCreateandPopulatePicklistOptions copied.
        /// UpdateStringAttributes deletes only rows whose id is in this list, so the new copies,
        /// which get fresh ids, are left alone. It is null until that method runs on this instance.
        /// </summary>
        [IgnoreDataMember]
        private List<Guid> replacedAttributeIds;

        #region Constructor

        #endregion Constructor

        #region Property Declaration

        /// <summary>
        /// Property Name           :   Message.
        /// <para>Datatype          :   String.</para>
        /// <para>Description       :   Message to be displayed on form.</para>
        /// </summary>
        [DataMember]
        public string Message { get; set; }


        /// <summary>
        /// Property Name           :   ParameterDetail.
        /// <para>Datatype          :   PassedDetail.</para>
        /// <para>Description       :   Parameter Details being received from Different sources.</para>
        /// </summary>
        [DataMember]
        public PassedDetail ParameterDetail { get; set; }

        /// <summary>
        /// Property Name           :   ConfigurationCollection.
        /// <para>Datatype          :   Collection.</para>
        /// <para>Description       :   Configuration Collection received from Different sources.</para>
        /// </summary>
        [DataMember]
        public List<ConfigurationRecord> ConfigCollection { get; set; }

        /// <summary>
        /// Property Name           :   AutoNumberDefinition.
        /// <para>Datatype          :   Collection.</para>
        /// <para>Description       :   Auto Number Definitions received from Different sources.</para>
        /// </summary>
        [DataMember]
        public List<AutoNumberRecord> AutoNumberDefinition { get; set; }

        /// <summary>
        /// Property Name           :   CloudLastNumbers.
        /// <para>Datatype          :   Collection.</para>
        /// <para>Description       :   To hold Last Number Received from the Cloud..</para>
        /// </summary>
        [DataMember]
        public List<CloudRecord> CloudLastNumbers { get; set; }

        /// <summary>
        /// Property Name           :   PANDefinitionsCount.
        /// <para>Datatype          :   Integer.</para>
        /// <para>Description       :   Total Number of PAN Definitions created.</para>
        /// </summary>
        [DataMember]
        public int PANDefinitionsCount { get; set; }

        #endregion Property Declaration

        #region Public Methods

        /// <summary>
        /// Function Name   :   Execute
        /// <para>Purpose   :   Method to handle all the subroutines.</para>
        /// </summary>
        /// <param name="strParams">String parameters to call the functions.</param>
        /// <param name="pvdr">service provider.</param>
        /// <param name="svc">organization service.</param>
        /// <returns>The result after execution of subroutines.</returns>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // A fresh PassedDetail is assigned before anything can throw, so the catch block and
            // ToJSONString have a current object even when deserialization below fails.
            ParameterDetail = new PassedDetail();

            // The tracing service is fetched outside the try block because the catch block itself
            // writes to it.
            offlineTraceService = (ITracingService)pvdr.GetService(typeof(ITracingService));

            // A missing tracing service raises InvalidPluginExecutionException straight to the
            // platform, instead of being folded into Message like the errors below.
            if (offlineTraceService == null) throw new InvalidPluginExecutionException("0.55.1");

            // From here on any exception is caught below, so a failed stage still returns the
            // serialized object, with the error text in Message.
            try
            {
                #region Web Method call from Plugins

                // The execution context supplies the organization id and name that
                // RetrieveCloudLastNumbers sends to the service.
                IPluginExecutionContext objPluginContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                // A null ActionName after deserialization makes the first comparison throw, and
                // that lands in the catch block.
                ParameterDetail = JsonHelper.JsonDeserialize<PassedDetail>(strParams);

                // The count is cleared on every call, and only the branch that calls
                // RetrieveRequiredInformation sets it, so every other action returns zero.
                PANDefinitionsCount = 0;

                #region Registration Stage

                // This branch trims and lowercases the incoming action, while the step-chain
                // branches further down compare the raw value exactly, so their case and
                // surrounding spaces must match. It loads configuration and definitions, picks a
                // token and fills the last numbers from the service, without writing any
                // definition back.
                if (ParameterDetail.ActionName.ToLower().Trim() == "ðngxªbdu")
                {
                    offlineTraceService.Trace("7.1.1 RetrieveMultiple PluginAssembly.");
                    // Both lists are rebuilt here and then read by RetrieveCloudLastNumbers, so
                    // these calls must come first.
                    retrieveAllConfigurationDefinitions(svc);
                    retrieveAllPANAutoNumbers(svc);
                    offlineTraceService.Trace("7.4.1 After the Request Execute.");
                    string token = string.Empty;
                    //Get Token Config
                    if (ConfigCollection.Count > 0)
                    {
                        string checKInfo = string.Empty;
                        ConfigurationRecord configRecord = null;
                        ConfigurationRecord cloudConfig = null;
                        // If several rows share a name, the last one in the fetch result wins,
                        // since later matches overwrite earlier ones.
                        foreach (ConfigurationRecord config in ConfigCollection)
                        {
                            if (config.Name == "Ђ¾ØºÂ«¯Ûń®") configRecord = config; 
                            else if(config.Name == "êâäÿǎ")
                                cloudConfig = config;
                        }

                        string pluginlog = "Token Configuration- ";
                        // The primary row's value is used unless it equals the marker literal; in
                        // that case the value and id of the row with the second name are taken
                        // instead. The chosen row's id goes into ParameterDetail.CofigurationId.
                        if (configRecord != null)
                        {
                            if (configRecord.Value != "¯ñóï")
                            {
                                token = configRecord.Value;
                                ParameterDetail.CofigurationId = configRecord.ConfigurationId.ToString();
                                pluginlog += "Primary Token to use: ";
                            }
                            else
                            {
                                token = cloudConfig.Value;
                                ParameterDetail.CofigurationId = cloudConfig.ConfigurationId.ToString();
                                pluginlog += "¯ñóï";
                            }

                        }
                        else
                        {
                            // When configuration rows exist but none has the primary name, a
                            // hard-coded default is used and saved as a new row under that name,
                            // so the next call finds it in the loop above.
                            token = "ptQKNPbrgmA2PR8QOCWy";
                            InsertConfigurationdata(svc, token);
                            pluginlog += "No Configuration, creating default token: ";
                        }
                        offlineTraceService.Trace("Deployment wizard log : " + pluginlog);
                    }

                    //Call Auto Number Web Method for Getting Last Values
                    RetrieveCloudLastNumbers(objPluginContext.OrganizationId, objPluginContext.OrganizationName, token);

                    offlineTraceService.Trace("7.4.2 After Update Condition.");
                    #endregion Registration Stage
                }

                #region Redirect Stage
                else if (ParameterDetail.ActionName.Trim().ToLower() == "ÔÄÂÑÆ¥É".ToLower())
                {
                    // This branch lowercases both sides of the comparison. It only counts
                    // registered auto-number processing steps into PANDefinitionsCount and writes
                    // nothing.
                    RetrieveRequiredInformation(svc);
                }

                else if (ParameterDetail.ActionName == "Ͻ·Ìƹº·¹È¼¹Â´Â©·¥")
                {
                    // This stage repeats the configuration and token steps of the first branch. It
                    // creates no default row when the primary row is missing, so in that case the
                    // token stays empty.
                    offlineTraceService.Trace("7.1.2 RetrieveMultiple PluginAssembly.");
                    retrieveAllConfigurationDefinitions(svc);
                    retrieveAllPANAutoNumbers(svc);
                    offlineTraceService.Trace("7.4.1 After the Request Execute.");
                    string token = string.Empty;
                    //Get Token Config
                    if (ConfigCollection.Count > 0)
                    {
                        string checKInfo = string.Empty;
                        ConfigurationRecord configRecord = null;
                        ConfigurationRecord cloudConfig = null;
                        foreach (ConfigurationRecord config in ConfigCollection)
                        {
                            if (config.Name == "Ђ¾ØºÂ«¯Ûń®") configRecord = config;
                            else if(config.Name == "êâäÿǎ")
                                cloudConfig = config;
                        }

                        string pluginlog = "Token Configuration- ";
                        if (configRecord != null)
                        {
                            if (configRecord.Value != "¯ñóï")
                            {
                                token = configRecord.Value;
                                ParameterDetail.CofigurationId = configRecord.ConfigurationId.ToString();
                                pluginlog += "Primary Token to use: ";
                            }
                            else
                            {
                                token = cloudConfig.Value;
                                ParameterDetail.CofigurationId = cloudConfig.ConfigurationId.ToString();
                                pluginlog += "¯ñóï";
                            }
                        }
                        offlineTraceService.Trace("Deployment wizard log : " + pluginlog);
                    }

                    //Call Auto Number Web Method for Getting Last Values
                    RetrieveCloudLastNumbers(objPluginContext.OrganizationId, objPluginContext.OrganizationName, token);

                    // LastNumber is now filled on each definition the service answered, and the
                    // definitions are written out as new jp_autonumber records carrying
                    // jp_lastnumber.
                    DisabledPluginAssembly(svc);
                    // Sets the action to the value tested by the next branch, so the returned
                    // parameters name the step-disable stage as the next one in this chain.
                    ParameterDetail.ActionName = "ØÂÚÆ";
                    offlineTraceService.Trace("7.4.2 After Update Condition.");
                }

                else if (ParameterDetail.ActionName == "ØÂÚÆ")
                {
                    offlineTraceService.Trace("7.1.5 RetrieveMultiple PluginAssembly.");
                    // An empty NewCloudURL means only the processing steps are changed: the steps
                    // of the fixed plugin id are disabled and the matching auto-number steps are
                    // deleted. A non-empty value skips this and updates the configuration row
                    // instead.
                    if (string.IsNullOrEmpty(ParameterDetail.NewCloudURL))
                    {
                        offlineTraceService.Trace("7.1.5.1 Configurations and AutoNumbers.");
                        getRegisterStepDeletePluginStepsAndChangeStatus(svc, false);
                        getAutoNumberStepsAndDelete(svc);
                        offlineTraceService.Trace("7.3.1 After Update Condition.");
                    }
                    // This runs in both cases, after any step changes and before the configuration
                    // update.
                    RetrieveEntitiesWithPicklistAttributesAndModify(svc);
                    if (!string.IsNullOrEmpty(ParameterDetail.NewCloudURL))
                    {
                        offlineTraceService.Trace("7.1.5.1.1 Update Configuration.");
                        Guid cofigurationId = Guid.Empty;
                        // CofigurationId comes from the incoming parameters. If it is missing or
                        // is not a GUID, TryParse leaves Guid.Empty, and that value is passed to
                        // the update.
                        Guid.TryParse(ParameterDetail.CofigurationId, out cofigurationId);
                        UpdateCloudInformation(svc, cofigurationId);
                        offlineTraceService.Trace("7.3.2 After Update Condition.");
                    }
                    // Moves the chain to the stage that recreates jp_attribute rows.
                    ParameterDetail.ActionName = "Ũº»¸ÏŨÆ¹ÂÆåÏ";
                    offlineTraceService.Trace("7.4.2 After Update Condition.");
                }
                else if (ParameterDetail.ActionName == "Ũº»¸ÏŨÆ¹ÂÆåÏ")
                {
                    offlineTraceService.Trace("7.1.2 RetrieveMultiple PluginAssembly.");

                    // This recreates attribute records from the current rows before
                    // UpdateStringAttributes deletes those rows, so only the new copies survive.
                    ReCreateandPopulatePicklistOptions(svc);

                    // The steps disabled in the previous stage are enabled again here, again only
                    // when no new service URL was given.
                    if (string.IsNullOrEmpty(ParameterDetail.NewCloudURL))
                    {
                        offlineTraceService.Trace("7.1.5.1 Configurations and AutoNumbers.");
                        getRegisterStepDeletePluginStepsAndChangeStatus(svc, true);
                        offlineTraceService.Trace("7.3.1 After Update Condition.");
                    }

                    // This deletes the jp_attribute rows that were recreated a few lines above,
                    // and not their new copies.
                    UpdateStringAttributes(svc);

                    // No branch in this method tests this value, so the chain of stages handled
                    // here ends with it.
                    ParameterDetail.ActionName = "ÁÆåÏ";
                    offlineTraceService.Trace("7.4.2 After Update Condition.");
                }

                #endregion Redirect Stage
                #endregion Web Method call from Plugins

            }

            catch (Exception ex)
            {
                // While Message is still null, string.Format renders it as empty, so an exception
                // text of Timeout gives " Please check Timeout". Text already in Message is kept
                // in front.
                Message = string.Format("{0} Please check {1}", Message, ex.Message);
                offlineTraceService.Trace(Message);
            }
            // The result is produced on the success path and on the caught-exception path alike.
            return ToJSONString();
        }

        #endregion Public Methods

        #region Private Methods
        private void retrieveAllConfigurationDefinitions(IOrganizationService _service)
        {
            string fetchXml = string.Empty;
            // The list is replaced rather than appended to, so each call reflects only the current
            // jp_configuration rows.
            ConfigCollection = new List<ConfigurationRecord>();
            //Fetch Statement to Retrieve all the Configuration Definitions
            fetchXml = string.Format(@"<fetch>
                                            <entity name='jp_configuration' >
                                                <attribute name='jp_name'/>
                                                <attribute name='jp_value'/>
                                             </entity>
                                             </fetch>");

            offlineTraceService.Trace("Configuration RetrieveMultiple start.");
            // The query has no filter, so every row returned by this single retrieve is loaded.
            EntityCollection entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml));
            offlineTraceService.Trace("Configuration RetrieveMultiple end.");

            foreach (Entity item in entityCollection.Entities)
            {
                ConfigurationRecord configRecord = new ConfigurationRecord();
                // The record id is kept so that a stage can later update this exact row through
                // ParameterDetail.CofigurationId.
                configRecord.ConfigurationId = item.Id;
                // An absent column leaves Name or Value at its default, and a row with no name
                // never matches the name comparisons in Execute.
                if (item.Contains("jp_name")) configRecord.Name = item.GetAttributeValue<string>("jp_name").ToString();
                if (item.Contains("jp_value")) configRecord.Value = item.GetAttributeValue<string>("jp_value").ToString();
                ConfigCollection.Add(configRecord);
            }
        }

        private void retrieveAllPANAutoNumbers(IOrganizationService _service)
        {
            // Replaced on each call; RetrieveCloudLastNumbers and DisabledPluginAssembly read this
            // list afterwards.
            AutoNumberDefinition = new List<AutoNumberRecord>();
            string fetchXml = string.Empty;
            fetchXml = string.Format(@"<fetch>
                                            <entity name='jp_autonumber' >
                                                <attribute name='jp_name'/>
                                                <attribute name='jp_attributetype'/>
                                                <attribute name='jp_fieldformat'/>
                                                <attribute name='jp_fieldlength'/>
                                                <attribute name='jp_placeholder'/>
                                                <attribute name='jp_onlygenerateonupdate'/>
                                                <attribute name='jp_attributelogicalname'/>
                                                <attribute name='jp_attributename'/>
                                                <attribute name='jp_entitylogicalname'/>
                                                <attribute name='jp_entityname'/>
                                                 </entity>    
                                             </fetch>");

            offlineTraceService.Trace("AutoNumber RetrieveMultiple start.");
            EntityCollection entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml));
            offlineTraceService.Trace("AutoNumber RetrieveMultiple end.");

            foreach (Entity item in entityCollection.Entities)
            {
                AutoNumberRecord autoNumber = new AutoNumberRecord();
                // The id of the existing definition is the key sent to the service in
                // RetrieveCloudLastNumbers.
                autoNumber.AutoNumberId = item.Id;
                if (item.Contains("jp_name")) autoNumber.Name = item.GetAttributeValue<string>("jp_name").ToString();
                // The option set is stored as its integer value and is wrapped in an
                // OptionSetValue again when CreateAutoNumberCreateRequestObject writes it back.
                if (item.Contains("jp_attributetype")) autoNumber.AttributeType = item.GetAttributeValue<OptionSetValue>("jp_attributetype").Value;
                if (item.Contains("jp_fieldformat")) autoNumber.FieldFormat = item.GetAttributeValue<string>("jp_fieldformat").ToString();
                if (item.Contains("jp_fieldlength")) autoNumber.FieldLenght = item.GetAttributeValue<int>("jp_fieldlength");
                if (item.Contains("jp_placeholder")) autoNumber.PlaceHolder = item.GetAttributeValue<string>("jp_placeholder").ToString();
                // A missing flag is set to false explicitly, while the other missing columns keep
                // the record's defaults.
                if (item.Contains("jp_onlygenerateonupdate")) autoNumber.OnlyGenerateOnUpdate = item.GetAttributeValue<bool>("jp_onlygenerateonupdate");
                else autoNumber.OnlyGenerateOnUpdate = false;
                if (item.Contains("jp_attributelogicalname")) autoNumber.AttributeLogicalName = item.GetAttributeValue<string>("jp_attributelogicalname").ToString();
                if (item.Contains("jp_attributename")) autoNumber.AttributeName = item.GetAttributeValue<string>("jp_attributename").ToString();
                if (item.Contains("jp_entitylogicalname")) autoNumber.EntityLogicalName = item.GetAttributeValue<string>("jp_entitylogicalname").ToString();
                if (item.Contains("jp_entityname")) autoNumber.EntityName = item.GetAttributeValue<string>("jp_entityname").ToString();
                AutoNumberDefinition.Add(autoNumber);
            }
        }
        private void RetrieveRequiredInformation(IOrganizationService _service)
        {
            string fetchXml = string.Empty;
            // The aggregate fetch counts distinct step ids, so rows duplicated by the two image
            // joins are counted once. In the like pattern each underscore matches any single
            // character, and the trailing percent sign allows any suffix. Only steps with an image
            // aliased PAN_Image_1 and a message filter whose primary entity is jp_attachment are
            // counted.
            fetchXml = string.Format(@"<fetch aggregate='true'>
                                     <entity name='sdkmessageprocessingstep'>
                                         <attribute name='sdkmessageprocessingstepid' alias='numberinstances' aggregate='countcolumn' distinct='true'/>
                                         <filter type='and'>
                                              <condition attribute='name' operator='like' value='___________AUTONUMBER___________%'/>
                                           </filter>
                                        <link-entity name='sdkmessageprocessingstepimage' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' link-type='inner' alias='ae' >
                                            <link-entity name='sdkmessageprocessingstepimage' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' link-type='inner' alias='au'>
                                              <filter type='and'>
                                                <condition attribute='entityalias' operator='eq' value='PAN_Image_1' />
                                              </filter>
                                            </link-entity>
                                          </link-entity>
                                        <link-entity name='sdkmessagefilter' from='sdkmessagefilterid' to='sdkmessagefilterid' link-type='inner' alias='av'>
                                          <filter type='and'>
                                            <condition attribute='primaryobjecttypecode' operator='eq' value='jp_attachment' />
                                          </filter>
                                        </link-entity>
                                         </entity>
                                       </fetch>");

            var entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml));

            // The countcolumn alias comes back as an AliasedValue wrapping an int. When no row is
            // returned, the count keeps the zero set in Execute.
            if (entityCollection.Entities.Count > 0)
                PANDefinitionsCount = (int)((AliasedValue)entityCollection.Entities[0]["numberinstances"]).Value;

        }

        private void RetrieveCloudLastNumbers(Guid organizationId, string organizationName, string token)
        {

            // Returns before touching CloudLastNumbers when no configuration exists, so that list
            // keeps whatever value it had before.
            if (ConfigCollection.Count == 0) return;

            //Invoke Auto Number Web Method
            OperationId autoNumberInfo = new OperationId
            {
                Code = CRMID.FRM_ID,
                OrgId = organizationId.ToString(),
                OrgName = organizationName,
                TokenVersion = 201301
            };

            //ConfigurationRecord
            ConfigurationRecord configRecord = ConfigCollection.Where(c => c.Name == "Ђ¾ØºÂ«¯Ûń®").FirstOrDefault();
            // The request token is the primary row's raw value even when Execute chose the other
            // row for the connection. With no primary row, Token is not assigned here.
            if (configRecord != null) autoNumberInfo.Token = configRecord.Value;

            offlineTraceService.Trace("Request Information assigned");

            // The token string chosen in Execute is what CreateAutoNumberSoapClient uses as the
            // service base address.
            AutoNumberClient _client = CreateAutoNumberSoapClient(token);
            // Rebuilt on each call, so it holds only the answers from this run.
            CloudLastNumbers = new List<CloudRecord>();
            foreach (AutoNumberRecord autoNum in AutoNumberDefinition)
            {
                // One service call is made per definition. A result without Success adds nothing
                // and leaves that definition's LastNumber unchanged, so fewer entries than
                // definitions can come back.
                var result = _client.RetrieveCurrent(autoNumberInfo, autoNum.AutoNumberId.ToString());
                if (result.Success)
                {
                    CloudLastNumbers.Add(new CloudRecord() { AutoNumberId = autoNum.AutoNumberId, LastNumber = result.Data });
                    // Writing the number onto the definition itself lets DisabledPluginAssembly
                    // carry it into jp_lastnumber.
                    autoNum.LastNumber = result.Data;
                }
            }
            // Comparing the two counts in the trace shows how many definitions the service did not
            // answer.
            offlineTraceService.Trace("Counter:" + CloudLastNumbers.Count + "Collection Count:" + AutoNumberDefinition.Count + " " + " autonumbers retrieved");
        }

        private AutoNumberClient CreateAutoNumberSoapClient(string cloudURL)
        {
            HttpTransportBindingElement transportBindingElement = cloudURL.Trim().ToLower().StartsWith("https://") ? new HttpsTransportBindingElement() : new HttpTransportBindingElement();
            // Buffer and message limits are raised to Int32.MaxValue, so large replies are not
            // rejected by the default size limits.
            transportBindingElement.MaxBufferPoolSize = Int32.MaxValue;
            transportBindingElement.MaxReceivedMessageSize = Int32.MaxValue;
            // Keep-alive is off, so connections are not held open between calls.
            transportBindingElement.KeepAliveEnabled = false;
            // Sends time out after 30 seconds, and the resulting exception reaches the catch block
            // in Execute.
            CustomBinding customBinding = new CustomBinding(transportBindingElement) { SendTimeout = TimeSpan.FromSeconds(30) };

            // /AutoNumber.svc is appended to the untrimmed value, so any surrounding spaces are
            // carried into the address.
            return new AutoNumberClient(customBinding, new EndpointAddress(cloudURL + "/AutoNumber.svc"));
        }

        private void UpdateCloudInformation(IOrganizationService _service, Guid configurationId)
        {
            offlineTraceService.Trace("CreateAutoNumberFieldDefinition start.");
            // Only jp_value is sent, so the update replaces the stored value with NewCloudURL and
            // leaves the row's name alone.
            Entity configuration = new Entity("jp_configuration");
            configuration.Id = configurationId;
            configuration["jp_value"] = ParameterDetail.NewCloudURL;
            _service.Update(configuration);
            offlineTraceService.Trace("CreateAutoNumberFieldDefinition End.");
        }

        private void InsertConfigurationdata(IOrganizationService _service, string defaultVal)
        {
            offlineTraceService.Trace("InsertConfigurationdata start.");
            var defaultToken = new Entity("jp_configuration");
            // The name is the same literal that Execute searches for, so the next call treats this
            // row as the primary configuration.
            defaultToken["jp_name"] = "Ђ¾ØºÂ«¯Ûń®";
            defaultToken["jp_value"] = defaultVal;
            Guid configurationId = _service.Create(defaultToken);
            offlineTraceService.Trace("InsertConfigurationdata End.");
        }

        private void DisabledPluginAssembly(IOrganizationService _service)
        {
            offlineTraceService.Trace("DisabledPluginAssembly start.");

            // With ContinueOnError false the platform stops a batch at its first failing request,
            // and ReturnResponses makes the response items available for the fault check below.
            Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest requestWithResults = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            offlineTraceService.Trace("CreateMultiple Request Build Start.");

            foreach (AutoNumberRecord item in AutoNumberDefinition)
            {
                // Each call builds a CreateRequest whose target has no id, so the platform assigns
                // a new id to every definition written.
                CreateRequest createRequest = CreateAutoNumberCreateRequestObject(item);

                if (createRequest != null)
                    requestWithResults.Requests.Add(createRequest);

                // A batch is sent once it passes 900 requests, which keeps it under the platform's
                // 1000-request limit for ExecuteMultiple. The last definition sends what is left.
                if ((requestWithResults.Requests.Count > 900) || (item == AutoNumberDefinition.Last()))
                {
                    // For 2000 definitions this sends batches of 901, 901 and 198. With an empty
                    // list the loop never runs and nothing is sent.
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)_service.Execute(requestWithResults);

                    foreach (ExecuteMultipleResponseItem responseItem in responseWithResults.Responses)
                    {
                        // A faulted item raises InvalidPluginExecutionException, which ends this
                        // stage in the catch block of Execute before ActionName is advanced.
                        if (responseItem.Fault != null) throw new InvalidPluginExecutionException(responseItem.Fault.Message);
                    }
                    // Clearing the collection lets the same request object carry the next batch.
                    requestWithResults.Requests.Clear();
                }
            }
            offlineTraceService.Trace("CreateReCreateAutoNumberDefinition End.");

            offlineTraceService.Trace("DisabledPluginAssembly End.");
        }

        private CreateRequest CreateAutoNumberCreateRequestObject(AutoNumberRecord recordContent)
        {
            // Every column is written even when the source value was missing, so the new record
            // takes the values loaded by retrieveAllPANAutoNumbers, defaults included.
            Entity Target = new Entity("jp_autonumber");
            Target["jp_entitylogicalname"] = recordContent.EntityLogicalName;
            Target["jp_entityname"] = recordContent.EntityName;
            Target["jp_attributelogicalname"] = recordContent.AttributeLogicalName;
            Target["jp_attributename"] = recordContent.AttributeName;
            Target["jp_fieldformat"] = recordContent.FieldFormat;
            Target["jp_fieldlength"] = recordContent.FieldLenght;
            Target["jp_placeholder"] = recordContent.PlaceHolder;
            Target["jp_onlygenerateonupdate"] = recordContent.OnlyGenerateOnUpdate;
            Target["jp_attributetype"] = new OptionSetValue(recordContent.AttributeType);
            Target["jp_name"] = recordContent.Name;
            // LastNumber is whatever RetrieveCloudLastNumbers stored; a definition the service did
            // not answer carries its unchanged value.
            Target["jp_lastnumber"] = recordContent.LastNumber;

            return new Microsoft.Xrm.Sdk.Messages.CreateRequest
            {
                Target = Target
            };
        }

        private void RetrieveEntitiesWithPicklistAttributesAndModify(IOrganizationService _service)
        {
            offlineTraceService.Trace("RetrieveEntitiesWithPicklistAttributesAndModify start.");

            Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest requestWithResults = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            // A distinct fetch over entity rows joined to their attributes. An entity qualifies
            // when it is unmanaged, not an intersect, not valid for queues and has the given
            // ownership type, and has at least one attribute that passes the link filter. Because
            // attribute columns are selected too, an entity can appear once for each matching
            // attribute.
            string fetchXml = string.Format(@"<fetch distinct='true' no-lock='true'>
                                              <entity name='entity'>
                                                <attribute name='logicalname' alias='entitylogicalname'/>
                                                <attribute name='name' alias='entityname'/>
                                                <attribute name='isintersect'/>
                                                <attribute name='ismanaged'/>
                                                <attribute name='isvalidforqueue'/>
                                                <attribute name='ownershiptype'/>
                                                <filter type='and'>
                                                  <condition attribute='isintersect' operator='eq' value='0' />
                                                  <condition attribute='ismanaged' operator='eq' value='0' />
                                                  <condition attribute='isvalidforqueue' operator='eq' value='0' />
                                                  <condition attribute='ownershiptype' operator='eq' value='1' />
                                                </filter>
                                                <link-entity name='attribute' from='entityid' to='entityid' link-type='inner' alias='attributes' >
                                                  <attribute name='logicalname' alias='attributelogicalname'/>
                                                  <attribute name='displayname' alias='attributename'/>
                                                  <attribute name='attributetypename' alias='attributeTypeName'/>
                                                  <attribute name='attributetype' alias='attributeTypeId'/>
                                                  <attribute name='ismanaged' alias='isManagedAttribute'/>
                                                  <filter type='and'>
                                                    <condition attribute='isvalidfortrace' operator='eq' value='1' />
                                                    <condition attribute='ismanaged' operator='eq' value='0' />
                                                    <condition attribute='attributeType' operator='eq' value='13' />
                                                  </filter>
                                                </link-entity>
                                              </entity>
                                              </fetch>");

            offlineTraceService.Trace("RetrieveMultiple.");
            var entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml));
            offlineTraceService.Trace("RetrieveMultipleEnd.");

            foreach (Entity entity in entityCollection.Entities)
            {
                // Each returned row becomes a delete request for its own logical name and id.
                Microsoft.Xrm.Sdk.Messages.DeleteRequest deleteRequest = new Microsoft.Xrm.Sdk.Messages.DeleteRequest
                {
                    Target = new EntityReference(entity.LogicalName, entity.Id)
                };

                requestWithResults.Requests.Add(deleteRequest);

                // The batch is sent at more than 900 requests or at the last row, the same rule as
                // in DisabledPluginAssembly.
                if ((requestWithResults.Requests.Count > 900) || (entity == entityCollection.Entities.Last()))
                {
                    // Faulted items are not raised here, unlike in DisabledPluginAssembly, so only
                    // an exception thrown by Execute itself reaches the catch block in Execute.
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)_service.Execute(requestWithResults);

                    foreach (ExecuteMultipleResponseItem responseItem in responseWithResults.Responses)
                    {
                        if (responseItem.Fault != null) { }
                    }
                    requestWithResults.Requests.Clear();
                }

            }
            offlineTraceService.Trace("RetrieveEntitiesWithPicklistAttributesAndModify End.");
        }

        public void getRegisterStepDeletePluginStepsAndChangeStatus(IOrganizationService service, bool isEnabled)
        {
            //This method will enable and disable plugin assembly steps
            offlineTraceService.Trace("Method2: enable and disable plugin assembly. Start");

            // Selects the processing steps registered under one fixed plugin id, which is inserted
            // through string.Format.
            string fetch = string.Format(@"<fetch>
                                      <entity name='sdkmessageprocessingstep'>
                                         <filter type='and'>
                                          <condition attribute='pluginid' operator='eq' value='{0}'/>
                                        </filter>
                                       </entity>
                                       </fetch>", "¹ĞƸÂù²¸º·Ł");
            offlineTraceService.Trace("Fetch formulated");

            // Each step gets its own SetState call instead of being batched, so a failure leaves
            // the earlier steps already changed.
            EntityCollection pluginAssemblyCollection = service.RetrieveMultiple(new FetchExpression(fetch));
            offlineTraceService.Trace("Fetch results obtained");
            offlineTraceService.Trace("Plugin assembly count");

            foreach (var item in pluginAssemblyCollection.Entities)
            {
                // Get the plugin reference.
                EntityReference pluginRef = new EntityReference(item.LogicalName, item.Id);

                // Build the SetState request and assign the parameters.
                Microsoft.Crm.Sdk.Messages.SetStateRequest stateRequest = new Microsoft.Crm.Sdk.Messages.SetStateRequest();
                stateRequest.EntityMoniker = pluginRef;
                //Check the condition to decide the plugin assembly is to be marked as active or not
                if (!isEnabled)
                {
                    //make the plugin assembly disbaled
                    stateRequest.State = new OptionSetValue(Convert.ToInt32(1));
                    // For a processing step, state 1 with status 2 is the disabled pair, and state
                    // 0 with status 1 is the enabled pair.
                    stateRequest.Status = new OptionSetValue(Convert.ToInt32(2));
                }
                else
                {
                    //make the plugin assembly active 
                    stateRequest.State = new OptionSetValue(Convert.ToInt32(0));
                    stateRequest.Status = new OptionSetValue(Convert.ToInt32(1));

                }

                // Execute the request.
                var setStateResponse = (Microsoft.Crm.Sdk.Messages.SetStateResponse)service.Execute(stateRequest);

            }
            offlineTraceService.Trace("Plugin assembly steps status changed");
            offlineTraceService.Trace("Method2: enable and disable plugin assembly. End");
        }

        public void getAutoNumberStepsAndDelete(IOrganizationService service)
        {
            //This method will delete all AutoNumber plugin steps
            offlineTraceService.Trace("getAutoNumberStepsAndDelete: Delete all Plugins. Start");

            Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest requestWithResults = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };
            // Uses the same step filter as RetrieveRequiredInformation, with the name pattern
            // passed through string.Format. Distinct keeps each step once despite the two image
            // joins.
            string fetch = string.Format(@"<fetch distinct='true'>
                                     <entity name='sdkmessageprocessingstep'>
                                         <filter type='and'>
                                              <condition attribute='name' operator='like' value='{0}%'/>
                                           </filter>
                                        <link-entity name='sdkmessageprocessingstepimage' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' link-type='inner' alias='ae' >
                                            <link-entity name='sdkmessageprocessingstepimage' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' link-type='inner' alias='au'>
                                              <filter type='and'>
                                                <condition attribute='entityalias' operator='eq' value='PAN_Image_1' />
                                              </filter>
                                            </link-entity>
                                          </link-entity>
                                        <link-entity name='sdkmessagefilter' from='sdkmessagefilterid' to='sdkmessagefilterid' link-type='inner' alias='av'>
                                          <filter type='and'>
                                            <condition attribute='primaryobjecttypecode' operator='eq' value='jp_attachment' />
                                          </filter>
                                        </link-entity>
                                         </entity>
                                       </fetch>", "___________AUTONUMBER___________");

            offlineTraceService.Trace("Fetch formulated");

            EntityCollection autoNumberStepsCollection = service.RetrieveMultiple(new FetchExpression(fetch));
            offlineTraceService.Trace("Fetch results obtained");
            offlineTraceService.Trace("AutoNumber Steps count");

            foreach (var item in autoNumberStepsCollection.Entities)
            {
                Microsoft.Xrm.Sdk.Messages.DeleteRequest deleteRequest = new Microsoft.Xrm.Sdk.Messages.DeleteRequest
                {
                    Target = new EntityReference(item.LogicalName, item.Id)
                };

                requestWithResults.Requests.Add(deleteRequest);

                // The batch is sent at more than 900 requests or at the last step.
                if ((requestWithResults.Requests.Count > 900) || (item == autoNumberStepsCollection.Entities.Last()))
                {
                    // For 1803 steps this sends batches of 901, 901 and then 1 at the last step.
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)service.Execute(requestWithResults);

                    foreach (ExecuteMultipleResponseItem responseItem in responseWithResults.Responses)
                    {
                        // Faulted deletes are not raised. With ContinueOnError false the rest of
                        // that batch is skipped, while later batches still run.
                        if (responseItem.Fault != null) { }
                    }
                    requestWithResults.Requests.Clear();
                }
            }
            offlineTraceService.Trace("AutoNumber Steps deleted");
            offlineTraceService.Trace("getAutoNumberStepsAndDelete: Delete all Plugins. End");
        }

        /// <summary>
        /// This re-creates each jp_attribute row as a new record. Clearing the Id makes Create
        /// insert rather than reuse the existing key; the old ids are kept for UpdateStringAttributes.
        /// </summary>
        private void ReCreateandPopulatePicklistOptions(IOrganizationService _service)
        {
            offlineTraceService.Trace("ReCreateandPopulatePicklistOptions start.");

            Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest requestWithResults = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };
             // all-attributes copies every column, so the new record reproduces the old one apart
             // from its key.
             string fetchXml = string.Format(@"<fetch no-lock='true'>
                                                <entity name='jp_attribute'><all-attributes/></entity>
                                              </fetch>");

            offlineTraceService.Trace("RetrieveMultiple.");
            var entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml));
            offlineTraceService.Trace("RetrieveMultipleEnd.");
            // Reset before the loop, so only ids from this call drive the later delete.
            replacedAttributeIds = new List<Guid>();

            offlineTraceService.Trace("CreateMultiple Picklist options Request Build Start.");
            foreach (var item in entityCollection.Entities)
            {
                //Preparing the Entity
                replacedAttributeIds.Add(item.Id);
                // The retrieved entity object itself is reused as the Create target.
                item.LogicalName = "jp_attribute"; ;
                // With Id empty and the primary key column removed, Create assigns a new id
                // instead of colliding with the row being copied.
                item.Id = Guid.Empty;
                item.Attributes.Remove("jp_attributeid");
                //Convert the Picklist Options into Integers
                if (item.Contains("jp_attributetype"))
                {
                    // The value is read as a plain int and wrapped again, because Create needs an
                    // OptionSetValue for this column.
                    int attributeType = item.GetAttributeValue<int>("jp_attributetype");
                    item["jp_attributetype"] = new OptionSetValue(attributeType);
                }
                
                //Create a Request and Add to OrganizationRequestCollection
                requestWithResults.Requests.Add(new Microsoft.Xrm.Sdk.Messages.CreateRequest
                {
                    Target = item
                 });

                // The batch is sent at more than 900 requests or at the last row.
                if ((requestWithResults.Requests.Count > 900) || (item == entityCollection.Entities.Last()))
                {
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)_service.Execute(requestWithResults);

                    foreach (ExecuteMultipleResponseItem responseItem in responseWithResults.Responses)
                    {
                        // A failed create throws, so Execute leaves the stage before
                        // UpdateStringAttributes runs and no original row is deleted, even though
                        // the list already holds ids of rows that were copied.
                        if (responseItem.Fault != null) throw new InvalidPluginExecutionException(responseItem.Fault.Message);
                    }
                    requestWithResults.Requests.Clear();
                }
            }
            offlineTraceService.Trace("CreateMultiple Picklist options Request Build end.");

            offlineTraceService.Trace("CreateForReCreateandPopulatePicklistOptions End.");
        }

        /// <summary>
        /// Despite the name, this deletes in batches the jp_attribute rows that
        /// ReCreateandPopulatePicklistOptions recreated. No attributes are selected, because only
        /// the ids are needed.
        /// </summary>
        private void UpdateStringAttributes(IOrganizationService _service)
        {
            offlineTraceService.Trace("Update StringAttributes start for Deleting Entity.");

            Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest requestWithResults = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };
           
            // No conditions are sent to the server; the selection of rows happens in memory on the
            // next line.
            string fetchXml = string.Format(@"<fetch no-lock='true'>
                                                <entity name='jp_attribute'>
                                                </entity>
                                              </fetch>");

            offlineTraceService.Trace("RetrieveMultiple.");
            // The filter on replacedAttributeIds keeps only the original rows, and the copies
            // created just before have new ids, so they are skipped. The lambda dereferences the
            // list, which is why ReCreateandPopulatePicklistOptions must run first on this
            // instance.
            var entityCollection = _service.RetrieveMultiple(new FetchExpression(fetchXml)).Entities.Where(e => replacedAttributeIds.Contains(e.Id)).ToList();
            offlineTraceService.Trace("RetrieveMultipleEnd.");

            offlineTraceService.Trace("CreateMultiple Request Build Start.");
            foreach (var item in entityCollection)
            {
                Microsoft.Xrm.Sdk.Messages.DeleteRequest deleteRequest = new Microsoft.Xrm.Sdk.Messages.DeleteRequest
                {
                    Target = new EntityReference{ Id = item.Id, LogicalName = item.LogicalName }
                };

                requestWithResults.Requests.Add(deleteRequest);

                // The batch is sent at more than 900 requests or at the last row.
                if ((requestWithResults.Requests.Count > 900) || (item == entityCollection.Last()))
                {
                    // With five original rows, one batch of five is sent when the fifth row, the
                    // last in the list, is reached. With none, nothing is sent.
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)_service.Execute(requestWithResults);

                    foreach (ExecuteMultipleResponseItem responseItem in responseWithResults.Responses)
                    {
                        // Faulted deletes are not raised here, so the caller still advances
                        // ActionName afterwards.
                        if (responseItem.Fault != null) { }
                    }
                    requestWithResults.Requests.Clear();
                }
            }
            offlineTraceService.Trace("CreateMultiple Request Build end.");

            offlineTraceService.Trace("UpdateStringAttributes End.");
        }

        #endregion Private Methods
    }
}
