/*
 * Sends a notification email to the owner of a PowerShare bundle when one of its attachment
 * records is updated and the parent bundle has notify-me set. Execute checks for the Update
 * message, a Target input and the pops_powershareattachment entity, then asks
 * isParentBundle_NotifyMe whether to go on. RetrievePowerShareActivity reads the parent bundle's
 * id, owner, subject and contact or lead with one fetch query and passes them to
 * CreateAndSendEmail. That method addresses the email from the calling user to the bundle owner
 * and builds the body with CreateEmailyBody, using the URL from getServerUrl and the major version
 * from getCRMVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins
{
    /// <summary>
    /// This Plugin Will be handling the Notify Me Email.
    /// </summary>
    public class SendNotifyMeEmail : IPlugin
    {
        /// <summary>
        /// Execute Plugin
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Assigned only in the Target branch below; every other branch returns first, so
            // entity is always set when entity.Id is used later.
            Entity entity;

            // Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The plugin stops with an error rather than run without tracing, because later steps
            // call Trace unconditionally.
            if (tracingService == null)
                throw new InvalidPluginExecutionException("Create PowerShare Email: Failed to retrieve the tracing service.");


            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            //plugin will be only working on the update message
            tracingService.Trace(string.Format("Message:{0}", context.MessageName));

            // ContextMessage.Update.ToString() yields "Update", so Create, Delete and any other
            // message end the plugin here, before a service is created.
            if (context.MessageName != ContextMessage.Update.ToString())
                return;

            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // Calls run as the user who triggered the update; the same user id later becomes the
            // email sender.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // Writes every input parameter to the trace log for diagnosis only; nothing is read
            // from it here.
            foreach (KeyValuePair<string, object> pair in context.InputParameters)
                tracingService.Trace(string.Format("Key: {0} and Value:{1}", pair.Key, pair.Value));

            if (context.InputParameters.Contains("Target"))
            {
                entity = (Entity)context.InputParameters["Target"];
                // The literal is already lower case, so any casing of the entity name matches, and
                // an update to any other entity returns silently.
                if (context.PrimaryEntityName.ToLower() != "pops_powershareattachment") return;

                // No email is sent unless the attachment's parent bundle has notify-me set; an
                // attachment without a parent counts as not set.
                if (!isParentBundle_NotifyMe(service, entity.Id)) return;
            }
            else
                return;

            tracingService.Trace(string.Format("Message:{0}", context.MessageName));

            try
            {
                RetrievePowerShareActivity(entity.Id, service, tracingService, context.UserId);

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message carries the full text
                // of the original, including its stack trace.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// RetrievePowerShareActivity
        /// </summary>
        /// <param name="powerAttachmentId"></param>
        /// <param name="service"></param>
        /// <param name="tracingService"></param>
        /// <param name="systeUserId"></param>
        private void RetrievePowerShareActivity(Guid powerAttachmentId, IOrganizationService service, ITracingService tracingService, Guid systeUserId)
        {
            // An outer join from the attachment to its parent bundle under alias pa returns the
            // bundle columns as AliasedValue entries keyed "pa.<attribute>". The attachment row
            // still comes back when it has no parent.
            string fetchXML = @"
               <fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                  <entity name='pops_powershareattachment'>
                  <attribute name='pops_powershareattachmentid' />                
                  <order attribute='pops_name' descending='false' />
                <filter type='and'>
                    <condition attribute='pops_powershareattachmentid' operator='eq' value='{0}' />
                </filter>
                <link-entity name='pops_powersharebundle' link-type='outer' visible='false' to='pops_parentbundleid' from='pops_powersharebundleid' alias='pa'>                    
                   <attribute name='pops_powersharebundleid'/>
                    <attribute name='pops_contactid' />    
                    <attribute name='pops_leadid' />    
                    <attribute name='pops_subject' />
                    <attribute name='ownerid' />                    
                </link-entity>
                </entity>
                </fetch>";
            // {0} is the only brace pair in the template, so string.Format substitutes just the
            // attachment id; filtering on the primary key matches at most one row.
            fetchXML = string.Format(fetchXML, powerAttachmentId.ToString());

            tracingService.Trace(string.Format("Fetch XML:{0}", fetchXML));

            var results = service.RetrieveMultiple(new FetchExpression(fetchXML));

            if (results == null) return;

            // These defaults stay in place when no row or attribute is found, so
            // CreateAndSendEmail is still called, with an empty Guid, an empty subject and empty
            // references.
            var emailOwner = new EntityReference();
            var contactOrLead = new EntityReference();
            var powerShareActivityId = new Guid();
            var powerShareActivitySubject = string.Empty;

            foreach (var entity in results.Entities)
            {
                foreach (var pair in entity.Attributes)
                    tracingService.Trace(string.Format("Key: {0} and Value:{1}", pair.Key, pair.Value));

                //get the pashare bundle guid
                if (entity.Attributes.Contains("pa.pops_powersharebundleid"))
                {
                    powerShareActivityId = (Guid)((AliasedValue)entity["pa.pops_powersharebundleid"]).Value;
                    tracingService.Trace(" PowerShareBundleGUID: " + powerShareActivityId);
                }

                //get the powershare bundle owner.
                if (entity.Attributes.ContainsKey("pa.ownerid"))
                {
                    // The owner can be a user or a team; the reference is passed on unchanged as
                    // the email's single recipient.
                    emailOwner = entity.GetAttributeValue<AliasedValue>("pa.ownerid").Value as EntityReference;

                    tracingService.Trace(string.Format("Id :{0}, Name:{1}, Logical Name:{2}", emailOwner.Id, emailOwner.Name, emailOwner.LogicalName));

                }
                //get the powershare subject
                if (entity.Attributes.ContainsKey("pa.pops_subject"))
                {
                    powerShareActivitySubject = (entity.GetAttributeValue<AliasedValue>("pa.pops_subject").Value).ToString();
                    tracingService.Trace(string.Format("Subject :{0}", entity.GetAttributeValue<AliasedValue>("pa.pops_subject").Value));

                }

                // A contact takes precedence and the lead is used only when the bundle has no
                // contact; if neither is set, the name in the email body comes out empty.
                if (entity.Attributes.ContainsKey("pa.pops_contactid"))
                {
                    contactOrLead = (EntityReference)entity.GetAttributeValue<AliasedValue>("pa.pops_contactid").Value;
                }

                else if (entity.Attributes.ContainsKey("pa.pops_leadid"))
                {
                    contactOrLead = (EntityReference)entity.GetAttributeValue<AliasedValue>("pa.pops_leadid").Value;
                }

                // Only the first row is read, which is the only row a primary-key filter can
                // return.
                break;
            }

            CreateAndSendEmail(powerShareActivityId, powerShareActivitySubject, contactOrLead, emailOwner, systeUserId, service, tracingService);


        }

        /// <summary>
        /// Create an Email and send the email
        /// </summary>
        /// <param name="powershareActivityId"></param>
        /// <param name="emailSubject"></param>
        /// <param name="regardingobjectId"></param>
        /// <param name="_powerShareActivityOwner"></param>
        /// <param name="systemUserId"></param>
        /// <param name="service"></param>
        /// <param name="tracing"></param>
        private void CreateAndSendEmail(Guid powershareActivityId, string emailSubject, EntityReference regardingobjectId, EntityReference _powerShareActivityOwner, Guid systemUserId, IOrganizationService service, ITracingService tracing)
        {
            try
            {
                //Adding two activity party records to email a from and to
                Entity email = new Entity("email");
                string emailBody = string.Empty;

                // The sender is the user the plugin runs as, passed in from context.UserId by
                // Execute.
                var systemUserEntity = new EntityReference("systemuser", systemUserId);
                Entity activityPartyFrom = new Entity("activityparty");
                activityPartyFrom.Attributes["partyid"] = systemUserEntity;
                EntityCollection emailFrom = new EntityCollection();
                emailFrom.Entities.Add(activityPartyFrom);
                // Activity party fields take an EntityCollection of activityparty entities, each
                // pointing at its party through partyid, even when there is only one party.
                email.Attributes["from"] = emailFrom;

                Entity activityPartyTo = new Entity("activityparty");
                activityPartyTo.Attributes["partyid"] = _powerShareActivityOwner;
                EntityCollection emailTo = new EntityCollection();
                emailTo.Entities.Add(activityPartyTo);
                email.Attributes["to"] = emailTo;


                //Get the Server URL for the Power Share Bundle record
                string crmServerUrl = getServerUrl(service, tracing);
                // Read for each email; the major version picks one of two link formats in
                // CreateEmailyBody.
                int crmVersion = getCRMVersion(service);

                //Creating the EMail Body
                emailBody = CreateEmailyBody(emailBody, powershareActivityId, regardingobjectId,crmVersion, crmServerUrl);


                //// Email Body
                email.Attributes["description"] = emailBody;

                //// Email Subject
                email.Attributes["subject"] = emailSubject;

                //// Create the EMail Record
                Guid emailGuid = service.Create(email);

                //// Send the Email
                var sendEmailRequest = new SendEmailRequest();
                sendEmailRequest.EmailId = emailGuid;
                // IssueSend true asks the server to actually send the stored email instead of only
                // marking it sent; the tracking token is left empty.
                sendEmailRequest.TrackingToken = "";
                sendEmailRequest.IssueSend = true;
                service.Execute(sendEmailRequest);
            }

            catch (Exception ex)
            {
                // Rewrapped the same way as in Execute, so the caller receives the original's full
                // text as the message.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Create Email Body
        /// </summary>
        /// <returns></returns>
        private string CreateEmailyBody(string emailBody, Guid activityId, EntityReference regardingobjectId, int crmVersion, string serverUrl)
        {
            string viewedText = string.Empty;
            string url = string.Empty;
            try
            {
                // regardingobjectId.Name is whatever name the fetch returned for the contact or
                // lead; a null name formats as empty, giving " has viewed your PowerShare
                // documents!".
                viewedText = string.Format("{0} has viewed your PowerShare documents!<br /><br />", regardingobjectId.Name);
                string bundleUrl = string.Empty;
                if (!string.IsNullOrEmpty(serverUrl))
                {
                    // A configured value with or without a trailing slash yields the same link.
                    if (!serverUrl.EndsWith("/")) serverUrl = serverUrl + "/";
                    // Major versions below 6 get the older link with the id inside extraqs, and so
                    // does the 0 returned when the version cannot be parsed; 6 and above put the
                    // id in its own parameter. For example, a version string beginning "6." gives
                    // 6 and the newer form.
                    if (crmVersion < 6)
                        bundleUrl = serverUrl + "main.aspx?etn=pops_powersharebundle&extraqs=id%3d%257b" + activityId.ToString() + "%257d%26pagemode%3diframe&pagetype=entityrecord";
                    else
                        bundleUrl = serverUrl + "main.aspx?etn=pops_powersharebundle&extraqs=&histKey=540189452&id=%7b" + activityId.ToString() + "%7d&newWindow=true&pagetype=entityrecord";
                }

                // With no configured URL, the body carries only the viewed sentence and no link.
                if (bundleUrl != string.Empty)
                {
                    url = "Click <a href='" + bundleUrl + "' target='_blank'>here </a> to view Power Share record.";
                }

                // The only caller passes an empty emailBody, so the result is the viewed sentence
                // followed by the optional link.
                emailBody = emailBody + viewedText + url;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            return emailBody;
        }

        /// <summary>
        /// Get the URL for the Power Share Bundle
        /// </summary>
        /// <param name="service"></param>
        /// <param name="tracing"></param>
        /// <returns></returns>
        private string getServerUrl(IOrganizationService service, ITracingService tracing)
        {

            try
            {
                tracing.Trace("1. Entered in getServerUrl");
                string url = "";
                // Looks up the configuration row whose pops_name is exactly "Client Org URL"; its
                // pops_value is read as the base server URL.
                ConditionExpression nameCondition = new ConditionExpression();
                nameCondition.AttributeName = "pops_name";
                nameCondition.Operator = ConditionOperator.Equal;
                nameCondition.Values.Add("Client Org URL");

                tracing.Trace("2.Condition made");

                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(nameCondition);

                QueryExpression queryEntities = new QueryExpression("pops_powershareconfiguration");
                queryEntities.ColumnSet.AllColumns = true;
                queryEntities.Criteria.AddFilter(filter);

                tracing.Trace("3. query made");

                var result = service.RetrieveMultiple(queryEntities);

                tracing.Trace("4. entity retrieved.");

                // With several matching rows the first one returned is used; with no row, or a row
                // without pops_value, the result is an empty string, and the email then carries no
                // link.
                if (result.Entities.Count > 0)
                {

                    tracing.Trace("5. COunt is greater then 0. " + result.Entities.Count);


                    if (result.Entities[0].Attributes.Contains("pops_value"))
                    {
                        tracing.Trace("6. entity[0] contains value : " + result.Entities[0]["pops_value"].ToString());
                        url = result.Entities[0]["pops_value"].ToString();
                        tracing.Trace("7. url is : " + url);
                    }
                }

                tracing.Trace("9. Returning url as : " + url);
                return url;

            }
            catch (Exception ex)
            {
                tracing.Trace("10 Exception Found: "+ ex.Message.ToString());
                // The bare throw rethrows the original exception with its stack trace after the
                // message has been traced.
                throw;
            }


        }

        /// <summary>
        /// Check if the Notify Me is checked or Not on Parent Power Share Bundle
        /// </summary>
        /// <param name="service"></param>
        /// <param name="powerShareAttachmentGUID"></param>
        /// <returns></returns>
        private bool isParentBundle_NotifyMe(IOrganizationService service, Guid powerShareAttachmentGUID)
        {

            try
            {
                bool isNotifyMe = false;

                // An empty id skips the query and counts as notify-me not set.
                if (powerShareAttachmentGUID != Guid.Empty)
                {

                    // Uses the same outer join as RetrievePowerShareActivity but reads only the
                    // parent bundle's pops_notifyme flag.
                    var fetchXML = @"
               <fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                  <entity name='pops_powershareattachment'>
                  <attribute name='pops_powershareattachmentid' />  
                <filter type='and'>
                    <condition attribute='pops_powershareattachmentid' operator='eq' value='{0}' />
                </filter>
                <link-entity name='pops_powersharebundle' link-type='outer' visible='false' to='pops_parentbundleid' from='pops_powersharebundleid' alias='pa'>
                    <attribute name='pops_notifyme' />         
                </link-entity>
                </entity>
                </fetch>";
                    fetchXML = string.Format(fetchXML, powerShareAttachmentGUID.ToString());

                    var results = service.RetrieveMultiple(new FetchExpression(fetchXML));

                    if (results == null)
                    {
                        return false;
                    }

                    foreach (var entity in results.Entities)
                    {
                        foreach (var pair in entity.Attributes)

                            if (entity.Attributes.ContainsKey("pa.pops_notifyme"))
                            {
                                // The aliased key is absent when the flag is null or the
                                // attachment has no parent bundle, which leaves the result false.
                                isNotifyMe = (Boolean)entity.GetAttributeValue<AliasedValue>("pa.pops_notifyme").Value;
                            }

                        // Only the first row is inspected; the primary-key filter returns at most
                        // one.
                        break;
                    }

                }
                return isNotifyMe;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Get CRM Version
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private int getCRMVersion(IOrganizationService service)
        {
            //Get CRM Version
            int crmVersionNumber = 0; 

             RetrieveVersionRequest requestVersion = new RetrieveVersionRequest();
             RetrieveVersionResponse responseVersion = (RetrieveVersionResponse)service.Execute(requestVersion);
             string crmVersion = responseVersion.Version.Substring(0, responseVersion.Version.IndexOf('.'));
             // If the prefix is not numeric, TryParse leaves 0, which selects the older URL
             // format.
             int.TryParse(crmVersion, out crmVersionNumber);

            return crmVersionNumber;
        }

        /// <summary>
        /// Retrieve entity for the user
        /// </summary>
        /// <param name="EntityName"></param>
        /// <param name="col"></param>
        /// <param name="RecordID"></param>
        /// <param name="pOrganizationService"></param>
        /// <returns></returns>
        private Entity RetrieveEntityRecord(string EntityName, ColumnSet col, Guid RecordID, IOrganizationService pOrganizationService)
        {
            // Thin wrapper that retrieves one record by logical name and id with the given
            // columns.
            return pOrganizationService.Retrieve(EntityName, RecordID, col);
        }
    }
}
