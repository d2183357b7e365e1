/*
 * A plugin that asks the web form service to delete the organization's data when it receives a
 * pre-image of a solution record. It builds the service address from the stored base URL, signs an
 * operation identifier for the organization, and calls DeleteOrg. Any failure is traced in full
 * and then rethrown with a generic message, and the client is always shut down afterwards.
 */
using System;
using System.Net;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Payloads;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Plugins
{
    public class RemoveSolution : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(context.UserId);
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // This setting applies to the whole process, so later outgoing connections from this
            // AppDomain also use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Both a missing image and a null image under this name end the plugin quietly.
            if (!context.PreEntityImages.Contains("PreEntityImage") || context.PreEntityImages["PreEntityImage"] == null)
            {
                // nothing to do!
                return;
            }

            var entity = context.PreEntityImages["PreEntityImage"];

            if (entity.LogicalName != "solution")
            {
                return;
            }

            var uri = WebFormServiceHelper.GetServiceUrl(service) + @"web-form-service/powerwebformservice.svc/basic";
            
                
            var client = WebFormServiceHelper.CreateServiceClient(uri);

            var operationId = new OperationId
            {
                OrgId = context.OrganizationId.ToString(),
                OrgName = context.OrganizationName,
                FeatureCode = "PWF",
                Timestamp = DateTime.UtcNow
            };
            // Sign is called only once OrgId, OrgName, FeatureCode and Timestamp are filled in.
            operationId.Token = Signature.Sign(operationId);

            var result = new Staging.ResultOfint();
            try
            {
                result = client.DeleteOrg(operationId);

                // This exception is caught just below, so the service's message appears only in
                // the trace.
                if (!result.Success)
                    throw new InvalidPluginExecutionException(result.Message);
            }
            catch (Exception e)
            {
                tracer.Trace("Call stack:  {0}", e.ToString());
                throw new InvalidPluginExecutionException("There was a problem deleting your org. Please contact TelriNia support regarding this error.");
            }
            finally
            {
                // Close on a faulted WCF channel throws, so a faulted client is aborted instead.
                if (client.State == CommunicationState.Faulted) client.Abort(); else client.Close();
            }
        }
    }
}
