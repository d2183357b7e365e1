/*
 * Custom workflow step for pow_webform records. It rejects any other entity, loads the record and
 * then takes one of two paths: when powphc_deleteafterimport is empty it runs
 * PowerWebformExtension, otherwise it associates activity details through
 * ProcessWebFormActivityDetails. Every failure is traced. The message of the inner exception then
 * decides the outcome: the workflow fails, or the record's status reason is set and the error is
 * swallowed.
 */
using System;
using System.Activities;
using System.Net;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Workflow
{
    public class WFActivityProcess : CodeActivity
    {
        protected override void Execute(CodeActivityContext context)
        {
            ITracingService tracer = context.GetExtension<ITracingService>();
            Entity entity = null;

            IWorkflowContext wfContext = context.GetExtension<IWorkflowContext>();

            IOrganizationServiceFactory factory = context.GetExtension<IOrganizationServiceFactory>();
            // Passing null gives a service that runs as the system user rather than the workflow's
            // user.
            IOrganizationService service = factory.CreateOrganizationService(null);

            try
            {
                // This setting is process-wide and forces TLS 1.2 for any outbound HTTP made by
                // the later calls.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if (wfContext.PrimaryEntityName != "pow_webform")
                {
                    // The inner exception carries the marker message that the catch block matches
                    // so that this error is rethrown.
                    throw new InvalidPluginExecutionException(string.Format("Plugin invalid for use with entities other than pow_webform. {0}", wfContext.PrimaryEntityName), new InvalidPluginExecutionException("Plugin stop just for the test"));
                }

                entity = service.Retrieve(wfContext.PrimaryEntityName, wfContext.PrimaryEntityId,
                new ColumnSet("pow_name", "pow_entityname", "powx_extensionprocess", "powphc_deleteafterimport", "powphc_deleteafterimport", "statuscode"));

                if (entity != null)
                {
                    // GetAttributeValue returns null for a missing attribute, so an absent value
                    // and an empty one both choose the extension path.
                    if (entity.GetAttributeValue<string>("powphc_deleteafterimport") == null || entity.GetAttributeValue<string>("powphc_deleteafterimport") == string.Empty)
                    {
                        Execute_ProcessWebformEntity(entity, factory, wfContext, tracer);
                        // Returning here keeps the activity-details path from also running.
                        return;
                    }
                    ProcessWebFormActivityDetails processWebformActivityDetails = new ProcessWebFormActivityDetails(service, entity, tracer);
                    tracer.Trace(string.Format("WFActivityProcess: Process Started For Webform GUID = {0}", wfContext.PrimaryEntityId));
                    processWebformActivityDetails.AssociateActivityDetails(0);
                    tracer.Trace(string.Format("WFActivityProcess: Process Completed For Webform GUID = {0}", wfContext.PrimaryEntityId));
                }
                else
                {
                    tracer.Trace("Not Initiated as Webform is null or incorrect.");

                }
            }
            catch (Exception ex)
            {
                tracer.Trace(string.Format("Error while Process activity {0}", ex.ToString()));

                // Exceptions are told apart only by the exact text of their inner exception.
                if (ex.InnerException != null && ex.InnerException.Message == "Plugin stop just for the test")
                {
                    tracer.Trace(string.Format("Stop option selected with message: {0}", ex.InnerException.Message));
                    throw;
                }
                else if (ex.InnerException != null && ex.InnerException.Message == "Webform is Invalid")
                {
                    tracer.Trace(string.Format("Stop option selected with message: {0}", ex.InnerException.Message));
                    tracer.Trace(string.Format("Webform is invalid. Updating the status reason!Webform ID  {0}, {1}", wfContext.PrimaryEntityName, wfContext.PrimaryEntityId));

                    // Retrieving with no columns means the update sends only statuscode and writes
                    // back no other fields.
                    entity = service.Retrieve(wfContext.PrimaryEntityName, wfContext.PrimaryEntityId, new ColumnSet(null));
                    // Sets a fixed status reason option value. The exception is not rethrown, so
                    // the workflow step ends normally.
                    entity["statuscode"] = new OptionSetValue(311060005);
                    service.Update(entity);

                }
                else
                {
                    tracer.Trace(string.Format("General Exception {0}", ex.ToString()));
                    // Any other failure is rethrown, so the workflow run fails.
                    throw;
                }


            }
        }

        /// <summary>
        /// Runs the webform extension on behalf of the user who started the workflow. It traces the
        /// start and end, and on failure it traces the full exception before rethrowing it to
        /// Execute's catch.
        /// </summary>
        private void Execute_ProcessWebformEntity(Entity webForm, IOrganizationServiceFactory factory, IWorkflowContext wfContext, ITracingService tracer)
        {
            try
            {
                tracer.Trace("WFActivityProcess. Execution started.");

                PowerWebformExtension webformExtension = new PowerWebformExtension();

                webformExtension.Execute(factory, tracer, webForm, wfContext.UserId);

                tracer.Trace("WFActivityProcess. Execution completed.");
            }
            catch (Exception ex)
            {
                tracer.Trace(string.Format("ERROR while processing WebFormEntity. {0}", ex.ToString()));
                throw;
            }
        }
    }
}
