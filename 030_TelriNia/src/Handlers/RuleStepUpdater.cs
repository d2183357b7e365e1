/*
 * Copies an updated rule's settings into the secure configurations of registered SDK message
 * processing steps. ApplyRuleChange reads the Target entity and the "PreImage" image, resolves the
 * rule and apply-to options, and looks up the plugin name and kind. UpdateSteps then chooses, by
 * plugin kind, a step name and a list of filters. UpdateStepConfigurations searches for each
 * filter and writes the rule value, apply-to option, score and rule id into the single matching
 * step's secure configuration. BaseCRM and Email kinds pick their steps by rule type, apply-to
 * target or publisher name. Each method reads fields set in ApplyRuleChange, so that method must
 * run first.
 */
using System;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerScore.Plugins;
using System.Collections.Generic;

#pragma warning disable

namespace Handlers
{
	class RuleStepUpdater
	{
		private IPluginExecutionContext context;
		private IOrganizationService service;
		
		private Rule rule;
		private ApplyRuleTo applyRuleTo;
		private Entity preImage;
		
		private string pluginName;
		private int ruleOption;
		private int applyRuleToOption;
		private int score;
		private string ruleValue;
		
		private UtilFunctions.Plugin plugin;
		
		
		#region ggg
		public RuleStepUpdater( IPluginExecutionContext context, IOrganizationService service )
		{
			this.context = context;
			this.service = service;
		}
		
		public void ApplyRuleChange( )
		{
			// Target is cast straight to Entity, so a Target of any other type throws
			// InvalidCastException here. Without a "PreImage" image, preImage keeps its default of
			// null and nothing is updated.
			Entity target = ( Entity )context.InputParameters[ "Target" ];
			if( context.PreEntityImages.Contains( "PreImage" ) )
			{
				preImage = context.PreEntityImages[ "PreImage" ];
			}
			if( preImage == null )
				return;
			
			// Each option is taken from Target when present, then from the pre-image, then
			// defaults to 0. For example, an update that only changes rule_score still gets
			// rule_score_option from the pre-image.
			ruleOption = target.Contains( "rule_score_option" ) ? target.GetAttributeValue<OptionSetValue>( "rule_score_option" ).Value : preImage.Contains( "rule_score_option" ) ? preImage.GetAttributeValue<OptionSetValue>( "rule_score_option" ).Value : 0;
			applyRuleToOption = target.Contains( "rule_applyruleto" ) ? target.GetAttributeValue<OptionSetValue>( "rule_applyruleto" ).Value : preImage.Contains( "rule_applyruleto" ) ? preImage.GetAttributeValue<OptionSetValue>( "rule_applyruleto" ).Value : 0;
			// Score and value come from Target only, with no pre-image fallback. An update that
			// leaves them untouched writes a score of 0 and a null value.
			score = target.Contains( "rule_score" ) ? target.GetAttributeValue< int >( "rule_score" ) : 0;
			ruleValue = target.Contains( "rule_value" ) ? target.GetAttributeValue< string >( "rule_value" ) : null;

			if( !Enum.TryParse< Rule >( ruleOption.ToString( ), true, out rule ) )
				throw new InvalidPluginExecutionException( "Cannot parse rule option" );

			if( !Enum.TryParse< ApplyRuleTo >( applyRuleToOption.ToString( ), true, out applyRuleTo ) )
				throw new InvalidPluginExecutionException( "Cannot parse ApplyRuleTo option" );

			pluginName = UtilFunctions.GetPluginName( rule );

			plugin = UtilFunctions.GetEntityFromRuleTypeCode( rule );
			
			try
			{
				UpdateSteps( target.Id );
			}
			catch( Exception ex )
			{
				throw ex;
			}
		}

