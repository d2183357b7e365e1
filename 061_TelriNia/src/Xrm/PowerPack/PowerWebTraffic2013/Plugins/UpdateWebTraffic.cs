/*
 * Spreads a lead or contact link across the po_webtraffic records that share the same web user id.
 * When Target is a po_webtraffic entity carrying po_leadid and/or po_contactid plus po_webuserid,
 * the plug-in fetches the records with that web user id that lack one of the supplied references.
 * It then writes the references onto each of them. Organization faults and other exceptions are
 * rethrown as InvalidPluginExecutionException with the original exception text.
 */
using Microsoft.Xrm.Sdk;
using System;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    public class UpdateWebTraffic : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            string webId;

            Guid leadId = Guid.Empty;
            Guid contactId = Guid.Empty;

            string contactCondition = string.Empty;
            string leadCondition = string.Empty;
           
            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Runs as the user who triggered the event, so the fetch and the updates are limited
            // to what that user may read and change.
            var service = serviceFactory.CreateOrganizationService(pluginContext.UserId);

            if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity)
            {
                var webTraffic = (Entity)pluginContext.InputParameters["Target"];
                if (webTraffic.LogicalName != "po_webtraffic")
                    return;
                // Calls made from inside another plug-in run at depth 2 or more and are skipped;
                // this includes the Update calls this plug-in issues below, so it does not
                // re-enter itself.
                if (pluginContext.Depth > 1)
                    return;
                
                try
                {
                    // A null condition is added only for a reference present in Target. With only
                    // a lead, the or-filter holds just the lead-is-null test; with both, a record
                    // missing either link matches.
                    if (webTraffic.GetAttributeValue<EntityReference>("po_leadid") != null)
                    {
                        leadId = ((EntityReference)webTraffic["po_leadid"]).Id;
                        leadCondition = "<condition attribute='po_leadid' operator='null' />";
                    }
                    else
                        leadId = Guid.Empty;

                    if (webTraffic.GetAttributeValue<EntityReference>("po_contactid") != null)
                    {
                        contactId = ((EntityReference)webTraffic["po_contactid"]).Id;
                        contactCondition = " <condition attribute='po_contactid' operator='null' />";
                    }
                    else
                        contactId = Guid.Empty;

                    if (leadId == Guid.Empty && contactId == Guid.Empty)
                        return;

                    // No query runs without a web user id; the value is XML-escaped before it goes
                    // into the fetch.
                    if (webTraffic.GetAttributeValue<string>("po_webuserid") == null)
                        return;
                    webId = webTraffic["po_webuserid"].ToString();

                    var fetch = string.Format(
                                                 @"<fetch distinct='false' no-lock='true' mapping='logical'>
                                                  <entity name='po_webtraffic'>
                                                    <attribute name='po_domainname' />
                                                    <attribute name='po_webuserid' />
                                                    <attribute name='po_leadid' />
                                                    <attribute name='po_contactid' />
                                                    <filter type='and'>
                                                      <condition attribute='po_webuserid' operator='eq' value='{0}' />
                                                      <filter type='or'>
                                                       {1}
                                                       {2}
                                                      </filter>
                                                    </filter>
                                                  </entity>
                                                </fetch>", System.Security.SecurityElement.Escape(webId), leadCondition, contactCondition);

                    var matchingVisits = service.RetrieveMultiple(new FetchExpression(fetch));

                    // Each matching visit gets every reference Target supplied, so a visit matched
                    // for its empty lead also has its contact set to Target's contact when Target
                    // has one; the retrieved domain and web user id columns are sent back
                    // unchanged.
                    foreach (var visit in matchingVisits.Entities)
                    {
                        if (leadId != Guid.Empty)
                            visit["po_leadid"] = webTraffic["po_leadid"];
                        if (contactId != Guid.Empty)
                            visit["po_contactid"] = webTraffic["po_contactid"];
                        service.Update(visit);
                    }
                }
                catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> e)
                {
                    // Both handlers embed the full exception text, including the stack trace, in
                    // the message.
                    throw new InvalidPluginExecutionException("An error occurred in the update plug-in post WebTraffic. with the error: " + e);
                }
                catch (Exception e)
                {
                    throw new InvalidPluginExecutionException("Post WebTrafficPlugin: ." + e.ToString());
                }
            }
        }
    }
}
