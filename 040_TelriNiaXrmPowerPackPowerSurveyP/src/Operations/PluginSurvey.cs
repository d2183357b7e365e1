/*
 * Registered as a Dataverse plugin, it turns a pc_surveyplus record's create or update into a
 * Survey object and sends it, with the calling organization's id and name, to an address read
 * through CommonMethods. Execute first runs a registration check and validates the organization
 * context. It then builds the Survey from the Target entity, merged with a pre-image on Update.
 * Finally it resolves a root URL with a system-context organization service and passes the message
 * name, survey and OrgInfo to CommonMethods.PushData.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Net;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Holds no fields, so each Execute call works only with the services it pulls from the
    /// supplied provider.
    /// </summary>
    public class PluginSurvey : IPlugin
    {
        /// <summary>
        /// Returns nothing; its effects are the trace lines, the outbound push, or an exception
        /// that stops the pipeline.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // ServicePointManager.SecurityProtocol is static, so forcing TLS 1.2 here affects
                // every later outbound HTTP call in the same process, not just this push.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // This orgService is used only by the registration check; the service used to
                // resolve the push URL is created separately further down.
                var orgService = CommonMethods.GetConfigInfo();

                // Runs before any context or entity validation, so it is reached on every message
                // this step is registered for, including ones later skipped.
                LicenseKeyStatus.ConfirmRegistration(orgService, Resource.BusinessUnitName.BaseBU, serviceProvider);
                Survey newSurvey = new Survey();
                // Carries only the organization id and name, copied from the execution context
                // once both checks below pass.
                OrgInfo orgInfo = new OrgInfo();

                if (context.OrganizationId == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException("Missing Organization Id");
                }

                // Only null and the empty string are rejected; a whitespace-only name passes.
                if (context.OrganizationName == null || context.OrganizationName == "")
                    throw new InvalidPluginExecutionException("Missing Organization Name");
                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;

                // Targets that are not an Entity, such as an EntityReference, skip the whole
                // block, so nothing is pushed and no error is raised.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    // Writes the logical name before the filter below, so traces also show
                    // entities that are ignored.
                    trace.Trace(entity.LogicalName);
                    if (entity.LogicalName == "pc_surveyplus")
                    {
                        // GetAttributeValue<Guid> yields Guid.Empty when the attribute is absent,
                        // so this also rejects a Target that lacks the key column.
                        if(entity.GetAttributeValue<Guid>("pc_surveyplusid") == Guid.Empty)
                        {
                            throw new InvalidPluginExecutionException("Survey Plus Id does not exist for or root record");
                        }

                        if (context.MessageName == "Create")
                        {
                            // On Create, Target holds every field that was submitted.
                            // ExpirationDate is read as DateTime?, so no expiry gives null, not
                            // DateTime.MinValue.
                            newSurvey = new Survey
                            {
                                CRMSurveyId = entity.GetAttributeValue<Guid>("pc_surveyplusid"),
                                Name = entity.GetAttributeValue<string>("pc_name"),
                                BannerImage = entity.GetAttributeValue<string>("pc_bannerimage"),
                                CssText = entity.GetAttributeValue<string>("pc_csstext"),
                                EmailSubmittedSurvey = entity.GetAttributeValue<string>("pc_emailsubmittedsurvey"),
                                ExpirationDate = entity.GetAttributeValue<DateTime?>("pc_expirationdate"),
                                ExpiredSurveyMessage = entity.GetAttributeValue<string>("pc_expiredsurveymessage"),
                                Greeting = entity.GetAttributeValue<string>("pc_greeting"),
                                LinkToText = entity.GetAttributeValue<string>("pc_linktotext"),
                                LinkToUrl = entity.GetAttributeValue<string>("pc_linktourl"),
                                NextText = entity.GetAttributeValue<string>("pc_nexttext"),
                                PriorText = entity.GetAttributeValue<string>("pc_priortext"),
                                Style = entity.GetAttributeValue<string>("pc_style"),
                                SubmitText = entity.GetAttributeValue<string>("pc_submittext"),
                                SurveyCompletedText = entity.GetAttributeValue<string>("pc_surveycompletedtext"),
                                SurveyLinkText = entity.GetAttributeValue<string>("pc_surveylinktext"),
                                SurveyTakeText = entity.GetAttributeValue<string>("pc_surveytaketext")
                            };
                        }
                        else if (context.MessageName == "Update")
                        {
                            // The step must be registered with a pre-image named exactly PreImage;
                            // without it, every update fails here.
                            if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                            {
                                throw new InvalidPluginExecutionException("PreImage does not exist");
                            }
                            Entity Pre = context.PreEntityImages["PreImage"];
                            // Each field comes from Target when Target contains it, otherwise from
                            // the pre-image. Example: an update that changes only pc_greeting
                            // takes Greeting from Target and the other sixteen values from Pre. A
                            // column that is cleared is still present in Target with a null value,
                            // so it yields null rather than the old value.
                            newSurvey = new Survey
                            {
                                CRMSurveyId = entity.GetAttributeValue<Guid>("pc_surveyplusid"),
                                Name = entity.Contains("pc_name") ? entity.GetAttributeValue<string>("pc_name") : Pre.GetAttributeValue<string>("pc_name"),
                                BannerImage = entity.Contains("pc_bannerimage") ? entity.GetAttributeValue<string>("pc_bannerimage") : Pre.GetAttributeValue<string>("pc_bannerimage"),
                                CssText = entity.Contains("pc_csstext") ? entity.GetAttributeValue<string>("pc_csstext") : Pre.GetAttributeValue<string>("pc_csstext"),
                                EmailSubmittedSurvey = entity.Contains("pc_emailsubmittedsurvey") ? entity.GetAttributeValue<string>("pc_emailsubmittedsurvey") : Pre.GetAttributeValue<string>("pc_emailsubmittedsurvey"),
                                ExpirationDate = entity.Contains("pc_expirationdate") ? entity.GetAttributeValue<DateTime?>("pc_expirationdate") : Pre.GetAttributeValue<DateTime?>("pc_expirationdate"),
                                ExpiredSurveyMessage = entity.Contains("pc_expiredsurveymessage") ? entity.GetAttributeValue<string>("pc_expiredsurveymessage") : Pre.GetAttributeValue<string>("pc_expiredsurveymessage"),
                                Greeting = entity.Contains("pc_greeting") ? entity.GetAttributeValue<string>("pc_greeting") : Pre.GetAttributeValue<string>("pc_greeting"),
                                LinkToText = entity.Contains("pc_linktotext") ? entity.GetAttributeValue<string>("pc_linktotext") : Pre.GetAttributeValue<string>("pc_linktotext"),
                                LinkToUrl = entity.Contains("pc_linktourl") ? entity.GetAttributeValue<string>("pc_linktourl") : Pre.GetAttributeValue<string>("pc_linktourl"),
                                NextText = entity.Contains("pc_nexttext") ? entity.GetAttributeValue<string>("pc_nexttext") : Pre.GetAttributeValue<string>("pc_nexttext"),
                                PriorText = entity.Contains("pc_priortext") ? entity.GetAttributeValue<string>("pc_priortext") : Pre.GetAttributeValue<string>("pc_priortext"),
                                Style = entity.Contains("pc_style") ? entity.GetAttributeValue<string>("pc_style") : Pre.GetAttributeValue<string>("pc_style"),
                                SubmitText = entity.Contains("pc_submittext") ? entity.GetAttributeValue<string>("pc_submittext") : Pre.GetAttributeValue<string>("pc_submittext"),
                                SurveyCompletedText = entity.Contains("pc_surveycompletedtext") ? entity.GetAttributeValue<string>("pc_surveycompletedtext") : Pre.GetAttributeValue<string>("pc_surveycompletedtext"),
                                SurveyLinkText = entity.Contains("pc_surveylinktext") ? entity.GetAttributeValue<string>("pc_surveylinktext") : Pre.GetAttributeValue<string>("pc_surveylinktext"),
                                SurveyTakeText = entity.Contains("pc_surveytaketext") ? entity.GetAttributeValue<string>("pc_surveytaketext") : Pre.GetAttributeValue<string>("pc_surveytaketext")
                            };
                        }
                        // Reached for any message, not just Create and Update. For other messages
                        // newSurvey is still the default-constructed Survey from above.
                        IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                        // Passing null creates the service in the SYSTEM user's context rather
                        // than the calling user's.
                        IOrganizationService service = factory.CreateOrganizationService(null);
                        var RootUrl = CommonMethods.RetrieveServiceUrl(service);
                        // The message name travels with the payload, so the receiver can tell a
                        // new survey from a changed one. The push happens inside the platform
                        // call, so a failure here fails the create or update.
                        CommonMethods.PushData(RootUrl, context.MessageName, newSurvey, orgInfo);
                        trace.Trace("Push Complete");
                    }
                }
            }
            catch (Exception exc)
            {
                // Every exception, including the InvalidPluginExecutionException instances thrown
                // above, is passed on to the platform, which then rolls back the operation.
                throw exc;
            }
        }
    }
}
