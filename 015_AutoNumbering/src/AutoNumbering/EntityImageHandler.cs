/*
 * Handles the delete path for a record. It first requires a pre-image named "PreImage" that holds
 * two resolved attributes. At pre-operation (stage 20) it removes the auto number through
 * AutoNumberDeleter. At post-operation (stage 40) it syncs linked data and then sets the fallback
 * record state. Any other stage only validates.
 */
namespace AutoNumbering
{
    using System;
    using Microsoft.Xrm.Sdk;

    internal class EntityImageHandler
    {
        public EntityImageHandler()
        {
        }

        public void ProcessPreImage(IPluginExecutionContext context, IOrganizationService service)
        {
            try
            {
                // Validation runs at every stage, so a step registered without the image fails
                // even where no further work follows.
                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                {
                    throw new Exception("Need to register Pre-Image for custom action");
                }

                Entity entity = context.PreEntityImages["PreImage"];
                if (!entity.Contains(StringResolver.ResolveString(1522)))
                {
                    throw new Exception("PreImage doesn't contain field : PowerAutoNumberEntityName");
                }

                if (!entity.Contains(StringResolver.ResolveString(1648)))
                {
                    throw new Exception("PreImage doesn't contain field : PowerAttributeName");
                }

                if (context.Stage == 20)
                {
                    AutoNumberDeleter.DeleteAutoNumber(context, service, entity);
                }

                if (context.Stage == 40)
                {
                    EntityLinkSync.Execute(context, service, entity);
                    QueryHelper.SetFallbackRecordState(service);
                }
            }
            catch (Exception ex)
            {
                // Wrapping keeps the message visible to the user and makes the pipeline cancel the
                // operation, with the original exception kept as the inner exception.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
