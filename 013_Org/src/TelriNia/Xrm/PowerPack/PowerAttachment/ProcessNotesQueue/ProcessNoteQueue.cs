/*
 * Puts note records into a queue entity for later attachment processing, as a CRM plugin. Execute
 * takes the Target entity, ignores anything that is not an annotation, checks registration through
 * LicenseKeyStatus, then refreshes a static list of excluded record types from configuration rows
 * when the list is empty or five minutes have passed. A note with objectid and a non-blank
 * objecttypecode becomes a pa_attachmentnotesqueue row unless its type is in that list. The list
 * and its load time are static, so every execution in the same process shares them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessNotesQueue
{
    public class ProcessNoteQueue : IPlugin
    {
        /// <summary>
        /// Trimmed record type names whose notes are not queued; reloads replace it with a new
        /// list.
        /// </summary>
        static List<string> objAttNotesList = new List<string>();
        /// <summary>
        /// Time of the last configuration load, used with the five-minute refresh window.
        /// </summary>
        static DateTime objCheckDate = DateTime.Now;
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext objPluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Any Target that is not an Entity makes the call return without work.
            if (objPluginContext.InputParameters.Contains("Target") && objPluginContext.InputParameters["Target"] is Entity)
            {
                try
                {
                    Entity entity = (Entity)objPluginContext.InputParameters["Target"];

                    if (entity.LogicalName != "annotation")
                        return;                    

                    IOrganizationServiceFactory servicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService objService = servicefactory.CreateOrganizationService(objPluginContext.UserId);


                    // Registration is checked on every execution, before the cache is consulted.
                    var objLicenseKeyStatus = SetLicenseKeyStatus(objPluginContext.OrganizationId, objPluginContext.OrganizationName, objService);

                    if (objLicenseKeyStatus.CurrentRegistrationConfirmed == false)
                        return;

                    // Reload when the list is empty or over five minutes old: loaded at minute 0,
                    // a call at minute 4 uses the cache, one at minute 6 reloads. An empty
                    // configuration leaves the list empty, so every call then reloads.
                    if (objAttNotesList.Count.Equals(0) || DateTime.Compare(objCheckDate.AddMinutes(5), DateTime.Now) < 0)
                        GetAttachmentNotesConfiguration(objService);

                    if (entity.Attributes.Contains("objectid"))
                    {                       
                        if (entity.Attributes.Contains("objecttypecode"))
                        {
                            // The note's regarding record type, an entity name.
                            var objtypeCode = (entity.Attributes["objecttypecode"]) as string;

                            if (!string.IsNullOrWhiteSpace(objtypeCode))
                            {
                                // An empty list excludes nothing, so every such note is queued;
                                // with the list {account, contact}, a note on Contact is skipped
                                // and one on incident is queued.
                                if (objAttNotesList.Count == 0)
                                    AssociateAttachment(entity.Id, objService);
                                else
                                {
                                    // Entries are trimmed when loaded and compared ignoring case.
                                    if (!objAttNotesList.Contains(objtypeCode, StringComparer.OrdinalIgnoreCase))
                                        AssociateAttachment(entity.Id, objService);
                                }
                           }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Platform faults are wrapped in the exception type the plugin runtime reports
                    // to the user.
                    throw new InvalidPluginExecutionException("ProcessNoteQueue plugin error:", ex);
                }
                catch (Exception ex)
                {
                    // Other errors become a plain Exception whose message is the original's full
                    // text, stack trace included.
                    throw new Exception(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Creates one queue row per call, named with the note id and given a fixed status option
        /// value.
        /// </summary>
        private void AssociateAttachment(Guid noteId, IOrganizationService objService)
        {
            try
            {             
                Entity objNewProcessAttachmentEntity = new Entity("pa_attachmentnotesqueue");

                objNewProcessAttachmentEntity["pa_name"] = noteId.ToString();
                objNewProcessAttachmentEntity["statuscode"] = new OptionSetValue(253040000);

                Guid processAttachmentId = objService.Create(objNewProcessAttachmentEntity);

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Points LicenseKeyStatus at the PowerAttachment row of the configuration entity, with the
        /// key read from its description field.
        /// </summary>
        private static Registration.LicenseKeyStatus SetLicenseKeyStatus(Guid OrgId, string OrgUniqueName, IOrganizationService objService)
        {
            var objConfigEntityInfo = new Registration.ConfigEntityInfo()
            {
                EntityName = "pa_attachmentnotesconfiguration",
                NameField = "pa_name",
                ValueField = "pa_configurationdescription",
                NameFieldValue = "PowerAttachment"
            };
           
            return new Registration.LicenseKeyStatus(objConfigEntityInfo, "PowerAttachment", OrgId, OrgUniqueName, objService);
        }

        private void GetAttachmentNotesConfiguration(IOrganizationService objService)
        {
            try
            {
                string strConfigurationDescription = string.Empty;
                // Reads only the description of every configuration row except the licence row.
                string strFetchXML = @"<fetch> <entity name='pa_attachmentnotesconfiguration'> <attribute name='pa_configurationdescription' /> <filter> <condition attribute='pa_name' operator='ne' value='PowerAttachment' /> </filter> </entity> </fetch>";
                EntityCollection objConfigurationEntityCollection = objService.RetrieveMultiple(new FetchExpression(strFetchXML));

                // If no rows come back, the previous list is kept unchanged.
                if (objConfigurationEntityCollection != null && objConfigurationEntityCollection.Entities != null && objConfigurationEntityCollection.Entities.Count > 0)
                {
                    objAttNotesList = new List<string>();

                    // The licence row (PowerAttachment) is left out of the fetch; when several
                    // configuration rows exist, only the last row's description is kept.
                    foreach (var configurationRecord in objConfigurationEntityCollection.Entities)
                    {
                        strConfigurationDescription = configurationRecord.Attributes.Contains("pa_configurationdescription") ? configurationRecord.Attributes["pa_configurationdescription"].ToString() : "";
                    }

                    if (!string.IsNullOrWhiteSpace(strConfigurationDescription))
                    {
                        string[] strArr = null;                       
                        // Entries are split on commas and trimmed, so "account, contact" yields
                        // "contact".
                        strArr = strConfigurationDescription.Split(',');
                        objAttNotesList.AddRange(strArr.Select(s => s.Trim()));
                    }
                }

                // The timestamp moves forward after any successful query, even one that returned
                // no rows.
                objCheckDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                throw;
            } 
        }
    }
}
