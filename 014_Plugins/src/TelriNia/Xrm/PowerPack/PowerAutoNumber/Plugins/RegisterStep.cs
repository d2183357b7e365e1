/*
 * Dispatches one plugin step by message name, each time with an organization service acting as the
 * calling user. Create runs the deactivation processing, Update runs the update processing and
 * Delete runs DeleteHandler. Any other message is rejected with InvalidPluginExecutionException.
 */
using System;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Common;
using Plugins;
//Project PowerAutoNumber
//Project Files: RegisterStep.cs
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins
{
    public class RegisterStep: IPlugin
    {
        public RegisterStep()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context service from the service provider.
            ITracingService             tracingService  = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The tracing service is only checked for presence and never used; without it the step
            // throws before any processing.
            if (tracingService == null)
                throw new InvalidPluginExecutionException(Resources.MissingTracingService);

            IPluginExecutionContext     context         = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory         = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing context.UserId makes the service act with the privileges of the user who
            // triggered the step.
            IOrganizationService        service         = factory.CreateOrganizationService(context.UserId);

            if (context.MessageName == "Create")
            {
                AutoNumberDeactivationPlugin exec = new AutoNumberDeactivationPlugin();
                exec.ProcessDeactivation(context, service);
                return;
            }

            if (context.MessageName == "Update")
            {
                AutoNumberUpdatePlugin exec = new AutoNumberUpdatePlugin();
                exec.ProcessUpdate(context, service);
                return;
            }

            if (context.MessageName == "Delete")
            {
                DeleteHandler exec = new DeleteHandler();
                exec.ExecuteByStage(context, service);
                return;
            }

            throw new InvalidPluginExecutionException(Cnst.STEP_ERR_PLUGIN_NOT_APPLIED);
        }

    }
}
