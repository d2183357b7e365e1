/*
 * Runs as a plugin on the update of a poa_poitemqueue record whose incoming poa_queuetype equals
 * QueueTypeToEmail, and passes that record through a chain of EmailQueueHelper routines. Execute
 * checks registration, message name, target queue type and the pre-image in that order, returning
 * quietly on any mismatch, then reads the email's attachment details keyed by poa_name. It then
 * tries Alexander, Seleucus, a parent-entity exclusion check and Chanakya in turn, stopping at the
 * first that reports success. Any exception is wrapped in InvalidPluginExecutionException and
 * handed to the inherited Throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common.DiagnosticMode;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.Registration;
using PowerPack.ProcessEmailQueue;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue
{
    public class PreProcessEmailQueueForUpdate : PowerPackExceptionHelper, IPlugin
    {
        /// <summary>
        /// Option-set values compared with poa_queuetype: QueueTypeToEmail filters the incoming
        /// update, and QueueTypeNew is written back when the parent entity is excluded.
        /// </summary>
        private const int QueueTypeToEmail = 253040005;
        private const int QueueTypeNew = 253040006;

        private readonly bool _traceEnabled = true;
        /// <summary>
        /// Cached parent logical names read from two helper queries; instance-level, while its
        /// refresh timestamp below is static.
        /// </summary>
        private List<string> _exclusionList = new List<string>();

        /// <summary>
        /// Only a non-empty secure configuration is passed to ToggleFailSilently; the unsecure
        /// configuration is ignored.
        /// </summary>
        public PreProcessEmailQueueForUpdate(string unsecureConfiguration, string secureConfiguration)
        {
            if (!string.IsNullOrEmpty(secureConfiguration))
                ToggleFailSilently(secureConfiguration);
        }

        /// <summary>
        /// Set when the type is initialised and shared by all instances, so a fresh instance with
        /// an empty list relies on the Count check rather than this time to load it.
        /// </summary>
        private static DateTime _lastUpdateExclusionEntityList = DateTime.Now;

        public void Execute(IServiceProvider serviceProvider)
        {
            // Sets TLS 1.2 for the process before any service call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var tracermodule = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (_traceEnabled)
                tracermodule.Trace("PreProcessEmailQueueForUpdateOps Plugin Started");

            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The service acts as the calling user, so every helper read and write below runs with
            // that user's privileges.
            var currentUserService = ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(pluginContext.UserId);
            int _incomingQueueType = 0;
            EmailQueueNew _currentEmailRecord = new EmailQueueNew();
            List<ActivityAttachment> _attachmentList = new List<ActivityAttachment>();
            try
            {
                // An unregistered organisation returns without an exception, so the update itself
                // still goes ahead.
                var licenseStatus = GetLicenseStatus(pluginContext.OrganizationId, pluginContext.OrganizationName, currentUserService);
                if (!licenseStatus.CurrentRegistrationConfirmed)
                {
                    if (_traceEnabled)
                        tracermodule.Trace("Not registered");
                    return;
                }
                var inputEntity = default(Entity);
                var currentEvent = pluginContext.MessageName.ToUpper();
                if (currentEvent != "UPDATE")
                {
                    if (_traceEnabled)
                        tracermodule.Trace("Not update event");
                    return;
                }
                // If Target is missing or not an Entity, this queue-type filter is skipped and
                // processing continues from the pre-image alone.
                if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity)
                {
                    inputEntity = (Entity)pluginContext.InputParameters["Target"];
                    _incomingQueueType = inputEntity.GetAttributeValue<OptionSetValue>("poa_queuetype").Value;
                    if (_incomingQueueType != QueueTypeToEmail)
                    {
                        if (_traceEnabled)
                            tracermodule.Trace("Not Email queue type");
                        return;   //Update is not for queue structure
                    }
                   
                }
                // The pre-image must be registered under exactly this name; it supplies poa_name,
                // the parent logical name and the old queue type, which an update Target need not
                // carry.
                if (pluginContext.PreEntityImages == null || !pluginContext.PreEntityImages.Contains("preEntityImageForUpdate"))
                {
                    tracermodule.Trace("Pre entity Image Not Found");
                    return;
                }
                var oldQueueRecord = pluginContext.PreEntityImages["preEntityImageForUpdate"];
                if (oldQueueRecord.LogicalName != "poa_poitemqueue")
                {
                    if (_traceEnabled)
                        tracermodule.Trace("Not Email queue entity");
                    return;//Makesure this is Queue type
                }
                var priority = 0;
                var setStatus = 0;
                // Called before the attachment lookup, so whatever it resets is cleared before
                // this email's attachments are read.
                EmailQueueHelper.ResetEmailFileSizes();

                // RowID starts as poa_name for the attachment lookup, then is overwritten by each
                // helper's return value.
                _currentEmailRecord.RowID = oldQueueRecord.GetAttributeValue<string>("poa_name");
                _currentEmailRecord.ParentLogicalName = oldQueueRecord.GetAttributeValue<string>("poa_parentlogicalname");
                // Holds the pre-update queue type, while _incomingQueueType holds the new value
                // from Target; both are traced for comparison.
                _currentEmailRecord.ProcessingStatus = oldQueueRecord.GetAttributeValue<OptionSetValue>("poa_queuetype").Value;
                try
                {
                    // Item1 and Item2 are kept as priority and setStatus for UpdateProcessQueueNew
                    // and Chanakya; Item3 is the attachment list.
                    var attachmentResult = EmailQueueHelper.GetAttachmentsDetailforEmail(currentUserService, tracermodule, _currentEmailRecord.RowID);
                    priority = attachmentResult.Item1;
                    setStatus = attachmentResult.Item2;
                    _attachmentList = attachmentResult.Item3;
                }
                catch (Exception)
                {
                    // The failing name is traced, then the bare throw keeps the original stack for
                    // the general catch below.
                    tracermodule.Trace("CAN'T GET ATTACHMENT FOR EMAIL WHERE NAME= " + _currentEmailRecord.RowID);
                    throw;
                }
               
                
                if (_traceEnabled)
                {
                    tracermodule.Trace("Message :" + currentEvent);
                    tracermodule.Trace("QRecord name :" + _currentEmailRecord.RowID);
                    tracermodule.Trace("Attachment count=" + String.Format("{0}", _attachmentList.Count));
                    tracermodule.Trace("--------");
                    tracermodule.Trace("Current queue typer=" + _currentEmailRecord.ProcessingStatus);
                    tracermodule.Trace("Incomeing queue type " + _incomingQueueType);
                    tracermodule.Trace("SS Parent Logicl=" + _currentEmailRecord.ParentLogicalName);
                }
                
                var isSucessfull = false;
                // Alexander gets only the attachment count; a non-empty returned string counts as
                // success and skips every later step.
                _currentEmailRecord.RowID = EmailQueueHelper.Alexander(currentUserService, tracermodule, oldQueueRecord,
                    _attachmentList.Count,true);
                isSucessfull = !String.IsNullOrEmpty(_currentEmailRecord.RowID);
                if (!isSucessfull)
                {
                    // Tried only when Alexander returned null or empty; unlike Alexander it
                    // receives the full attachment list.
                    _currentEmailRecord.RowID = EmailQueueHelper.Seleucus(currentUserService, tracermodule,
                        oldQueueRecord, _attachmentList, true);
                    isSucessfull = !String.IsNullOrEmpty(_currentEmailRecord.RowID);
                }
                if (!isSucessfull)
                {
                    // Without a parent logical name the exclusion check is skipped and control
                    // falls through to Chanakya.
                    if (!string.IsNullOrWhiteSpace(_currentEmailRecord.ParentLogicalName))
                    {
                        var parentLogicalName = _currentEmailRecord.ParentLogicalName.Trim().ToLower();
                        // Reloads when the list is empty or older than five minutes: loaded at
                        // 10:00, a call at 10:04 reuses it, while at 10:06 the limit 10:05 is
                        // earlier than now and it reloads. An empty result forces a reload on
                        // every call.
                        if (_exclusionList.Count.Equals(0)||DateTime.Compare(_lastUpdateExclusionEntityList.AddMinutes(5), DateTime.Now) < 0)
                        {
                            // Replaces the list, then appends the second query's names; duplicates
                            // do no harm to the Contains check.
                            _exclusionList = EmailQueueHelper.GetExcludeEntityList(currentUserService);
                            _exclusionList.AddRange(EmailQueueHelper.GetExcludeEntityListSecond(currentUserService));
                            _lastUpdateExclusionEntityList = DateTime.Now;
                        }
                        // Matching ignores case, so the lowercasing above does not affect the
                        // result.
                        if (_exclusionList.Contains(parentLogicalName, StringComparer.OrdinalIgnoreCase))
                        {
                            string note =
                                "Skipping queue processing  - Emails of parent entity'" +
                                parentLogicalName +
                                "'are prohibited in Organization Properties";
                            // For an excluded parent the record is set to QueueTypeNew with the
                            // note; the returned bool decides whether Chanakya still runs.
                            isSucessfull=EmailQueueHelper.UpdateProcessQueueNew(currentUserService, tracermodule, oldQueueRecord.Id, priority, setStatus,
                                QueueTypeNew, _currentEmailRecord.ParentLogicalName, note);
                            if (_traceEnabled)
                                tracermodule.Trace(string.Format("EmailQueue'{0}' is marked Wave1_Email('New')- Reason:{1}",oldQueueRecord.Id,note));
                        }
                        else
                        {
                            if (_traceEnabled)
                                tracermodule.Trace("Skipping queue processing  - Emails of parent entity '" +
                                               parentLogicalName +
                                               "' are prohibited in  Organization Properties");
                        }
                    }
                }
                if (!isSucessfull)
                {
                    // Last fallback, run whenever all earlier steps reported failure; its result
                    // is recorded but nothing after this reads it.
                    _currentEmailRecord.RowID = EmailQueueHelper.Chanakya(currentUserService, tracermodule,
                        oldQueueRecord, _currentEmailRecord.ParentLogicalName, priority, setStatus);
                    isSucessfull = !String.IsNullOrEmpty(_currentEmailRecord.RowID);
                }
                
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Service faults, timeouts and all other exceptions each reach Throw with
                // ex.ToString() in the trace text; only the general case also puts it into the
                // exception message.
                Throw(new InvalidPluginExecutionException("SHIT HAPPENS", ex), "PreProcessEmailQueueForUpdate: ex.ToString() >> " + ex.ToString(), tracermodule);
            }
            catch (TimeoutException ex)
            {
                Throw(new InvalidPluginExecutionException("WE'VE NEVER HAD ANY PROBLEMS WITH THIS PLUG IN BEFORE", ex), "PreProcessEmailQueueForUpdate: ex.ToString() >> " + ex.ToString(), tracermodule);
            }
            catch (Exception ex)
            {
                Throw(new InvalidPluginExecutionException("PreProcessEmailQueueForUpdate: ex.ToString() >> " + ex.ToString(), ex), "PreProcessEmailQueueForUpdate: ex.ToString() >> " + ex.ToString(), tracermodule);
            }
        }

        /// <summary>
        /// Describes where the license is kept, naming the configuration entity, its name and value
        /// fields and the license record's name, and passes that with "licensekey" and the
        /// organisation id and name to LicenseKeyStatus. Execute uses its
        /// CurrentRegistrationConfirmed flag.
        /// </summary>
        public static LicenseKeyStatus GetLicenseStatus(Guid orgID, string orgName, IOrganizationService service)
        {
            var info = new ConfigEntityInfo()
            {
                EntityName = "poa_poaconfiguration",
                NameField = "poa_name",
                ValueField = "poa_configvalue",
                NameFieldValue = "LICENSE - PowerAttachment SMB Edition"
            };

            return new LicenseKeyStatus(info, "licensekey", orgID, orgName, service);
        }
    }
}
