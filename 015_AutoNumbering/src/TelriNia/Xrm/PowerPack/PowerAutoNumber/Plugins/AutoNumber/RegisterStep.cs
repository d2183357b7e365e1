/*
 * Routes Create, Update and Delete messages. Each message first goes to AutoNumberMetadataSync,
 * and the message-specific handler runs only when that returns false: status processing on Create,
 * auto-number update on Update, and pre-image processing on Delete. All work runs under the
 * calling user's identity after a license status lookup.
 */
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber
{
    using System;

    using AutoNumbering;

    using Microsoft.Xrm.Sdk;

    public class RegisterStep : IPlugin
    {
        public RegisterStep()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
            }

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Uses the initiating user, so handlers act with that user's privileges, unlike the
            // system-user service the custom action uses.
            IOrganizationService serviceWithCorrectUser =
                serviceFactory.CreateOrganizationService(context.UserId);

            TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus licenseKeyStatus = QueryHelper.GetLicenseKeyStatus(context, serviceWithCorrectUser);

            AutoNumberMetadataSync logic = new AutoNumberMetadataSync();

            // Message names are compared case-sensitively; any other message fails the operation
            // with an exception.
            if (context.MessageName == "Create")
            {
                // A true return skips the Create-specific handler; the same rule applies to the
                // Update and Delete branches.
                if (!logic.Execute(context, serviceWithCorrectUser))
                {
                    AutoNumberStatusPlugin statusPlugin = new AutoNumberStatusPlugin();
                    statusPlugin.ProcessStatusChange(context, serviceWithCorrectUser);
                }
            }
            else if (context.MessageName == "Update")
            {
                if (!logic.Execute(context, serviceWithCorrectUser))
                {
                    AutoNumberUpdateHandler updateHandler = new AutoNumberUpdateHandler();
                    updateHandler.ProcessAutoNumber(context, serviceWithCorrectUser);
                }
            }
            else if (context.MessageName == "Delete")
            {
                if (!logic.Execute(context, serviceWithCorrectUser))
                {
                    EntityImageHandler imageHandler = new EntityImageHandler();
                    imageHandler.ProcessPreImage(context, serviceWithCorrectUser);
                }
            }
            else
            {
                throw new InvalidPluginExecutionException("Unsupported message type");
            }
        }
    }
}
