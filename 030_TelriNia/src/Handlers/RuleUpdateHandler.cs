/*
 * Handles an update of a rule record by reading the Target entity from the plugin context. It
 * turns the rule and apply-to option set codes into Rule and ApplyRuleTo values. From these it
 * resolves the plugin, step name, plugin type name and primary entity name. It stops early when a
 * non-BaseCRM entity does not exist or the primary entity name is empty. Otherwise it creates a
 * new processing step with a secure configuration when none matches, or adds the record's
 * attribute values to the existing step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerScore.Plugins;

namespace Handlers
{
    internal class RuleUpdateHandler
    {
        private Guid pluginTypeId;
        private UtilFunctions.Plugin pluginFor;
        private EntityCollection matches;
        private string pluginTypeName, stepName, secureConfiguration;
        private IPluginExecutionContext context;
        private IOrganizationService service;
        private ITracingService tracing;
        private Rule ruleFor;
        private ApplyRuleTo applyTo;
        private string primaryObjectTypeName = string.Empty;
        /// <summary>
        /// Both codes start at 0 and are only overwritten when Target carries the attribute, so a
        /// repeated call on the same instance keeps the previous values for attributes Target
        /// lacks.
        /// </summary>
        private int ruleCode = 0;
        private int applyRuleCode = 0;

        /// <summary>
        /// Replaced wholesale when an existing step is found; it is only read in that branch.
        /// </summary>
        private List<KeyValuePair<string, string>> attributesForRegistration = new List<KeyValuePair<string, string>>();

        public RuleUpdateHandler(IPluginExecutionContext context, IOrganizationService service, ITracingService tracing)
        {
            this.context = context;
            this.service = service;
            this.tracing = tracing;
        }

        public void ProcessRuleUpdate()
        {
            // This cast sits outside the try, so a missing or non-Entity Target fails before any
            // tracing.
            var entity = (Entity)context.InputParameters["Target"];
            try
            {
                if (entity.Contains("powerscore_applyruleto"))
                {
                    // An update whose Target omits powerscore_applyruleto leaves applyRuleCode at
                    // its earlier value, 0 on a fresh instance.
                    applyRuleCode = entity.GetAttributeValue<OptionSetValue>("powerscore_applyruleto").Value;
                }

                if (entity.Contains("powerscore_rule"))
                {
                    ruleCode = entity.GetAttributeValue<OptionSetValue>("powerscore_rule").Value;
                }

                // Parse the enum values for the rule
                if (!Enum.TryParse(ruleCode.ToString(), true, out ruleFor))
                    throw new InvalidPluginExecutionException("The selected rule for powerScore has not been set up correctly.");

                if (!Enum.TryParse(applyRuleCode.ToString(), true, out applyTo))
                    throw new InvalidPluginExecutionException("The selected rule for powerScore has not been set up correctly.");

                tracing.Trace("Apply rule to: " + applyRuleCode.ToString());
                tracing.Trace("Rule: " + ruleCode.ToString());

                // This name is only used for the existence check below; the step lookup uses the
                // primary object type name instead.
                string entityValueForPluginRegistration = UtilFunctions.GetEntityLogicalNameForRuleValue(ruleFor, applyTo, service);
                tracing.Trace("Entity logical name: " + entityValueForPluginRegistration);

                pluginFor = UtilFunctions.GetEntityFromRuleTypeCode(ruleFor);
                tracing.Trace("Plugin: " + pluginFor);

                // BaseCRM rules skip the existence check; other plugins need the derived entity to
                // exist, otherwise the method returns without touching any step.
                if (pluginFor != UtilFunctions.Plugin.BaseCRM)
                {
                    if (!UtilFunctions.CheckIfEntityExists(service, entityValueForPluginRegistration))
                    {
                        tracing.Trace("Entity does not exist: " + entityValueForPluginRegistration);
                        return;
                    }
                }

                stepName = UtilFunctions.GetPluginName(ruleFor);
                tracing.Trace("Plugin type name: " + pluginTypeName);
                pluginTypeName = UtilFunctions.GetPluginTypeName(pluginFor);
                tracing.Trace("Step name: " + stepName);

                primaryObjectTypeName = UtilFunctions.GetPrimaryObjectTypeName(pluginFor, applyTo, ruleFor, service);
                tracing.Trace("Primary object type name: " + primaryObjectTypeName.ToString());
                // An empty primary entity name leaves nothing to attach a step to, so processing
                // ends here.
                if (primaryObjectTypeName == string.Empty)
                    return;

                // Steps are matched on both the step name and the primary entity, so the same step
                // name on another entity counts as no match.
                matches = UtilFunctions.GetSdkMessageProcessingStep(service, stepName, primaryObjectTypeName);
                if (matches != null && matches.Entities != null && matches.Entities.Count == 0)
                {
                    tracing.Trace("Getting ready to get the pluginType");
                    matches = UtilFunctions.GetPluginType(service, pluginTypeName);
                    tracing.Trace("Retrieved the plugin type");
                    // Exactly one plugin type must match; zero or several leave the step
                    // unregistered without an error.
                    if (matches.Entities.Count == 1)
                    {
                        pluginTypeId = matches.Entities[0].Id;
                        tracing.Trace("Assigned the Entity Type Name => ");
                        // The secure configuration is built from the Target entity of this update.
                        secureConfiguration = UtilFunctions.CreateSecureConfigurationString(entity, pluginFor);
                        UtilFunctions.PluginSpecificCreateOperation(service, pluginTypeId, pluginFor, applyTo, ruleFor, secureConfiguration, tracing, primaryObjectTypeName, pluginTypeName);
                        tracing.Trace("You just registered the plugin!");
                    }
                }
                else if (matches != null && matches.Entities != null && matches.Entities.Count > 0)
                {
                    tracing.Trace("You are not the plugin master at this time.");
                    // The existing step is extended with name/value pairs taken from Target for
                    // this plugin.
                    attributesForRegistration = UtilFunctions.GetAttributeNameValueCollection(entity, pluginFor);
                    UtilFunctions.AddAttributeForPlugin(service, stepName, attributesForRegistration, applyTo, ruleFor, pluginFor);
                    tracing.Trace("UtilFunctions.AddAttributeForPlugin OCCURRED");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
