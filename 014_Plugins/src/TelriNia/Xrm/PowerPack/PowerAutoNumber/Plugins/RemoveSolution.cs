/*
 * Blocks deletion of a record whose pre-image poa_name is PowerAutoNumber while any
 * poa_powerautonumber configuration record still exists. A missing pre-image or any other name
 * lets the operation pass untouched. Otherwise it queries the auto number records and throws a
 * message built from three resource strings when at least one is found.
 */
using System;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties;
//Project PowerAutoNumber
//Project Files: RemoveSolution.cs
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins
{   
    public class RemoveSolution: IPlugin
    {
        public RemoveSolution()
        { }

        // Main Entry Point For Exe Of Plugin
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (tracingService == null)
                throw new InvalidPluginExecutionException(Resources.MissingTracingService);

            IPluginExecutionContext context         = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory     = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service            = factory.CreateOrganizationService(context.UserId);

            // The pre-image must be registered under the alias preEntity and include poa_name;
            // without it the check is skipped silently.
            if (!context.PreEntityImages.Contains("preEntity") || context.PreEntityImages["preEntity"] == null)
                return;

            Entity preEntity  = context.PreEntityImages["preEntity"];

            if (!preEntity.Contains("poa_name"))
                return;

            if (preEntity["poa_name"].ToString() != "PowerAutoNumber")
                return;

            try
            {
                // Make Sure this solution isnt inside any Auto Number configurations
                // Query the auto number records
                QueryExpression qe = new QueryExpression("poa_powerautonumber");
                // The query has no filter, so every auto number record counts. The fetched columns
                // are never read; only the count matters.
                qe.ColumnSet.AddColumns(new string[] { "poa_name", "poa_powerautonumberid" });
                EntityCollection retrieveArray = service.RetrieveMultiple(qe);
                if (retrieveArray.Entities.Count > 0)
                {
                    // Display Message That The Solution Cannot Be Deleted
                    var message = string.Empty;
                    // The three resource messages are separated by two HTML break tags each.
                    message += Resources.DeleteInfoMsg1;
                    message += "<br/><br/>";
                    message += Resources.DeleteInfoMsg2;
                    message += "<br/><br/>";
                    message += Resources.DeleteInfoMsg3;
                    throw new InvalidPluginExecutionException(message);
                }
            }
            catch (Exception ex)
            {
                // This also catches the exception thrown above and wraps it again with the same
                // message, so the user sees the same text either way.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }

        }
    }
}
