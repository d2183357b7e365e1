/*
 * Plugin that forwards a record deletion to the survey design service. It forces TLS 1.2, confirms
 * registration of the FRSNLREGISTR feature, and checks the organization id and name. Then, only
 * for a Delete message whose Target is an EntityReference, it resolves the service address through
 * CommonMethods.RetrieveServiceUrl and passes the record's logical name and id to
 * CommonMethods.DeleteData. Any other message or target shape returns without a remote call.
 */
using System;
using System.Net;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class PluginDeleteOperation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context =
                    (IPluginExecutionContext)
                        serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Sets the process-wide protocol before this execution makes any outbound HTTPS
                // call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                /* License Related Code Starts Here */
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), "FRSNLREGISTR", serviceProvider);
                /* License Related Code Ends Here */

                TracingService.Trace("beginning to execute...");
                var pageData = new Page();

                OrgInfo orgInfo = new OrgInfo();
                // These organization checks run before the message and target checks, so they can
                // throw even when no delete would be forwarded.
                if (context.OrganizationId == Guid.Empty) throw new InvalidPluginExecutionException("organizationId paramter cannot be empty");
                if (context.OrganizationName == null || context.OrganizationName == "") throw new InvalidPluginExecutionException("organizationName paramter cannot be empty.");

                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;

                if (context.InputParameters.Contains("Target"))
                {
                    if (context.InputParameters["Target"] is EntityReference)
                    {
                        if (context.MessageName == "Delete")
                        {
                            EntityReference target = (EntityReference)context.InputParameters["Target"];
                            if (target.Id == Guid.Empty) throw new InvalidPluginExecutionException("Target ID is missing.");
                            // A null user id yields an organization service that runs as the
                            // system user, so the config lookup does not depend on the caller's
                            // read access.
                            var serviceUrl = CommonMethods.RetrieveServiceUrl(
                                ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null));
                            CommonMethods.DeleteData(serviceUrl, orgInfo, target.LogicalName, target.Id);

                            TracingService.Trace("Completed the Delete Op");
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
