using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerWebTraffic.Debugger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    /// <summary>
    /// Plugin for email create: appends a visitor token to links in the body that point to
    /// configured tracked domains, so later visits can be tied to the recipient contact or lead.
    /// </summary>
    public class EmailPlugin : IPlugin
    {
        private string fn_RegardingObject = "regardingobjectid";
        private string fn_Description = "description";

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            Entity targetEntity = null;
            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parmameters.
                targetEntity = (Entity)context.InputParameters["Target"];
                // Only email records are handled; any other entity passes through unchanged.
                if (context.PrimaryEntityName != "email")
                {
                    return;
                }
                // The message name is lowered so that "Create" and "create" both match; updates
                // and other messages are ignored.
                if (context.MessageName.ToLower() != "create")
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // Re-Open the Organization Service with the Admin Impersonated user.
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id opens the service as the plugin's own system user, so the
            // configuration query does not depend on the sender's rights.
            IOrganizationService adminService = serviceFactory.CreateOrganizationService(null);
            try
            {
                CheckRegardingObject(targetEntity, adminService);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the token from the regarding record, or from the first contact or lead in the
        /// "to" list, then rewrites the description on the target so the changed body is the one
        /// saved.
        /// </summary>
        private void CheckRegardingObject(Entity pTargetEntity, IOrganizationService adminService)
        {
            string strOriginToken = string.Empty;

            var streamBody = string.Empty;

            if (pTargetEntity.Contains(fn_Description) && pTargetEntity[fn_Description] != null)
                streamBody = pTargetEntity.GetAttributeValue<string>(fn_Description);
            // With no regarding object the body is left untouched, even when recipients are
            // contacts or leads.
            if (pTargetEntity.Attributes.Contains(fn_RegardingObject))
            {
                EntityReference regardingObjectEntity = new EntityReference();
                regardingObjectEntity = pTargetEntity.Attributes[fn_RegardingObject] as EntityReference;
                if (regardingObjectEntity != null && regardingObjectEntity.Id != Guid.Empty)
                {
                    // For campaign, bulk operation and campaign activity emails, the token follows
                    // the first contact or lead recipient in "to"; other recipients are skipped.
                    if (regardingObjectEntity.LogicalName == "campaign" || regardingObjectEntity.LogicalName == "bulkoperation" || regardingObjectEntity.LogicalName == "campaignactivity")
                    {
                        EntityCollection emailRecipientCollection = pTargetEntity.GetAttributeValue<EntityCollection>("to") ?? new EntityCollection();
                        foreach (var entity in emailRecipientCollection.Entities)
                        {
                            if (entity.Contains("partyid"))
                            {
                                if (((EntityReference)entity.Attributes["partyid"]).LogicalName.ToLower() == "contact"
                                    || ((EntityReference)entity.Attributes["partyid"]).LogicalName.ToLower() == "lead")
                                {
                                    regardingObjectEntity = (EntityReference)entity.Attributes["partyid"];
                                    break;
                                }
                            }

                        }
                    }

                    // If we find the CONTACT, Then 'ti=2' - Append to the EMAIL Body - else if we find a Lead then "ti=4" Else get out...
                    if (regardingObjectEntity.LogicalName == "contact" || regardingObjectEntity.LogicalName == "lead")
                    {
                        // Set Token
                        if (regardingObjectEntity.LogicalName == "lead")
                            strOriginToken = "ti=4%7C";
                        else
                            strOriginToken = "ti=2%7C";
                        // Example: a lead with id 1b2c... gives "ti=4%7C1b2c...", where %7C is the
                        // URL-encoded "|".
                        strOriginToken += regardingObjectEntity.Id.ToString();
                    }
                }

                // Both a token and a non-empty body are needed; otherwise the target is not
                // modified.
                if (!string.IsNullOrEmpty(strOriginToken) && !string.IsNullOrEmpty(streamBody))
                {
                    //Call Parse URL and if there is a <a> add the token(s).
                    streamBody = ParseURLAndAlppend(streamBody, strOriginToken, adminService);
                    pTargetEntity.Attributes[fn_Description] = streamBody;
                }
            }

        }

        /// <summary>
        /// Stuff the tokes into Email Body
        ///  In the case of multiple Links inside the Email Body
        ///  We Need to Adjust the Index for every *token stuffed in
        /// </summary>
        /// <param name="pstrEmailBody">The HTML Body to Parse and Add Token to each link</param>
        /// <param name="pstrAppendedToken">The token to be used in each link</param>
        /// <returns></returns>
        private string ParseURLAndAlppend(string pstrEmailBody, string pstrAppendedToken, IOrganizationService adminService)

        {
            // i is the search cursor through the body; it is kept in step with the body as each
            // href is rewritten.
            int i = 0;
            List<string> trackingDomains = new List<string>();

            // The lowered body and the original keep the same indexes, because lowering does not
            // change the length of ASCII markup.
            while (pstrEmailBody.ToLower().IndexOf("<a", i) >= i)
            {
                // find start of href part
                string strhref;
                // The search starts at i + 1 so the same href is never found twice.
                i = pstrEmailBody.IndexOf("href=", i + 1);
                if (i < 0)
                {
                    if (pstrEmailBody.Length > i)
                    {
                        break;
                    }
                }
                // extract enclosing quote
                string strq = pstrEmailBody.Substring(i + 5, 1);
                // Only quoted href values are handled; an unquoted one moves the loop on to the
                // next "<a".
                if (string.Equals(strq, "'") == false &&
                    string.Equals(strq, "\"") == false)
                {
                    continue; //"<a>" tag with no parameters found
                }

                // find index of the ending quote
                int endq = pstrEmailBody.IndexOf(strq, i + 6);

                // extract the href value and process accordingly
                strhref = pstrEmailBody.Substring(i + 6, endq - i - 6);
                // mailto links are never tokenised.
                if (strhref.ToLower().Contains("mailto:") == false)
                {
                    // The domain list is loaded once, on the first non-mailto link. If it comes
                    // back empty, the query runs again for each later link.
                    if (trackingDomains.Count == 0) // Because I like to query just once - and only if there is another assciated to String Token!
                        trackingDomains = getTrackingDomains(adminService);

                    // The old href value is cut out here and the new one is inserted at the same
                    // start index.
                    string strTempFormattedURL = pstrEmailBody.Remove(i + 6, endq - i - 6);

                    //*****************************************/
                    // Adding String Token at the end of URL itself...
                    // lets check if it ture that this string contains some allowed string inside- If yes - then append Poweerwebtraffic TOKEN
                    if (trackingDomains.Any(URL => strhref.ToLower().Trim().Contains(URL)))
                    {
                        if (strhref.Contains("?") || strhref.Contains("&amp;#63;") || strhref.Contains("&#63;"))
                        {
                            strhref = strhref + "&" + pstrAppendedToken;
                        }
                        else
                        {
                            strhref = strhref + "?" + pstrAppendedToken;
                        }
                    }

                    strTempFormattedURL = strTempFormattedURL.Insert(i + 6, strhref);
                    pstrEmailBody = strTempFormattedURL;
                }
            }
            return pstrEmailBody;
        }


        /// <summary>
        /// Returns the lowered, trimmed po_value of every active configuration record whose name
        /// contains "setup_domain"; the [_] makes the underscore literal in the LIKE match.
        /// </summary>
        private List<string> getTrackingDomains(IOrganizationService adminService)
        {
            List<string> lstTrackDomain = new List<string>();
            string strFetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                                                <entity name='po_powerwebtrafficconfiguration'>
                                                                <attribute name='po_powerwebtrafficconfigurationid' />
                                                                <attribute name='po_name' />
                                                                <attribute name='createdon' />
                                                                <attribute name='po_value' />
                                                                <order attribute='po_name' descending='false' />
                                                    <filter type='and'>
                                                      <condition attribute='po_name' operator='like' value='%setup[_]domain%' />
                                                      <condition attribute='statecode' operator='eq' value='0' />
                                                    </filter>
                                                  </entity>
                                                </fetch>";
            EntityCollection entcGlobalConfigRecords = adminService.RetrieveMultiple(new FetchExpression(strFetchXml));
            foreach (Entity entGlobalConfigRecord in entcGlobalConfigRecords.Entities)
            {
                if (entGlobalConfigRecord.Attributes.ContainsKey("po_value"))
                {
                    lstTrackDomain.Add(entGlobalConfigRecord.Attributes["po_value"].ToString().Trim().ToLower());
                }

            }

            return lstTrackDomain;


        }
    }
}
