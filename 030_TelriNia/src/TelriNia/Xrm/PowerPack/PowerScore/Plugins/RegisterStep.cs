/*
 * Routes plugin events on wbs_powerscore_solution records by message and by the shape of the
 * input. An Entity target sends Create to CreateHandler and Update to RuleStepUpdater. An
 * EntityReference target sends Delete to DeleteHandler. An EntityMoniker, as carried by a SetState
 * request, compares the requested State with the pre-image's wbs_checkbox value; that choice
 * decides whether PluginStepManager removes or syncs plugin steps. Any exception during routing is
 * traced and replaced by a generic InvalidPluginExecutionException, which the platform reports to
 * the caller.
 */
namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Metadata;
    using Handlers;



    public class RegisterStep : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // This check sits outside the try block because the catch handler itself writes
            // through tracingService.
            if (tracingService == null)
                throw new InvalidPluginExecutionException("The IPluginExecutionContext service is unavailable.");

			try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Requests run as the user who raised the event, so that user's privileges apply
                // to every handler below.
                IOrganizationService organizationService = serviceFactory.CreateOrganizationService(context.UserId);
                #region Solution Creation FlyOut checkbox Change
                // The branches are exclusive by the type of Target: Entity here, EntityReference
                // next. EntityMoniker is looked at only when Target is missing or is neither type.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity targetEntity = (Entity)context.InputParameters["Target"];
                    // Records of other entities fall through untouched, as do messages other than
                    // Create and Update.
                    if (targetEntity.LogicalName == "wbs_powerscore_solution")
                    {
                        if (context.MessageName == "Create")
                        {
                            CreateHandler createHandler = new CreateHandler();
                            createHandler.ProcessCreate(context, organizationService, tracingService);
                        }
                        else if (context.MessageName == "Update")
                        {

                            RuleStepUpdater ruleStepUpdater = new RuleStepUpdater(context, organizationService);
                            ruleStepUpdater.ApplyRuleChange();

                        }
                    }

                }
                #endregion
                #region Association Delete
                else if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
                {
                    EntityReference targetEntity = (EntityReference)context.InputParameters["Target"];
                    if (targetEntity.LogicalName == "wbs_powerscore_solution")
                    {
                        if (context.MessageName == "Delete")
                        {
                            DeleteHandler deleteHandler = new DeleteHandler();
                            deleteHandler.ProcessDelete(context, organizationService);
                        }
                    }
                } 
                else if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
                {
                    EntityReference targetEntity = (EntityReference)context.InputParameters["EntityMoniker"];
                    // The entity check here reads context.PrimaryEntityName rather than the
                    // moniker's logical name.
                    if (context.PrimaryEntityName == "wbs_powerscore_solution")
                    {
                        Entity preSolutionEntityImage = null;
                        int preSolutionOptionSetValue = -1;
                        // The pre-image must be registered under the name PreUpdate; without it
                        // the state change proceeds with no step handling.
                        if (context.PreEntityImages.Contains("PreUpdate"))
                        {
                            preSolutionEntityImage = context.PreEntityImages["PreUpdate"];
                        }
                        if (preSolutionEntityImage == null)
                            return;

                        // A missing or null wbs_checkbox leaves preSolutionOptionSetValue at -1.
                        // That value matches neither transition below, so nothing is done.
                        OptionSetValue optionSet = preSolutionEntityImage.Contains("wbs_checkbox") ? preSolutionEntityImage.GetAttributeValue<OptionSetValue>("wbs_checkbox") : null; ;
                        if (optionSet != null)
                        {
                            preSolutionOptionSetValue = optionSet.Value;
                        }
                        if (context.InputParameters.Contains("State") && context.InputParameters["State"] is OptionSetValue)
                        {
                            OptionSetValue optionSetValue = context.InputParameters["State"] as OptionSetValue;
                            if (optionSetValue != null)
                            {
                                int stateCodeValue = optionSetValue.Value;
                                // Only two combinations act. State 1 with a checkbox of 0 removes
                                // plugin steps, and State 0 with a checkbox of 1 syncs them. For
                                // example, State 1 with a checkbox of 1 does nothing.
                                if (stateCodeValue == 1 && preSolutionOptionSetValue == 0)
                                {

                                    // The pre-image is handed to the manager, so it works from the
                                    // values held before the state change.
                                    PluginStepManager stepManager = new PluginStepManager(context, organizationService, tracingService, preSolutionEntityImage);
                                    stepManager.RemovePluginSteps();


                                }
                                else if (stateCodeValue == 0 && preSolutionOptionSetValue == 1)
                                {
                                    PluginStepManager stepManager = new PluginStepManager(context, organizationService, tracingService, preSolutionEntityImage);
                                    stepManager.SyncPluginStep();
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The full exception text goes only to the trace log. The caller sees just the
                // fixed Resource.PluginExecutionException message.
                tracingService.Trace(Resource.ExceptionTrace, ex.ToString());
                throw new InvalidPluginExecutionException(Resource.PluginExecutionException);
            }
        }


    }
}
