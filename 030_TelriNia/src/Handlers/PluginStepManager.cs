/*
 * Reads the rule and apply-to option set codes from a rule record, converts them to Rule and
 * ApplyRuleTo values, and from those derives the plugin, plugin type name, step name, entity
 * logical name and rule values, all held in fields. The constructor runs Initialize, so
 * RemovePluginSteps and SyncPluginStep can rely on those fields. RemovePluginSteps looks up the
 * remaining rules for the derived entity values. If none are left, it removes the steps for the
 * plugin; otherwise it removes only this record's attribute from the existing step. SyncPluginStep
 * creates a step when none exists for the step name and primary entity, and otherwise adds the
 * record's attribute values to the existing step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerScore.Plugins;


namespace Handlers
{
    internal class PluginStepManager
    {
        private IPluginExecutionContext context;
        private IOrganizationService service;
        private EntityCollection matches;
        private UtilFunctions.Plugin pluginFor;
        private Rule ruleFor;
        private ApplyRuleTo applyTo;
        private ITracingService tracing;
        /// <summary>
        /// The empty Entity is replaced in the constructor before Initialize reads it.
        /// </summary>
        private Entity entity = new Entity();

        string pluginNameToRegister = string.Empty;
        string stepNameToRegister = string.Empty;
        /// <summary>
        /// Both codes stay 0 when the record lacks the matching option set attribute.
        /// </summary>
        int ruleCode = default(int);
        int applyRuleCode = default(int);
        string[] entityValuesForPluginRegistration;
        string entityValueForPluginRegistration;      

        public PluginStepManager(IPluginExecutionContext context, IOrganizationService service, ITracingService tracing, Entity entity)
        {
            this.entity = entity;
            this.context = context;
            this.service = service;
            this.tracing = tracing;
            // Initialize must run here, before any public method, because every later call reads
            // the fields it sets.
            this.Initialize();     
        }

        public void Initialize()
        {
            // A record without powerscore_rule gives ruleCode 0, which is then parsed as the Rule
            // value 0.
            ruleCode = entity.Contains("powerscore_rule") ? entity.GetAttributeValue<OptionSetValue>("powerscore_rule").Value : 0;
            applyRuleCode = entity.Contains("powerscore_applyruleto") ? entity.GetAttributeValue<OptionSetValue>("powerscore_applyruleto").Value : 0;

            if (!Enum.TryParse(ruleCode.ToString(), true, out ruleFor))
                throw new InvalidPluginExecutionException("The selected rule for powerScore has not been set up correctly.");

            if (!Enum.TryParse(applyRuleCode.ToString(), true, out applyTo))
                throw new InvalidPluginExecutionException("The selected rule for powerScore has not been set up correctly.");

            pluginFor = UtilFunctions.GetEntityFromRuleTypeCode(ruleFor);
            pluginNameToRegister = UtilFunctions.GetPluginTypeName(pluginFor);
            stepNameToRegister = UtilFunctions.GetPluginName(ruleFor);

            // The logical name depends on both the rule and the apply-to target, and the next line
            // looks up rule values for that name.
            entityValueForPluginRegistration = UtilFunctions.GetEntityLogicalNameForRuleValue(ruleFor, applyTo, service);

            entityValuesForPluginRegistration = UtilFunctions.GetRuleValuesForAnEntity(service, entityValueForPluginRegistration);
        }
        
        public void RemovePluginSteps()
        {
            try
            {
                // FieldUpdated rules are also filtered by the raw apply-to code, not by the parsed
                // enum.
                if (ruleFor == Rule.FieldUpdated)
                {
                    matches = UtilFunctions.RetrieveRulesForEntityBaseCRM(service, entityValuesForPluginRegistration, applyRuleCode);
                }
                else
                {
                    matches = UtilFunctions.RetrieveRulesForEntity(service, entityValuesForPluginRegistration);
                }

                // An empty result means no rule still needs the step, so the whole step is removed
                // rather than a single attribute.
                if (matches.Entities.Count == 0)
                {
                    UtilFunctions.RemoveStepsForPlugin(pluginFor, service, stepNameToRegister, ruleFor, applyTo);
                }
                else // Remove the element from the existing step
                {
                    // The record is identified by the execution context's primary entity id, not
                    // by the Id of the entity passed in.
                    UtilFunctions.RemoveAttributeForPluginStep(service, context.PrimaryEntityId, stepNameToRegister, pluginFor, ruleFor, applyTo);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SyncPluginStep()
        {
            try
            {
                // The step lookup is keyed on this entity name together with the step name.
                string entityLogicalName = UtilFunctions.GetPrimaryObjectTypeName(pluginFor, applyTo, ruleFor, service);

                matches = UtilFunctions.GetSdkMessageProcessingStep(service, stepNameToRegister, entityLogicalName);
                // If the lookup returns null or has no collection, neither branch runs and nothing
                // is registered.
                if (matches != null && matches.Entities != null && matches.Entities.Count == 0)
                {
                    tracing.Trace("Getting ready to get the pluginType");
                    matches = UtilFunctions.GetPluginType(service, pluginNameToRegister);
                    tracing.Trace("Retrieved the plugin type");
                    // Registration happens only when exactly one plugin type matches; zero or
                    // several matches fall through silently.
                    if (matches.Entities.Count == 1)
                        {
                            Guid plugintypeid = matches.Entities[0].Id;
                            string entityTypeName = UtilFunctions.GetPrimaryObjectTypeName(pluginFor, applyTo, ruleFor, service);
                            tracing.Trace("Assigned the Entity Type Name => ");
                            // The secure configuration is built from the rule record for the
                            // resolved plugin and passed to the create call.
                            string secureString = UtilFunctions.CreateSecureConfigurationString(entity, pluginFor);
                            UtilFunctions.PluginSpecificCreateOperation(service, plugintypeid, pluginFor, applyTo, ruleFor, secureString, tracing, entityTypeName, pluginNameToRegister);
                            tracing.Trace("You just registered the plugin!");
                        }
                }
                else if (matches != null && matches.Entities != null && matches.Entities.Count > 0)
                        {
                            // A step already exists, so the record's attribute name/value pairs
                            // are added to it instead of creating a second step.
                            tracing.Trace("You are not the plugin master at this time.");
                            List<KeyValuePair<string, string>> parametersForPluginStep = UtilFunctions.GetAttributeNameValueCollection(entity, pluginFor);
                            UtilFunctions.AddAttributeForPlugin(service, stepNameToRegister, parametersForPluginStep, applyTo, ruleFor, pluginFor);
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
