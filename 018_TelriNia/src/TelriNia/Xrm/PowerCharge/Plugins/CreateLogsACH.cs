/*
 * For each entity in the message's "BusinessEntityCollection" output, sets a lookup to the target
 * pmcrm_order and creates it as a new record. Requests whose Entity target has another logical
 * name are left alone.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class CreateLogsACH : IPlugin
    {
        /// <summary>
        /// Execute.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Get Service.
            var context = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the calling user, so the creates below need that user's
            // privileges.
            var service = serviceFactory.CreateOrganizationService(pluginContext.UserId);

            if (pluginContext.InputParameters.Contains("Target") &&
                pluginContext.InputParameters["Target"] is Entity)
            {
                var entity = (Entity)pluginContext.InputParameters["Target"];

                // This check only applies when Target is an Entity. Any other target skips it and
                // reaches the try block.
                if (entity.LogicalName != "pmcrm_order") return;


            }
            try
            {
                var target = (Entity)pluginContext.InputParameters["Target"];
                // Each entity in this output collection becomes a separate new record.
                var entities = (EntityCollection)pluginContext.OutputParameters["BusinessEntityCollection"];

                foreach (var entity in entities.Entities)
                {
                    // This replaces any pmcrm_orderid the entity already carries, so every record
                    // points at the target order.
                    entity.Attributes["pmcrm_orderid"] =
                        new EntityReference("pmcrm_order", target.Id);
                    var guid = service.Create(entity);
                }
            }

            catch (Exception)
            {
                // A bare throw keeps the original stack trace, so a failed Create still fails the
                // plugin.
                throw;
            }


        }
    }

}
