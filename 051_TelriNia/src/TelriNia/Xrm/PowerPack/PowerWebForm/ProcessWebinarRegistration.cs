/*
 * Dynamics CRM plug-in that takes the record being saved and follows its poc_activitydetailid
 * lookup to an activity detail record. It builds a webinar registrant from the saved record's
 * related poc_webinarregistration rows and sends that registrant to GoToWebinar. Execute loads the
 * activity detail and two related record sets, and GetRegistrantModel joins them into a
 * Registrant. GetConfigurationRecord supplies the stored access token.
 * GetEncryptionConfigurationValues supplies the credentials used to refresh it, decrypting the
 * password with DecryptString. The static generators and EncryptString build key strings, IV
 * strings and Base64 ciphertext in the format DecryptString reads back.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System.IO;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    // Inside the namespace, so that these types come before 045's global GoToWebinarApi and Registrant.
    using TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo;
    /// <summary>
    /// Declares no instance fields, so everything an invocation needs lives in locals of Execute
    /// and the arguments passed to the helpers.
    /// </summary>
    public class ProcessWebinarRegistration : IPlugin
	{
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {

            // Extract the tracing service for use in debugging sandboxed plug-ins.
            // If you are not registering the plug-in in the sandbox, then you do
            // not have to add any tracing service related code.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			Entity entity = null;

            // The factory is fetched before the try block, but the service itself is created only
            // after a target entity is confirmed.
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));            

            // The catch paired with this try swallows every exception, including any thrown while
            // creating the service or the logger. No failure here ever propagates back to the
            // platform operation that triggered the plug-in.
            try
            {
				// The InputParameters collection contains all the data passed in the message request.
				if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
				{
					// Obtain the target entity from the input parmameters.
					entity = (Entity)context.InputParameters["Target"];                           
                }
				
				// Messages whose Target is not an Entity, such as one carrying only an
				// EntityReference, leave entity null and end the run silently.
				if(entity == null)
				{
					return;
				}
                // Prefix prepended to every logger message in this run, so entries from this
                // plug-in can be picked out in the log entity.
                string Generic = "Generic:";
                // create in this way so that it can use impersonation. Do not change to serviceProvider.GetService()
                IOrganizationService service = serviceFactory.CreateOrganizationService(null);
                
				// The config tells the logger which entity and attributes hold its settings and
				// where to write log rows. The IsInfoEnabled checks below depend on the settings
				// it reads.
				PluginLogger logger = PluginLogger.CreateInstance(new PluginLoggerConfig()
				{
					ConfigEntityName = "poc_configuration",
					ConfigPrimaryAttributeName = "poc_name",
					ConfigValueAttributeName = "poc_value",
					LogEntityName = "poc_plugintracelogbase",
					LogPrimaryAttributeName = "poc_name",
					LogLevelAttributeName = "poc_loglevel",
					LogMessageAttributeName = "poc_message"
				}, service, tracingService);
                // Failures from here on are reported through logger.Error; only the logger's own
                // failures fall through to the silent outer catch.
                try
                {
                    EntityReference objActivityDetail = null;
                    // The lookup is read from the Target's attributes only, so an update that does
                    // not change poc_activitydetailid skips registration.
                    if (entity.Attributes.Contains("poc_activitydetailid"))
                    {
                        objActivityDetail = (EntityReference)entity.Attributes["poc_activitydetailid"];
                        
                        if (logger.IsInfoEnabled)
                            logger.Info(Generic + "objActivityDetail != null linked activity detail record found ID:" + objActivityDetail.Id);

                    }
                    // Without an activity detail there is no webinar ID or organizer key to
                    // register against, so the run stops after a warning.
                    if (objActivityDetail == null)
                    {
                        logger.Warn("TelriNiaWebFormDataExporttoExcel1.3.50542.679 - objActivityDetail == null");
                        return;
                    }

                    // The columns read from the activity detail: poc_emailaddress and poc_city are
                    // later used as the webinar ID and organizer key. The column from
                    // StringTable.GetString(1465) acts as the gate for registration.
                    string[] detailColumns = new string[] { "poc_name", "poc_opt311060000", "poc_opt311060001", "poc_opt311060002", "poc_opt311060004", StringTable.GetString(1465), "poc_emailaddress", "poc_city" };



                    if (logger.IsInfoEnabled)
                        logger.Info(Generic + "Getting Associated (1:N) Relationship Records with activity detail id = " + objActivityDetail.Id.ToString() + "....");

                    // A single Retrieve by id; if the record has been deleted, this throws and the
                    // inner catch logs the exception.
                    Entity relatedEntity = service.Retrieve(objActivityDetail.LogicalName, objActivityDetail.Id, new ColumnSet(detailColumns));

                    if (logger.IsInfoEnabled)
                        logger.Info(Generic + "Associated (1:N) Relationship Records were found related with account ID = " + objActivityDetail.Id);

                    string webformID = string.Empty;
                    // webformID is only logged; nothing later in Execute reads it.
                    if (relatedEntity.Attributes.Contains("poc_name"))
                    {
                        webformID = relatedEntity.Attributes["poc_name"].ToString();
                        if (logger.IsInfoEnabled)
                            logger.Info(Generic + "webformID == " + webformID);
                    }

                    if (relatedEntity.Attributes.Contains("poc_opt311060004"))
                    {
                        EntityReference account = (EntityReference)relatedEntity.Attributes["poc_opt311060004"];
                                                
                    }
                    logger.Info(Generic + "Webinar Registration - ENTERED");
                    
                    // The first entry is the filter column used by GetEntityRecords.
                    // poc_webinaregistrationid and poc_value are what GetRegistrantModel reads
                    // from each row.
                    string[] registrationColumns = { StringTable.GetString(1875), "poc_webinaregistrationid", "poc_value" };
                    // This gathers the records whose first column in registrationColumns equals the saved
                    // record's id. The result may be null when none exist.
                    EntityCollection DataSet = GetEntityRecords(entity.Id, "poc_webinarregistration", registrationColumns, service);
                  
                    string[] activityDetailColumns = { "poc_activitydetailid", "poc_activitydetailid_poc_formfield_AssociatedActivit", StringTable.GetString(2029), StringTable.GetString(2072), "poc_name", StringTable.GetString(2091), "poc_hidden" };
                    // Filters poc_activitydetail on poc_activitydetailid equal to the lookup's id.
                    // The resulting records are matched by Id inside GetRegistrantModel, and their
                    // poc_hidden value says which registrant field a row fills.
                    EntityCollection Activitylist = GetEntityRecords(objActivityDetail.Id, "poc_activitydetail", activityDetailColumns, service);

                    // GetEntityRecords returns null rather than an empty collection, so the count
                    // is guarded here.
                    logger.Info(Generic + "Webinar Registration - Count" + (Activitylist != null ? Activitylist.Entities.Count : 0));

                    // Registration runs only when the gate column is present and non-blank on the
                    // activity detail. When it is absent or blank, nothing is sent or logged.
                    if (relatedEntity.Contains(StringTable.GetString(1465)))
                    {
                        if (!string.IsNullOrWhiteSpace(relatedEntity.GetAttributeValue<string>(StringTable.GetString(1465))))
                        {
                            if (logger.IsInfoEnabled)
                                logger.Info(Generic + "poc_hidden Exist" );
                            tracingService.Trace("Webinar Registration - Internal Flag");


                            // Both start empty and are overwritten only by non-null column values.
                            // A missing column therefore passes an empty string on to the
                            // GoToWebinar calls.
                            string strWebinarID = "";
                            string organizerKey = "";
                            if (relatedEntity.Contains("poc_emailaddress"))
                            {
                                if (relatedEntity.Attributes["poc_emailaddress"] != null)
                                {
                                    strWebinarID = (string)relatedEntity.Attributes["poc_emailaddress"];
                                    tracingService.Trace("strWebinarID == {0}", strWebinarID);
                                }
                            }
                            if (relatedEntity.Contains("poc_city"))
                            {
                                if (relatedEntity.Attributes["poc_city"] != null)
                                {
                                    organizerKey = (string)relatedEntity.Attributes["poc_city"];
                                    tracingService.Trace("activitytoken == {0}", organizerKey);
                                }
                            }
                            // DataSet is passed as the first argument and Activitylist as the
                            // second. GetRegistrantModel never returns null, so the null test in
                            // the next condition never fails on its own.
                            Registrant objRegistrant = GetRegistrantModel(DataSet, Activitylist);
                            // All three of first name, last name and email must be non-blank, or
                            // the else branch logs and traces instead of sending.
                            if (objRegistrant != null
                                && !string.IsNullOrWhiteSpace(objRegistrant.firstName)
                                && !string.IsNullOrWhiteSpace(objRegistrant.lastName)
                                && !string.IsNullOrWhiteSpace(objRegistrant.email))
                            {
                                //Here we get GotoWebinar Credentias 
                                string goToUserName = string.Empty;
                                string goToPassword = string.Empty;
                                string goToConsumerKey = string.Empty;

                                tracingService.Trace("Retrieving GoTo Webinar API Configurations..........");

                                // No condition is passed, so every poc_configuration record is
                                // read. GetEncryptionConfigurationValues then picks out the GoTo
                                // entries by name.
                                EntityCollection GoToCredentials = RetrieveMultipleRecords(service, new ColumnSet("poc_name", "poc_value"), "poc_configuration", null);
                                // The ref arguments line up by position with username, password
                                // and strConsumerKey. After this call, goToUserName
                                // holds the "Username" value, goToPassword holds the
                                // decrypted "Password" value, and goToConsumerKey holds the "ConsumerKey"
                                // value. This throws if any of the five GoTo entries is missing or
                                // null, and also if the configuration entity is empty. That ends
                                // the run before the access token is read.
                                GetEncryptionConfigurationValues(GoToCredentials, ref goToUserName, ref goToPassword, ref goToConsumerKey);

                                tracingService.Trace("Retrieving AccessToken from ConfigurationRecord..........");
                                // When no record matches, an empty Entity comes back rather than
                                // null. The poc_value check below is what actually decides whether
                                // a token was found.
                                Entity entAccessToken = GetConfigurationRecord(service, "GoTo Webinar Access Token");

                                string ConfigurationAccessToken = "";

                                tracingService.Trace("Retrieve Access Token");

                                // A record whose poc_value is blank is treated the same as a
                                // missing record. ConfigurationAccessToken then stays empty and no
                                // API call is made.
                                if (entAccessToken != null && !string.IsNullOrWhiteSpace(entAccessToken.GetAttributeValue<string>("poc_value")))
                                {
                                    tracingService.Trace("Access Token Record is Found");
                                    ConfigurationAccessToken = entAccessToken.GetAttributeValue<string>("poc_value");
                                }
                                else
                                {
                                    tracingService.Trace("Access Token Record Not Found");
                                }

                                tracingService.Trace(StringTable.GetString(2729));
                                // With no stored token there is no refresh attempt either, even if
                                // credentials are configured. Only the informational message below
                                // records this case.
                                if (!string.IsNullOrWhiteSpace(ConfigurationAccessToken))
                                {
                                    //Now that we have the access token we use the Goto class SDK library to send the registrant over to GoToWebinar.
                                    tracingService.Trace(StringTable.GetString(2810));
                                    // The token is also passed again to IsAccessTokenValid with
                                    // the organizer key; its result decides between a direct send
                                    // and a refresh first.
                                    GoToWebinarApi goToWebinar = new GoToWebinarApi(ConfigurationAccessToken);
                                    tracingService.Trace("Checking if current Access token is valid");
                                    bool ValidAccessToken = goToWebinar.IsAccessTokenValid(ConfigurationAccessToken, organizerKey);
                                    if (ValidAccessToken == false)
                                    {
                                        tracingService.Trace("Current Access Token is expired and needs to be refreshed");
                                        tracingService.Trace("ConfigurationKeyConsumerKey == " + goToUserName);
                                        // need a new access token here from the org's settings. We're handling all the authentication stuff for the plugin consumers.
                                        tracingService.Trace("Validating Access Token");
                                        // After GetEncryptionConfigurationValues these three are
                                        // non-null, but they can still be empty strings. If any
                                        // one is empty, the refresh is skipped and the registrant
                                        // is not sent, with no log entry.
                                        if (goToUserName != string.Empty)
                                        {
                                            if (goToPassword != string.Empty)
                                            {
                                                if (goToConsumerKey != string.Empty)
                                                {
                                                    tracingService.Trace("Getting the NewAccessToken");
                                                    // Failures during the refresh or the send are logged
                                                    // through logger.Error, as in the valid-token branch.
                                                    try
                                                    {
                                                        // The new token is applied to the API object and
                                                        // written back to the same configuration record.
                                                        // Later runs then start from the refreshed value.
                                                        string newAccessToken = GoToWebinarApi.GetNewAccessToken(goToUserName,goToPassword, goToConsumerKey);
                                                        //Set the new access token on the registrant object as well.
                                                        goToWebinar.SetAccessToken(newAccessToken);
                                                        //update the crm access token for future records before sending this registrant.       
                                                        entAccessToken["poc_value"] = newAccessToken;
                                                        tracingService.Trace("Updating the access token in CRM");
                                                        // The update happens before CreateRegistrant, so the
                                                        // refreshed token is saved even if sending this
                                                        // registrant then fails.
                                                        service.Update(entAccessToken);
                                                        tracingService.Trace("Token Refreshed");
                                                        tracingService.Trace("Registrant:" + objRegistrant.firstName);
                                                        tracingService.Trace("Registrant:" + objRegistrant.lastName);
                                                        tracingService.Trace("Registrant:" + objRegistrant.email);
                                                        // Sent with the refreshed token; an exception here
                                                        // is caught by the surrounding try and logged,
                                                        // leaving the saved token in place.
                                                        goToWebinar.CreateRegistrant(organizerKey, strWebinarID, objRegistrant);
                                                        tracingService.Trace("Registrant Sent");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        logger.Error(Generic + " - Exception:", ex);
                                                    }
                                                    
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        tracingService.Trace("Current Access Token is Valid");
                                        //Send the Registrant to GotoWebinar
                                        goToWebinar.CreateRegistrant(organizerKey, strWebinarID, objRegistrant);
                                        tracingService.Trace(StringTable.GetString(3749));
                                    }
                                }
                                // Runs after the send attempt as well, but it can only be true
                                // when no stored token was found.
                                if (string.IsNullOrWhiteSpace(ConfigurationAccessToken) && logger.IsInfoEnabled)
                                {
                                    logger.Info(string.Format(Generic + StringTable.GetString(3806)));
                                }
                            }
                            else
                            {
                                // Reached when a required registrant field is blank, including
                                // when no registration rows or activity detail records were found.
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info(string.Format(Generic + StringTable.GetString(3905)));
                                }
                                tracingService.Trace("Webinar Registration - External Flag");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures anywhere after the logger exists: retrieves, the credential
                    // checks that throw InvalidPluginExecutionException, decryption, and the
                    // first-branch CreateRegistrant call.
                    logger.Error(Generic + " - Exception:", ex);
                }
			}
			catch (Exception)
			{
			}			
        }

        /// <summary>
        /// Gets all the Associated data from the CRMEntity identified by ActivityDetailId 
        /// </summary>
        /// <param name="activityDetailId"></param>
        /// <param name="entityName"></param>
        /// <param name="columnsetColumns"></param>
        /// <param name="service"></param>
        /// <returns></returns>
		private EntityCollection GetEntityRecords(Guid activityDetailId, string entityName, string[] columnsetColumns, IOrganizationService service)
		{
			try
			{
				ConditionExpression condition = new ConditionExpression();
				// The first entry of the column array doubles as the filter attribute. For
				// example, with activityDetailColumns this queries poc_activitydetail where
				// poc_activitydetailid equals the given id.
				condition.AttributeName = columnsetColumns[0];
				condition.Operator = ConditionOperator.Equal;
				condition.Values.Add(activityDetailId);

				FilterExpression filter = new FilterExpression();
				filter.Conditions.Add(condition);

				QueryExpression query = new QueryExpression();
				query.EntityName = entityName;
				query.ColumnSet = new ColumnSet(columnsetColumns);
				query.ColumnSet.AllColumns = false;
				query.Criteria.AddFilter(filter);
				EntityCollection ec = service.RetrieveMultiple(query);
				int count = ec.Entities.Count;
				// Zero matches yield null, so every caller must check for null before touching
				// Entities.
				if (count > 0)
				{
					return ec;
				}
				else
				{
					return null;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

        /// <summary>
        /// Get the configuration record by its name
        /// </summary>
        private Entity GetConfigurationRecord(IOrganizationService service,string configName)
        {
            // Starts as an empty Entity so the caller never receives null. Not finding the record,
            // a null poc_value and a failed query all return this same empty entity.
            Entity ObjConfigEntity = new Entity();

            // Any exception from the query is swallowed here, and the method falls through to
            // return the empty entity.
            try
            {
                EntityCollection DataSet = RetrieveMultipleRecords(service,
                    new ColumnSet("poc_name", "poc_value", "poc_configurationid"),
                    "poc_configuration",
                    new ConditionExpression("poc_name",ConditionOperator.Equal,configName));
                if (DataSet != null)
                {
                    if (DataSet.Entities.Count > 0)
                    {
                        // Only the first matching record is considered. If it has a null
                        // poc_value, the empty entity is returned even when a later duplicate
                        // holds a value.
                        if (DataSet.Entities[0].GetAttributeValue<string>("poc_value") != null)                           
                        {
                            ObjConfigEntity = DataSet.Entities[0];
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return ObjConfigEntity;
        }

      
        /// <summary>
        /// Gets the Registrant object containing all the register information for GOTO Webinar.
        /// </summary>
        /// <param name="activityDetails"></param>
        /// <param name="formFieldDataSet"></param>
        /// <returns></returns>
        private Registrant GetRegistrantModel(EntityCollection activityDetails, EntityCollection formFieldDataSet)
		{
			// Always a fresh instance; fields stay unset when either collection is null or no row
			// matches. The caller then rejects it on its blank-name check.
			Registrant objRegistrant = new Registrant();
			if (activityDetails != null)
			{
				if (formFieldDataSet != null)
				{
					foreach (Entity objActivityEnt in activityDetails.Entities)
					{
						// Each row of the first collection must carry a poc_webinaregistrationid
						// reference. Rows without it are skipped.
						if (objActivityEnt.Contains("poc_webinaregistrationid"))
						{
							EntityReference recordReference = new EntityReference();
							recordReference = (EntityReference)objActivityEnt.Attributes["poc_webinaregistrationid"];
							foreach (Entity objFormDataEnt in formFieldDataSet.Entities)
							{
								// This joins the two sets: a row of the second collection matches
								// when its record id equals the reference held by the
								// first-collection row.
								if (objFormDataEnt.Id == recordReference.Id)
								{
									FormField field = new FormField();
									field.ActivityDetailId = objActivityEnt.Id;
									// poc_hidden comes from the matched record, while poc_value
									// comes from the referencing row. Both must be present for the
									// row to fill any field.
									if (objFormDataEnt.Attributes.Contains("poc_hidden") && objFormDataEnt.Attributes["poc_hidden"] != null && objActivityEnt.Attributes.Contains("poc_value"))
									{
										// The option value picks the target field: 311060000 sets
										// firstName, 311060001 sets lastName and 311060002 sets
										// email. For example, a row with poc_value "Smith" whose
										// referenced record has poc_hidden 311060001 sets lastName
										// to "Smith"; if two rows map to the same option, the
										// later one in iteration order wins.
										if (((OptionSetValue)objFormDataEnt.Attributes["poc_hidden"]).Value == 311060000)
										{
											objRegistrant.firstName = objActivityEnt.Attributes["poc_value"].ToString();
										}
										if (((OptionSetValue)objFormDataEnt.Attributes["poc_hidden"]).Value == 311060001)
										{
											objRegistrant.lastName = objActivityEnt.Attributes["poc_value"].ToString();
										}
										if (((OptionSetValue)objFormDataEnt.Attributes["poc_hidden"]).Value == 311060002)
										{
											objRegistrant.email = objActivityEnt.Attributes["poc_value"].ToString();
										}

									}

								}
							}
						}
					}
				}
			}
			return objRegistrant;
        }

		/// <summary>
		/// Retrieve Multiple Records
		/// </summary>
		/// <param name="service"></param>
		/// <param name="columnset"></param>
		/// <param name="collection"></param>
		/// <param name="condition"></param>
		/// <returns></returns>
		private static EntityCollection RetrieveMultipleRecords(IOrganizationService service, ColumnSet columnset, string collection, ConditionExpression condition = null)
		{
			EntityCollection recordDataSet = new EntityCollection();
			QueryExpression query = new QueryExpression();

			// A supplied condition is wrapped in a nested AND filter under the query's criteria.
			// With only one condition, this matches records satisfying that condition alone.
			if (condition != null)
			{
				query = new QueryExpression()
				{
					EntityName = collection,
					ColumnSet = columnset,
					Criteria = new FilterExpression
					{
						Filters =
						{
							new FilterExpression(LogicalOperator.And)
							{
								Conditions =
								{
									condition
								}
							}
						}
					}
				};
			}
			else
			{
				// Without a condition, the query has no criteria and returns every record of the
				// entity with the requested columns.
				query = new QueryExpression()
				{
					EntityName = collection,
					ColumnSet = columnset
				};
			}

			recordDataSet = service.RetrieveMultiple(query);


			// The retrieved collection is returned even when it is empty.
			// GetEncryptionConfigurationValues relies on this when it raises its "Can't find any
			// configuration value" error for an empty table.
			if (recordDataSet.Entities.Count < 0)
			{
				return null;
			}
			else
			{
				return recordDataSet;
			}
		}

		/// <summary>
		/// Gets GotoWebinar Credentias 
		/// </summary>
		/// <param name="DataSet"></param>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="strConsumerKey"></param>
		private void GetEncryptionConfigurationValues(EntityCollection DataSet, ref string username, ref string password, ref string strConsumerKey)
		{
			// These names are matched exactly and case-sensitively against poc_name. Configuration
			// records with any other name pass through the switch untouched.
			const string GOTO_WEBINAR_USERNAME = "GoTo Webinar Username";
			const string GOTO_WEBINAR_PASSWORD = "GoTo Webinar Password";
			const string GOTO_WEBINAR_CONSUMER_KEY = "GoTo Webinar ConsumerKey";
			const string GOTO_WEBINAR_ENCRYPTION_KEY = "GoTo Webinar Encr. Key";
			const string GOTO_WEBINAR_ENCRYPTION_RGB = "GoTo Webinar Encr. RGB";

			try
			{
				string strConfigurationRBG = string.Empty;
				string strConfigurationKey = string.Empty;
				string strPassword = string.Empty;
				ConfigurationKeyValidation validator = new ConfigurationKeyValidation();

				// An empty collection fails immediately. A non-empty one that lacks the GoTo
				// entries fails at the completeness check after the loop.
				if (DataSet.Entities.Count > 0)
				{
					foreach (Entity entity in DataSet.Entities)
					{
						string key = entity.GetAttributeValue<string>("poc_name");

						// A record with a null poc_name matches no case and is ignored. A name
						// that appears twice is processed twice, so its later value overwrites the
						// earlier one.
						switch (key)
						{
							case GOTO_WEBINAR_USERNAME:
								{
									// A matching entry whose value is null aborts the whole lookup
									// with that entry's message. The ref outputs keep whatever
									// earlier entries already assigned.
									if (entity.GetAttributeValue<string>("poc_value") != null)
									{
										validator.UserNameExists = true;
										username = entity.GetAttributeValue<string>("poc_value");
									}
									else
									{
										throw new InvalidPluginExecutionException("Configuration needs to be filled with work email based on your organisation.");
									}
									break;
								}

							case GOTO_WEBINAR_PASSWORD:
								{
									if (entity.GetAttributeValue<string>("poc_value") != null)
									{
										validator.PasswordExists = true;
										strPassword = entity.GetAttributeValue<string>("poc_value");
									}
									else
									{
										throw new InvalidPluginExecutionException("Configuration value must be entered as a work email for this organisation.");
									}
									break;
								}
							case GOTO_WEBINAR_CONSUMER_KEY:
								{
									if (entity.GetAttributeValue<string>("poc_value") != null)
									{
										validator.ConsumerKeyExists = true;
										strConsumerKey = entity.GetAttributeValue<string>("poc_value");
									}
									else
									{
										throw new InvalidPluginExecutionException("Configuration #ConsumerKey# needs to be filled with correct value.");
									}
									break;
								}
							case GOTO_WEBINAR_ENCRYPTION_KEY:
								{
									if (entity.GetAttributeValue<string>("poc_value") != null)
									{
										validator.EncryptionKeyExists = true;
										strConfigurationKey = entity.GetAttributeValue<string>("poc_value");
									}
									else
									{
										throw new InvalidPluginExecutionException("Configuration #EncryptionKey# needs to be filled with correct value.");
									}
									break;
								}
							case GOTO_WEBINAR_ENCRYPTION_RGB:
								{
									if (entity.GetAttributeValue<string>("poc_value") != null)
									{
										validator.EncryptionRGBExists = true;
										strConfigurationRBG = entity.GetAttributeValue<string>("poc_value");
									}
									else
									{
										throw new InvalidPluginExecutionException("Configuration #EncryptionKey_RGB# needs to be filled with correct value.");
									}
									break;
								}
						}
					}

					// Each flag is set only when its entry was seen with a non-null value. All
					// five of username, password, consumer key, encryption key and RGB must be
					// present before decrypting.
					if (!validator.ConsumerKeyExists || !validator.EncryptionKeyExists || !validator.EncryptionRGBExists || !validator.PasswordExists || !validator.UserNameExists)
					{
						throw new InvalidPluginExecutionException("Some configration fields are missing your GoToWebinar settings.");
					}
					// The stored password is Base64 ciphertext. The RGB entry is passed as the IV
					// string and the key entry as the key string, in the order DecryptString
					// expects.
					password = DecryptString(strPassword, strConfigurationRBG, strConfigurationKey);
				}
				else
				{
					// Reached when the configuration entity holds no records at all.
					throw new InvalidPluginExecutionException("Can't find any configuration value indicated with webinar arguments");
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

        /// <summary>
        /// Crreate the RBG key for Encryption configuration
        /// </summary>
        /// <returns></returns>
        public static string CreateEncryptionRGB()
        {
            // Sixteen ASCII letters become sixteen bytes when EncryptString and DecryptString
            // encode this as the IV.
            return fncRandomString(16, false).ToUpper();
        }

        /// <summary>
        /// Crreate the Encryption key for Encryption configuration
        /// </summary>
        /// <returns></returns>
        public static string CreateEncryptionKey()
        {
            // Thirty-two ASCII letters become a 32-byte key when encoded as ASCII by the encrypt
            // and decrypt methods.
            return fncRandomString(32, false).ToUpper();
        }

        /// <summary>
        /// Method fncRandomString to generate random string of use
        /// </summary>
        /// <param name="size"></param>
        /// <param name="lowerCase"></param>
        /// <returns></returns>
        public static string fncRandomString(int size, bool lowerCase)
        {
            // Output is built only from the letters A to Z; lowerCase converts the finished string
            // rather than changing how letters are drawn.
            StringBuilder builder = new StringBuilder();
            byte[] buffer = new byte[1];
            char ch;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < size; i++)
                {
                    // Bytes 234 to 255 are drawn again because 234 is 9 times 26. Keeping only 0
                    // to 233 gives each of the 26 letters exactly nine byte values, so the modulo
                    // below picks letters evenly.
                    do
                    {
                        random.GetBytes(buffer);
                    }
                    while (buffer[0] >= 234);
                    // Maps the byte onto 'A' (65) to 'Z' (90). For example, byte 27 gives 27 % 26
                    // = 1, and 65 + 1 = 66, which is 'B'; byte 233 gives 233 % 26 = 25, which is
                    // 'Z'.
                    ch = Convert.ToChar(65 + buffer[0] % 26);
                    builder.Append(ch);
                }
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }

        /// <summary>
        /// method EncryptString for encript password
        /// </summary>
        /// <param name="ClearText"></param>
        /// <param name="strRGB"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string EncryptString(string ClearText, string strRGB, string strKey)
        {
            byte[] clearTextBytes = System.Text.Encoding.UTF8.GetBytes(ClearText);
            // Uses the platform's default symmetric algorithm; DecryptString creates the same
            // default, so the two only pair up when both run with that same default.
            System.Security.Cryptography.SymmetricAlgorithm rijn = SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();

            // IV and key bytes come from the ASCII encoding of the strings. Their lengths must
            // suit the algorithm, which the 16-character and 32-character generators provide.
            byte[] rgbIV = System.Text.Encoding.ASCII.GetBytes(strRGB);
            byte[] key = System.Text.Encoding.ASCII.GetBytes(strKey);

            // Plaintext is written through an encrypting stream into memory; the ciphertext
            // accumulates in ms.
            CryptoStream cs = new CryptoStream(ms, rijn.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(clearTextBytes, 0, clearTextBytes.Length);
            // Closing flushes the final padded block into ms; reading ms before this would miss
            // the last block.
            cs.Close();

            // Base64 lets the ciphertext be stored as text in a poc_value column.
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// DecryptString for decripting password
        /// </summary>
        /// <param name="EncryptedText"></param>
        /// <param name="strRGB"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string DecryptString(string EncryptedText, string strRGB, string strKey)
        {
            // Input must be valid Base64, such as EncryptString's output; anything else throws a
            // FormatException here.
            byte[] encryptedTextBytes = Convert.FromBase64String(EncryptedText);
            MemoryStream stmMemoryStream = new MemoryStream();
            SymmetricAlgorithm dcrypt = SymmetricAlgorithm.Create();


            byte[] rgbIV = System.Text.Encoding.ASCII.GetBytes(strRGB);
            byte[] key = System.Text.Encoding.ASCII.GetBytes(strKey);

            // Decryption is driven the same way as encryption: ciphertext is written through a
            // decrypting stream, and the plaintext lands in the memory stream.
            CryptoStream cs = new CryptoStream(stmMemoryStream, dcrypt.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(encryptedTextBytes, 0, encryptedTextBytes.Length);
            // Closing processes the final block and strips the padding. A wrong key or IV string
            // usually surfaces as an exception at this point rather than as wrong output.
            cs.Close();

            // Decodes the plaintext bytes as UTF-8, mirroring the UTF-8 encoding used by
            // EncryptString.
            return System.Text.Encoding.UTF8.GetString(stmMemoryStream.ToArray());
        }
    }
}
