/*
 * Plugin that tells the survey design service about an organization when its application URL
 * configuration is created or updated. On Create or Update of a pows_config row, it works out the
 * row's name. If that name is applicationurl in any letter case and the target carries a non-blank
 * pows_value, it sends an OrgFeature with code FRSNLREGISTR to the address in that value.
 * CommonMethods.PushData maps Create to the service's insert operation and Update to its update
 * operation. The address comes straight from the record being saved, not from RetrieveServiceUrl's
 * cache.
 */
using System;
using System.Net;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class PluginOrgData : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context =
                    (IPluginExecutionContext) 
                        serviceProvider.GetService(typeof (IPluginExecutionContext));

                // Sets the process-wide protocol before the outbound HTTPS call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                
                var TracingService = (ITracingService) serviceProvider.GetService(typeof (ITracingService));

                // Any other message does nothing.
                if (context.MessageName == "Create" || context.MessageName == "Update")
                {
                    if (context.InputParameters.Contains("Target"))
                    {
                        if (context.InputParameters["Target"] is Entity)
                        {
                            Entity target = (Entity) context.InputParameters["Target"];
                            TracingService.Trace("target entity name: " + target.LogicalName);
                            if (target.LogicalName == "pows_config")
                            {
                                string url = null;

                                // Read from the target, or on an Update that leaves pows_name
                                // unchanged, from the step's pre-image.
                                var nameValue = target.Contains("pows_name") || !context.PreEntityImages.Contains("PreImage") ? target.GetAttributeValue<string>("pows_name") : context.PreEntityImages["PreImage"].GetAttributeValue<string>("pows_name");

                                // Example: an Update that changes only pows_value sends a target
                                // without pows_name, so the name is read from a pre-image
                                // registered as PreImage. Without that image the name is null and
                                // nothing is pushed.
                                if (!string.IsNullOrWhiteSpace(nameValue))
                                {
                                    // ToLower makes the match case-insensitive, so ApplicationUrl
                                    // also qualifies.
                                    if (nameValue.ToLower() == "applicationurl")
                                    {
                                        // The value is read only from the target, so an Update
                                        // that renames the row without touching pows_value leaves
                                        // url null and pushes nothing.
                                        url = target.GetAttributeValue<string>("pows_value");
                                        
                                        TracingService.Trace("webresource url retrieved: " + url);
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(url))
                                {
                                    if (!url.EndsWith("/")) url = url + "/";
                                    // PushData appends "SurveyDesignService.svc" to this base address.

                                    var orgData = new OrgInfo();
                                    // These organization checks run only once a URL is known, so
                                    // other config rows never reach them.
                                    if (context.OrganizationId == Guid.Empty) throw new InvalidPluginExecutionException("organizationId paramter cannot be empty");
                                    if (context.OrganizationName == null || context.OrganizationName == "") throw new InvalidPluginExecutionException("organizationName paramter cannot be empty.");

                                    orgData.OrgId = context.OrganizationId;
                                    orgData.OrgName = context.OrganizationName;

                                    var orgFeatureToProcess = new OrgFeature
                                    {
                                        FeatureCode = "FRSNLREGISTR"
                                    };

                                    // Any failure inside PushData arrives as
                                    // InvalidPluginExecutionException and propagates out of
                                    // Execute, failing the Create or Update.
                                    CommonMethods.PushData(url, context.MessageName, orgFeatureToProcess, orgData);

                                    TracingService.Trace("Completed the " + context.MessageName);
                                    TracingService.Trace(" Op");
                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
