/*
 * Guards updates to new_autonumber records. A changed new_format is refused. When new_entity
 * appears in the target or pre-image, the pre-operation stage (20) passes the pre-image to a
 * validator, and the post-operation stage (40) passes both images to a sync step. Failures are
 * rethrown as InvalidPluginExecutionException so the platform shows the message.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace AutoNumbering
{
    internal class AutoNumberUpdateHandler
    {
        public void ProcessAutoNumber(IPluginExecutionContext context, IOrganizationService service)
        {
            try
            {
                Entity entity = new Entity();

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    entity = (Entity)context.InputParameters["Target"];
                }
                else
                {
                    throw new Exception("This message is not supported for this entity.");
                }

                if (entity.LogicalName != "new_autonumber") return;

                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null) return;

                Entity preImage = context.PreEntityImages["PreImage"];

                if (entity.Contains("new_format"))
                {
                    // Values are compared as text, so sending the same format again passes and
                    // only a different value is refused.
                    if (preImage["new_format"].ToString() != entity["new_format"].ToString())
                    {
                        throw new Exception("Hey there! This is a unique autonumber and cannot be updated!");
                    }
                }

                // If new_entity is neither set nor being set, there is nothing to validate or
                // sync.
                if ((!entity.Contains("new_entity")) && (!preImage.Contains("new_entity")))
                    return;

                if (context.Stage == 20)
                {
                    AutoNumberValidator.ValidateAutoNumberChange(context, service, preImage);
                }

                if (context.Stage == 40)
                {
                    // Without a registered PostImage, the sync is skipped quietly instead of
                    // failing.
                    if (!context.PostEntityImages.Contains("PostImage") || context.PostEntityImages["PostImage"] == null) return;
                    Entity postImage = context.PostEntityImages["PostImage"];

                    ConfigurationSync.ApplyRecordUpdate(context, service, preImage, postImage);
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so its details stay
                // available.
                throw new InvalidPluginExecutionException(e.Message, e);
            }
        }

    }
}
