/*
 * Fills in a newly created powerapp_webform from its linked setup record. Execute checks the
 * Target and the message, loads the setup through RetrieveRecord and copies its name. When the
 * setup's data access setting is the search application value, Execute calls RetreiveSetups to
 * find the setup named Site Search and puts that setup's web form name in place of the token in
 * the form's own web form name. All changes are made to the Target entity in place, and no Update
 * call is issued.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.PopulateName
{
    /// <summary>
    /// This is a plugin called on Create of the powerapp_webform entity.
    /// It copies the name of the selected setup onto the Web Form and, for a search application setup,
    /// replaces the setup token in the Web Form Name with the value contained in the site search setup.
    /// </summary>
    public class PopulateName : IPlugin
    {
        /// <summary>
        /// Token searched for in the web form name. The braced form "{setup_" is replaced first,
        /// then any bare "setup_" that remains.
        /// </summary>
        private const string _setupAttribute = "setup_";

        public PopulateName()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // The tracer is fetched only so the plugin fails fast when the service is missing.
                // Nothing is written to it.
                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracer == null)
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
                }

                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                if ((context.InputParameters.Contains("Target")) && (context.InputParameters["Target"] is Entity))
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    // Only Create of powerapp_webform is handled. Other entities or messages
                    // return without any change.
                    if ((entity == null) || (entity.LogicalName != "powerapp_webform"))
                        return;
                    if (context.MessageName != "Create")
                        return;
                    IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service runs as the calling user, so both retrievals are subject to that
                    // user's privileges.
                    IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                    // Without a setup lookup there is nothing to copy, and the form is left as it
                    // was sent.
                    if (!entity.Contains("powerapp_setup"))
                        return;

                    EntityReference setupER = (EntityReference)entity["powerapp_setup"];
                    Entity retreivedSetupEntity = new Entity();
                    retreivedSetupEntity = RetrieveRecord(setupER.Id, setupER.LogicalName, service);

                    // The name is copied only when the retrieve returned it. If the setup has no
                    // name, the form keeps the name it was sent with.
                    if (retreivedSetupEntity.Contains("powerapp_name"))
                        entity["powerapp_name"] = retreivedSetupEntity["powerapp_name"];

                    if ((retreivedSetupEntity.Contains("powerapp_dataaccesssetting")) && (retreivedSetupEntity.Attributes["powerapp_dataaccesssetting"] != null))
                    {
                        int type = ((OptionSetValue)retreivedSetupEntity.Attributes["powerapp_dataaccesssetting"]).Value;
                        if (type == 311060005) //Search Application
                        {
                            EntityCollection setups = RetreiveSetups(service);

                            // RetreiveSetups returns null rather than an empty collection. When
                            // several setups are named Site Search, only the first one returned is
                            // used.
                            if ((setups != null) && (setups.Entities.Count > 0))
                            {
                                Entity searchSetupEntity = setups.Entities[0];

                                // A form without a web form name is left without one.
                                if ((searchSetupEntity.Attributes.Contains("powerapp_webformname")) && (searchSetupEntity.Attributes["powerapp_webformname"] != null) && (entity.GetAttributeValue<string>("powerapp_webformname") != null))
                                {
                                    String replaceWith = searchSetupEntity.Attributes["powerapp_webformname"].ToString();
                                    String replaceIn = entity.GetAttributeValue<string>("powerapp_webformname");

                                    // Example: with replaceWith "Find" and replaceIn "setup_
                                    // Results", the braced check fails and the bare check matches,
                                    // giving "Find Results". Replace swaps every occurrence, not
                                    // just the first.
                                    if (replaceIn.IndexOf("{"+_setupAttribute) >= 0)
                                        replaceIn = replaceIn.Replace("{" + _setupAttribute, replaceWith);

                                    if (replaceIn.IndexOf(_setupAttribute) >= 0)
                                        replaceIn = replaceIn.Replace(_setupAttribute, replaceWith);

                                    // The value is written back even when no token was found, in
                                    // which case it is unchanged.
                                    entity.Attributes["powerapp_webformname"] = replaceIn;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                // Both handlers rethrow with the original stack, so any failure ends the operation
                // with the exception as raised.
                throw;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Queries powerapp_setup for records whose powerapp_name equals "Site Search", reading
        /// only the name and web form name. Returns null when nothing matches.
        /// </summary>
        private EntityCollection RetreiveSetups(IOrganizationService service)
        {
            try
            {
                QueryExpression searchSetup = new QueryExpression("powerapp_setup");
                // This setting is replaced by the ColumnSet assigned further down.
                searchSetup.ColumnSet.AllColumns = false;

                ConditionExpression setupCondition = new ConditionExpression();
                setupCondition.AttributeName = "powerapp_name";
                setupCondition.Operator = ConditionOperator.Equal;
                setupCondition.Values.Add("Site Search");

                FilterExpression setupCriteria = new FilterExpression();
                setupCriteria.Conditions.Add(setupCondition);

                searchSetup.ColumnSet = new ColumnSet("powerapp_name", "powerapp_webformname");
                searchSetup.Criteria.AddFilter(setupCriteria);

                //Search Setup
                EntityCollection searchSetupEntities = service.RetrieveMultiple(searchSetup);
                if (searchSetupEntities.Entities.Count > 0)
                {
                    return searchSetupEntities;
                }
                return null;
            }

            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads only the two columns that Execute reads. Retrieve throws if the record does not
        /// exist, and that exception propagates out of Execute.
        /// </summary>
        private Entity RetrieveRecord(Guid id, string logicalName, IOrganizationService service)
        {
            return service.Retrieve(logicalName, id, new ColumnSet("powerapp_name", "powerapp_dataaccesssetting"));
        }
    }
}
