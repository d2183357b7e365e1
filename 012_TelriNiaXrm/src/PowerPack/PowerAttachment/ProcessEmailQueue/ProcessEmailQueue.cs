/*
 * A plugin reacts to a pacode_ppattachmenthandler record passed as the Target. It loads the
 * license status from a config record. If the registration is confirmed, it adds a
 * pacode_externalqueue row that holds the handler's id. A Target of any other entity type, or a
 * missing Target, ends the run with no effect. Any error is swallowed so that the triggering
 * operation goes on.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue
{
    public class ProcessEmailQueue : IPlugin
    {
        public ProcessEmailQueue()
        {
            //constructor
        }

        //execute
        public void Execute(IServiceProvider serviceProvider)
        {
            //get tracing service
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //get context
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            //get actual queue entry from inputparameters
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity queueEntity = (Entity)context.InputParameters["Target"];

                // A Target of any other entity type returns at once, so this plugin does nothing
                // when it is registered on other entities.
                if (queueEntity.LogicalName != "pacode_ppattachmenthandler")
                {
                    return;
                }

                // Nothing here is rethrown: an OrganizationServiceFault is dropped without a
                // trace, and any other exception is only written to the trace log.
                try
                {
                    //get organization service factory
                    IOrganizationServiceFactory organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                    //create organization service
                    IOrganizationService organizationService = organizationServiceFactory.CreateOrganizationService(context.UserId);

                    //load up current license key status
                    LicenseKeyStatus keyStatus = GetCurrentKeyStatus(context.OrganizationId, context.OrganizationName, organizationService);

                    // An unconfirmed registration creates no queue row and raises no error.
                    if (keyStatus.CurrentRegistrationConfirmed)
                    {
                        //if confirmed, add the queue id to the queue table
                        AddToExternalQueueTable(queueEntity.Id, organizationService);
                    }
                }
                catch (FaultException<OrganizationServiceFault>){}
                catch (Exception ex)
                {
                    tracingService.Trace("{0}", ex.ToString());
                }
            }
        }

        private void AddToExternalQueueTable(Guid queueId, IOrganizationService organizationService)
        {
            try
            {
                Entity newExternalQueueEntity = new Entity("pacode_externalqueue");
                // The name holds the triggering record's Guid as text, so the queue row carries
                // the id of the handler record.
                newExternalQueueEntity["pacode_name"] = queueId.ToString();
                newExternalQueueEntity["pacode_ppattachmentprocessfrom"] = new OptionSetValue(253040000);

                Guid queueEntityId = organizationService.Create(newExternalQueueEntity);
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, and the exception is then handled
                // by the catch blocks in Execute.
                throw;
            }
        }

        private static LicenseKeyStatus GetCurrentKeyStatus(Guid organizationId, string organizationName, IOrganizationService organizationService)
        {
            // Tells LicenseKeyStatus which config row holds the key: the pacode_ppattachmentconfig
            // record whose pacode_name is "keyxml", with its value in pacode_ppattachmentsetting.
            ConfigEntityInfo keyEntity = new ConfigEntityInfo {
                EntityName = "pacode_ppattachmentconfig",
                NameField = "pacode_name",
                ValueField = "pacode_ppattachmentsetting",
                NameFieldValue = "keyxml"
            };

            return new LicenseKeyStatus(keyEntity, "LicenseKey", organizationId, organizationName, organizationService);
        }
    }
}
