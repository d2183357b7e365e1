/*
 * Runs as a plugin on update of a record: when the post-image merged with the target shows
 * pps_sentemailstatus true, it loads the pps_response whose id is the record's regardingobjectid.
 * It then builds a text report with CreateLogEntry and mails it with SendEmailTo to the addresses
 * held in the response's pps_log field. The report is assembled from two FetchXML queries:
 * RetrieveAllSystemUsers finds the response's owning users, and GetUserForBu finds users filtered
 * on the record's id, and the two are matched on parent business unit. If the response has
 * pps_sendcopyto set, GenerateCampaignResponse may then create a campaign response. Every call
 * goes through the organization service built for the calling user, and the PluginLogger in _log
 * is created in Execute before any helper that uses it.
 */
using TelriNia.Xrm.Common;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Web.Services.Protocols;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// The platform calls Execute once per triggering message; the _log field is set near the start
    /// of each Execute and read by the private helpers.
    /// </summary>
    public class SendCompletedEmail : IPlugin
    {
        /// <summary>
        /// Assigned in Execute before SendEmailTo runs; SendEmailTo reads it without a null check,
        /// so it depends on that order.
        /// </summary>
        PluginLogger _log;

        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Sets the process-wide ServicePointManager protocol to TLS 1.2 before any service
            // call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Obtain the organization service reference.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls through this service run as the user who triggered the message, so that user's
            // privileges govern every retrieve, create and send below.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Obtain the tracing service.
            ITracingService tracingService =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                // The logger reads its settings from pps_configuration records and writes entries
                // to pps_log using the field names mapped here; it is built inside the try so a
                // failure to create it goes through the same catch blocks.
                _log = PluginLogger.CreateInstance(new PluginLoggerConfig
                {
                    ConfigEntityName = "pps_configuration",
                    ConfigPrimaryAttributeName = "pps_name",
                    ConfigValueAttributeName = "pps_value",
                    LogEntityName = "pps_log",
                    LogPrimaryAttributeName = "pps_name",
                    LogLevelAttributeName = "pps_likelevel",
                    LogMessageAttributeName = "pps_message"
                }, service, tracingService);

                if (_log.IsInfoEnabled)
                    _log.Info("SendAquireFromEmail starting...");

                // verify this is an update operation and exit if not

                if (context.Stage != 40) return;
                // The message name is lowered before comparison, so both 'Update' and 'update'
                // pass; with the stage check this limits the work to one stage of update messages.
                if (context.MessageName.ToLower() != "update") return;
                if (!context.InputParameters.Contains("Target")) return;

                // Requires an image registered under the name postimage; the collection indexer
                // throws if the step supplies none.
                Entity postImage = context.PostEntityImages["postimage"];
                int result = 0;
                bool pps_sentemailstatus = false;

                // Values start from the post-image and are then overwritten by the target when it
                // carries them, so the update's own values win; for example, post-image pps_result
                // 2 and target pps_result 5 give result 5.
                if (postImage.Contains("pps_sentemailstatus"))
                {
                    pps_sentemailstatus = (bool)postImage.Attributes["pps_sentemailstatus"];
                }

                if (postImage.Contains("pps_result"))
                {
                    result = (int)postImage.Attributes["pps_result"];
                }

                if (context.InputParameters.Contains("Target"))
                {
                    // Target is read only when it is an Entity; any other type leaves the
                    // post-image values in place.
                    if (context.InputParameters["Target"] is Entity)
                    {
                        Entity target = (Entity)context.InputParameters["Target"];

                        if (target.Contains("pps_result"))
                        {
                            result = (int)target.Attributes["pps_result"];
                        }

                        if (target.Contains("pps_sentemailstatus"))
                        {
                            pps_sentemailstatus = (bool)target.Attributes["pps_sentemailstatus"];
                        }
                    }
                }

                // Nothing more happens unless pps_sentemailstatus ends up true; when the attribute
                // is absent from both image and target it counts as false.
                if (!pps_sentemailstatus) return;

                if (postImage != null)
                {
                    // Updating a record
                    EntityReference regarding = postImage.Contains("regardingobjectid") ? (EntityReference)postImage.Attributes["regardingobjectid"] : null;
                    // The regarding id is used below as a pps_response id, whatever logical name
                    // the reference carries.
                    if (regarding == null) return;

                    // Subject and body fall back to empty strings when the post-image lacks them,
                    // and campaign stays null.
                    string subject = postImage.Contains("pps_subject") ? postImage.Attributes["pps_subject"].ToString() : "";
                    string body = postImage.Contains("pps_message") ? postImage.Attributes["pps_message"].ToString() : "";
                    EntityReference campaign = postImage.Contains("pps_campaignid") ? (EntityReference)postImage.Attributes["pps_campaignid"] : null;

                    // The response is fetched with all columns because later steps read its
                    // pps_name, pps_log, ownerid and pps_sendcopyto.
                    if (_log.IsInfoEnabled)
                        _log.Info("Retrieving response");

                    // Retrieve response
                    Entity rs = service.Retrieve("pps_response", regarding.Id, new ColumnSet(true));

                    if (_log.IsInfoEnabled)
                        _log.Info("Response retrieved");

                    if (rs != null)
                    {
                        // The report is built before pps_log is checked, so its two queries run
                        // even when no email is sent.
                        string logText = CreateLogEntry(postImage, rs, campaign, body, subject, result, service);
                        // pps_log on the response holds the recipient list, separated by
                        // semicolons and/or commas, that SendEmailTo splits.
                        string logfield = rs.Contains("pps_log") ? rs.Attributes["pps_log"].ToString() : "";
                        // The email is sent from the response's owner when one is set, otherwise
                        // from the calling user.
                        Guid ownerId = rs.Contains("ownerid") ? ((EntityReference)rs.Attributes["ownerid"]).Id : context.UserId;
                        if (!string.IsNullOrEmpty(logfield))
                        {
                            // The report becomes the email description, and the record's message
                            // text goes into the email's pps_message field.
                            SendEmailTo(service, logfield, campaign, logText, body, ownerId);
                        }
                    }

                    // The copy-to step runs whether or not an email was sent above.
                    if (rs.Contains("pps_sendcopyto"))
                    {
                        if (rs.Attributes["pps_sendcopyto"] != null)
                        {
                            // The updated record itself is passed as the originating activity of
                            // the campaign response.
                            EntityReference fromEmailParty = new EntityReference()
                            {
                                Id = postImage.Id,
                                LogicalName = postImage.LogicalName
                            };
                            _log.Info("SendAqcuireFromEmail pps_sendcopyto " + ((EntityReference)rs["pps_sendcopyto"]).Id.ToString() + " " + ((EntityReference)rs["pps_sendcopyto"]).LogicalName);
                            // Arguments map by position: pps_sendcopyto fills the Campaign
                            // parameter, pps_campaignid fills Regarding, the body fills Name and
                            // the record's ownerid fills Owner. Because Regarding decides whether
                            // anything is created, the campaign reference's type controls this
                            // step, and ownerid is read by indexer, so the post-image must include
                            // it.
                            GenerateCampaignResponse(service, _log, (EntityReference)rs["pps_sendcopyto"], campaign, body, (EntityReference)postImage["ownerid"], fromEmailParty);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Each catch rethrows the same exception object, so failures still reach the
                // platform; the three branches behave alike.
                throw ex;
            }
            catch (SoapException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Creates an email from emailOwner to each address parsed out of sendtos, with emailBody
        /// as the description and the campaign reference in pps_campaignid, then sends it with
        /// SendEmailRequest.
        /// </summary>
        private void SendEmailTo(IOrganizationService _service, string sendtos, EntityReference campaign, string emailBody, string emailMessage, Guid emailOwner)
        {
            try
            {
                if (_log.IsInfoEnabled)
                    _log.Info("Creating e-mail");

                Entity email = new Entity("email");

                // The owner id is wrapped as a systemuser reference for the single from party.
                EntityReference sendersparty = new EntityReference("systemuser", emailOwner);

                Entity fromParty = new Entity("activityparty");
                fromParty.Attributes["partyid"] = sendersparty;
                var fromCollection = new EntityCollection();
                fromCollection.Entities.Add(fromParty);
                email.Attributes["from"] = fromCollection;

                List<string> tos = new List<string>();

                // Semicolons are split first and each piece is then split on commas, so
                // 'a@x;b@x,c@x' yields three addresses; empty entries are dropped but spaces are
                // kept, so 'a@x; b@x' yields ' b@x' with a leading space.
                if (sendtos.Contains(";"))
                {

                    foreach (string to in sendtos.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (to.Contains(","))
                        {
                            foreach (string sto in to.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                            {
                                tos.Add(sto);
                            }
                        }
                        else
                        {
                            tos.Add(to);
                        }
                    }
                }
                else if (sendtos.Contains(","))
                {
                    foreach (string to in sendtos.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        tos.Add(to);
                    }
                }
                else
                {
                    // A string with neither separator becomes the only recipient, unchanged.
                    if (!sendtos.Contains(";") && !sendtos.Contains(","))
                    {
                        tos.Add(sendtos);
                    }
                }

                EntityCollection mailboxTo = new EntityCollection();
                foreach (string to in tos)
                {
                    Entity toParty = new Entity("activityparty");
                    // Recipients are given only by address text with no partyid, so no record is
                    // linked to them here.
                    toParty.Attributes["addressused"] = to;
                    mailboxTo.Entities.Add(toParty);
                }

                email.Attributes["to"] = mailboxTo;
                email.Attributes["description"] = emailBody;
                // When campaign is null, pps_campaignid is written as null.
                email.Attributes["pps_campaignid"] = campaign;
                // pps_message is set only when the text is non-empty.
                if (!string.IsNullOrEmpty(emailMessage))
                    email.Attributes["pps_message"] = emailMessage;

                if (_log.IsInfoEnabled)
                    _log.Info("Creating e-mail in dynamics");

                // The email record must exist before it can be sent; its new id feeds the send
                // request.
                Guid emailId = _service.Create(email);

                if (_log.IsInfoEnabled)
                    _log.Info("e-mail created " + emailId.ToString());

                //send email
                SendEmailRequest sendEmailreq = new SendEmailRequest
                {
                    EmailId = emailId,
                    TrackingToken = "",
                    IssueSend = true
                };

                // With IssueSend true the platform delivers the message rather than only marking
                // it as sent.
                _service.Execute(sendEmailreq);

            }
            catch (SoapException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Writes a pps_log record with only pps_name set, outside PluginLogger and its level
        /// checks.
        /// </summary>
        private void cLogMessage(string Message, IOrganizationService service)
        {
            Entity logg = new Entity("pps_log");
            logg["pps_name"] = Message;
            service.Create(logg);
        }


        /// <summary>
        /// Builds the plain-text report that SendEmailTo mails: a header with the response's
        /// pps_name, the campaign name, an optional owner name, the message and the result, then
        /// one block per row of RetrieveAllSystemUsers. The email parameter supplies the id passed
        /// to GetUserForBu. Returns an empty string when rs is null.
        /// </summary>
        private string CreateLogEntry(Entity email, Entity rs, EntityReference campaign, string body, string subject, int result, IOrganizationService service)
        {
            string compaignname = string.Empty;
            string owning_user = string.Empty;
            if (rs == null)
                return compaignname;

            // Owner names are looked up only for an account or contact reference, with account
            // reading owninguser and contact reading pps_owner; any other type leaves owning_user
            // empty, which drops the 'Attempt by user' line.
            if (campaign != null)
            {
                if (campaign.LogicalName == "account" || campaign.LogicalName == "contact")
                {
                    Entity campaignEntity = service.Retrieve(campaign.LogicalName, campaign.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));

                    if (campaignEntity != null)
                    {
                        if (campaignEntity.LogicalName == "account")
                        {
                            owning_user = campaignEntity.Contains("owninguser") ? ((EntityReference)campaignEntity.Attributes["owninguser"]).Name.ToString() : "";
                        }
                        else if (campaignEntity.LogicalName == "contact")
                        {
                            owning_user = campaignEntity.Contains("pps_owner") ? ((EntityReference)campaignEntity.Attributes["pps_owner"]).Name.ToString() : "";
                        }
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Survey completed");
            sb.Append(" e-mail");
            sb.AppendLine(":");
            sb.AppendLine("   ---------------------------------------------------");
            sb.AppendLine("");
            sb.AppendLine("Email address: " + (rs.Contains("pps_name") ? rs.Attributes["pps_name"].ToString() : ""));
            // The display name comes from the reference's Name; a null reference or an empty name
            // prints 'No Name'.
            sb.AppendLine("Email send to: " + (campaign != null ? string.IsNullOrEmpty  (campaign.Name.ToString()) ? "No Name" : campaign.Name.ToString() : "No Name"));

            if (!string.IsNullOrEmpty(owning_user))
                sb.AppendLine("Attempt by user: " + owning_user);

            sb.AppendLine("Message: " + body);

            // A result of zero or below counts as none and is left out.
            if (result > 0)
                sb.AppendLine("Result: " + result.ToString());

            sb.AppendLine("Operation: Email Send");

            // Both queries run once per report; the loop then joins their results in memory
            // instead of querying once per row.
            EntityCollection systemUsers = RetrieveAllSystemUsers(rs.Id, service);
            EntityCollection systemUsersFromFetch = GetUserForBu(email.Id.ToString(), service);

            // These hold the last user and business unit printed, so a heading is written only
            // when the value changes between consecutive rows; the fetch orders by fullname, which
            // keeps each user's rows together.
            Guid previousUserId = Guid.Empty;
            Guid previousBusinessUnitId = Guid.Empty;

            foreach (var su in systemUsers.Entities)
            {
                // Every aliased value is cast directly, so each row must carry all seven aliases;
                // a missing one throws.
                Guid user_id = (Guid)((AliasedValue)su.Attributes["systemuser1.systemuserid"]).Value;
                string userName = ((AliasedValue)su.Attributes["systemuser1.fullname"]).Value.ToString();
                Guid bu_id = (Guid)((AliasedValue)su.Attributes["businessunit1.businessunitid"]).Value;
                string bu_name = ((AliasedValue)su.Attributes["businessunit1.name"]).Value.ToString();
                Guid bu_parent = (Guid)((AliasedValue)su.Attributes["systemuser.pps_parentbusiness"]).Value;
                string bu_parent_name = ((AliasedValue)su.Attributes["systemuser.pps_parentbusinessname"]).Value.ToString();
                int resultvalue = ((OptionSetValue)((AliasedValue)su.Attributes["systemuser3.businessunitid"]).Value).Value;

                // Keeps GetUserForBu rows whose businessunitid equals this row's parent business
                // unit and sorts them by the text form of pps_processedon, so ordering is by
                // string; rows without it sort first as empty strings.
                var systemuser = systemUsersFromFetch.Entities.Where(su1 => su1.Contains("businessunitid") && ((EntityReference)su1.Attributes["businessunitid"]).Id == bu_parent).OrderBy(su2 => su2.Contains("pps_processedon") ? su2.Attributes["pps_processedon"].ToString() : "").ToList();

                bool logheader = false;

                // Example: rows for users A, A, B print A's name once, then a separator and B's
                // name; logheader records that separator so the business unit check adds no second
                // blank line.
                if (previousUserId != user_id)
                {
                    if (previousUserId != Guid.Empty)
                    {
                        logheader = true;
                        sb.AppendLine("");
                        sb.AppendLine("   ---------------------------------------------------");
                    }

                    previousUserId = user_id;
                    sb.AppendLine("   " + userName + ":");
                }

                // A change of business unit prints its name in brackets, preceded by a blank line
                // unless a user separator was just written.
                if (previousBusinessUnitId != bu_id)
                {
                    if (previousBusinessUnitId != Guid.Empty && !logheader)
                    {
                        sb.AppendLine("");
                    }

                    previousBusinessUnitId = bu_id;
                    sb.AppendLine("   (" + bu_name + ")");
                    sb.AppendLine("");
                }

                // The subheading is the first match's pps_employeeid, or the parent business unit
                // name when it has none or there is no match.
                if (systemuser.Count > 0)
                {
                    Entity entity = systemuser[0];
                    sb.AppendLine("      " + (entity.Contains("pps_employeeid") ? entity.Attributes["pps_employeeid"].ToString() : bu_parent_name) + ":");
                }
                else
                {
                    sb.AppendLine("      " + bu_parent_name + ":");
                }

                if (systemuser.Count > 0)
                {
                    // The option value read from the systemuser3.businessunitid alias picks the
                    // layout: one value lists each match with its processed date and result,
                    // another lists results only, and any other value prints the first match's
                    // result with Append, so the blank line that follows ends that line.
                    if (resultvalue == 524080008)
                    {
                        sb.AppendLine("      Results:");
                        foreach (Entity entity in systemuser)
                        {
                            string resultText = entity.Contains("pps_result") ? entity.Attributes["pps_result"].ToString() : "No Result";
                            string calendarDate = entity.Contains("pps_processedon") ? entity.Attributes["pps_processedon"].ToString() : "No Result";
                            sb.AppendLine("         " + calendarDate + ":");
                            sb.AppendLine("            " + resultText + ", ");
                        }

                        sb.AppendLine("         End results");
                    }
                    else if (resultvalue == 524080006)
                    {
                        sb.AppendLine("      Show results");

                        foreach (Entity entity in systemuser)
                        {
                            string resultText = entity.Contains("pps_result") ? entity.Attributes["pps_result"].ToString() : "No Result";

                            sb.AppendLine("         " + resultText + ", ");
                        }

                        sb.AppendLine("         End results");

                    }
                    else
                    {
                        var res = systemuser[0];
                        if (res != null)
                        {
                            sb.Append("            " + (res.Contains("pps_result") ? res.Attributes["pps_result"].ToString() : "No Result") + ":");
                        }
                    }
                }
                else
                {
                    // With no matches the block shows 'No Result'.
                    sb.AppendLine("         No Result");
                }


                // A blank line separates each row's block from the next.
                sb.AppendLine("");
            }

            sb.AppendLine("");
            sb.AppendLine("   ---------------------------------------------------");
            sb.Append("");

            return sb.ToString();
        }

        /// <summary>
        /// FetchXML for enabled system users joined to the pps_response whose id is survey_id, with
        /// the aliased links whose columns CreateLogEntry reads; the Guid is inserted into the
        /// condition as text.
        /// </summary>
        private EntityCollection RetrieveAllSystemUsers(Guid survey_id, IOrganizationService service)
        {
            string sFetch = @"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" no-lock=""false"" distinct=""true"">
                         <entity name=""systemuser"">
                           <attribute name=""fullname"" />
                           <attribute name=""businessunitid"" />
                           <attribute name=""title"" />
                           <attribute name=""address1_telephone1"" />
                           <order descending=""false"" attribute=""fullname"" />
                           <attribute name=""pps_parentbusiness"" />
                           <attribute name=""pps_parentbusinessname"" />
                           <filter type=""and"">
                             <condition attribute=""isdisabled"" operator=""eq"" value=""0"" />
                           </filter>
                           <link-entity name=""pps_response"" from=""ownerid"" to=""systemuserid"" link-type=""inner"">
                           <attribute name=""pps_result"" />
                            <filter type=""and"">
                             <condition attribute=""pps_responseid"" operator=""eq"" value=""" + survey_id.ToString() + @""" />
                            </filter>
                            <link-entity name=""systemuser"" from=""systemuserid"" to=""ownerid"" alias=""systemuser1"">
                            <attribute name=""fullname"" />
                            <attribute name=""businessunitid"" />
                            </link-entity> 
                             <link-entity name=""businessunit"" from=""businessunitid"" to=""systemuser1.businessunitid"" alias=""businessunit1"">
                               <attribute name=""name""/>
                              <attribute name=""businessunitid"" />
                            </link-entity>
                             <link-entity name=""businessunit"" from=""businessunitid"" to=""systemuser.businessunitid"" alias=""businessunit2"">
                             <attribute name=""name""/>
                              <attribute name=""businessunitid"" />
                            </link-entity>
                            <link-entity name=""businessunit"" from=""businessunitid"" to=""systemuser3.businessunitid"" alias=""businessunit3"">
                             <attribute name=""businessunitid"" />
                            </link-entity>
                           </link-entity> 
                         </entity>
                       </fetch>";

            return service.RetrieveMultiple(new FetchExpression(sFetch));
        }

        /// <summary>
        /// Returns users whose pps_contactsurveyid equals the given text, ordered by
        /// pps_employeeid; CreateLogEntry passes a Guid's string form, which is inserted into the
        /// XML as it stands.
        /// </summary>
        private EntityCollection GetUserForBu(string contactsurveyid, IOrganizationService service)
        {
            string sFetch = @"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" no-lock=""false"" distinct=""true"">
                         <entity name=""systemuser"">
                           <attribute name=""fullname"" />
                           <attribute name=""businessunitid"" />
                           <attribute name=""title"" />
                           <attribute name=""address1_telephone1"" />
                           <attribute name=""pps_employeeid"" />
                           <attribute name=""systemuserid"" />
                           <order descending=""false"" attribute=""pps_employeeid"" />
                           <filter type=""and"">
                             <condition attribute=""pps_contactsurveyid"" operator=""eq"" value=""" + contactsurveyid + @""" />
                           </filter>
                         </entity>
                       </fetch>";

            return service.RetrieveMultiple(new FetchExpression(sFetch));
        }

        /// <summary>
        /// Creates a campaign response only when the Regarding argument points to a contact,
        /// account or lead. No Regarding, or any other type, returns without doing anything.
        /// </summary>
        public void GenerateCampaignResponse(IOrganizationService service, PluginLogger _log, EntityReference Campaign, EntityReference Regarding, string Name, EntityReference Owner, EntityReference originatingActivity)
        {
            if (Regarding != null && (Regarding.LogicalName == "contact" || Regarding.LogicalName == "account" || Regarding.LogicalName == "lead"))
            {
                try
                {

                    Entity campaignResponse = new Entity("campaignresponse");
                    campaignResponse.Attributes["pps_campaignid"] = Campaign;
                    // The Name argument is stored with a fixed 'Select Account: ' prefix.
                    campaignResponse.Attributes["pps_message"] = "Select Account: " + Name;

                    // Set Regarding
                    if (Regarding != null)
                    {
                        // Regarding is set as a collection holding one activity party rather than
                        // as a plain reference.
                        Entity regobj = new Entity("activityparty");
                        regobj.Attributes["partyid"] = Regarding;
                        EntityCollection regobjCol = new EntityCollection();
                        regobjCol.Entities.Add(regobj);
                        campaignResponse["regardingobjectid"] = regobjCol;
                    }

                    // Links the response back to the record that triggered the plugin.
                    campaignResponse.Attributes["originatingactivityid"] = originatingActivity;

                    // Set other attributes
                    campaignResponse.Attributes["createdon"] = DateTime.Today;
                    // createdon is set to the server's current date at midnight, and channelcode
                    // is set to the fixed option 6.
                    campaignResponse.Attributes["channelcode"] = new OptionSetValue(6);
                    // Owner comes from the caller, which passes the triggering record's owner.
                    campaignResponse.Attributes["ownerid"] = Owner;

                    // A failed create goes to the catch blocks below and is rethrown to the
                    // caller.
                    Guid campaignResponseId = service.Create(campaignResponse);

                    // This _log is the parameter, not the field; Execute passes its own field.
                    _log.Info("New campaign response created " + campaignResponseId.ToString());
                }
                catch (SoapException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
