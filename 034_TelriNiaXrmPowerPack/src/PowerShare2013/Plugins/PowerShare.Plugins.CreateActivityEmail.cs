/*
 * Runs as a plugin on Create of a pops_powersharebundle record and checks the PowerShare license
 * through LicenseKeyStatus. Only a successful check with REGISTERED status leads on: it creates a
 * tracking attachment for the bundle, then builds, creates and sends an email to the bundle's lead
 * or contact. Any other result appends an error note to the bundle's email body and throws. The
 * email body gets a link that carries an organization token and the bundle id, and a {Insert
 * document list} placeholder is replaced with one download link per note found through the
 * bundle's attachment records. Every helper rethrows failures through FormatException, so each
 * message gets a method and position prefix.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Diagnostics;
using TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models;
using TelriNia.Xrm.PowerPack.PowerShareCloud.CRMClasses;

namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins
{
    public class CreateActivityEmail : IPlugin
    {
        public CreateActivityEmail()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            Entity entity = null;
            var workflowLogger = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            workflowLogger.Trace("Start of the Plugin:{0}", DateTime.Now);
            var trace = new StackFrame(1, true);

            var context1 = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Any message other than Create ends the plugin before a service is created or
            // anything is read.
            if (context1.MessageName != ContextMessage.Create.ToString())
                return;

            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // All later service calls run under the identity of the user who triggered the event.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context1.UserId);
            workflowLogger.Trace("Before checking Target:{0}", DateTime.Now);
            if (context1.InputParameters.Contains("Target"))
            {
                entity = (Entity)context1.InputParameters["Target"];
                // The entity name is checked only once a Target is present; a Create on any other
                // entity returns quietly, and so does a context without a Target.
                if (!context1.PrimaryEntityName.ToLower().Equals("pops_powersharebundle"))
                {
                    return;
                }
            }
            else
                return;

            try
            {
                string sPublicKey = string.Empty;
                workflowLogger.Trace("Creating license:{0}", DateTime.Now);
                // The token string built from the organization id and name is what
                // CreateAndSendEmail and its helpers receive as license, and it goes into every
                // link in the email.
                OrgToken defToken = new OrgToken(context1.OrganizationId, context1.OrganizationName);
                sPublicKey = defToken.ToTokenString();
                workflowLogger.Trace("Before validating license:{0}", DateTime.Now);
                LicenseKeyStatus licenseStatus = ValidatingLicense(serviceProvider);

                workflowLogger.Trace(string.Format("Success: {0}, Status: {1}, Error Message: {2}, Status Message: {3}", licenseStatus.Success, licenseStatus.Status, licenseStatus.ErrorMessage, licenseStatus.StatusMessage));

                // Both conditions must hold: a successful check that reports any status other than
                // REGISTERED still falls into the error branch.
                if (licenseStatus.Success && licenseStatus.Status == LicenseKeyStatus.REGISTERED)
                {
                    workflowLogger.Trace(string.Format("before calling CreateTrackingAttachment"));
                    // The tracking record is created before the email, so it is among the records
                    // that GetPowerShareAttachments reads for this bundle.
                    CreateTrackingAttachment(entity, service);
                    workflowLogger.Trace(string.Format("After calling CreateTrackingAttachment"));
                    CreateAndSendEmail(entity, context1, service, sPublicKey, workflowLogger);
                }
                else
                {
                    // With no custom status message, EXPIRED gets the registration text and every
                    // other failing status gets the trial text; a custom message is used as given.
                    // In all three cases the note is appended to the bundle's body before the
                    // throw.
                    if (string.IsNullOrEmpty(licenseStatus.StatusMessage))
                    {
                        if (licenseStatus.Status == LicenseKeyStatus.EXPIRED)
                        {
                            UpdatePowerShareBundleEmailBody(entity, service, "Error: PowerShare has expired.Please register PowerShare in the solutions area.");
                            throw new Exception(string.Format("Error: PowerShare has expired.Please register PowerShare in the solutions area."));
                        }
                        else
                        {
                            UpdatePowerShareBundleEmailBody(entity, service, "Error: PowerShare trial has expired.Please register PowerShare in the solutions area.");
                            throw new Exception(string.Format("Error: PowerShare trial has expired.Please register PowerShare in the solutions area."));
                        }
                    }
                    else
                    {
                        UpdatePowerShareBundleEmailBody(entity, service, licenseStatus.StatusMessage);
                        throw new Exception(string.Format("PowerShare Custom Error: {0}", licenseStatus.StatusMessage));
                    }

                }
            }
            catch (Exception ex)
            {
                // Every failure, including the license errors thrown just above, is wrapped again
                // here, so the final message nests FormatException's prefix around the inner
                // message.
                throw new Exception(FormatException(ex));
            }
        }

        private void CreateTrackingAttachment(Entity entity, IOrganizationService service)
        {
            try
            {
                Entity attachmentEntity = new Entity("pops_powershareattachment");
                // The record points back to the bundle twice: pops_documentguid holds the bundle
                // id as text and pops_parentbundleid references it. Its opened count starts at 0.
                attachmentEntity["pops_name"] = entity.GetAttributeValue<string>("pops_subject");
                attachmentEntity["pops_documentguid"] = entity.Id.ToString();
                attachmentEntity["pops_openedcount"] = 0;
                attachmentEntity["pops_parentbundleid"] = new EntityReference(entity.LogicalName, entity.Id);
                service.Create(attachmentEntity);
            }
            catch (Exception ex)
            {
                throw new Exception(FormatException(ex));
            }
        }

        private LicenseKeyStatus ValidatingLicense(IServiceProvider serviceProvider)
        {
            try
            {
                ConfigEntityInfo configEntity = new ConfigEntityInfo();
                configEntity.EntityName = "pops_powershareconfiguration";
                configEntity.NameField = "pops_name";
                configEntity.ValueField = "pops_value";
                configEntity.NameFieldValue = "License";
                // The configuration entity name, its name and value fields and the name License
                // are passed with the product code as it stands; the returned status decides which
                // branch Execute takes.
                LicenseKeyStatus result = new LicenseKeyStatus(configEntity, "PS", serviceProvider);
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(FormatException(ex));
            }
        }

        private void CreateAndSendEmail(Entity entity, IPluginExecutionContext context, IOrganizationService service, string license, ITracingService tracingService)
        {
            try
            {
                tracingService.Trace(string.Format("Start of CreateAndSendEmail"));
                Entity mailEntity = new Entity("email");
                EntityReference regardingObject = new EntityReference();
                string subject = string.Empty, emailBody = string.Empty, emailLink = string.Empty;

                // A lead wins over a contact when both are set. With neither, regardingObject
                // keeps a null LogicalName and the check below returns without creating an email.
                if (entity.Contains("pops_leadid"))
                    regardingObject = (EntityReference)entity["pops_leadid"];
                else if (entity.Contains("pops_contactid"))
                    regardingObject = (EntityReference)entity["pops_contactid"];

                if (entity.Contains("pops_subject"))
                    subject = entity["pops_subject"].ToString();

                if (entity.Contains("pops_emailbody"))
                    emailBody = entity["pops_emailbody"].ToString();

                if (entity.Contains("pops_linktext"))
                    emailLink = entity["pops_linktext"].ToString();

                Entity to = new Entity("activityparty");
                // Any regarding type other than contact or lead also ends the method without an
                // email and without an error.
                if (regardingObject.LogicalName == "contact" || regardingObject.LogicalName == "lead")
                    to.Attributes["partyid"] = regardingObject;
                else
                    return;

                // The sender is the user who triggered the plugin, taken from the execution
                // context.
                EntityReference sender = new EntityReference("systemuser", context.UserId);

                Entity from = new Entity("activityparty");
                from.Attributes["partyid"] = sender;

                EntityCollection collFrom = new EntityCollection();
                collFrom.Entities.Add(from);

                mailEntity.Attributes["from"] = collFrom;

                mailEntity.Attributes["regardingobjectid"] = regardingObject;
                EntityReference parentBundle = new EntityReference();
                parentBundle.Id = entity.Id;
                parentBundle.LogicalName = entity.LogicalName;

                mailEntity.Attributes["pops_parentbundleid"] = parentBundle;

                EntityCollection collTo = new EntityCollection();
                collTo.Entities.Add(to);
                mailEntity.Attributes["to"] = collTo;

                // Link handling runs first, so the placeholder check below sees the body after any
                // powersharetoken replacement. An appended link is only added when the body has no
                // placeholder.
                emailBody = CreateEmailyBody(emailBody, emailLink, license, entity.Id);

                if (emailBody.Contains("{Insert document list}"))
                {
                    //Added encryption for expiry date
                    string encryptedDate = string.Empty;
                    // Without pops_scheduledend the value stays empty, and the download links
                    // carry an empty d parameter.
                    if (entity.Attributes.ContainsKey("pops_scheduledend"))
                    {
                        // The end date is reduced to month/day/year text without leading zeros,
                        // then encrypted, before it goes into the links.
                        encryptedDate = Convert.ToDateTime(entity.Attributes["pops_scheduledend"].ToString()).ToString("M/d/yyyy");
                        encryptedDate = CryptorEngine.Encrypt(encryptedDate, true);
                    }

                    tracingService.Trace(string.Format("Before calling GetPowerShareAttachments"));
                    string attachments = GetPowerShareAttachments(entity.Id, service, license, encryptedDate);
                    tracingService.Trace(string.Format("After calling GetPowerShareAttachments"));

                    // string.Replace swaps every occurrence of the placeholder for the same list;
                    // if the bundle has no matching notes the list is empty and the placeholder
                    // simply disappears.
                    mailEntity.Attributes["description"] = emailBody.Replace("{Insert document list}", attachments);
                }
                else
                    mailEntity.Attributes["description"] = emailBody;

                mailEntity.Attributes["subject"] = subject;
                lock (mailEntity)
                {

                    // The email is first saved as a record; SendEmailRequest then sends it by its
                    // new id, and IssueSend true asks the platform to really dispatch it rather
                    // than only mark it as sent.
                    Guid emailcreated = service.Create(mailEntity);

                    tracingService.Trace(string.Format("Before creating email"));
                    SendEmailRequest sendEmailRequest = new SendEmailRequest();
                    tracingService.Trace(string.Format("AFter creating email"));
                    sendEmailRequest.EmailId = emailcreated;
                    sendEmailRequest.TrackingToken = string.Empty;
                    sendEmailRequest.IssueSend = true;
                    tracingService.Trace(string.Format("Before sending email"));
                    service.Execute(sendEmailRequest);
                    tracingService.Trace(string.Format("After sending email"));

                }
            }
            catch (Exception ex)
            {
                throw new Exception(FormatException((ex)));
            }
        }

        private string CreateEmailyBody(string emailBody, string emailLink, string license, Guid activityId)
        {

            try
            {
                string activityAttachmentLink = string.Format("documents.example/powershare/powersharepage.aspx?t={0}&aId={1}", license, activityId);

                if (emailBody.Contains("powersharetoken"))
                {
                    if (emailBody.Contains("powersharetoken/"))
                        emailBody = emailBody.Replace("powersharetoken/", activityAttachmentLink);
                    else
                        emailBody = emailBody.Replace("powersharetoken", activityAttachmentLink);
                }
                else if (!emailBody.Contains("powersharetoken") && !emailBody.Contains("{Insert document list}"))
                {
                    String htmlLink = "<br /><br /><a href='";
                    htmlLink += "https://" + activityAttachmentLink + "' target='_blank'>" + emailLink + "</a>";
                    emailBody = emailBody + htmlLink;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(FormatException(ex));
            }
            return emailBody;
        }

        private void UpdatePowerShareBundleEmailBody(Entity entity, IOrganizationService service, string ErrorMessage)
        {
            try
            {
                if (entity.Contains("pops_emailbody"))
                {
                    Entity _Entity = new Entity();
                    _Entity.LogicalName = entity.LogicalName;
                    _Entity.Id = entity.Id;
                    string emailBody = entity["pops_emailbody"].ToString();
                    // The error is appended in bold after two line breaks and the existing body is
                    // kept; a Target without pops_emailbody is left unchanged, with no update.
                    _Entity["pops_emailbody"] = emailBody + "<br /><br /><b>" + ErrorMessage + "</b>";
                    service.Update(_Entity);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(FormatException(ex));
            }
        }

        #region Methods which performs various functionalities
        private string FormatException(Exception exception)
        {
            // Frame 0 of the exception's own trace is the deepest frame, the method that threw.
            // Line and column come out as 0 when no debug symbols are available.
            var stackTrace = new StackTrace(exception, true);
            var stackFrame = stackTrace.GetFrame(0);
            var lineNumber = stackFrame.GetFileLineNumber();
            var columnNumber = stackFrame.GetFileColumnNumber();
            var currentMethodName = stackFrame.GetMethod().ToString();
            return String.Format("Function Name: {0}\nLine number: {1}\nColumn Number: {2}\nMessage: {3}", stackFrame.GetMethod().ToString(), stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), exception.Message);
        }

        /// <summary>
        /// This function will return the attachments
        /// </summary>
        /// <param name="powerShareBundleId">powerShareBundleId</param>
        /// <param name="service">IOrganizationService</param>
        /// <returns>attachments</returns>
        public string GetPowerShareAttachments(Guid powerShareBundleId, IOrganizationService service, string license, string bundleExpiryDate)
        {
            // Works in two queries: first the document guids of all attachment records under the
            // bundle, then the notes whose ids are in that guid list, sorted by subject. Returns
            // an empty string when the bundle has no attachment records.
            string attachments = string.Empty;
            ConditionExpression conditionExpression = new ConditionExpression("pops_parentbundleid", ConditionOperator.Equal, powerShareBundleId);
            FilterExpression filterExpression = new FilterExpression();
            filterExpression.FilterOperator = LogicalOperator.And;
            filterExpression.Conditions.Add(conditionExpression);

            QueryExpression query = new QueryExpression("pops_powershareattachment");
            query.Criteria.AddFilter(filterExpression);

            // Add columns to query.ColumnSet to include in the returned EntityCollection
            query.ColumnSet = new ColumnSet();
            query.ColumnSet.AddColumn("pops_documentguid");

            EntityCollection powerShareAttachmentCollection = service.RetrieveMultiple(query);

            if (powerShareAttachmentCollection != null && powerShareAttachmentCollection.Entities.Count > 0)
            {

                QueryExpression queryAnnotation = new QueryExpression("annotation");
                FilterExpression attachmentFilterExp = new FilterExpression();
                attachmentFilterExp.FilterOperator = LogicalOperator.Or;

                ConditionExpression attachmentCondition = new ConditionExpression();
                attachmentCondition.AttributeName = "annotationid";
                attachmentCondition.Operator = ConditionOperator.In;

                // Iterate theough Attached documents to get their names and create link

                foreach (Entity PowerShareAttachment in powerShareAttachmentCollection.Entities)
                {
                    // Records without a document guid are skipped; a value that is not valid Guid
                    // text makes the Guid constructor throw, which fails the whole email.
                    if (!PowerShareAttachment.Contains("pops_documentguid")) continue;

                    attachmentCondition.Values.Add(new Guid(PowerShareAttachment.GetAttributeValue<String>("pops_documentguid")));
                }

                attachmentFilterExp.Conditions.Add(attachmentCondition);
                queryAnnotation.Criteria.AddFilter(attachmentFilterExp);

                queryAnnotation.ColumnSet = new ColumnSet();
                queryAnnotation.ColumnSet.AddColumn("subject");
                queryAnnotation.ColumnSet.AddColumn("filename");

                queryAnnotation.Orders.Add(new OrderExpression("subject", OrderType.Ascending));

                // Retrieve Results
                EntityCollection annotationCollection = service.RetrieveMultiple(queryAnnotation);

                // Every link shares this base with the token, bundle id and encrypted expiry; each
                // note adds its own id as the attachment parameter.
                string openPage = string.Format("https://documents.example/powershare/DownloadAttachment.aspx?t={0}&aId={1}&d={2}", license, powerShareBundleId, bundleExpiryDate);

                string fileName = string.Empty;
                if (annotationCollection != null)
                {
                    foreach (Entity documentAttachment in annotationCollection.Entities)
                    {
                        // A present, non-empty subject is used as the link text; otherwise the
                        // note's file name is used.
                        if (documentAttachment.Attributes.ContainsKey("subject"))
                        {
                            if (!String.IsNullOrEmpty(documentAttachment["subject"].ToString()))
                                fileName = documentAttachment["subject"].ToString();
                            else
                                fileName = documentAttachment["filename"].ToString();
                        }
                        else
                            fileName = documentAttachment["filename"].ToString();

                        // Each note adds a line break and an anchor, so two notes yield two links
                        // stacked in subject order.
                        attachments += string.Format("<br /><a href='{0}&attachment={1}' target='_blank'>{2}</a>", openPage, documentAttachment.Id, fileName);
                    }
                }
            }
            return attachments;
        }
        #endregion
    }
}
