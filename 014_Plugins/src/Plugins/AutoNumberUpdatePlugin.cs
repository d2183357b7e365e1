/*
 * Handles updates of poa_powerautonumber records using a registered pre-image. It forbids changing
 * the sequence value, ends early when no code exists in either the update or the pre-image,
 * validates uniqueness in the pre-operation stage, and in the post-operation stage passes the pre-
 * and post-images to record linking. Any failure is rethrown as a plug-in error.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;
using Microsoft.Crm.Sdk.Messages;

namespace Plugins 
{
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk.Query;

    internal class AutoNumberUpdatePlugin
    {
        public AutoNumberUpdatePlugin()
        {
        }

        public void ProcessUpdate(IPluginExecutionContext context, IOrganizationService service)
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
                    string exceptionmsg = "No entity parameters defined, process has stopped";

                    throw new Exception(exceptionmsg);
                }

                //ignore the plugin execution if it is not a poa_powerautonumber entity
                if (entity.LogicalName != "poa_powerautonumber") return;

                //Ensure that there is a preImage  for this plug-in
                //You need to set the PreImage on the plugin registration
                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                {
                    // Without a pre-image the checks cannot compare old and new values, so the
                    // update proceeds unvalidated.
                    return;
                }
                Microsoft.Xrm.Sdk.Entity preImageEntity = context.PreEntityImages["PreImage"];
                //check the access sequence number 
                if (entity.Contains(StringPool.ReadString(2223)))
                {
                    // The values are compared as strings, so any edit to the sequence that changes
                    // its text is rejected.
                    if (preImageEntity[StringPool.ReadString(2223)].ToString() != entity[StringPool.ReadString(2223)].ToString())
                    {
                        throw new Exception("Can't change sequence number");
                    }
                }

                // The code is needed by the later steps; when neither the update nor the pre-image
                // carries one, there is nothing to validate or link.
                if (!entity.Contains(StringPool.ReadString(2349)))
                {
                    if (!preImageEntity.Contains(StringPool.ReadString(2349)))
                    {
                        return;
                    }
                }

                if (context.Stage == 20)
                {
                    // The pre-image serves as the fallback source, since the validator prefers
                    // fields present in the Target.
                    AutoNumberCreateValidator.ValidateUniqueNumber(context, service, preImageEntity);
                }

                if (context.Stage == 40)
                {
                    if (context.PostEntityImages.Contains("PostImage") && context.PostEntityImages["PostImage"] != null)
                    {
                        // Linking runs only when a post-image is registered and present; otherwise
                        // the post stage does nothing.
                        RecordLinkPlugin.Execute(context, service, preImageEntity, context.PostEntityImages["PostImage"]);
                    }

                }
            }
            catch (Exception e)
            {
                // Every exception becomes a plug-in error, keeping the original as its inner
                // exception.
                throw new InvalidPluginExecutionException(e.Message, e);
            }
        }
    }
}