		private void UpdateSteps( Guid ruleId )
		{
			// A plugin kind without a case here updates no step.
			switch( plugin )
			{
				case UtilFunctions.Plugin.WebForm:
					UpdateStepConfigurations( ruleId, "powerobs::powercapture::WebFormPlugin::POWERCAPTURE_webform", new List< string > { "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					break;
				case UtilFunctions.Plugin.WebTraffic:
					// Each entry in the filter list triggers its own step lookup, so a two-entry
					// list can update up to two steps.
					UpdateStepConfigurations( ruleId, "pwrobsvrsn2::powercapture::WebTrafficPlugin::POWERCAPTURE_webtraffic", new List< string > { "sdk", "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					break;
				case UtilFunctions.Plugin.Survey:
					UpdateStepConfigurations( ruleId, "powerobs::powercapture::PowerSurveyPlugin::POWERCAPTURE_powersurvey", new List< string > { "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					break;
				case UtilFunctions.Plugin.PowerShare:
					UpdateStepConfigurations( ruleId, "Microsoft.Xrm.Sdk.PluginTelemetry::Power_Share_Share_Plugin_f270be43-78e4-4c30-ab0b-9b7e9db8fb6d", new List< string > { "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					break;
				case UtilFunctions.Plugin.Mailchimp:
					UpdateStepConfigurations( ruleId, "powerobs::PowerCapture.MailChimp::POWERCAPTURE_mailchimp", new List< string > { "sdk" } );
					break;
				case UtilFunctions.Plugin.BaseCRM:
					UpdateBaseCrmSteps( ruleId );
					break;
				case UtilFunctions.Plugin.Email:
					UpdateEmailSteps( ruleId );
					break;
			}
		}
		
		private void UpdateStepConfigurations( Guid ruleId, string stepTarget, List< string > stepFilters )
		{
			try
			{
				foreach( string stepFilter in stepFilters )
				{
					EntityCollection steps = UtilFunctions.getSdkMessageProcessingStep( service, pluginName, stepTarget, stepFilter );
					// A filter that matches no step, or more than one, is skipped. So is a matched
					// step with no secure configuration reference.
					if( steps != null && steps.Entities != null && steps.Entities.Count == 1 )
					{
						EntityReference secureConfig = steps.Entities[ 0 ].GetAttributeValue< EntityReference >( "sdkmessageprocessingstepsecureconfigid" );
						if( secureConfig != null )
						{
							bool updated = UtilFunctions.UpdateAttributeToStepConfiguration( service, secureConfig.Id, ruleValue, applyRuleToOption, score, ruleId );
						}
					}
				}
			}
			catch( Exception ex)
			{
				throw ex;
			}
		}
		
		private void UpdateBaseCrmSteps( Guid ruleId )
		{
			try
			{
				// FieldUpdated updates a step only when the apply-to target is Lead or Contact.
				// Rule types other than the three handled here update nothing.
				if( rule.Equals( Rule.FieldUpdated ) )
				{
					if( applyRuleTo.Equals( ApplyRuleTo.Lead ) )
					{
						UpdateStepConfigurations( ruleId, "basecrm2015::TelriNia.BaseCRM.Plugins.Plugins.LeadAfterChangeUpdatePlugin.cs::Update of lead", new List< string > { "sdk", "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					}
					else if( applyRuleTo.Equals( ApplyRuleTo.Contact ) )
					{
						UpdateStepConfigurations( ruleId, "basecrm2015::TelriNia.BaseCRM.Plugins.Plugins.ContactRoleAfterChangeUpdatePlugin.cs::Update of contact", new List< string > { "sdk", "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					}
				}
				else if( rule.Equals( Rule.NewCase ) )
				{
					UpdateStepConfigurations( ruleId, "basecrm2015::Plugins.BaseCRM.Plugins.ConsoleExchPostOperationCasePlugin.cs::Update of ConsoleExchPostOperationCasePlugin", new List< string > { "sdk" } );
				}
				else if( rule.Equals( Rule.NewOpportunity ) )
				{
					UpdateStepConfigurations( ruleId, "basecrm2015::TelriNia.BaseCRM.Plugins.Plugins.OpportunityAfterChangeUpdatePlugin.cs::Update of Opportunity", new List< string > { "sdk" } );
				}
			}
			catch( Exception ex)
			{
				throw ex;
			}
		}
		
		private void UpdateEmailSteps( Guid ruleId )
		{
			try
			{
				// Both opened variants always update the email-open step; the second step depends
				// on the publisher check below. Both click-through variants update a single step
				// under the "sdk" filter.
				if( rule.Equals( Rule.EmailOpened ) || rule.Equals( Rule.SpecificEmailOpened ) )
				{
					UpdateStepConfigurations( ruleId, "powerobs::POWER_Channel::POWER_Channel_PostUpdateEmail::Channel_EmailEmailOpen", new List< string > { "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
					// The second step is updated only when the publisher's unique name has at
					// least four dot-separated parts, the first is not "Server" and the fourth
					// matches the fourth part of version 2.0.3558.45100. A name of fewer than four
					// parts, including the empty result when no publisher is found, skips it.
					string publisherName = GetPublisherUniqueName( service );
					string[ ] nameParts = publisherName.Split( new char[] { '.' } );
					// Split always returns at least one element, so nameParts[0] exists even for
					// an empty name.
					if( nameParts[ 0 ] != "Server" && nameParts.Length > 3 && nameParts[ 3 ] == "45100" )
						UpdateStepConfigurations( ruleId, "powerobs::POWER_Channel::POWER_Channel_PostUpdateEmail::SpecificEmail(Found)", new List< string > { "powerobs::powercapture::PowerCapturePlugin::POWER_CAPTURE_POST_STEP_3" } );
				}
				else if( rule.Equals( Rule.ClickThrough ) || rule.Equals( Rule.SpecificClickThrough ) )
				{
					UpdateStepConfigurations( ruleId, "powerchannel::powerobs::POWER_Channel_FiredOnElearningSuccess::CTSpecificPost", new List< string > { "sdk" } );
				}
			}
			catch( Exception ex)
			{
				throw ex;
			}
		}
		
		/// <summary>
		/// Returns the unique name of the first publisher whose customization prefix equals
		/// "POWER_CAPTURE", or an empty string when there is none. The query sets no order, so with
		/// several matches the choice of "first" is not fixed.
		/// </summary>
		private string GetPublisherUniqueName( IOrganizationService organizationService )
		{
			QueryExpression query = new QueryExpression( )
			{
				EntityName = "publisher",
				ColumnSet = new ColumnSet( "uniquename" ),
				Criteria = new FilterExpression( )
			};
			query.Criteria.AddCondition( "customizationprefix", ConditionOperator.Equal, "POWER_CAPTURE" );
			EntityCollection publishers = organizationService.RetrieveMultiple( query );
			if( publishers.Entities != null && publishers.Entities.Count > 0 )
				return publishers.Entities[ 0 ].Attributes[ "uniquename" ].ToString( );
			else return "";
		}
	}
	#endregion
}
