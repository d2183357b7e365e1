/*
 * Handles the removal of a scoring rule. It reads the rule's score and apply-to options from the
 * "PreImage" pre-entity image and parses them into the Rule and ApplyRuleTo enums. From these,
 * UtilFunctions supplies the plugin name, the plugin kind and the rules still stored for the
 * rule's entity. If no rules are left, the plugin's steps are removed; otherwise only this rule's
 * attribute is taken off the step. RemoveStepsFromPreImage must be called after construction.
 */
using System;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerScore.Plugins;

#pragma warning disable

namespace Handlers
{
	class RemoveRulePlugin
	{
		private IPluginExecutionContext context;
		private IOrganizationService service;
		private EntityCollection rules;
		
		private UtilFunctions.Plugin plugin;
		private Rule rule;
		private ApplyRuleTo applyRuleTo;
		
		private EntityReference target = new EntityReference();
		private Entity preImage = new Entity();
		private string pluginName = string.Empty;
		private int ruleOption = 0;
		private int applyRuleToOption = 0;
		#region ggg
		public RemoveRulePlugin( IPluginExecutionContext context, IOrganizationService service )
		{
			this.context = context;
			this.service = service;
		}
		
		public void RemoveStepsFromPreImage( )
		{
			if( context.PreEntityImages.Contains( "PreImage" ) )
			{
				preImage = context.PreEntityImages[ "PreImage" ];
			}
			if( preImage == null )
				return;

			// A missing option attribute falls back to 0. The number is turned into a string so
			// Enum.TryParse can map it to the enum member with that underlying value.
			ruleOption = preImage.Contains( "rule_score_option" ) ? preImage.GetAttributeValue<OptionSetValue>( "rule_score_option" ).Value : 0;
			applyRuleToOption = preImage.Contains( "rule_applyruleto" ) ? preImage.GetAttributeValue<OptionSetValue>( "rule_applyruleto" ).Value : 0;
			if( !Enum.TryParse< Rule >( ruleOption.ToString( ), true, out rule ) )
				throw new InvalidPluginExecutionException( "Cannot parse rule option" );

			if( !Enum.TryParse< ApplyRuleTo >( applyRuleToOption.ToString( ), true, out applyRuleTo ) )
				throw new InvalidPluginExecutionException( "Cannot parse ApplyRuleTo option" );

			pluginName = UtilFunctions.GetPluginName( rule );

			// If Target is absent or is not an EntityReference, target keeps its field
			// initializer: an empty reference whose Id is Guid.Empty.
			if( context.InputParameters.Contains( "Target" ) && context.InputParameters[ "Target" ] is EntityReference )
			{
				target = ( EntityReference )context.InputParameters[ "Target" ];
			}
			if( target == null )
				return;

			plugin = UtilFunctions.GetEntityFromRuleTypeCode( rule );

			try
			{
				string entityLogicalName = UtilFunctions.GetEntityLogicalNameForRuleValue( rule, applyRuleTo, service );
				
				string[ ] ruleValues = UtilFunctions.GetRuleValuesForAnEntity( service, entityLogicalName );
				
				// FieldUpdated rules are looked up with the apply-to option as an extra filter.
				// Every other rule type is matched on the rule values alone.
				if( rule.Equals( Rule.FieldUpdated ) )
					rules = UtilFunctions.RetrieveRulesForEntityBaseCRM( service, ruleValues, applyRuleToOption );
				else
					rules = UtilFunctions.RetrieveRulesForEntity( service, ruleValues );
				
				// With no rules left, the whole set of steps for this plugin goes; otherwise only
				// the removed rule, identified by target.Id, is taken out of the step.
				if( rules.Entities.Count == 0 )
				{
					UtilFunctions.RemoveStepsForPlugin( plugin, service, pluginName, rule, applyRuleTo );
					return;
				}
				UtilFunctions.RemoveAttributeForPluginStep( service, target.Id, pluginName, plugin, rule, applyRuleTo );
			}
			catch( Exception ex)
			{
				throw ex;
			}
		}
		#endregion
	}
}
