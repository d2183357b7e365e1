/*
 * Decides the next state of a notes processing queue record on Create or Update. After a license
 * check, Execute stores the record's status reason in the thread-static createState and looks up
 * the configuration row whose popat_name equals the record's name. A chain of checks guarded by
 * the done flag then runs: an extension outside the configured list writes a failure message, an
 * empty name deletes the record, a name in the cached offset lists marks it Skipped, and otherwise
 * the configuration row and its popat_value choose New, Failed or Reinitialized. The update
 * helpers write only when createState is Processed or Reinitialized.
 */
using TelriNia.Xrm.Common.DiagnosticMode;
using TelriNia.Xrm.PowerPack.Registration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessNotesQueue
{
    /// <summary>
    /// The offset list in an instance field and its static timestamp persist between Execute calls
    /// made on the same instance, so they act as a cache across executions.
    /// </summary>
    public class PreProcessNotesQueue : PowerPackExceptionHelper, IPlugin
    {
        /// <summary>
        /// Option values of popat_statusreason that this plugin writes or compares; getStatusReason
        /// maps these and two more, 253040002 and 253040003, to labels for tracing.
        /// </summary>
        int _StatusReasonFailed = 253040000;
        int _StatusReasonNew = 253040001;
        int _StatusReasonProcessed = 253040004;
        int _StatusReasonReinitialized = 253040005;
        int _StatusReasonSkipped = 253040006;
        /// <summary>
        /// Being readonly and set to true, every trace guarded by Debug is written.
        /// </summary>
        private readonly bool Debug = true;

        /// <summary>
        /// popat_name is read on the queue record as the file name, on configuration rows as the
        /// lookup key and license name field, and on offset records as the list text.
        /// </summary>
        private const string PowerAttachmentExtensionField = "popat_name";
        private const string PowerAttachmentExtensionValueField = "popat_value";
        private const string PowerAttachmentConfigurationLookupField = "popat_powerattachmentconfigurationid";
        private const string PowerAttachmentConfigurationEntityName = "popat_powerattachmentconfiguration";
        private const string PowerAttachmentProcessNotesEntityName = "popat_powerattachmentprocessqueuenotes";
        private const string PowerAttachmentStatusReason = "popat_statusreason";

        /// <summary>
        /// Each thread holds its own copy. Execute sets it from the record's status reason before
        /// any helper reads it, and both update helpers compare against it to decide whether to
        /// write.
        /// </summary>
        [ThreadStatic] static int createState;
        /// <summary>
        /// Shared by all instances and set when the type is first used; together with extensions it
        /// forms a five-minute cache of offset names.
        /// </summary>
        static DateTime extensionsLastUpdated = DateTime.Now;
        /// <summary>
        /// Starts empty, so the first Execute that reaches the offset check loads it.
        /// </summary>
        List<string> extensions = new List<string>();

        /// <summary>
        /// Only the secure configuration is used; a null or empty value leaves ToggleFailSilently
        /// uncalled, and the unsecure string is ignored.
        /// </summary>
        public PreProcessNotesQueue(string unsecureConfiguration, string secureConfiguration)
        {
            if (!string.IsNullOrEmpty(secureConfiguration)) ToggleFailSilently(secureConfiguration);
        }

        /// <summary>
        /// Returns without changes when the Target is missing or not an Entity, the license is
        /// unconfirmed, the Target is another entity, or a Create arrives with a status other than
        /// Reinitialized. Exceptions raised inside the outer try, including those rethrown by the
        /// helpers, end in the three catches below.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting applies to every later
            // HTTP connection in the domain, not only to this call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (Debug) tracer.Trace("PreProcessNotes() Start");
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationService service;
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so every retrieve, update and delete below
            // runs with that user's privileges.
            service = factory.CreateOrganizationService(context.UserId);

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                try
                {
                    // licensing
                    LicenseKeyStatus _licenseStatus = RegisterClick(context.OrganizationId, context.OrganizationName, service);
                    // An unconfirmed registration ends the call quietly, leaving the record
                    // unchanged and raising no error.
                    if (!_licenseStatus.CurrentRegistrationConfirmed)
                    {
                        if (Debug) tracer.Trace("!CurrentRegistrationConfirmed");
                        return;
                    }

                    Entity preImageEntity = null;
                    Entity entity = (Entity)context.InputParameters["Target"];
                    if (entity.LogicalName != PowerAttachmentProcessNotesEntityName)
                    {
                        tracer.Trace("Wrong Entity!");
                        return;
                    }

                    // Uppercased so the comparisons below match CREATE and UPDATE whatever casing
                    // the platform reports.
                    string Message = context.MessageName.ToUpper();
                    // When the Target lacks the status reason (a rename), the stored record's value
                    // is used.
                    createState = (entity.GetAttributeValue<OptionSetValue>(PowerAttachmentStatusReason) ?? service.Retrieve(entity.LogicalName, entity.Id, new ColumnSet(PowerAttachmentStatusReason)).GetAttributeValue<OptionSetValue>(PowerAttachmentStatusReason)).Value;
                    // If neither the Target nor the stored record holds a status reason, the line
                    // above reads Value on null and the general catch handles the exception. The
                    // trace shows label and number, e.g. 253040005 traces as
                    // Reinitialized(253040005).
                    if (Debug) tracer.Trace("statusReason: " + getStatusReason(createState) + string.Format("({0})", createState));

                    // Past this check a Create always has createState equal to Reinitialized,
                    // which is also one of the two states that let the update helpers write.
                    if (Message == "CREATE" && createState != _StatusReasonReinitialized)
                    {
                        if (Debug) tracer.Trace("Not New");
                        return;
                    }

                    // catRetries receives the number of matching configuration rows and attRetries
                    // the number parsed from popat_value; both stay 0 when no row matches.
                    int catRetries = 0;
                    int attRetries = 0;
                    string powerAttachmentStatus = string.Empty;
                    string powerAttachmentConfigurationField = string.Empty;
                    string extensionValue = string.Empty;

                    try
                    {
                        // The Reinitialized test repeats the check above, so on this branch it
                        // always holds for a Create.
                        if (Message == "CREATE" && createState == _StatusReasonReinitialized)
                        {
                            // A Create has no pre-image: the values are taken from the Target.
                            preImageEntity = entity;
                            if (preImageEntity.Contains(PowerAttachmentExtensionField))
                            {
                                powerAttachmentConfigurationField = preImageEntity.GetAttributeValue<string>(PowerAttachmentExtensionField);
                                tracer.Trace(Message + " Notes Extension found: " + powerAttachmentConfigurationField);
                            }
                        }
                        else if (Message == "UPDATE")
                        {
                            // If the Update Target lacks popat_name this is null; the indexer read
                            // of the same attribute further down then throws KeyNotFoundException,
                            // which the general catch turns into an error.
                            powerAttachmentConfigurationField = entity.GetAttributeValue<string>(PowerAttachmentExtensionField);
                            tracer.Trace(Message + " Notes Extension found: " + powerAttachmentConfigurationField);
                        }
                        //pull powerattachmentconfiguration record
                        Tuple<int, string, int, string> lookupValues = getLookupAttrValues(service, tracer, powerAttachmentConfigurationField);
                        // Only when at least one row matched are the other tuple values taken;
                        // otherwise they keep their empty and zero starting values.
                        catRetries = lookupValues.Item1;
                        if (catRetries > 0)
                        {
                            extensionValue = lookupValues.Item2;
                            attRetries = lookupValues.Item3;
                            powerAttachmentStatus = lookupValues.Item4;
                        }
                    }
                    catch (Exception)
                    {
                        // The trace marks where the failure happened; rethrowing sends the
                        // exception on to the outer catches.
                        tracer.Trace("Unable to retrieve Notes Extension");
                        throw;
                    }

                    // Each stage below sets done once it has acted on the record, so later stages
                    // are skipped.
                    bool done = false;
                    // Holds the same attribute name as PowerAttachmentExtensionField.
                    string powerAttachmentNameField = "popat_name";

                    // Filename extension
                    string powerAttachmentField = PowerAttachmentExtensionField;

                    string po = string.Empty;
                    // On Update the name comes from the Target; on Create it is the configuration
                    // row's popat_name, which is empty when no row matched, so such a Create
                    // reaches the delete branch below.
                    if (Message == "UPDATE") po = entity.Attributes[powerAttachmentNameField].ToString().Trim();
                    else if (Message == "CREATE") po = extensionValue;

                    if (!done)
                    {
                        // GetExtension takes only the last dotted part, e.g. "scan.report.pdf"
                        // gives ".pdf".
                        if (po.Length > 0)
                        {
                            string result = "Notes Extension Allowed";
                            string newAttachmentExtension = System.IO.Path.GetExtension(po);
                            //pull extension whitelist from powerattachmentconfiguration record 

                            string supportedExtensions = GetExtensionsWhiteList(service, tracer);
                            // A null list, returned on a query error, or a blank one skips the
                            // extension check entirely, so any name passes on to the offset check.
                            if (!string.IsNullOrWhiteSpace(supportedExtensions))
                            {
                                bool found = false;
                                // A name without an extension leaves found false, so it is treated
                                // as not allowed, e.g. "readme" against the list "pdf".
                                if (!string.IsNullOrEmpty(newAttachmentExtension))
                                {
                                    // GetExtension includes the leading dot, so "report.PDF"
                                    // yields ".PDF", which becomes "PDF". The comparison ignores
                                    // case.
                                    newAttachmentExtension = newAttachmentExtension.Substring(1);
                                    // Each configured entry, without a leading dot, must match the
                                    // extension whole: with the list "docx,pdf", "doc" is not found.
                                    found = supportedExtensions.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(x => x.TrimStart('.').Equals(newAttachmentExtension, StringComparison.OrdinalIgnoreCase));
                                    if (!found) result = "Notes Extension not allowed";
                                }

                                if (Debug) tracer.Trace(Message + " AttachmentExtensionAllowed: " + supportedExtensions + ", (" + newAttachmentExtension + "), result=" + result);
                                // The record is written with the New status but with a failure
                                // message naming the rejected extension; done is set whether or
                                // not the helper's write went through.
                                if (!found)
                                {
                                    string action = "Failed, Notes Extension not allowed (" + newAttachmentExtension + ")";
                                    bool myResult = UpdatePowerAttachment(service, tracer, entity.Id, attRetries, _StatusReasonNew, action);
                                    if (Debug) tracer.Trace(string.Format("{0} {1}:{2}", Message, entity.Id, action));
                                    done = true;
                                }
                            }
                        }
                        else if (string.IsNullOrEmpty(po))
                        {
                            // An empty name removes the queue record outright, with nothing
                            // written to it first.
                            service.Delete(entity.LogicalName, entity.Id);
                            if (Debug) tracer.Trace(Message + " Notes Extension empty - deleted");
                            done = true;
                        }
                    }

                    // If the created/updated extension field contains an invalid file extension, set the status reason as skipped and don't do anything else
                    if (!done)
                    {
                        // On Create the value is read from preImageEntity, which holds the Target, on
                        // Update from the Target.
                        if (entity.Attributes.Contains(powerAttachmentField) || (preImageEntity != null && preImageEntity.Attributes.Contains(powerAttachmentField)))
                        {
                            // The whole trimmed, lowercased name is compared, not only its
                            // extension, so an offset entry must equal the full popat_name value.
                            string ExtValLwr = string.Empty;
                            if (Message == "UPDATE")
                            {
                                ExtValLwr = entity.Attributes[powerAttachmentField].ToString().Trim().ToLower();
                            }
                            else if (Message == "CREATE")
                            {
                                ExtValLwr = preImageEntity.Attributes[powerAttachmentField].ToString().Trim().ToLower();
                            }
                            // Reloads when the list is empty or more than five minutes have passed
                            // since the last load: stamped 10:00 and now 10:06, 10:05 is earlier
                            // than 10:06 and the list is rebuilt. An empty result keeps the list
                            // empty, so it reloads on every call.
                            if (extensions.Count.Equals(0) || DateTime.Compare(extensionsLastUpdated.AddMinutes(5), System.DateTime.Now) < 0)
                            {
                                // A fresh list is assigned and the pending entries are appended to
                                // it, so both sources are merged with any duplicates kept.
                                extensions = GetOffset(service);
                                extensions.AddRange(GetOffsetChange(service));
                                extensionsLastUpdated = DateTime.Now;
                            }

                            // Matching ignores case; entries are kept exactly as split, so from
                            // "pdf, doc" the second entry is " doc" and does not match "doc".
                            if (extensions.Contains(ExtValLwr, StringComparer.OrdinalIgnoreCase))
                            {
                                string action = "Skipped, Extension offest match (" + ExtValLwr + ")";
                                bool myResult = UpdatePowerAttachment(service, tracer, entity.Id, attRetries, _StatusReasonSkipped, action);
                                if (Debug) tracer.Trace(string.Format("{0} {1}:{2}", Message, entity.Id, action));
                                done = true;
                            }
                            else
                            {
                                if (Debug) tracer.Trace(Message + " " + ExtValLwr + " Notes Extension offest not found");
                            }
                        }
                    }

                    if (!done)
                    {
                        // Reached when no earlier stage acted; from here the configuration row
                        // decides the status.
                        string action = "New";
                        // No configuration row matched the name: only the status and message are
                        // written, and done is set whatever the helper returns.
                        if (catRetries == 0)
                        {
                            UpdatePowerAttachmentStatus(service, tracer, entity.Id, _StatusReasonNew, action);
                            if (Debug) tracer.Trace(string.Format("{0} {1}:{2}", Message, entity.Id, action));

                            done = true;
                        }
                        else
                        {
                            // initialize count when association is updated
                            if (Debug) tracer.Trace(string.Format("attRetries: {0}", catRetries));
                            // attRetries is 0 when popat_value is absent, zero or not an integer;
                            // then a popat_value of "reinitialize", ignoring case, gives the
                            // Failed status with "Initiated", and any other value gives New.
                            if (attRetries == 0)
                            {
                                if (!string.IsNullOrEmpty(powerAttachmentStatus) && powerAttachmentStatus.ToLower() == "reinitialize")
                                {
                                    action = "Initiated";
                                    UpdatePowerAttachment(service, tracer, entity.Id, 0, _StatusReasonFailed, action);
                                    if (Debug) tracer.Trace(string.Format("{0} {1}:{2}", Message, entity.Id, action));
                                }
                                else
                                {
                                    UpdatePowerAttachment(service, tracer, entity.Id, 0, _StatusReasonNew, action);
                                    if (Debug) tracer.Trace(string.Format("{0} {1}:{2}", Message, entity.Id, action));
                                }
                                done = true;
                            }
                        }
                    }

                    if (!done)
                    {
                        // Reached for a matched row whose popat_value parsed to a nonzero number:
                        // Failed with an empty message is tried first, and if that write does not
                        // happen Reinitialized is tried instead.
                        bool updated = UpdatePowerAttachment(service, tracer, entity.Id, attRetries, _StatusReasonFailed, string.Empty);
                        if (updated)
                        {
                            if (Debug) tracer.Trace(string.Format("Created {0}", entity.Id));
                            done = true;
                        }
                        else
                        {
                            UpdatePowerAttachmentStatus(service, tracer, entity.Id, _StatusReasonReinitialized, string.Empty);
                            if (Debug) tracer.Trace(string.Format("Reinitialized {0}", entity.Id));
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Service faults and timeouts are wrapped with the message ErrorService and
                    // any other exception with Error; the base class's Throw receives the wrapper,
                    // the full exception text and the tracer.
                    Throw(new InvalidPluginExecutionException("ErrorService", ex), "OrganizationServiceFault: " + ex.ToString(), tracer);
                }
                catch (TimeoutException ex)
                {
                    Throw(new InvalidPluginExecutionException("ErrorService", ex), "Exception: " + ex.ToString(), tracer);
                }
                catch (Exception ex)
                {
                    Throw(new InvalidPluginExecutionException("Error", ex), "Exception: " + ex.ToString(), tracer);
                }
            }
        }

        // returns var attachmentExtensionAllowList
        private List<string> GetOffset(IOrganizationService service)
        {
            // Reads popat_name from every record of the offset entity and splits each value on
            // commas only, without trimming; records with no or blank name add nothing, and an
            // entity with no records yields an empty list.
            List<string> attachmentExtensionAllowList = new List<string>();
            try
            {
                string attachmentExtensionAllowed = string.Empty;

                string powerAttachmentExtensionOffestField = "popat_powerattachmentextensionoffestname";
                string fetch = @"<fetch version='1.0' mapping='logical' no-lock='true'>
			                  <entity name='" + powerAttachmentExtensionOffestField + @"'>
			                    <attribute name='popat_name' />
			                  </entity>
			                </fetch>";

                EntityCollection extensionOffsets = service.RetrieveMultiple(new FetchExpression(fetch));
                if (extensionOffsets != null && extensionOffsets.Entities != null && extensionOffsets.Entities.Count > 0)
                {
                    // Each record's name is split into the list.
                    foreach (var offset in extensionOffsets.Entities)
                    {
                        attachmentExtensionAllowed = offset.Attributes.Contains("popat_name") ? offset.Attributes["popat_name"].ToString() : "";

                        if (!string.IsNullOrWhiteSpace(attachmentExtensionAllowed))
                        {
                            // E.g. "tmp,bak" adds "tmp" and "bak", while "tmp, bak" adds "tmp" and
                            // " bak".
                            string[] allowList = attachmentExtensionAllowed.Split(',');
                            attachmentExtensionAllowList.AddRange(allowList.ToList());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged, so the error reaches the catches in Execute.
                throw;
            }
            return attachmentExtensionAllowList;
        }

        private List<string> GetOffsetChange(IOrganizationService service)
        {
            // Same reading as GetOffset, against the pending offset entity; Execute appends this
            // result after GetOffset's.
            List<string> attachmentExtensionChangeAllowList = new List<string>();
            try
            {
                string attachmentExtensionAllowed = string.Empty;

                string powerAttachmentExtensionOffestChangeField = "popat_powerattachmentextensionoffestpendingname";
                string fetch = @"<fetch version='1.0' mapping='logical' no-lock='true'>
			                  <entity name='" + powerAttachmentExtensionOffestChangeField + @"'>
			                    <attribute name='popat_name' />
			                  </entity>
			                </fetch>";


                EntityCollection extensionOffsets = service.RetrieveMultiple(new FetchExpression(fetch));
                if (extensionOffsets != null && extensionOffsets.Entities != null && extensionOffsets.Entities.Count > 0)
                {
                    // Each record's name is split into the list.
                    foreach (var offset in extensionOffsets.Entities)
                    {
                        attachmentExtensionAllowed = offset.Attributes.Contains("popat_name") ? offset.Attributes["popat_name"].ToString() : "";

                        if (!string.IsNullOrWhiteSpace(attachmentExtensionAllowed))
                        {
                            string[] allowList = attachmentExtensionAllowed.Split(',');
                            attachmentExtensionChangeAllowList.AddRange(allowList.ToList());
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return attachmentExtensionChangeAllowList;
        }

        private LicenseKeyStatus RegisterClick(Guid orgId, String orgName, IOrganizationService service)
        {
            // Points the license status at the configuration entity and its name and value fields;
            // the name value set next is passed along with the organization id, name and service.
            ConfigEntityInfo config = new ConfigEntityInfo
            {
                EntityName = PowerAttachmentConfigurationEntityName,
                NameField = PowerAttachmentExtensionField,
                ValueField = PowerAttachmentExtensionValueField
            };
            config.NameFieldValue = "Notes_RegKey_v8";
            // A new status object is built on every Execute call; nothing here is kept between
            // calls.
            return new LicenseKeyStatus(config, PowerAttachmentConfigurationEntityName, orgId, orgName, service);
        }

        #region Update Helper Methods
        /// <summary>
        /// Writes the status reason and popat_errormessage to the queue record only when the
        /// thread's createState is Processed or Reinitialized. Otherwise, or when the update
        /// throws, it returns false and the record keeps its values; exceptions are traced, not
        /// rethrown.
        /// </summary>
        private bool UpdatePowerAttachmentStatus(IOrganizationService service, ITracingService tracer, Guid powerAttachmentId, int powerAttachmentStatus, string powerAttachmentErrorMessage)
        {
            // update the record
            bool updated = false;
            try
            {
                // createState holds the state read at the start of Execute, not a value written
                // here, so one write does not change whether a later write in the same call goes
                // through.
                if (createState == _StatusReasonProcessed || createState == _StatusReasonReinitialized)
                {
                    Entity queueRecord = new Entity(PowerAttachmentProcessNotesEntityName)
                    {
                        Id = powerAttachmentId
                    };
                    queueRecord[PowerAttachmentStatusReason] = new OptionSetValue(powerAttachmentStatus);
                    // The message replaces whatever was stored before, so an empty string clears
                    // an earlier one.
                    queueRecord["popat_errormessage"] = powerAttachmentErrorMessage;
                    service.Update(queueRecord);
                    updated = true;
                }
            }
            catch (Exception eerr)
            {
                // The trace text is followed directly by the exception message; callers see only
                // the false result.
                tracer.Trace("Update Email rolled back" + eerr.Message);
            }
            return updated;
        }

        //update attachment status, error message and retrieval count
        private bool UpdatePowerAttachment(IOrganizationService service, ITracingService tracer, Guid powerAttachmentId, int powerAttachmentCount, int powerAttachmentStatus, string powerAttachmentErrorMessage)
        {
            // update the record
            bool updated = false;
            try
            {
                // Same gate and same two fields as UpdatePowerAttachmentStatus: nothing is written
                // unless createState is Processed or Reinitialized.
                if (createState == _StatusReasonProcessed || createState == _StatusReasonReinitialized)
                {
                    Entity queueRecord = new Entity(PowerAttachmentProcessNotesEntityName)
                    {
                        Id = powerAttachmentId
                    };
                    queueRecord[PowerAttachmentStatusReason] = new OptionSetValue(powerAttachmentStatus);
                    queueRecord["popat_errormessage"] = powerAttachmentErrorMessage;
                    service.Update(queueRecord);
                    // True only after the update returns without an exception; Execute's last
                    // stage relies on this to choose between Failed and Reinitialized.
                    updated = true;
                }
            }
            catch (Exception eerr)
            {
                tracer.Trace("Update Email rolled back" + eerr.Message);
            }
            return updated;
        }
        //get attachment configuration settings and attachment extension whitelist
        private string GetExtensionsWhiteList(IOrganizationService service, ITracingService tracer)
        {
            string retString = string.Empty;
            try
            {
                // The not-null filter drops configuration rows without a list; with no ordering,
                // which row comes first is left to the server.
                string fetch = @"<fetch version='1.0' mapping='logical' no-lock='true'>
				  <entity name='" + PowerAttachmentConfigurationEntityName + @"'>
					<attribute name='popat_name' />
					<attribute name='popat_supportedextensions' />
					<filter>
					<condition attribute='popat_supportedextensions' operator='not-null' />
					</filter>
				  </entity>
				</fetch>";
                EntityCollection result = service.RetrieveMultiple(new FetchExpression(fetch));
                // The first configuration row that holds popat_supportedextensions is used; none
                // gives an empty string, while a query error gives null.
                if (result != null && result.Entities.Count > 0 && result.Entities[0].Attributes.Contains("popat_supportedextensions"))
                {
                    retString = result.Entities[0].Attributes["popat_supportedextensions"].ToString();
                }
            }
            catch (Exception)
            {
                tracer.Trace("PowerAttachmentConfiguration not found.");
                // Null, like an empty string, makes Execute skip the extension check.
                retString = null;
            }
            return retString;
        }

        /// <summary>
        /// Queries configuration rows whose popat_name equals extensionName and returns the number
        /// of matches, the last row's popat_name, the number parsed from its popat_value, and that
        /// popat_value text. With no match the result is (0, "", 0, "").
        /// </summary>
        private Tuple<int, string, int, string> getLookupAttrValues(IOrganizationService service, ITracingService tracer, string extensionName)
        {
            string configurationEntityName = PowerAttachmentConfigurationEntityName;

            int attRetries = 0;
            string value = string.Empty;
            int count = 0;
            string state = string.Empty;

            // The name is XML-escaped before it enters the condition, e.g. "a&b" becomes
            // "a&amp;b", so quotes and ampersands in it cannot end the attribute value early.
            string buildFetch = String.Format(@"
							  <fetch version='1.0' mapping='logical' no-lock='true'>
							  <entity name='" + configurationEntityName + @"'>
								<attribute name='" + PowerAttachmentExtensionField + @"' />
								<attribute name='" + PowerAttachmentExtensionValueField + @"' />
								<filter>
								<condition attribute='" + PowerAttachmentExtensionField + @"' operator='eq' value='{0}' />
								</filter>
							  </entity>
							</fetch>", System.Security.SecurityElement.Escape(extensionName));

            RetrieveMultipleRequest fetchRequest = new RetrieveMultipleRequest { Query = new FetchExpression(buildFetch) };
            EntityCollection collCategory = ((RetrieveMultipleResponse)service.Execute(fetchRequest)).EntityCollection;

            if (collCategory.Entities.Count == 0)
            {
                tracer.Trace("Category entity not found");
                attRetries = 0;
            }

            if ((collCategory != null) && (collCategory.Entities.Count > 0))
            {
                foreach (Entity e in collCategory.Entities)
                {
                    // Set to the row count on each pass, e.g. two rows with the same name give 2.
                    attRetries = collCategory.Entities.Count;
                    if (string.IsNullOrEmpty(e.GetAttributeValue<string>(PowerAttachmentExtensionField)))
                    {
                        value = string.Empty;
                    }
                    else
                    {
                        value = e.GetAttributeValue<string>(PowerAttachmentExtensionField);
                        state = e.GetAttributeValue<string>(PowerAttachmentExtensionValueField);
                    }

                    // popat_value is text; a number in it is the count.
                    int.TryParse(e.GetAttributeValue<string>(PowerAttachmentExtensionValueField), out count);
                }

                collCategory.Entities.Clear();
            }
            // E.g. one row named "pdf" with value "2" traces "1 retrieved Extension pdf value 2".
            if (Debug) tracer.Trace(attRetries + " retrieved Extension " + value + " value " + count);

            return new Tuple<int, string, int, string>(attRetries, value, count, state);
        }

        /// <summary>
        /// Called only for tracing in Execute; a value outside the seven listed gives an empty
        /// label.
        /// </summary>
        private string getStatusReason(int createState)
        {
            string statusReason = string.Empty;

            switch (createState)
            {
                case 253040000:
                    statusReason = "Failed";
                    break;
                case 253040001:
                    statusReason = "New";
                    break;
                case 253040002:
                    statusReason = "Pending";
                    break;
                case 253040003:
                    statusReason = "Processing";
                    break;
                case 253040004:
                    statusReason = "Processed";
                    break;
                case 253040005:
                    statusReason = "Reinitialized";
                    break;
                case 253040006:
                    statusReason = "Skipped";
                    break;
            }

            return statusReason;
        }
        #endregion
    }
}
