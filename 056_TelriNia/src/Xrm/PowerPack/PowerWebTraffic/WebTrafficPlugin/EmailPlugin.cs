/*
 * On creation of an email, rewrites links in the HTML held in poc_customfield so that links to
 * registered domains carry a utm_campaign value naming the recipient. Execute filters for the
 * email Create message and builds an organization service, EmailProcessRules decides the recipient
 * from the tracking lookup and the "to" party list, and InjectUTMs scans each quoted href.
 * GetUTMDomainsFromXRM supplies the registered domains, loaded only when the first link that does
 * not contain localhost is reached. The rewritten HTML is written back into the Target entity, not
 * saved through the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    public class EmailPlugin : IPlugin
    {
        //SchemaNames
        private readonly string EmailTrackingURLFieldName = "poc_emailtrackingurl";
        /// <summary>
        /// Holds the HTML that InjectUTMs rewrites; if it is absent or empty, nothing is injected.
        /// </summary>
        private readonly string CustomFieldName = "poc_customfield";

        public void Execute(IServiceProvider serviceProvider)
        {
            // Extract the tracing service for use in debugging sandboxed plug-ins.
            // If you are not registering the plug-in in the sandbox, then you do
            // not have to add any tracing service related code.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            Entity targetEntity = null;
             
            //Get Entity from InputParameters.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                // Only an Entity Target is handled; any other message or entity returns before a
                // service is created.
                targetEntity = (Entity)context.InputParameters["Target"];
                //If not Create Operation on Email return out of the function.
                if (context.PrimaryEntityName != "email" || context.MessageName.ToLower() != "create") return;
            }
            else return;

            //Create the Organization Service Using the Context.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the user whose request fired the plug-in.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Only FaultException<OrganizationServiceFault> is caught and ignored, so such a fault
            // leaves the email without tags while the plug-in still returns normally; other
            // exceptions propagate.
            try
            {
                //Process Rules
                EmailProcessRules(targetEntity, service, tracingService);
            }
            //Catch Fault Exceptions.
            catch (FaultException<OrganizationServiceFault>)
            {
            }
        }
     
        private void EmailProcessRules(Entity ent, IOrganizationService service, ITracingService tracing)
        {
            tracing.Trace(String.Format("EmailProcessRules started."));

            string recipientType = string.Empty;
            string body = string.Empty;

            if (ent.Attributes.Contains(CustomFieldName))
            { 
                body = ent.Attributes[CustomFieldName].ToString();
            }

            tracing.Trace(String.Format("Checking attribute {0} to exist", EmailTrackingURLFieldName));
            if (ent.Attributes.Contains(EmailTrackingURLFieldName))
            {
                tracing.Trace(String.Format("Riched attribute {0}", EmailTrackingURLFieldName));
                EntityReference target = new EntityReference();
                target = ent.Attributes[EmailTrackingURLFieldName] as EntityReference;
                //Null Check.
                if (target != null && target.Id != Guid.Empty)
                {
                    tracing.Trace(String.Format("Riched attribute {0}; Id: {1}", EmailTrackingURLFieldName, target.LogicalName));
                    // For any of these three types, the first contact or lead in "to" replaces the
                    // lookup value, even when the lookup itself is a contact or lead.
                    if ((target.LogicalName == "contact") || (target.LogicalName == "lead") || (target.LogicalName == "account"))
                    {
                        // A missing "to" list becomes an empty collection, so the lookup value is
                        // kept.
                        EntityCollection recipients = ent.GetAttributeValue<EntityCollection>("to") ?? new EntityCollection();

                        Entity partyObject = recipients.Entities.FirstOrDefault(rep => 
                            rep.Contains("partyid") && 
                            (((EntityReference)rep.Attributes["partyid"]).LogicalName.ToLower() == "contact" || 
                            ((EntityReference)rep.Attributes["partyid"]).LogicalName.ToLower() == "lead"));
                        
                        if (partyObject != null)
                        {
                            target = (EntityReference)partyObject.Attributes["partyid"];
                        }
                    }

                    // An account with no contact or lead in "to" leaves recipientType empty and
                    // skips injection.
                    if (target.LogicalName == "contact" || target.LogicalName == "lead")
                    {
                        // Example: a contact with id G gives "c" followed by G's default string
                        // form; a lead gives "l" followed by its id.
                        recipientType = target.LogicalName == "contact" ? "c" : "l";
                        recipientType += target.Id.ToString();
                    }
                }
                //Check that we have a wether a Contact or Lead Id and some message to add.
                if (!string.IsNullOrEmpty(recipientType) && !string.IsNullOrEmpty(body))
                {
                    body = InjectUTMs(body, recipientType, service, tracing);
                    ent.Attributes[CustomFieldName] = body;
                }
            }
            else
            {
                tracing.Trace(String.Format("attribute {0} does not exist.", EmailTrackingURLFieldName));
            }
        }

        /// <summary>
        /// Returns the HTML with each matching href extended; each accepted link is cut out of html
        /// and reinserted at the same offset, and the scan continues from that position.
        /// </summary>
        private string InjectUTMs(string html, string recipientIdType, IOrganizationService service, ITracingService tracing)
        {
            int index = 0;
            List<string> UTMDomains = new List<string>();

            while (true)
            {
                index = html.IndexOf("href=", index + 1);
                if (index < 0 || html.Length <= index) break;

                string delimiter = html.Substring(index + 5, 1);
                // Unquoted href values are skipped.
                if (delimiter != "'" && delimiter != "\"") continue;

                // closingQuote is the index of the matching quote, so href is the text between the quotes.
                int closingQuote = html.IndexOf(delimiter, index + 6);
                string href = html.Substring(index + 6, closingQuote - index - 6);

                // Links containing localhost are left as they are and never trigger the domain
                // query.
                if (!href.ToLower().Contains("localhost"))
                {
                    // If the query returns no domains, the list stays empty and is queried again
                    // at the next link.
                    if (UTMDomains.Count == 0) UTMDomains = GetUTMDomainsFromXRM(service, tracing);
                    string prefix = html.Remove(index + 6, closingQuote - index - 6);

                    // A link matches when its lowercased, trimmed text contains any registered
                    // domain as a substring.
                    if (UTMDomains.Any(href.ToLower().Trim().Contains))
                    {
                        // Example: "page?id=1" becomes "page?id=1&utm_campaign=c…", while "page"
                        // becomes "page?utm_campaign=c…".
                        if (href.Contains("?") || href.Contains("&"))
                        {
                            href = href + "&utm_campaign=" + recipientIdType;
                            tracing.Trace(String.Format("Using ? and & delimiters. New href: {0}", href));
                        }
                        else
                        {
                            href = href + "?utm_campaign=" + recipientIdType;
                            tracing.Trace(String.Format("Using plain ? delimiters. New href: {0}", href));
                        }
                    }

                    prefix = prefix.Insert(index + 6, href);

                    html = prefix;
                }
            }
            return html;
        }

        /// <summary>
        /// Reads poc_name from the poc_utmdomain records returned by the fetch, trimmed and
        /// lowercased so they compare with lowercased href text; records without poc_name are
        /// skipped.
        /// </summary>
        private List<string> GetUTMDomainsFromXRM(IOrganizationService service, ITracingService tracing)
        {
            tracing.Trace(String.Format("GetUTMDomainsFromXRM"));
            List<string> UTMDomains = new List<string>();

            EntityCollection ec = service.RetrieveMultiple(new FetchExpression(@"<fetch>
                                                            <entity name='poc_utmdomain'>
                                                                <attribute name='poc_name' />
                                                            </entity>
                                                            </fetch>"));

            foreach (var entity in ec.Entities)
            {
                if (entity.Attributes.ContainsKey("poc_name"))
                {
                    tracing.Trace(@"Adding Domain {0}", entity.Attributes["poc_name"]);
                    UTMDomains.Add(entity.Attributes["poc_name"].ToString().Trim().ToLower());
                }
            }

            tracing.Trace(@"Found {0} registered domains", UTMDomains.Count);

            return UTMDomains;
        }
    }
}
