/*
 * Handles a Create on a solution record. When Target is an Entity and the plugin runs at stage 40
 * (post-operation), it builds a RuleUpdateHandler from the full context and calls
 * ProcessRuleUpdate. Any other stage or Target shape does nothing.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using TelriNia.Xrm.PowerPack.PowerScore.Plugins;

namespace Handlers
{
    internal class CreateHandler
    {

        public void ProcessCreate(IPluginExecutionContext context, IOrganizationService organizationService, ITracingService tracingService)
        {
            Entity contextEntity = new Entity();
            if (context.InputParameters.Contains(Resource.Target) && (context.InputParameters[Resource.Target] is Entity))
            {

                contextEntity = (Entity)context.InputParameters[Resource.Target];
                // At post-operation the create has already run, so the handler sees the stored
                // record; pre-operation registrations pass through with no effect.
                if (context.Stage == 40)
                {
                    RuleUpdateHandler ruleUpdateHandler = new RuleUpdateHandler(context, organizationService, tracingService);
                    ruleUpdateHandler.ProcessRuleUpdate();

                }

            }
        }
    }
}
