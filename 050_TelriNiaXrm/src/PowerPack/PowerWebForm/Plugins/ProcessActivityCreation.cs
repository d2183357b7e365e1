/*
 * Runs as a Dataverse plugin that takes the Target entity of the triggering message. It hands that
 * entity, with an organization service and the tracing service, to ProcessWebFormActivityDetails
 * to associate activity details using a fixed option value. Messages other than Create are
 * rejected unless they target ppfm_webformpost. Failures are sorted by the exact message of their
 * inner exception: one kind marks the post's ppfm_state and ends normally, and every other failure
 * is traced and rethrown.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Plugins
{
    public class ProcessActivityCreation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service from service provider.
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var osFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service acts as the user who triggered the message, so the update
            // made here and the work done through the details processor run with that user's
            // rights.
            var service = osFactory.CreateOrganizationService(context.UserId);

            // Fixes "The request was aborted: Could not create SSL/TLS secure channel" error
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Entity webFormPost = null;

            try
            {
                trace.Trace("ExecutePowerSearchWebFormActivity started...");

                // On Create the entity name is not checked, so a Create on any entity continues;
                // for other messages only ppfm_webformpost passes.
                if (context.MessageName != "Create")
                {
                    if (context.PrimaryEntityName != "ppfm_webformpost")
                    {
                        Guid id = context.PrimaryEntityId;
                        throw new InvalidPluginExecutionException($"Plugin target for {context.MessageName} event is not for PowerWebForm Post entities...incorrect entity {context.PrimaryEntityName} received!  Plugin can only be executed on PowerWebForm Post entities!", new InvalidPluginExecutionException("No PowerWebForm post found for impacted id."));
                    }
                }

                trace.Trace($"Context {context.MessageName} for {context.PrimaryEntityName} {context.PrimaryEntityId} triggered successfully, beginning execution...");
                trace.Trace("Input parameter found...");

                // An absent Target, or one that is not an Entity, ends the plugin quietly with no
                // exception.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    webFormPost = (Entity)context.InputParameters["Target"];
                }
                else
                {
                    trace.Trace("Either Target missing or is not in Entity format...exiting plugin...");
                    return;
                }

                trace.Trace("Input parameter found...");

                trace.Trace($"Processing {context.MessageName} operation...");

                var webFormPostDetail = new ProcessWebFormActivityDetails(service, webFormPost, trace);
                webFormPostDetail.AssociateActivityDetails(311060000);
            }
            catch (Exception ex)
            {
                trace.Trace($"Error {ex.ToString()}");

                // The exception thrown by the entity check carries exactly this inner message, so
                // it lands here and is rethrown by throw, which keeps its stack trace; the two
                // strings must stay identical for this match to work.
                if (ex.InnerException?.Message == "No PowerWebForm post found for impacted id.")
                {
                    trace.Trace($"Business process error: {ex.InnerException.Message}");
                    throw;
                }

                // This failure is absorbed: only ppfm_state is written, and because nothing is
                // rethrown, the triggering operation is not failed by this error.
                if (ex.InnerException?.Message == "No PowerWebForm activity found for specified id.")
                {
                    trace.Trace($"Business process error: {ex.InnerException.Message}");
                    trace.Trace($"BusinessProcessError: no webformActivity found for {context.PrimaryEntityName} {context.PrimaryEntityId} setting record to denied");

                    // A fresh record with the post's id is updated, so the update writes only
                    // ppfm_state, not what the Target was given before the failure.
                    service.Update(new Entity("ppfm_webformpost", context.PrimaryEntityId) { ["ppfm_state"] = new OptionSetValue(311060005) });
                }
                else
                {
                    //unhandled error - throw exception
                    trace.Trace($"Unhandled error {ex.ToString()}...throwing exception...");
                    throw;
                }
            }
        }
    }
}
