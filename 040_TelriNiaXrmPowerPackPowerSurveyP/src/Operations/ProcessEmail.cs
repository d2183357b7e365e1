/*
 * A Dataverse plug-in that runs when a letter or an email is created. It adds a survey link to the
 * record's description and gets the survey to a recipient. Each run first checks the licence, then
 * the processed flag, then reads the registration key. Letters then go to PrepareAndProcessEntity,
 * which edits the letter and may send a separate survey email. Emails go to
 * PrepareAndProcessEmail, which creates a tracked survey letter through ProcessEmailSurvey and
 * CreateSurveyLetter and copies the link back into the email. The class has no instance fields:
 * every helper gets its services and values as parameters, and the Target entity is edited in
 * place so the pending create saves the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel.Channels;
using System.ComponentModel;
//custom usings
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class ProcessEmail : IPlugin
    {
        /// <summary>
        /// This is the HTML-escaped form of "&lt;SurveyContainer" and is matched
        /// case-insensitively. AppendSurveyScripttoMessage overwrites its 19 characters with the
        /// survey link. For example, "Hi &amp;lt;SurveyContainer/&amp;gt;" becomes "Hi " plus the
        /// link plus "/&amp;gt;". ProcessEmailSurvey accepts either this marker or "contact=" as
        /// the sign that an email carries a survey.
        /// </summary>
        private const string PRIMARY_CONTAINER = "&lt;SurveyContainer";

        #region Constructor
        public ProcessEmail()
        {
        }
        #endregion
        #region IPlugin Members
        /// <summary>
        /// Entry point called by the platform. Only a create message at stage 20 that has a Target
        /// is handled; every other message, stage or entity returns without doing anything. Within
        /// that path, the steps are ordered so that cheap early exits (licence, processed flag,
        /// registration key) come before any record is looked up or created.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Every custom survey entity and attribute name below is this prefix joined to a
            // suffix, for example "powersurveyplus_formid".
            string strPrefix = "powersurveyplus_";

            string ProcessingErrorMessage = "";
            string strRegarding = "";

            Entity entity = null;

            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));
            // ServicePointManager is static, so this TLS 1.2 choice applies to every later
            // outbound connection in the same application domain, not only to this plug-in.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // This service is created for context.UserId, so every retrieve, create, update and
            // send below runs with the calling user's privileges and can fail on that user's
            // security roles.
            IOrganizationService serviceUser = ((IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(context.UserId);
            ITracingService tracingService =
            (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                
            tracingService.Trace("Called Plugin Start Time:" + DateTime.Now.ToString());

            try
            {
                tracingService.Trace("Caller:" +
                context.CorrelationId.ToString() +
                " Org:" +
                context.OrganizationId.ToString() +
                " Name:" +
                (context.OrganizationName ??
                "Missing Org Name") +
                " Entity:" +
                string.Format("{0}:{1}:{2}", context.MessageName, context.Stage, context.Depth));

                string OrgID = context.OrganizationId.ToString();
                string OrgName = context.OrganizationName;


                // Takes the primary entity name from the grandparent context when one exists,
                // otherwise from the parent. The value is only written to the trace.
                if (context.ParentContext.ParentContext != null)
                {
                    strRegarding = context.ParentContext.ParentContext.PrimaryEntityName;
                }
                else
                {
                    strRegarding = context.ParentContext.PrimaryEntityName;
                }

                tracingService.Trace("Executing plugin for : " + strRegarding + " entity.");

                // Stage 20 is the pre-operation stage. Attributes written into the Target here are
                // saved by the create itself, which is why the helpers change the entity instead
                // of calling Update.
                if (context.Stage == 20)
                {
                    //If Create method is called
                    if (context.MessageName.ToLower() == "create")
                    {
                        if (context.InputParameters.Contains("Target"))
                        {
                            tracingService.Trace("ValidateLicense Start Time:" + DateTime.Now.ToString());

                            // A null result means the licence check threw; it was traced inside
                            // GetLicenseKeyStatus. The create then goes ahead with the record
                            // unchanged.
                            TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus objLicenseKeyStatus = GetLicenseKeyStatus(serviceProvider, tracingService);
                            if (objLicenseKeyStatus == null)
                                return;
                            tracingService.Trace("objLicenseKeyStatus:" + objLicenseKeyStatus.Status);
                            // For a failed, unregistered or expired licence, no survey is added.
                            // The description is replaced with the licence message, and the record
                            // is flagged as processed so it is not handled again.
                            if (objLicenseKeyStatus.Success == false ||
                               (objLicenseKeyStatus.Status == TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.NOTREGISTERED || objLicenseKeyStatus.Status == TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.EXPIRED))
                            {
                                entity = (Entity)context.InputParameters["Target"];
                                ProcessingErrorMessage = GetCustomerRegistrationMessage(entity, objLicenseKeyStatus, serviceUser, tracingService);
                                tracingService.Trace(ProcessingErrorMessage);
                                entity["description"] = ProcessingErrorMessage;
                                entity["powerpackplus_processemail"] = true;
                                tracingService.Trace("Returning from Plugin Start Time:");
                                return;
                            }
                            tracingService.Trace("ValidateLicense End Time:" + DateTime.Now.ToString());

                            entity = (Entity)context.InputParameters["Target"];
                            if (entity == null)
                                return;

                            // Records that this class creates itself (the survey email and the
                            // survey letter) are saved with this flag set to true. If their own
                            // create reaches this plug-in, it stops here instead of processing
                            // them again.
                            if (entity.Contains("powerpackplus_processemail"))
                            {
                                if ((bool)entity.Attributes["powerpackplus_processemail"] == true)
                                {
                                    tracingService.Trace("Returning from plugin as this is already Processed.");
                                    return;
                                }
                            }

                            tracingService.Trace(
                                "entity.LogicalName=" + entity.LogicalName + 
                                ", entity.Id=" + entity.Id.ToString() + " entity.");

                            // An empty registration key ends the run silently.
                            // GetSystemSettingOrgRegistrationKey returns "" both when no config
                            // record exists and when the query fails with a non-SOAP error.
                            string RegId = GetSystemSettingOrgRegistrationKey(serviceUser, tracingService);
                            if (string.IsNullOrEmpty(RegId))
                                return;

                            tracingService.Trace("Start of SWITCH");

                            //Perform specific action related to Specific Entity
                            switch (entity.LogicalName.ToLower())
                            {
                                // Letters are only processed when they have a regarding record.
                                // PrepareAndProcessEntity needs it to find the recipient's name
                                // and email, and it casts that attribute without checking.
                                case "letter":
                                    {
                                        if (entity.Contains("regardingobjectid"))
                                        {
                                            PrepareAndProcessEntity(ref entity, OrgID, OrgName, RegId, strPrefix, tracingService, serviceProvider, serviceUser, context);
                                        }
                                        else
                                        {
                                            tracingService.Trace("No Description");
                                            return;
                                        }
                                        break;
                                    }
                                // Emails need no regarding record at this point.
                                // ProcessEmailSurvey handles a missing one by using an empty
                                // EntityReference.
                                case "email":
                                    {
                                        PrepareAndProcessEmail(ref entity, OrgID, OrgName, RegId, tracingService, serviceProvider, serviceUser, context);

                                        break;
                                    }
                            }

                        }
                    }
                }
                return;
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                // Organization-service faults are traced and swallowed, so the letter or email is
                // still created, just without a survey.
                tracingService.Trace("The application terminated with an error :" + ex.ToString());
                return;
            }
            catch (System.Exception ex)
            {
                // The exception object fills the {0} placeholder. The rethrow below makes the
                // platform cancel the create.
                tracingService.Trace("ProcessEmail Exception:{0} DateTime:" + DateTime.Now.ToString(), ex);

                throw;
            }
            finally
            {
                // Runs on every path, including the early returns, so each call leaves a closing
                // trace entry.
                tracingService.Trace("Plugin Executed Finally...." + DateTime.Now.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Letter path. It finds the survey record, either from powerpackplus_surveyid or from a
        /// "contact=" value in the description matched against each survey's formid. It inserts the
        /// link with the letter's own id as the instance id. Unless delivery information is
        /// switched off, it resolves the recipient, sends a survey email, and records name, email
        /// and delivery status on the letter. The closing assignments run only when no earlier
        /// return was taken. The entity is passed by ref, but only its attributes are changed.
        /// </summary>
        private void PrepareAndProcessEntity(ref Entity entity, string strOrgID, string strOrgName, string strRegID,
            string strPrefix,
            ITracingService tracingService, IServiceProvider serviceProvider, IOrganizationService serviceUser, IPluginExecutionContext context)
        {
            string strSubject = string.Empty;
            string strOrigDescription = string.Empty;
            string strSecureToken = string.Empty;
            string strToken = string.Empty;
            string ParmValue = string.Empty;
            bool Attach_Information = true;
            string EntityId = entity.Id.ToString();

            tracingService.Trace("Testing:" + EntityId);

            try
            {
                // When the delivery status option equals 524080000, the recipient lookup and
                // survey email are skipped. The link is still inserted and the letter is still
                // marked as processed.
                if (entity.Contains("powerpackplus_deliverystatus"))
                {
                    if (entity.Attributes["powerpackplus_deliverystatus"] != null)
                    {
                        if (((OptionSetValue)entity.Attributes["powerpackplus_deliverystatus"]).Value == 524080000)
                        {
                            Attach_Information = false;
                        }
                    }
                }

                if (entity.Contains("description"))
                {
                    if (entity.Attributes["description"] != null)
                    {
                        strOrigDescription = entity.Attributes["description"].ToString();
                    }
                }

                if (entity.Contains("subject"))
                {
                    if (entity.Attributes["subject"] != null)
                    {
                        strSubject = entity.Attributes["subject"].ToString();
                    }
                }

                // Execute only sends letters that contain regardingobjectid, so this cast has a
                // value to read. It is used for the recipient lookup, the email's regarding and
                // the "to" party.
                EntityReference regarding = (EntityReference)entity.Attributes["regardingobjectid"];
                string email = "";
                string strLinkText = "";

                if (strRegID == "" || email == "")
                    strSecureToken = "";

                // The token starts as the registration key, a CRLF and the email part.
                // AppendSurveyScripttoMessage then appends "&powersurveyplus=" and the encoded
                // identifiers, and the result is saved on the letter as
                // powerpackplus_submittedsecuretoken.
                strToken = strRegID + "\r\n" + email;

                tracingService.Trace("fetched strOrigDescription..." + strOrigDescription); 

                EntityReference er = null;

                // An explicit survey lookup on the letter takes priority over any "contact=" text
                // in the description.
                if (entity.Contains("powerpackplus_surveyid"))
                {
                    tracingService.Trace("Entity contains survey reference.");
                    er = (EntityReference)entity.Attributes["powerpackplus_surveyid"];
                    tracingService.Trace("er.Id=" + er.Id.ToString());
                }
                else
                {
                    // The check for "contact" is a case-insensitive substring test, so any
                    // description containing the word gets here. It only yields a survey if a
                    // form's formid equals the parsed parameter, also compared case-insensitively.
                    if (strOrigDescription.ToLower().Contains("contact"))
                    {
                        tracingService.Trace("Description contains contact.");

                        TelriNia.Xrm.Common.Utility.GetParm(ref strOrigDescription, "contact=", "", false, out ParmValue);

                        // All survey records are fetched and filtered in memory. The loop breaks
                        // on the first match, so if formids are duplicated, the first record in
                        // the fetch's ordering wins.
                        EntityCollection forms = GetPowerSurveySantaForm(strPrefix, serviceUser, tracingService);
                        foreach (var form in forms.Entities)
                        {
                            if (form.Contains(strPrefix + "formid"))
                            {
                                if (form.Attributes[strPrefix + "formid"].ToString().ToLower() == ParmValue.ToLower())
                                {
                                    er = new EntityReference(strPrefix + "contact_email", form.Id);
                                    break;
                                }
                            }
                        }

                    }
                    else
                    {
                        return;
                    }
                }

                // Without a survey, the letter is saved exactly as submitted: no link and no
                // processed flag.
                if (er == null)
                    return;

                string strFormId = "";
                string strSurveyRecordId = "";
                strSurveyRecordId = er.Id.ToString();

                if (string.IsNullOrEmpty(strFormId))
                {
                    ColumnSet rt = new ColumnSet();
                    rt.AllColumns = true;
                    // strFormId starts empty, so this retrieve runs on every path that reaches it.
                    // It reads formid and reportid from the chosen survey record.
                    Entity formRecord = serviceUser.Retrieve("powersurveyplus_contact_email", new Guid(strSurveyRecordId), rt);
                    if (formRecord != null && formRecord.Contains(strPrefix + "formid"))
                        strFormId = formRecord.Attributes[strPrefix + "formid"].ToString();

                    // The link text is reportid when that column is present, otherwise the formid.
                    // An empty link text becomes "Survey" inside AppendSurveyScripttoMessage.
                    if (formRecord != null && formRecord.Contains(strPrefix + "reportid"))
                        strLinkText = formRecord.Attributes[strPrefix + "reportid"].ToString();
                    else
                        strLinkText = strFormId;

                }

                // The letter's id is the instance id encoded into the link, which ties each survey
                // response back to this letter.
                strOrigDescription = AppendSurveyScripttoMessage(strOrigDescription, ref strToken, EntityId, true, ParmValue, strSecureToken, strLinkText, strFormId, strOrgID, strOrgName, er, serviceUser, context, tracingService);

                tracingService.Trace("strUrl=" + strOrigDescription);

                string strRecipientName = "";
                string strRecipientEmail = "";

                // The recipient is taken from the letter's own recipient fields first. The
                // email-mapping lookup on the regarding record is only tried when both fields are
                // empty.
                if (Attach_Information)
                {
                    if (entity.Contains("powerpackplus_recipientname"))
                    {
                        if (entity.Attributes["powerpackplus_recipientname"] != null)
                        {
                            strRecipientName = entity.Attributes["powerpackplus_recipientname"].ToString();
                        }
                    }

                    if (entity.Contains("powerpackplus_recipientemail"))
                    {
                        if (entity.Attributes["powerpackplus_recipientemail"] != null)
                        {
                            strRecipientEmail = entity.Attributes["powerpackplus_recipientemail"].ToString();
                        }
                    }

                    if (string.IsNullOrEmpty(strRecipientName) && string.IsNullOrEmpty(strRecipientEmail))
                        GetEmailAddress(regarding, serviceUser, ref strRecipientName, ref strRecipientEmail, tracingService);

                    // If neither a name nor an email could be found, the method returns before the
                    // processed flag and the new description are set, so the letter is saved
                    // without the link.
                    if (string.IsNullOrEmpty(strRecipientName) && string.IsNullOrEmpty(strRecipientEmail))
                        return;

                    tracingService.Trace("Recipient name:" + strRecipientName);
                    tracingService.Trace("Recipient email:" + strRecipientEmail);

                    // Sending needs both a name and an email. With only one of them, the else
                    // branch replaces the description with an error text and returns without
                    // setting the processed flag.
                    if (!string.IsNullOrEmpty(strRecipientName) && !string.IsNullOrEmpty(strRecipientEmail))
                    {
                        SendSurveyEmail(serviceUser, strRecipientEmail, regarding, strOrigDescription, strSubject, context.UserId, er, tracingService);
                        entity["powerpackplus_recipientname"] = strRecipientName;
                        entity["powerpackplus_recipientemail"] = strRecipientEmail;
                        // 524080001 is the same option value CreateSurveyLetter writes on the
                        // letters it creates, after the survey email has been sent.
                        entity["powerpackplus_deliverystatus"] = new OptionSetValue(524080001);
                        // The survey lookup is stored only when the letter did not already have
                        // one, so a survey found through "contact=" becomes an explicit reference
                        // on the saved letter.
                        if (!entity.Contains("powerpackplus_surveyid"))
                            entity.Attributes["powerpackplus_surveyid"] = er;
                    }
                    else
                    {
                        tracingService.Trace("No email address could be found for " + regarding.LogicalName + ".");
                        entity["description"] = "No email address could be found for " + regarding.LogicalName + ".";
                        return;
                    }
                }

                Entity partyObject = new Entity("activityparty");
                // A "to" party is added only when the letter has none and the regarding record is
                // a contact, account, lead or system user. Other regarding types are left without
                // a "to" list.
                if (entity.GetAttributeValue<EntityCollection>("to") == null)
                {
                    if (regarding.LogicalName == "contact" || regarding.LogicalName == "account" || regarding.LogicalName == "lead" || regarding.LogicalName == "systemuser")
                    {
                        tracingService.Trace("Adding recipient party: " + regarding.LogicalName.ToString());
                        partyObject.Attributes["partyid"] = regarding;
                        EntityCollection toCollection = new EntityCollection();
                        toCollection.Entities.Add(partyObject);
                        entity["to"] = toCollection;
                    }
                }

                // Setting the processed flag makes later creates or reprocessing of this letter
                // stop at the check in Execute.
                entity["powerpackplus_processemail"] = true;
                entity["description"] = strOrigDescription;
                entity["powerpackplus_modifiedon"] = DateTime.UtcNow;
                entity["powerpackplus_submittedsecuretoken"] = strToken;
            }
            catch (Exception e)
            {
                tracingService.Trace("ProcessEmail Exception:" + e.ToString());
                
                throw;
            }
        }

        /// <summary>
        /// Email path. It reads the description, lets ProcessEmailSurvey create the survey letter
        /// and build the linked text, and writes that text back when there is any. The processed
        /// flag is set even when no survey was found, so the email is not handled again.
        /// </summary>
        private void PrepareAndProcessEmail(ref Entity entity, string strOrgID, string strOrgName, string strRegID,
            ITracingService tracingService, IServiceProvider serviceProvider, IOrganizationService serviceUser, IPluginExecutionContext context)
        {
            try
            {
                tracingService.Trace("Email processing started.");
                tracingService.Trace("fetched strOrigDescription ...");

                string strOrigDesc = string.Empty;

                if (entity.Contains("description"))
                {
                    if (entity.Attributes["description"] != null)
                    {
                        strOrigDesc = entity.Attributes["description"].ToString();
                    }
                }

                string strUrl = ProcessEmailSurvey(entity, tracingService, serviceUser, strOrgID, strOrigDesc, strOrgName, context.UserId, strRegID, context);

                tracingService.Trace("strUrl=" + strUrl);

                // An empty result means no survey applied, and the original description is kept. A
                // non-empty result is either the description with the link or, when no letter
                // could be created, the "No email address could be found" error text.
                if (!string.IsNullOrEmpty(strUrl))
                {
                    entity["description"] = strUrl;
                }

                entity["powerpackplus_processemail"] = true;
            }
            catch (Exception e)
            {
                tracingService.Trace("ProcessEmail Exception:" + e.ToString());

                throw;
            }
        }

        /// <summary>
        /// If the record has a survey whose survey record has a campaign, it creates a campaign
        /// response for the record's regarding party. The originating activity is this record and
        /// the owner is this record's owner. Records without a survey or campaign are skipped
        /// silently.
        /// </summary>
        private void ProcessCampaignResponse(Entity entity, ITracingService tracingService, IOrganizationService service)
        {
            try
            {
                if (entity != null)
                {
                    tracingService.Trace("Processing campaign response.");
                    if (entity.Contains("powerpackplus_surveyid"))
                    {
                        if (entity.Attributes["powerpackplus_surveyid"] != null)
                        {
                            EntityReference survey = (EntityReference)entity.Attributes["powerpackplus_surveyid"];
                            EntityReference regarding = (EntityReference)entity.Attributes["regardingobjectid"];
                            string subject = entity.Contains("subject") ? entity.Attributes["subject"].ToString() : "";
                            ColumnSet rt = new ColumnSet();
                            rt.AllColumns = true;
                            // Retrieve throws when the survey record no longer exists. The catch
                            // below traces and rethrows that.
                            Entity surveyRecord = service.Retrieve("powersurveyplus_contact_email", survey.Id, rt);
                            if (surveyRecord.Contains("powersurveyplus_campaignid"))
                            {
                                if (surveyRecord.Attributes["powersurveyplus_campaignid"] != null)
                                {
                                    EntityReference originatingActivity = new EntityReference();
                                    originatingActivity.Id = entity.Id;
                                    originatingActivity.LogicalName = entity.LogicalName;
                                    EntityReference campaign = (EntityReference)surveyRecord["powersurveyplus_campaignid"];
                                    tracingService.Trace("Campaign:" + campaign.Id.ToString() + " - " + campaign.LogicalName);
                                    // GenerateCampaignResponse does nothing unless the regarding
                                    // record is a lead, contact or account.
                                    GenerateCampaignResponse(service, tracingService, campaign, regarding, subject, (EntityReference)entity["ownerid"], originatingActivity);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                tracingService.Trace("ProcessCampaignResponse Exception:" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds the survey link and places it in the message. The identifiers are appended to
        /// strHashToken, which is passed by ref so the caller can store the same token on its
        /// record. Placement order: at the position GetParm returns for "contact=", else in place
        /// of PRIMARY_CONTAINER, else appended after a fixed sentence. strSecureToken, strFormID
        /// and Attach_Information do not affect the result.
        /// </summary>
        private string AppendSurveyScripttoMessage(string strMsg, ref string strHashToken,
           string strInstanceID, bool Attach_Information, string strParmValue, string strSecureToken,
           string strName, string strFormID, string strOrgID, string strOrgName, EntityReference EntRef,
           IOrganizationService service, IPluginExecutionContext context, ITracingService tracingService)
        {
            int ItemPos = 0;
            string strQueryString = "";
            string strURL = "";

            try
            {
                // Link text falls back to "Survey" when callers pass null or "".
                // ProcessEmailSurvey passes a null er.Name when the survey was found through
                // formid and has no report id.
                if (string.IsNullOrEmpty(strName))
                {
                    strName = "Survey";
                }

                // Example: organization id G1, organization name Org1, survey id S1 and instance
                // id L1 give "OrgId=G1|OrgName=Org1|RecordId=S1|InstanceId=L1|". RecordId is the
                // survey record, while InstanceId is the letter that carries the link.
                string ToHash = "OrgId=" + context.OrganizationId + "|OrgName=" + context.OrganizationName + "|RecordId=" + EntRef.Id.ToString() + "|InstanceId=" + strInstanceID + "|";

                byte[] encode = System.Text.Encoding.UTF8.GetBytes(ToHash);

                // The text is only Base64-encoded, not hashed, and then escaped with
                // Uri.EscapeDataString so that '+', '/' and '=' survive inside a query string.
                strHashToken = strHashToken + "&powersurveyplus=" +
                System.Uri.EscapeDataString(Convert.ToBase64String(encode));

                strURL = "showOfflinePowerPackPlusAjax";
                strQueryString = strHashToken;
                // The link is the fixed prefix, then the full token (registration key, CRLF and
                // the powersurveyplus segment), then the closing of the anchor and the link text.
                strURL = strURL + strQueryString + "\">" + strName + "</a>";

                string parm = "";
                // Called with true, GetParm reports a position for "contact=" in strMsg and may
                // change strMsg through the ref. A result of 0 or less falls through to the
                // container marker.
                ItemPos = TelriNia.Xrm.Common.Utility.GetParm(ref strMsg,
                    "contact=", "", true, out parm);
                if (ItemPos > 0)
                {
                    strMsg = strMsg.Insert(ItemPos, strURL);
                }
                else if (strMsg.IndexOf(PRIMARY_CONTAINER, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // The marker is removed and the link inserted at the same index, so the text
                    // around it keeps its order.
                    ItemPos = strMsg.IndexOf(PRIMARY_CONTAINER, StringComparison.OrdinalIgnoreCase);
                    strMsg = strMsg.Remove(ItemPos, PRIMARY_CONTAINER.Length).Insert(ItemPos, strURL);
                }
                else
                {
                    // With neither "contact=" nor the marker, the link goes at the end of the
                    // message after a fixed sentence.
                    strMsg = strMsg + "For more details, fill in the survey attached." + strURL;
                }
            }
            catch (Exception e)
            {
                tracingService.Trace("AppendSurveyScripttoMessage Exception:" + e.ToString());
                throw;
            }

            return strMsg;
        }

        /// <summary>
        /// Creates an email from the calling user to the recipient, then sends it right away
        /// through SendEmailRequest. Any failure is traced and rethrown, which cancels the letter's
        /// create in Execute.
        /// </summary>
        private void SendSurveyEmail(IOrganizationService service, string strEmailAddress, EntityReference recipient, string strDescription,
            string strSubject, Guid userId, EntityReference survey, ITracingService tracingService)
        {
            try
            {
                Entity email = new Entity("email");
                EntityReference sender = new EntityReference("systemuser", userId);

                Entity fromParty = new Entity("activityparty");
                fromParty.Attributes["partyid"] = sender;
                EntityCollection fromCollection = new EntityCollection();
                fromCollection.Entities.Add(fromParty);
                email.Attributes["from"] = fromCollection;

                Entity toParty = new Entity("activityparty");
                // For these four entity types the party points at the record itself, so the
                // platform resolves the address. For any other type, the party uses the plain
                // address found through the email mapping.
                if (recipient.LogicalName == "contact" || recipient.LogicalName == "account" || recipient.LogicalName == "lead" || recipient.LogicalName == "systemuser")
                {
                    toParty.Attributes["partyid"] = recipient;
                }
                else
                {
                    toParty.Attributes["addressused"] = strEmailAddress;
                }
                EntityCollection toCollection = new EntityCollection();
                toCollection.Entities.Add(toParty);
                email.Attributes["to"] = toCollection;

                email.Attributes["description"] = strDescription;
                // The email's regarding is the letter's regarding record, not the letter. It is
                // linked to the survey through powersurveyplus_contact_email.
                email.Attributes["regardingobjectid"] = recipient;
                if (!string.IsNullOrEmpty(strSubject))
                {
                    email.Attributes["subject"] = strSubject;
                }
                email.Attributes["powersurveyplus_contact_email"] = survey;
                // The flag stops this plug-in from treating the generated email as a new survey
                // email when its create passes through Execute.
                email["powerpackplus_processemail"] = true;

                Guid emailId = service.Create(email);

                // IssueSend true asks the platform to actually send the message. An empty
                // TrackingToken sends it without a tracking token.
                SendEmailRequest sendRequest = new SendEmailRequest();
                sendRequest.EmailId = emailId;
                sendRequest.TrackingToken = string.Empty;
                sendRequest.IssueSend = true;
                service.Execute(sendRequest);
            }
            catch (Exception e)
            {
                tracingService.Trace("SendSurveyEmail Exception:" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Finds the survey for an email, either from its powersurveyplus_contact_email lookup or
        /// from a "contact=" value matched against formid. It creates a survey letter for the
        /// recipient and returns the email text with a link that carries the letter's id. It
        /// returns "" when no survey applies, and the error text from CreateSurveyLetter when no
        /// letter could be created.
        /// </summary>
        private string ProcessEmailSurvey(Entity entity, ITracingService tracingService, IOrganizationService serviceUser, string strOrgID,
            string strMsg, string strOrgName, Guid userId, string strRegID, IPluginExecutionContext context)
        {
            try
            {
                string strPrefix = "powersurveyplus_";
                string strToken = "";
                string strPartyNames = "";
                string strPartyTypes = "";
                string ParmValue = "";
                string strSubject = "";
                string strOPerations = "";
                string strPartyIds = "";
                string LetterId = "";
                EntityReference regarding = new EntityReference();
                EntityReference party = new EntityReference();
                string type = "";

                tracingService.Trace("In ProcessEmailSurvey:" + strMsg);

                // Quick exit when the description has no "contact" (case-insensitive) and there is
                // no survey lookup. The else branch below repeats the first test for emails
                // without a lookup.
                if (!strMsg.ToLower().Contains("contact") && !entity.Contains("powersurveyplus_contact_email"))
                {
                    tracingService.Trace("No contact or survey reference, returning.");
                    return "";
                }

                if (entity.Contains("subject"))
                {
                    if (entity.Attributes["subject"] != null)
                    {
                        strSubject = entity.Attributes["subject"].ToString();
                    }
                }

                // Without a regarding record, an empty EntityReference is used. CreateSurveyLetter
                // then compares its null LogicalName and stores it as the letter's regarding.
                if (entity.Contains("regardingobjectid"))
                {
                    regarding = (EntityReference)entity.Attributes["regardingobjectid"];
                }

                tracingService.Trace("For each from email.");
                // An email without a "to" list has no recipients.
                EntityCollection recipients = entity.GetAttributeValue<EntityCollection>("to") ?? new EntityCollection();
                if (recipients.TotalRecordCount > 1)
                {
                    strOPerations = "Error! ";
                }
                else
                {
                    // Each party in "to" with a partyid adds its type, name and id, each followed
                    // by ';'. For one contact this gives strPartyTypes "contact;". party ends up
                    // as the last such party, and CreateSurveyLetter uses it as the recipient
                    // fallback.
                    foreach (var item in recipients.Entities)
                    {
                        if (item.Contains("partyid"))
                        {
                            if (((EntityReference)item.Attributes["partyid"]).LogicalName.ToLower() != "contact" &&
                                ((EntityReference)item.Attributes["partyid"]).LogicalName.ToLower() != "account" &&
                                ((EntityReference)item.Attributes["partyid"]).LogicalName.ToLower() != "lead" &&
                                ((EntityReference)item.Attributes["partyid"]).LogicalName.ToLower() != "systemuser")
                            {
                                strOPerations = "";
                            }

                            party = (EntityReference)item.Attributes["partyid"];

                            strPartyTypes = strPartyTypes + ((EntityReference)item.Attributes["partyid"]).LogicalName + ";";
                            strPartyNames = strPartyNames + ((EntityReference)item.Attributes["partyid"]).Name + ";";
                            strPartyIds = strPartyIds + ((EntityReference)item.Attributes["partyid"]).Id.ToString() + ";";
                        }
                    }
                }

                if (strRegID == "" || type == "")
                    strOPerations = "";

                // The token is the registration key, a CRLF and type. AppendSurveyScripttoMessage
                // appends the encoded segment, and the result is saved on the survey letter.
                strToken = strRegID + "\r\n" + type;

                tracingService.Trace("strMsg=" + System.Environment.NewLine + strMsg);

                EntityReference er = null;
                Entity surveyRecord = null;

                // An explicit survey lookup on the email is used as is, and its full record is
                // retrieved for the report id. The "contact=" text is not parsed in this case, so
                // ParmValue stays "".
                if (entity.Contains("powersurveyplus_contact_email"))
                {
                    er = (EntityReference)entity.Attributes["powersurveyplus_contact_email"];
                    ColumnSet rt = new ColumnSet();
                    rt.AllColumns = true;
                    surveyRecord = serviceUser.Retrieve("powersurveyplus_contact_email", er.Id, rt);
                }
                else
                {
                    if (!strMsg.ToLower().Contains("contact"))
                    {
                        return "";
                    }

                    // With no lookup, the email must contain either PRIMARY_CONTAINER anywhere or
                    // "contact=" (both case-insensitive). Otherwise no survey is attached.
                    if (!(strMsg.IndexOf(PRIMARY_CONTAINER, StringComparison.OrdinalIgnoreCase) >= 0 || strMsg.ToLower().Contains("contact=")))
                    {
                        return "";
                    }

                    TelriNia.Xrm.Common.Utility.GetParm(ref strMsg, "contact=", "", false, out ParmValue);
                    tracingService.Trace("Contact got:" + ParmValue);

                    // All survey records are scanned in memory. The first one whose formid matches
                    // ParmValue case-insensitively becomes both the record for report id and the
                    // reference.
                    EntityCollection forms = GetPowerSurveySantaForm(strPrefix, serviceUser, tracingService);
                    tracingService.Trace("GetPowerSurveySantaForm:" + forms.Entities.Count.ToString());
                    foreach (var form in forms.Entities)
                    {
                        if (form.Contains(strPrefix + "formid"))
                        {
                            if (form.Attributes[strPrefix + "formid"].ToString().ToLower() == ParmValue.ToLower())
                            {
                                surveyRecord = form;
                                er = new EntityReference(strPrefix + "contact_email", form.Id);
                                break;
                            }
                        }
                    }
                }

                // No matching survey means "" is returned, and PrepareAndProcessEmail keeps the
                // original description.
                if (er == null)
                    return "";

                tracingService.Trace("Getting Subject Name " + er.Name);
                string strName = er.Name;
                string strSurveyRecordId = "";
                strSurveyRecordId = er.Id.ToString();
                // Link text is the survey reference's Name, replaced by reportid when that column
                // is present and not empty.
                string strLinkText = strName;

                if (surveyRecord != null)
                {
                    if (surveyRecord.Contains(strPrefix + "reportid"))
                    {
                        strLinkText = surveyRecord.Attributes[strPrefix + "reportid"].ToString() == "" ? strName : surveyRecord.Attributes[strPrefix + "reportid"].ToString();
                    }
                }

                tracingService.Trace("Done getting SantaFormId ...=" + strLinkText);
                tracingService.Trace("Description:" + strMsg);

                string strError = string.Empty;
                tracingService.Trace("Creating survey letter...");
                // The letter is created before the link is built because its id becomes the
                // instance id encoded in the link. On failure, strError receives the message and
                // "" comes back.
                LetterId = CreateSurveyLetter(entity, strPartyIds, strSurveyRecordId, strPartyTypes, strPrefix, serviceUser, ParmValue, regarding, strMsg, strSubject, er, party, ref strError, userId, tracingService);
                tracingService.Trace("Survey letter created.");

                if (!string.IsNullOrEmpty(LetterId))
                {
                    tracingService.Trace("Appending survey link.");
                    tracingService.Trace("Letter Id present:" + (!string.IsNullOrEmpty(LetterId)).ToString());

                    // The letter id, not the email id, is the instance id. Responses to the link
                    // are therefore tied to the survey letter.
                    strMsg = AppendSurveyScripttoMessage(strMsg, ref strToken, LetterId, true, ParmValue, strOPerations, strLinkText, strName, strOrgID, strOrgName, er, serviceUser, context, tracingService);

                    tracingService.Trace("Letter Id=" + LetterId);
                    tracingService.Trace("strUrl=" + strMsg);

                    // The letter was created with the text without a link, so it is updated here
                    // with the linked text and the final token. The email's own description is set
                    // later by PrepareAndProcessEmail.
                    if (entity.LogicalName == "email")
                    {
                        Entity letter = new Entity("letter");
                        letter["activityid"] = new Guid(LetterId);
                        letter["description"] = strMsg;
                        letter["powerpackplus_submittedsecuretoken"] = strToken;
                        serviceUser.Update(letter);
                    }
                }
                else
                {
                    // When no letter was created, the error text replaces the message.
                    // PrepareAndProcessEmail writes it into the email's description, since it is
                    // not empty.
                    strMsg = strError;
                }

                return strMsg;
            }
            catch (System.Web.Services.Protocols.SoapException err)
            {
                tracingService.Trace("ProcessEmailSurvey SoapException:" + err.ToString());
                throw;
            }
            catch (Exception err)
            {
                tracingService.Trace("ProcessEmailSurvey Exception:" + err.ToString());
                throw;
            }
        }

        /// <summary>
        /// Creates a survey letter tied to the survey, copying the email's description, subject and
        /// "to" list. It returns the new letter id as text, or "" with strError set when the
        /// recipient has no name or email. The letter is flagged as processed and given delivery
        /// status 524080001, so Execute skips it when its create passes through.
        /// </summary>
        private string CreateSurveyLetter(Entity entity, string strPartyIds, string strSurveyRecordId, string strPartyTypes, string strPrefix,
            IOrganizationService service, string strParmValue, EntityReference regarding, string strDescription, string strSubject,
            EntityReference survey, EntityReference party, ref string strError, Guid userId, ITracingService tracingService)
        {
            try
            {
                Entity letter = new Entity("letter");
                letter["powerpackplus_surveyid"] = survey;

                // For an opportunity or incident email sent to a contact, account or lead, the
                // letter is about that party instead of the opportunity or incident. The same
                // choice decides which record the recipient's name and email are read from.
                bool usePartyAsRecipient =
                    (regarding.LogicalName == "opportunity" || regarding.LogicalName == "incident") &&
                    (party.LogicalName.ToLower() == "contact" || party.LogicalName.ToLower() == "account" || party.LogicalName.ToLower() == "lead");

                if (usePartyAsRecipient)
                {
                    letter["regardingobjectid"] = party;
                }
                else
                {
                    letter["regardingobjectid"] = regarding;
                }

                letter["powerpackplus_modifiedon"] = DateTime.UtcNow;
                letter["description"] = strDescription;
                if (!string.IsNullOrEmpty(strSubject))
                {
                    letter["subject"] = strSubject;
                }

                string strRecipientName = "";
                string strRecipientEmail = "";

                if (usePartyAsRecipient)
                {
                    GetEmailAddress(party, service, ref strRecipientName, ref strRecipientEmail, tracingService);
                }
                else
                {
                    GetEmailAddress(regarding, service, ref strRecipientName, ref strRecipientEmail, tracingService);
                }

                // The email party is tried as a fallback whenever the first lookup gives no name
                // or no email. Both values must be non-empty, otherwise no letter is created.
                if (string.IsNullOrEmpty(strRecipientName) || string.IsNullOrEmpty(strRecipientEmail))
                {
                    GetEmailAddress(party, service, ref strRecipientName, ref strRecipientEmail, tracingService);
                    if (string.IsNullOrEmpty(strRecipientName) || string.IsNullOrEmpty(strRecipientEmail))
                    {
                        strError = "No email address could be found for " + party.LogicalName + ".";
                        return "";
                    }
                }

                // The letter reuses the email's "to" collection, which is null when the email has
                // no recipients.
                letter["to"] = entity.GetAttributeValue<EntityCollection>("to");
                letter["powerpackplus_recipientname"] = strRecipientName;
                letter["powerpackplus_recipientemail"] = strRecipientEmail;
                letter["powerpackplus_processemail"] = true;
                letter["powerpackplus_deliverystatus"] = new OptionSetValue(524080001);

                // Create returns the id of the new letter. The platform also runs this plug-in for
                // that create, and the processed flag makes it stop early there.
                Guid letterId = service.Create(letter);
                if (string.IsNullOrEmpty(letterId.ToString()))
                {
                    return "";
                }
                return letterId.ToString();
            }
            catch (System.Web.Services.Protocols.SoapException err)
            {
                tracingService.Trace("CreateSurveyLetter SoapException:" + err.ToString());
                throw;
            }
            catch (Exception err)
            {
                tracingService.Trace("CreateSurveyLetter Exception:" + err.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads a record's display name and email through a mapping row in
        /// powerpackplus_emailmapping whose powerpackplus_entityname equals the record's logical
        /// name. The mapping names the name and email columns to read. The ref values change only
        /// when the record has those columns, so callers keep their earlier values otherwise. With
        /// no mapping row, both are left unchanged.
        /// </summary>
        private void GetEmailAddress(EntityReference record, IOrganizationService service, ref string strName, ref string strEmail, ITracingService tracingService)
        {
            try
            {
                ConditionExpression condition = new ConditionExpression();
                condition.AttributeName = "powerpackplus_entityname";
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(record.LogicalName);

                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(condition);

                QueryExpression query = new QueryExpression("powerpackplus_emailmapping");
                query.ColumnSet.AddColumns(new string[] { "powerpackplus_entityname", "powerpackplus_namefield", "powerpackplus_emailfield" });
                query.Criteria.AddFilter(filter);

                EntityCollection mappings = service.RetrieveMultiple(query);

                if (mappings == null || mappings.Entities == null || mappings.Entities.Count == 0)
                {
                    return;
                }

                // When several mappings exist for one entity, only the first returned row is used.
                Entity mapping = mappings.Entities.ElementAt(0);
                string nameField = mapping.Attributes["powerpackplus_namefield"].ToString();
                string emailField = mapping.Attributes["powerpackplus_emailfield"].ToString();

                // A mapping without a name field is treated as an error. The exception is traced
                // and rethrown by the catch below, which cancels the create in Execute.
                if (string.IsNullOrEmpty(nameField))
                {
                    throw new Exception("No email mapping found for entity " + record.LogicalName);
                }

                ColumnSet columns = new ColumnSet(new string[] { nameField, emailField });
                // Only the two mapped columns are retrieved. Retrieve throws if the record no
                // longer exists.
                Entity result = service.Retrieve(record.LogicalName, record.Id, columns);
                if (result != null)
                {
                    if (result.Contains(nameField))
                    {
                        strName = result.Attributes[nameField].ToString();
                    }
                    if (result.Contains(emailField))
                    {
                        strEmail = result.Attributes[emailField].ToString();
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException err)
            {
                tracingService.Trace("GetEmailAddress SoapException:" + err.ToString());
                throw;
            }
            catch (Exception err)
            {
                tracingService.Trace("GetEmailAddress Exception:" + err.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks the licence using the config record named "RegSetting" in
        /// powersurveyplus_powersurveypluscfg, with the key in cr045_powerpackkey. Any exception is
        /// traced and swallowed, and null is returned; Execute then returns without changing the
        /// record.
        /// </summary>
        private TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus GetLicenseKeyStatus(IServiceProvider serviceProvider, ITracingService tracingService)
        {
            const string PRODUCT_KEY = "PRODUCT-KEY-PLACEHOLDER";

            TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus licenseKeyStatus = null;
            try
            {
                TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo configInfo = new TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo();
                configInfo.EntityName = "powersurveyplus_powersurveypluscfg";
                configInfo.NameField = "powersurveyplus_description";
                configInfo.ValueField = "cr045_powerpackkey";
                configInfo.NameFieldValue = "RegSetting";

                // ConfirmRegistration runs before the status object is built. The status that
                // Execute checks comes from the constructor call that follows.
                TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(configInfo, PRODUCT_KEY, serviceProvider);
                licenseKeyStatus = new TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus(configInfo, PRODUCT_KEY, serviceProvider);
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so licensing errors never block the create of a
                // letter or email.
                tracingService.Trace("GetLicenseKeyStatus Exception:" + e.ToString());
            }
            return licenseKeyStatus;
        }

        /// <summary>
        /// Builds the text that replaces the description when the licence check fails. It starts
        /// from the current description and adds the status message and error message on new lines.
        /// An unregistered licence also gets the instructions for finding the registration URL. A
        /// null entity gives "".
        /// </summary>
        private string GetCustomerRegistrationMessage(Entity entity, TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus licenseKeyStatus,
                                                      IOrganizationService service, ITracingService tracingService)
        {
            string processingErrorMsg = "";
            try
            {
                if (entity != null)
                {
                    if (entity.Contains("description"))
                    {
                        processingErrorMsg = entity.Attributes["description"].ToString();
                    }

                    if (!licenseKeyStatus.Success)
                    {
                        processingErrorMsg = processingErrorMsg + System.Environment.NewLine + licenseKeyStatus.StatusMessage + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
                    }
                    else if (licenseKeyStatus.Status == TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.NOTREGISTERED)
                    {
                        string msg = "To browse to Online registration page for purchasing PowerPack Plus, please navigate to your Settings->Configuration->Settings-> PowerPack Plus registration Key and copy the value of the field Registration URL.";
                        processingErrorMsg = processingErrorMsg + System.Environment.NewLine + licenseKeyStatus.StatusMessage + msg + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
                    }                                                                                        
                    else if (licenseKeyStatus.Status == TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.EXPIRED)
                    {
                        processingErrorMsg = processingErrorMsg + System.Environment.NewLine + licenseKeyStatus.StatusMessage + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
                    }                                   
                }
            }
            catch (Exception e)
            {
                tracingService.Trace("GetCustomerRegistrationMessage:"+e.ToString());
                throw;
            }
            return processingErrorMsg;
        }
        /// <summary>
        /// Reads the registration key from the same config record the licence check uses:
        /// powersurveyplus_description equal to "RegSetting". It returns the first match in
        /// ascending key order, or "" when there is none. SOAP errors are rethrown; other errors
        /// are traced and give "", which stops Execute.
        /// </summary>
        private string GetSystemSettingOrgRegistrationKey(IOrganizationService service, ITracingService tracingService)
        {
            try
            {
                string strRegFetch = "<fetch mapping=\"logical\" version=\"1.0\" output-format=\"xml-platform\"><entity name=\"powersurveyplus_powersurveypluscfg\"><attribute name=\"powersurveyplus_powersurveypluscfgid\" /><attribute name=\"cr045_powerpackkey\" /><attribute name=\"powersurveyplus_description\" /><filter type=\"and\"><condition attribute=\"powersurveyplus_description\" value=\"RegSetting\" operator=\"eq\" /></filter><order attribute=\"cr045_powerpackkey\" descending=\"false\" /></entity></fetch>";
            
                EntityCollection collRegKey = service.RetrieveMultiple(new FetchExpression(strRegFetch));
                if (collRegKey.Entities.Count > 0)
                {
                    return collRegKey.Entities[0].Attributes["cr045_powerpackkey"].ToString();
                }
            }
            catch (System.Web.Services.Protocols.SoapException err)
            {
                tracingService.Trace("GetSystemSettingOrgRegistrationKey SoapException:" + err.ToString());
                throw;
            }
            catch (Exception err)
            {
                tracingService.Trace("GetSystemSettingOrgRegistrationKey Exception:" + err.ToString());
            }
             return "";
        }
        
        /// <summary>
        /// Fetches every survey record with its id, formid, reportid and name columns, ordered by
        /// name, without a filter. Callers match formid in memory, so the ordering decides which
        /// record wins when formids repeat.
        /// </summary>
        private EntityCollection GetPowerSurveySantaForm(string strPrefix, IOrganizationService service, ITracingService tracingService)
        {
            try
            {
                string strFetchId = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\"><entity name=\"" + strPrefix + "contact_email\"><attribute name=\"" + strPrefix + "contact_emailid\" /><attribute name=\"" + strPrefix + "formid\" /><attribute name=\"" + strPrefix + "reportid\" /><attribute name=\"" + strPrefix + "contact_email\" /><order attribute=\"" + strPrefix + "contact_email\" descending=\"false\" /></entity></fetch>";

                return service.RetrieveMultiple(new FetchExpression(strFetchId));
            }
            catch (System.Web.Services.Protocols.SoapException err)
            {
                tracingService.Trace("GetPowerSurveySantaForm SoapException:" + err.ToString());
                throw;
            }
            catch (Exception err)
            {
                tracingService.Trace("GetPowerSurveySantaForm Exception:" + err.ToString());
                throw;
            }
        }

        /// <summary>
        /// Looks up the user's timezonecode in usersettings, then that code's standardname in
        /// timezonedefinition. It returns "" when either lookup finds nothing. The code starts at
        /// -1, so a missing setting skips the second query. Exceptions are traced and rethrown.
        /// </summary>
        private string GetUserTimeZoneName(IOrganizationService service, Guid userId, ITracingService tracingService)
        {
            string strTimeZoneName = string.Empty;
            int timeZoneCode = -1;
            try
            {
                QueryExpression settingsQuery = new QueryExpression("usersettings");
                ConditionExpression userCondition = new ConditionExpression();
                userCondition.Operator = ConditionOperator.Equal;
                userCondition.AttributeName = "systemuserid";
                userCondition.Values.Add(userId);
                settingsQuery.Criteria.AddCondition(userCondition);
                settingsQuery.ColumnSet = new ColumnSet(new string[] { "timezonecode" });

                EntityCollection settings = service.RetrieveMultiple(settingsQuery);
                if (settings != null)
                {
                    if (settings.Entities.Count > 0)
                    {
                        Entity setting = settings[0];
                        if (setting.Contains("timezonecode"))
                        {
                            timeZoneCode = (int)setting.Attributes["timezonecode"];
                        }
                    }
                }

                if (timeZoneCode >= 0)
                {
                    ConditionExpression codeCondition = new ConditionExpression();
                    codeCondition.Operator = ConditionOperator.Equal;
                    codeCondition.AttributeName = "timezonecode";
                    codeCondition.Values.Add(timeZoneCode);

                    QueryExpression definitionQuery = new QueryExpression("timezonedefinition");
                    definitionQuery.Criteria.AddCondition(codeCondition);
                    definitionQuery.ColumnSet = new ColumnSet(new string[] { "standardname" });

                    EntityCollection definitions = service.RetrieveMultiple(definitionQuery);
                    if (definitions != null)
                    {
                        if (definitions.Entities.Count > 0)
                        {
                            Entity definition = definitions.Entities[0];
                            if (definition.Contains("standardname"))
                            {
                                strTimeZoneName = definition.Attributes["standardname"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                tracingService.Trace("GetUserTimeZoneName Exception:" + e.ToString());
                throw;
            }
            return strTimeZoneName;
        }

        /// <summary>
        /// Creates a campaign response about the campaign for a lead, contact or account, with that
        /// record as the customer party. For other regarding types, nothing is created and no error
        /// is raised.
        /// </summary>
        public void GenerateCampaignResponse(IOrganizationService service, ITracingService ts, EntityReference Campaign,
        EntityReference Regarding, string Name, EntityReference Owner, EntityReference originatingActivity)
        {
            if (Regarding.LogicalName == "lead" || Regarding.LogicalName == "contact" || Regarding.LogicalName == "account")
            {
                try
                {
                    Entity ent = new Entity("campaignresponse");
                    ent.Attributes["regardingobjectid"] = Campaign;
                    // The response subject is the fixed prefix plus the given name, for example
                    // "Non Survey Response: Welcome".
                    ent.Attributes["subject"] = "Non Survey Response: " + Name;

                    if (Regarding != null)
                    {

                        Entity partyObject = new Entity("activityparty");
                        partyObject.Attributes["partyid"] = Regarding;

                        EntityCollection fromCollection = new EntityCollection();
                        fromCollection.Entities.Add(partyObject);

                        ent["customer"] = fromCollection;
                    }

                    ent.Attributes["originatingactivityid"] = originatingActivity;
                    // DateTime.Today is the server's local date with no time part. Response code
                    // option 6 is always used.
                    ent.Attributes["receivedon"] = DateTime.Today;
                    ent.Attributes["responsecode"] = new OptionSetValue(6);
                    ent.Attributes["ownerid"] = Owner;
                    Guid CampaignResponseId = service.Create(ent);

                    ts.Trace("New CampaignResponse ID: " + CampaignResponseId.ToString());
                }
                catch (System.Web.Services.Protocols.SoapException err)
                {
                    ts.Trace("GenerateCampaignResponse SoapException:" + err.ToString());
                    throw;
                }
                catch (Exception err)
                {
                    ts.Trace("GenerateCampaignResponse Exception:" + err.ToString());
                    throw;
                }
            }
        }

        #region "Time Functions"
        /// <summary>
        /// Converts a UTC time to the first system time zone whose StandardName equals
        /// UserTimeZoneID, compared case-insensitively. It returns the input unchanged when no zone
        /// matches. ConvertTimeFromUtc throws for a DateTime whose Kind is Local; that exception is
        /// traced and rethrown.
        /// </summary>
        public DateTime GetLocalTime(DateTime UTCDateTime, string UserTimeZoneID, ITracingService ts)
        {
            try
            {
                List<TimeZoneInfo> timeZone = TimeZoneInfo.GetSystemTimeZones().Where(tmz => tmz.StandardName.ToUpper().Equals(UserTimeZoneID.ToUpper())).ToList();

                if (timeZone.Count > 0)
                {
                    TimeZoneInfo tst = TimeZoneInfo.FindSystemTimeZoneById(timeZone[0].Id);
                    return TimeZoneInfo.ConvertTimeFromUtc(UTCDateTime, tst);
                }
            }
            catch (Exception e)
            {
                ts.Trace("GetLocalTime:"+e.ToString());
                throw;
            }
            return UTCDateTime;
        }

        /// <summary>
        /// Formats the first stack frame of an exception as text: the frame's method, its source
        /// position and column, and the exception message. StackFrame reports 0 for the position
        /// and column when debug symbols are not available.
        /// </summary>
        private string ExceptionHelper(Exception ex)
        {
            var st = new System.Diagnostics.StackTrace(ex, true);
            var frame = st.GetFrame(0);
            var line = frame.GetFileLineNumber();
            var column = frame.GetFileColumnNumber();
            var method = frame.GetMethod().ToString();
            return string.Format(string.Format("\nat?{0}" +
            "\nline?{1}" +
            "\ncol?{2}" +
            "\nMethod Name?{3}" + "\n" +
            "\n",
                                                 new object[] { frame.GetMethod().ToString(),
                                                 frame.GetFileLineNumber(),
                                                 frame.GetFileColumnNumber(),
                                                 ex.Message
                                                 }), new object[0]);
        }
        #endregion
    }
}
