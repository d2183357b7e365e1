/*
 * Adds open and read tracking to e-mail bodies when an e-mail is created or updated, and rewrites
 * stored tracking links when an updated e-mail is flagged for sending. Execute first exits early
 * for nested updates. For a post image flagged for sending it only calls
 * UpdateEmailTrackingDetails. Otherwise it checks the recipient count, the licence and the
 * configured server URL, and then hands the body by reference to ProceedCreateTrackEmail or
 * ProceedPostUpdateTrackEmail. Both methods read name/value pairs from GetConfigurationSettings,
 * insert a one-pixel image and let AddRead rewrite image sources. The changed body is then written
 * back to the target's description.
 */
namespace TelriNia.Xrm.PowerPack.PowerEmail2013
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Client;
    using System.Linq;
    using System.Net;
    using System.Web.Services.Protocols;
    using Org.BouncyCastle.Crypto;
    using TelriNia.Xrm.PowerPack.Registration;
    using TelriNia.Xrm.PowerPack.PowerEmail2013.Models;

    /// <summary>
    /// Plugin entry point for the e-mail tracking logic; it keeps no fields, so each Execute call
    /// works only from its service provider and the records it reads.
    /// </summary>
    public class TrackEmail : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Working copy of the e-mail body. It is passed by reference to the Proceed methods
            // and becomes the target's description or the text of the thrown exception.
            string body = string.Empty;

            // Stays null until IsCloudInstance returns, so the catch below can tell whether the
            // check itself failed or its result was negative.
            CloudUrlCheck cloudUrlCheck = null;

            Entity email = null;
            Entity preImage = null;

            var executionContext = (IPluginExecutionContext) serviceProvider.GetService(typeof (IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory) serviceProvider.GetService(typeof (IOrganizationServiceFactory));

            // The organization service runs as the user from the execution context, so every read
            // and update below carries that user's rights.
            IOrganizationService service = serviceFactory.CreateOrganizationService(executionContext.UserId);

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace(executionContext.MessageName.ToString());

            try
            {
                // Sets the process-wide ServicePointManager protocol to TLS 1.2 before any
                // outgoing call that the licence check may make.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                tracingService.Trace(executionContext.MessageName.ToString());

                // Depth above 1 means another operation started this one, such as the
                // service.Update calls in UpdateEmailTrackingDetails. Nested updates stop here,
                // while nested creates still go on.
                if (executionContext.Depth > 1 && executionContext.MessageName.ToLower() != "create")
                {
                    return;
                }

                // An update registered with a "PostImage" image and an pe_sendemail value of 1
                // takes only the link-rewrite path and returns. Any other value falls through to
                // the code below.
                if (executionContext.MessageName.ToLower() == "update" &&
                    executionContext.PostEntityImages.Contains("PostImage"))
                {

                    tracingService.Trace("In PostImage");
                    tracingService.Trace("PostImage");
                    OptionSetValue postImageIsEmailSent = null;

                    Entity postImage = executionContext.PostEntityImages["PostImage"];

                    // The option set is read only when the attribute is present and not null, so a
                    // missing flag leaves postImageIsEmailSent null and counts as not flagged.
                    if (postImage.Contains("pe_sendemail") && postImage.Attributes["pe_sendemail"] != null)
                        postImageIsEmailSent = (OptionSetValue) postImage.Attributes["pe_sendemail"];


                    if (postImageIsEmailSent != null && postImageIsEmailSent.Value == 1)
                    {
                        tracingService.Trace(postImageIsEmailSent.Value.ToString());
                        UpdateEmailTrackingDetails(postImage, service, tracingService);
                        return;
                    }
                    else
                    {
                        tracingService.Trace("Nothing Updated in PostImage");
                    }
                }

                string organizationId = executionContext.OrganizationId.ToString();
                string organizationName = executionContext.OrganizationName;
                string organizationToken = string.Empty;
                // Token string built from the organization id and name. Both Proceed methods and
                // AddRead URI-escape it into every tracking path.
                organizationToken = new OrgToken(executionContext.OrganizationId, executionContext.OrganizationName).ToTokenString();

                if (executionContext.InputParameters.Contains("Target"))
                {
                    email = (Entity) executionContext.InputParameters["Target"];

                    if (email != null)
                    {
                        if (executionContext.MessageName.ToLower() == "update")
                        {
                            // On update the Target holds only changed attributes, so
                            // GetEmailEntity fills in the fields the checks below need from the
                            // images.
                            email = GetEmailEntity(email, executionContext, tracingService, preImage);
                        }

                        // Injection runs only when no "PostImage" image is registered. With one
                        // present, the work above is the only thing this call does.
                        if (!executionContext.PostEntityImages.Contains("PostImage"))
                        {
                            tracingService.Trace("Create");
                            // Continues only when the "to" party list exists and holds exactly one
                            // entry.
                            if (ShouldProcessEmailReminder(email, tracingService))
                            {

                                if (email.Contains("description"))
                                {
                                    body = email.Attributes["description"].ToString();
                                }
                                if (executionContext.MessageName.ToLower() == "update")
                                {
                                    // On Update, the stored body from the "Pre_Email" image
                                    // is used only when the e-mail has no body.
                                    preImage = executionContext.PreEntityImages["Pre_Email"];

                                    // The pre-image body is used only when the update does not
                                    // carry its own description.
                                    if (!email.Contains("description") && preImage.Contains("description"))
                                        body = preImage.Attributes["description"].ToString();


                                }

                                tracingService.Trace("Body before" + body.ToString());

                                try
                                {
                                    tracingService.Trace("Inside license");

                                    // Any exception from GetLicense, and the exception thrown just
                                    // below for a bad status, both end in the catch. There the
                                    // registration text is appended and the exception is thrown
                                    // again, so the e-mail operation fails.
                                    var licenseKeyStatus = GetLicense(serviceProvider);
                                    tracingService.Trace("after license");

                                    tracingService.Trace("before if");

                                    // Fails when the status call did not succeed or reports
                                    // NOTREGISTERED or EXPIRED. Any other status lets tracking go
                                    // on.
                                    if (!licenseKeyStatus.Success || licenseKeyStatus.Status == Registration.LicenseKeyStatus.NOTREGISTERED || licenseKeyStatus.Status == Registration.LicenseKeyStatus.EXPIRED)
                                    {
                                        tracingService.Trace(GetDetails(email, licenseKeyStatus, service, tracingService));
                                        // GetDetails starts from the target's description again,
                                        // so the resulting message holds the body, a colon and
                                        // then the body once more with the licence messages.
                                        body = body + ": " + GetDetails(email, licenseKeyStatus, service, tracingService);
                                        tracingService.Trace("after else");
                                        throw new Exception(body);
                                    }
                                    else
                                    {
                                        tracingService.Trace("after if");
                                    }

                                }
                                catch (Exception e)
                                {
                                    tracingService.Trace("Licesning exception occured");
                                    tracingService.Trace(e.Message.ToString());
                                    body += ".    Please register PowerPack email on http://registration.example/register" +
                                            " You can buy key at: <br>http://licensing.example/";
                                    throw new Exception(body);
                                }
                                

                                try
                                {
                                    tracingService.Trace("Checking Cloud URL...");
                                    // Success is true only when the configured URL does not
                                    // contain the cloud domain. A false result becomes the
                                    // exception text and stops the operation.
                                    cloudUrlCheck = IsCloudInstance(service, tracingService);
                                    if (cloudUrlCheck.Success)
                                    {
                                        tracingService.Trace(cloudUrlCheck.Message);
                                    }
                                    else
                                    {
                                        tracingService.Trace(cloudUrlCheck.Message);
                                        body = cloudUrlCheck.Message;
                                        throw new Exception(body);
                                    }
                                }
                                catch (Exception e)
                                {
                                    tracingService.Trace(e.Message.ToString());
                                    // Uses the check's message when IsCloudInstance returned a
                                    // result, and the raw exception message when the call itself
                                    // threw.
                                    body = cloudUrlCheck != null ? cloudUrlCheck.Message : e.Message;
                                    throw new Exception(body);
                                }
                                
                                tracingService.Trace(email.LogicalName.ToString());
                                if (email.LogicalName == "email")
                                {
                                    if (executionContext.MessageName.ToLower() == "create")
                                    {
                                        tracingService.Trace("Email Create");
                                        ProceedCreateTrackEmail(email, ref body, organizationId, organizationName,
                                            organizationToken, service, tracingService);
                                        // The tracked body replaces the Target's description, so
                                        // the change is carried by the create operation itself and
                                        // needs no separate update.
                                        email["description"] = body;
                                    }
                                    else if (executionContext.MessageName.ToLower() == "update")
                                    {
                                        tracingService.Trace("Update");
                                        // A nested update, or one that sets pe_sendemail itself,
                                        // is left untouched. This keeps the flag writes in
                                        // UpdateEmailTrackingDetails from being processed again as
                                        // a body change.
                                        if (executionContext.Depth > 1 || email.Contains("pe_sendemail"))
                                            return;
                                        ProceedPostUpdateTrackEmail(preImage, email, ref body, organizationId, organizationName,
                                            organizationToken, service, tracingService);
                                        email["description"] = body;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        tracingService.Trace("Email is null");
                    }
                }
            }
            catch (Exception ex)
            {
                tracingService.Trace("Error... " + ex.Message);
                throw;
            }
        }

        #region Methods

        /// <summary>
        /// Returns the entity the update checks work on. With a "PostImage" image it returns that
        /// image in place of the Target. Otherwise it copies six fields from the "Pre_Email" image
        /// into the Target wherever the Target lacks them. The preImage parameter is assigned only
        /// locally, so the caller's variable keeps its value.
        /// </summary>
        private Entity GetEmailEntity(Entity email, IPluginExecutionContext executionContext, ITracingService tracingService,
            Entity preImage)
        {
            tracingService.Trace("GetEmailEntity has been called");
            tracingService.Trace(
                executionContext.PostEntityImages.Contains("PostImage").ToString()
                );
            if (executionContext.PostEntityImages.Contains("PostImage"))
            {
                email = executionContext.PostEntityImages["PostImage"];
                tracingService.Trace("PostImage in GetEmailEntity has been called");
            }
            else
            {
                preImage = executionContext.PreEntityImages["Pre_Email"];
                AddFieldsToEntity("to", preImage, email);
                AddFieldsToEntity("subject", preImage, email);
                AddFieldsToEntity("pe_sentfromplugin", preImage, email);
                AddFieldsToEntity("pe_sendemail", preImage, email);
                AddFieldsToEntity("description", preImage, email);
                AddFieldsToEntity("torecipients", preImage, email);
                tracingService.Trace("Inside Else in GetEmailEntity has been called");
            }
            return email;
        }

        /// <summary>
        /// Copies one attribute from preImage into email only when email lacks it and preImage has
        /// it, so values already on the Target always win.
        /// </summary>
        private static void AddFieldsToEntity(string field, Entity preImage, Entity email)
        {
            if (!email.Contains(field))
            {
                if (preImage.Contains(field))
                    email[field] = preImage[field];
            }
        }

        #region Update Tracking Details

        /// <summary>
        /// Swaps the legacy tracking host prefix in the stored description for the current one. It
        /// writes the result back only when pe_sendemail is 1 or pe_sentfromplugin is 3.
        /// </summary>
        private void UpdateEmailTrackingDetails(Entity postImage, IOrganizationService service,
            ITracingService tracingService)
        {

            if (postImage != null)
            {
                tracingService.Trace("In UpdateEmailTracking");
                // Missing flags count as 0, so an image without them never passes the condition
                // further down.
                int isFromSynch = postImage.Contains("pe_sendemail") ? ((OptionSetValue) postImage["pe_sendemail"]).Value : 0;
                int isFromPlugin = postImage.Contains("pe_sentfromplugin")
                    ? ((OptionSetValue) postImage["pe_sentfromplugin"]).Value
                    : 0;
                Guid emailId = (Guid) postImage["activityid"];
                string body = string.Empty;
                if (postImage.Contains("description"))
                {
                    string descOld = postImage["description"].ToString();
                    tracingService.Trace("Body Desc in On Sync");
                    if (descOld.Contains("http://legacy-tracking.example/track/"))
                    {
                        body = descOld.Replace("http://legacy-tracking.example/track/", "http://tracking.example/track/");
                        tracingService.Trace("Old Post Description: " + body);
                        // Three separate updates are done in order. The first sets the flags to 0
                        // and 1, so the description write happens while pe_sendemail is not 1. The
                        // second writes the new description. The last puts back 1 and 3, so the
                        // record ends flagged as before.
                        if (isFromSynch == 1 || isFromPlugin == 3)
                        {
                            Entity email = new Entity("email", postImage.Id);
                            email["pe_sendemail"] = new OptionSetValue(0);
                            email["pe_sentfromplugin"] = new OptionSetValue(1);
                            service.Update(email);

                            tracingService.Trace("Updated pe_sendEmail to No to avoid looping");
                            tracingService.Trace("Entered into track logic" + emailId.ToString());

                            Entity descriptionEntity = new Entity("email");
                            descriptionEntity["activityid"] = emailId;
                            descriptionEntity["description"] = body;
                            service.Update(descriptionEntity);

                            tracingService.Trace("Description is updated in pluginupdate" + emailId.ToString());
                            Entity restoreFlags = new Entity("email", postImage.Id);
                            restoreFlags["pe_sendemail"] = new OptionSetValue(1);
                            restoreFlags["pe_sentfromplugin"] = new OptionSetValue(3);
                            service.Update(restoreFlags);

                            tracingService.Trace(
                                "Updated is_SendEmail to Yes. This is for whensending email happens this is put to decide what to do " + emailId.ToString());
                        }
                    }
                }
            }
        }

        #endregion

        #region Proceed Create And Update

        /// <summary>
        /// Update path for bodies of workflow-created e-mails. It adds the tracking pixel and read
        /// rewriting only when the "isemailworkflow" attribute with the "CRMTRID:" prefix is true
        /// on the post image, or on the pre image when the post image lacks it.
        /// </summary>
        private void ProceedPostUpdateTrackEmail(Entity preImage, Entity postImage, ref string body,
            string organizationId, string organizationName, string organizationToken, IOrganizationService service,
            ITracingService tracingService)
        {

            try
            {
                string parentEmailTrackingId = string.Empty;
                string subjectPrefix = "CRMTRID:";
                bool isWorkFlowHasSubject = false;

                if (postImage != null)
                {
                    // The activity id string becomes the last path segment of every tracking URL
                    // built here.
                    parentEmailTrackingId = postImage.Attributes["activityid"].ToString();

                    if (postImage.Contains(subjectPrefix + "isemailworkflow"))
                        isWorkFlowHasSubject = (bool)postImage.Attributes[subjectPrefix + "isemailworkflow"];
                    else if (preImage.Contains(subjectPrefix + "isemailworkflow"))
                        isWorkFlowHasSubject = (bool)preImage.Attributes[subjectPrefix + "isemailworkflow"];
                    tracingService.Trace("isworkflowHasSubject:" + isWorkFlowHasSubject.ToString());

                    EntityCollection configurationSettings = GetConfigurationSettings(subjectPrefix, service, tracingService);

                    tracingService.Trace("Settings Found: " + configurationSettings.Entities.Count.ToString());

                    string shortName = "shortname";
                    string trackingTag = "";
                    string serverUrl = "";
                    string trackPath = "track/";
                    string altText = string.Empty;
                    string trackMode = string.Empty;
                    string readMode = string.Empty;
                    string readPath = "read/";
                    string profileText = string.Empty;
                    string profileUrl = string.Empty;

                    // Each pe_name is lowercased and compared with "shortname" plus a lowercased
                    // suffix, so setting names match in any case. Duplicate names are resolved by
                    // the last record read. The Url value gets a trailing slash, so a value S
                    // becomes "S/".
                    foreach (Entity ent in configurationSettings.Entities)
                    {
                        if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "Tag".ToLower()))
                            trackingTag = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "AltText".ToLower()))
                            altText = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "TrackMode".ToLower()))
                            trackMode = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ReadMode".ToLower()))
                            readMode = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ProfileText".ToLower()))
                            profileText = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ProfileUrl".ToLower()))
                            profileUrl = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "Url".ToLower()))
                            serverUrl = ent.Attributes["pe_value"].ToString() + "/";
                    }

                    // A non-workflow e-mail returns here with body unchanged, and Execute writes
                    // that body back as it was.
                    if (!isWorkFlowHasSubject)
                    {
                        return;
                    }

                    tracingService.Trace("trackingsetting matches");
                    // The post image's description is preferred, and the pre image's description
                    // is used only when the post image has none.
                    if (postImage.Contains("description"))
                        body = postImage.Attributes["description"].ToString();
                    else if (preImage.Contains("description"))
                        body = preImage.Attributes["description"].ToString();

                    tracingService.Trace("trackingtag: " + trackingTag);
                    tracingService.Trace("alttext: " + altText);
                    tracingService.Trace("trackmode: " + trackMode);
                    tracingService.Trace("trackmode: " + trackMode);
                    tracingService.Trace("readmode: " + readMode);
                    tracingService.Trace("profiletext: " + profileText);
                    tracingService.Trace("profileurl: " + profileUrl);

                    // trackPath is fixed and never empty, so in practice this needs TrackMode
                    // "TO", a non-empty Tag and a non-empty Url.
                    bool proceedTroughTo = trackMode == "TO" && trackingTag != "" && serverUrl != "" && trackPath != "";

                    if (proceedTroughTo)
                    {
                        //Track Url
                        string orgTrackUrlPixel = "Org_TrackUrl" + Uri.EscapeDataString(organizationToken) + "/" + parentEmailTrackingId;

                        // Skips insertion when the alt text already appears after an image tag.
                        // With an empty alt text, any image tag found counts as a match.
                        if (!IsAddressApperaredBefore(body, altText))
                        {
                            if (body.Contains(trackingTag))
                            {
                                tracingService.Trace("Process in bodyWithTO");
                                // String.Replace is case-sensitive and changes every occurrence of
                                // the tag. It runs only when the body does not already contain
                                // "track/" in any case, so a second pass adds no second pixel.
                                if (!body.ToLower().Contains(trackPath.ToLower()))
                                    body = body.Replace(trackingTag, "<img src=\"" + serverUrl + "email/" + trackPath + orgTrackUrlPixel + "\" alt=\"" + altText + "\" width=\"1\" height=\"1\">");
                            }
                            else if (isWorkFlowHasSubject)
                            {
                                tracingService.Trace("Process in bodyWFWithTO");
                                if (!body.ToLower().Contains(trackPath.ToLower()))
                                    body = body + "<br><img src=\"" + serverUrl + "email/" + trackPath + orgTrackUrlPixel + "\" alt=\"" + altText + "\" width=\"1\" height=\"1\">";
                            }
                            tracingService.Trace("Desc Later" + body);
                        }

                        //Condition for Read
                        if (readMode == "TO" && readPath != "" && serverUrl != "")
                        {
                            // Read rewriting runs even when the pixel insertion above was skipped,
                            // as long as ReadMode is "TO" and a Url is set.
                            body = AddRead(body, serverUrl + "email/" + readPath, organizationId, parentEmailTrackingId, organizationName, organizationToken, service, tracingService);
                        }

                        tracingService.Trace("Desc Later" + body);
                    }
                }
            }
            catch (SoapException soapEx)
            {
                throw soapEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Create path. It reads the same settings, replaces the first case-insensitive match of
        /// the tracking tag with the pixel, or appends the pixel for workflow e-mails. It then
        /// rewrites image sources for read tracking and, for e-mails regarding an account, lead or
        /// contact, appends a profile link.
        /// </summary>
        private void ProceedCreateTrackEmail(Entity email, ref string body, string organizationId, string organizationName,
            string organizationToken, IOrganizationService service, ITracingService tracingService)
        {
            try
            {
                string parentEmailTrackingId = string.Empty;
                string subjectPrefix = "CRMTRID:";
                bool isWorkFlowHasSubject = false;
                string orgShortReplyVia = string.Empty;
                string fromName = string.Empty;
                string orgFullReplyVia = string.Empty;
                EntityReference parent = new EntityReference();

                if (email != null)
                {
                    tracingService.Trace("Track2");

                    parentEmailTrackingId = email.Attributes["activityid"].ToString();

                    // Only the Target is consulted here; on create there is no image to fall back
                    // on.
                    if (email.Contains(subjectPrefix + "isemailworkflow"))
                        isWorkFlowHasSubject = (bool)email.Attributes[subjectPrefix + "isemailworkflow"];
                    tracingService.Trace("isworkflowHasSubject:" + isWorkFlowHasSubject.ToString());

                    EntityCollection configurationSettings = GetConfigurationSettings(subjectPrefix, service, tracingService);

                    tracingService.Trace("Settings Found: " + configurationSettings.Entities.Count.ToString());

                    string shortName = "shortname";
                    string trackingTag = "";
                    string serverUrl = "";
                    string trackPath = "track/";
                    string altText = "";
                    string trackMode = "";
                    string readMode = "";
                    string readPath = "read/";
                    string profilePath = "profile/";
                    string profileText = "";
                    string profileUrl = "";
                    string readText = "read";

                    foreach (Entity ent in configurationSettings.Entities)
                    {
                        if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "Tag".ToLower()))
                            trackingTag = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "AltText".ToLower()))
                            altText = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "TrackMode".ToLower()))
                            trackMode = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ReadMode".ToLower()))
                            readMode = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ProfileText".ToLower()))
                            profileText = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "ProfileUrl".ToLower()))
                            profileUrl = ent.Attributes["pe_value"].ToString();
                        else if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "Url".ToLower()))
                            serverUrl = ent.Attributes["pe_value"].ToString() + "/";
                    }

                    // Nothing is changed unless the body contains the tag, ignoring case, or the
                    // e-mail is a workflow one. An empty Tag setting is contained in any body, so
                    // it passes this test.
                    if (!body.ToLower().Contains(trackingTag.ToLower()) && !isWorkFlowHasSubject)
                    {
                        return;
                    }

                    tracingService.Trace("trackingsetting matches");
                    tracingService.Trace("shortnamefromparent is: " + altText);

                    EntityCollection recipients = ((EntityCollection)email.Attributes["to"]);

                    // Compares the collection's TotalRecordCount rather than its entity list, and
                    // throws when it is above 1.
                    if (recipients.TotalRecordCount > 1)
                        throw new Exception("PartyList more than 1");

                    foreach (Entity party in recipients.Entities)
                    {
                        if (party.Contains("addressused") && party.Attributes["addressused"] is EntityReference)
                        {
                            fromName += ((EntityReference)party.Attributes["addressused"]).LogicalName + ";";
                            orgShortReplyVia += ((EntityReference)party.Attributes["addressused"]).Name + ";";
                            orgFullReplyVia += ((EntityReference)party.Attributes["addressused"]).Id.ToString() + ";";
                        }

                    }

                    if (email.Contains("regardingobjectid"))
                    {
                        parent = (EntityReference)email.Attributes["regardingobjectid"];
                    }

                    tracingService.Trace("trackingtag: " + trackingTag);
                    tracingService.Trace("alttext: " + altText);
                    tracingService.Trace("trackmode: " + trackMode);
                    tracingService.Trace("trackmode: " + trackMode);
                    tracingService.Trace("readmode: " + readMode);
                    tracingService.Trace("profiletext: " + profileText);
                    tracingService.Trace("profileurl: " + profileUrl);

                    bool proceedTroughTo = trackMode == "TO" && trackingTag != "" && serverUrl != "" && trackPath != "";

                    if (proceedTroughTo)
                    {
                        //Track Url
                        string orgTrackUrlPixel = "Org_TrackUrl" + Uri.EscapeDataString(organizationToken) + "/" + parentEmailTrackingId;

                        //Read Url
                        string orgReadUrlPixel = "Org_TrackUrl" + Uri.EscapeDataString(organizationToken) + "/" + parentEmailTrackingId + "Page" + readText;

                        // The tag is found case-insensitively and only its first occurrence is
                        // replaced. For a 5-character tag found at index 3, Remove(3, 5) takes it
                        // out and Insert(3, ...) puts the image tag in the same place.
                        if (body.ToLower().Contains(trackingTag.ToLower()))
                        {
                            tracingService.Trace("Process in bodyWithTO");
                            string valueToBeReplaced = "<img src=\"" + serverUrl + "email/" + trackPath + orgTrackUrlPixel +
                                                       "\" alt=\"" + altText + "\" width=\"1\" height=\"1\">";
                            string bodyTemp = String.Empty;
                            int indexPos = body.ToLower().IndexOf(trackingTag.ToLower());

                            bodyTemp = body.Remove(indexPos, trackingTag.Length);
                            bodyTemp = bodyTemp.Insert(indexPos, valueToBeReplaced);
                            body = bodyTemp;
                        }
                        else if (isWorkFlowHasSubject)
                        {
                            tracingService.Trace("Process in bodyWFWithTO");
                            body += "<br><img src=\"" + serverUrl + "email/" + trackPath + orgTrackUrlPixel + "\" alt=\"" + altText + "\" width=\"1\" height=\"1\">";
                        }
                        tracingService.Trace("body after track : " + body);

                        //Condition for Read
                        bool proceedRead = readMode == "TO" && readPath != "" && serverUrl != "";

                        if (proceedRead)
                        {
                            body = AddRead(body, serverUrl + "email/" + readPath, organizationId, parentEmailTrackingId, organizationName, organizationToken, service, tracingService);
                        }


                        tracingService.Trace("body after Read : " + body);

                        bool isProfileParent;

                        // parent starts as an empty reference, so without regardingobjectid its
                        // logical name matches none of the three and no profile link is added.
                        if (parent != null)
                            isProfileParent = parent.LogicalName == "account" || parent.LogicalName == "lead" || parent.LogicalName == "contact";
                        else
                            isProfileParent = false;

                        if (isProfileParent)
                        {
                            // profilePath is fixed, so this depends on Url and ProfileUrl being
                            // set; an empty ProfileText only leaves the alt text blank.
                            bool userAcceptProfile = (profilePath != "" && serverUrl != "" && profileUrl != "");

                            if (userAcceptProfile)
                                body = body + "<br><a href=\"" + profileUrl + "\"><img src=\"" + serverUrl + "email/" + profilePath + orgReadUrlPixel + "\" alt=\"" + profileText + "\" width=\"1\" height=\"1\"></a></br>";

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                tracingService.Trace("Error..." + ex.ToString());
                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// Reads the pe_Name and pe_Value columns of every pe_powerpackemailconfiguration record in
        /// one request. Callers scan the whole collection, so an empty result leaves all their
        /// settings at their defaults.
        /// </summary>
        private EntityCollection GetConfigurationSettings(string subjectPrefix, IOrganizationService service,
            ITracingService tracingService)
        {
            try
            {
                string fetch = @"<fetch mapping='logical' distinct='false'>              
                                    <entity name='pe_powerpackemailconfiguration'>
                                        <attribute name='pe_Name'/>
                                        <attribute name='pe_Value'/>
                                     </entity>
                                </fetch>";


                return service.RetrieveMultiple(new FetchExpression(fetch));

            }
            catch (Exception ex)
            {
                tracingService.Trace("Error..." + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Rewrites image sources in the body so that each passes through the read URL. The
        /// original source is carried, decoded and then encoded by UrlHelper, in the url query
        /// parameter, and the whole new value is HTML-encoded before insertion.
        /// </summary>
        private string AddRead(string body, string readUrl, string organizationId, string parentEmailTrackingId, string organizationName, string organizationToken, IOrganizationService service, ITracingService tracingService)
        {
            try
            {
                tracingService.Trace("AddRead has been called");
                string separator = "<img src=\"";
                int start = 0;
                // The outer test searches the lowercased body from start, while the inner search
                // is case-sensitive and begins one past start. On the first pass this begins at
                // index 1.
                while (body.ToLower().IndexOf(separator, start) >= start)
                {

                    start = body.IndexOf(separator, start + 1);
                    if (start < 0)
                        break;
                    // Only occurrences whose src value is quoted at offset 9 are rewritten. The
                    // value ends at the next occurrence of that same quote after offset 10.
                    string secondCharacter = body.Substring(start + 9, 1);

                    if (secondCharacter != "\"")
                    {

                        continue;
                    }
                    tracingService.Trace(secondCharacter);
                    // end is the closing quote of the value. For a tag at 20, the value starts at
                    // 30, and a closing quote at 45 gives a length of 15.
                    int end = body.IndexOf(secondCharacter, start + 10);
                    tracingService.Trace((start + 10).ToString() + ", " + (end - start - 10).ToString());
                    // The source is HTML-decoded before testing and encoding, so entities such as
                    // "&amp;" in the markup become plain characters in the url parameter.
                    var imageSource = System.Net.WebUtility.HtmlDecode(body.Substring(start + 10, end - start - 10));
                    tracingService.Trace("subject is " + imageSource);
                    // Sources that already contain "pageread" or "recipientread", in any case, are
                    // kept as they are. Every other source, the new track pixel included, is
                    // replaced.
                    if (!imageSource.ToLower().Contains("pageread") &&
                        !imageSource.ToLower().Contains("recipientread".ToLower()))
                    {

                        // The old value is removed and the new one inserted at the same offset.
                        // Later positions shift by the length difference, and the next search
                        // starts just past this tag.
                        string mBody = body.Remove(start + 10, end - start - 10);
                        string secureToken = String.Empty;
                        secureToken = Uri.EscapeDataString(organizationToken);
                        tracingService.Trace("Esacaped readurl is " + Uri.EscapeDataString(imageSource));
                        string trackedUrl = System.Net.WebUtility.HtmlEncode(readUrl + "Org_TrackUrl" + secureToken + "/" + parentEmailTrackingId + "?url=" + UrlHelper.Encode(imageSource));
                        tracingService.Trace("readurl is " + trackedUrl);
                        mBody = mBody.Insert(start + 10, trackedUrl);
                        body = mBody;
                    }
                }
                tracingService.Trace("Added Read" + body);
                return body;
            }
            catch (Exception ex)
            {
                tracingService.Trace("Error..." + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// ConfirmRegistration runs with the licensing entity, its name and value fields and the
        /// key name. A new LicenseKeyStatus is then built from the same info, and Execute tests its
        /// Success and Status.
        /// </summary>
        private LicenseKeyStatus GetLicense(IServiceProvider serviceProvider)
        {
            try
            {
                var info = new TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo();
                info.EntityName = "pe_powerpackemaillicensing";
                info.NameField = "pe_Name";
                info.ValueField = "pe_Value";
                info.NameFieldValue = "PowerPackEmailLicenseKey";
                Registration.LicenseKeyStatus.ConfirmRegistration(info, "POWEREMAIL", serviceProvider);

                LicenseKeyStatus status = new LicenseKeyStatus(info, "POWEREMAIL", serviceProvider);
                return status;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain exception whose message says where the error
                // was raised.
                throw new Exception(LineException(ex));
            }
        }

        /// <summary>
        /// Builds the licence failure text: the target's description, then the status message and
        /// the error message on separate lines. For NOTREGISTERED, "CRM" is appended to the status
        /// message. A null target gives an empty string.
        /// </summary>
        private string GetDetails(Entity target, LicenseKeyStatus licenseKeyStatus, IOrganizationService service,
            ITracingService tracingService)
        {

            string body = string.Empty;
            tracingService.Trace("Inside GetDetails");

            if (target != null)
            {
                if (target.Contains("description"))
                    body = target.Attributes["description"].ToString();



                if (!licenseKeyStatus.Success)
                    body = body + System.Environment.NewLine + licenseKeyStatus.StatusMessage +
                           System.Environment.NewLine + licenseKeyStatus.ErrorMessage;

                else if (licenseKeyStatus.Status == LicenseKeyStatus.NOTREGISTERED)
                {
                    string code = "CRM";
                    body = body + System.Environment.NewLine + licenseKeyStatus.StatusMessage + code +
                           System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
                }


                else if (licenseKeyStatus.Status == LicenseKeyStatus.EXPIRED)
                    body = body + System.Environment.NewLine + licenseKeyStatus.StatusMessage +
                           System.Environment.NewLine + licenseKeyStatus.ErrorMessage;

            }
            tracingService.Trace("body after track : " + body);
            return body;
        }

        /// <summary>
        /// Returns the exception and line where it occured.
        /// </summary>
        private string LineException(Exception e)
        {
            // Frame 0 of an exception's stack trace is the method that threw it. Line and column
            // come out as 0 when no debug symbols are available.
            var trace = new System.Diagnostics.StackTrace(e, true);
            var frame = trace.GetFrame(0);
            var lineNumber = frame.GetFileLineNumber();
            var column = frame.GetFileColumnNumber();
            var methodName = frame.GetMethod().ToString();
            return string.Format("Error occured at method {0} on line:{1} column:{2} -- {3}", frame.GetMethod().ToString(),
                frame.GetFileLineNumber(), frame.GetFileColumnNumber(), e.Message);

        }

        /// <summary>
        /// Looks for a record whose lowercased pe_name equals shortName plus "url" and keeps its
        /// value, with the last match winning. With no match serverUrl stays empty, contains no
        /// cloud domain, and Success is true.
        /// </summary>
        private CloudUrlCheck IsCloudInstance(IOrganizationService service, ITracingService tracingService)
        {
            string shortName = "ShortName";
            string subjectPrefix = "CRMTRID:";
            string serverUrl = "";
            string cloudDomain = @"crm.dynamics.com";

            CloudUrlCheck cloudUrlCheck = new CloudUrlCheck();


            EntityCollection configurationSettings = GetConfigurationSettings(subjectPrefix, service, tracingService);

            foreach (Entity ent in configurationSettings.Entities)
            {
                if ((ent.Attributes["pe_name"].ToString().ToLower() == shortName + "Url".ToLower()))
                {
                    serverUrl = ent.Attributes["pe_value"].ToString();
                }

            }

            // An exact match is also a substring match, so the case-insensitive IndexOf test
            // decides the result.
            if (serverUrl.Equals(cloudDomain, StringComparison.InvariantCultureIgnoreCase) ||
                (serverUrl.IndexOf(cloudDomain, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                cloudUrlCheck.Message = "Checking done: Cloud URL Found!" + System.Environment.NewLine +
                                        "Allowing execution for emails and operational plugins.";
                cloudUrlCheck.Success = false;
            }
            else
            {
                cloudUrlCheck.Message = "Checking done: Cloud URL not found!";
                cloudUrlCheck.Success = true;
            }

            return cloudUrlCheck;
        }


        /// <summary>
        /// Returns true when the alt text occurs anywhere in the body from five characters past an
        /// image tag's start. Only tags after index 0 are examined.
        /// </summary>
        private bool IsAddressApperaredBefore(string body, string altText)
        {
            try
            {
                string separator = "<img src=\"";
                int start = 0;
                while (body.ToLower().IndexOf(separator, start) >= start)
                {

                    start = body.IndexOf(separator, start + 1);
                    if (start < 0)
                        break;
                    string substringBody = body.Substring(start + 5);
                    if (substringBody.Contains(altText))
                    {
                        return true;
                    }

                }
            }
            catch (SoapException soapEx)
            {
                throw soapEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return false;
        }

        /// <summary>
        /// True only when the "to" party list is present and holds exactly one entity. Empty and
        /// multi-recipient lists both return false.
        /// </summary>
        private bool ShouldProcessEmailReminder(Entity email, ITracingService tracingService)
        {
            tracingService.Trace("ShouldProcessEmailReminder has been called");
            if (email.Contains("to"))
            {
                EntityCollection partyList = ((EntityCollection)email.Attributes["to"]);
                if (partyList.Entities.Count > 1)
                {
                    tracingService.Trace("PartyList more than 1");
                    return false;
                }
                else if (partyList.Entities.Count == 0)
                {
                    tracingService.Trace("Partylist is 0");
                    return false;
                }
                else
                {
                    tracingService.Trace("Partylist check finished");
                    return true;
                }
            }
            else
            {
                tracingService.Trace("Email to does not exist");
                return false;
            }
        }
        #endregion
    }
}
