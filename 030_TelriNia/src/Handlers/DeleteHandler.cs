/*
 * Handles a Delete of a solution record. When Target is an EntityReference and the plugin runs at
 * stage 40 (post-operation), it builds a RemoveRulePlugin from the context and service and calls
 * RemoveStepsFromPreImage.
 */
namespace Handlers
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Metadata;
    using TelriNia.Xrm.PowerPack.PowerScore.Plugins;

    internal class DeleteHandler
    {

        public void ProcessDelete(IPluginExecutionContext context, IOrganizationService organizationService)
        {
            EntityReference contextEntity = new EntityReference();
            // Delete carries an EntityReference as Target rather than an Entity; any other shape
            // is ignored.
            if (context.InputParameters.Contains(Resource.Target) && (context.InputParameters[Resource.Target] is EntityReference))
            {

                contextEntity = (EntityReference)context.InputParameters[Resource.Target];
                // The tracing service is not passed on, so this path logs nothing of its own.
                if (context.Stage == 40)
                {
                    RemoveRulePlugin removeRulePlugin = new RemoveRulePlugin(context, organizationService);
                    removeRulePlugin.RemoveStepsFromPreImage();

                }

            }

        }
    }
}
