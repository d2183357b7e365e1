/*
 * Handles a Delete message in two stages, after checking that the pre-image registered as
 * preEntity exists and holds both required attributes. At pre-operation it deletes the auto number
 * for the record; at post-operation it updates linked records and then marks a found record
 * inactive.
 */
using System;

using Microsoft.Xrm.Sdk;
//Project PowerAutoNumber
//Project Files: DeleteHandler.cs
namespace Plugins
{
    internal class DeleteHandler
    {
        public DeleteHandler()
        { }

        public void ExecuteByStage(IPluginExecutionContext context, IOrganizationService service)
        {
            // Every failure, including the guard exceptions below, is rethrown as
            // InvalidPluginExecutionException with the same message, so the platform reports it to
            // the caller.
            try
            {
                // We need preEntity
                if (!context.PreEntityImages.Contains("preEntity") || context.PreEntityImages["preEntity"] == null)
                    throw new Exception("The pre-image is not available.");

                Entity preEntity = context.PreEntityImages["preEntity"];

                if (!preEntity.Contains("REQUIRED_ATTRIBUTE_1"))
                    throw new Exception("The pre-image lacks the first required attribute.");

                if (!preEntity.Contains("REQUIRED_ATTRIBUTE_2"))
                    throw new Exception("The pre-image lacks the second required attribute.");

                // Pre-operation stage
                if (context.Stage == 20)
                {
                    AutoNumberDeleter.DeleteAutoNumber(context, service, preEntity);
                }

                // Post-operation stage
                if (context.Stage == 40)
                {
                    RecordLinkProcessor.UpdateLinkedRecords(context, service, preEntity);
                    // Runs only after the linked records are updated, and receives only the
                    // service, not the context or the pre-image.
                    EntityQueries.SetRecordInactiveIfFound(service);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
