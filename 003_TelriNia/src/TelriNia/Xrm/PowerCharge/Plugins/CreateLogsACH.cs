using System;
using System.IO;

//SDK
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Links each record in the message's EntityRecord output (the plug-in's logs) to the po_ach target
    /// and saves it; it does nothing for any other entity or when there is no such output.
    /// </summary>
    public class CreateLogsACH : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // The entity check is skipped when Target is missing or not an Entity; the cast below
            // then throws instead of returning quietly.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity targetEntity = (Entity)context.InputParameters["Target"];
                if (targetEntity.LogicalName != "po_ach") { return; }
            }

            try
            {
                Entity target = (Entity)context.InputParameters["Target"];
                if (!context.OutputParameters.Contains("EntityRecord")) { return; }
                EntityCollection result = (EntityCollection)context.OutputParameters["EntityRecord"];
                foreach (Entity entity in result.Entities)
                {
                    // This overwrites any po_ach lookup already set on the returned record, so
                    // every created record points at this target.
                    entity.Attributes["po_ach"] = new EntityReference("po_ach", target.Id);
                    // One Create call per entry; an empty collection creates nothing, and a
                    // failure partway leaves the earlier records created.
                    Guid guid = service.Create(entity);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
