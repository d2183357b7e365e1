/*
 * Reads a web form field entity from the "InputCollection" input parameter, finds active activity
 * detail records for the field's customer whose linked opt-in uses the email method, and creates
 * one new activity detail for the first opt-in found, using the field's email address. A click
 * label of "DoNotCreateActivityDetail" ends the run early. CreateNewActivityDetail is the only
 * write. Any failure is traced and rethrown as a plain Exception.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class WFActivityDetailEmailOptIn : IPlugin
    {
        public WFActivityDetailEmailOptIn()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference.
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs under the calling user's identity, so the query and the create are
            // limited to that user's access.
            IOrganizationService serviceProxy = serviceFactory.CreateOrganizationService(context.UserId);
            // The tracer is checked before the try block because the catch block writes to it.
            if (tracer == null)
                throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

            bool isCreatePending = false;
            // The InputParameters collection contains all the data passed in the message request.
            try
            {
                // If the parameter is missing or is not an Entity, the plugin does nothing and
                // returns normally.
                if (context.InputParameters.Contains("InputCollection") && context.InputParameters["InputCollection"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["InputCollection"];
                    if (entity.LogicalName != "powerdx_powerwebform_field") //webform field
                        throw new Exception("Wrong entity, should be the 'Web Form Field' Entity");

                    //get the value of the field click
                    EntityReference customerRef = new EntityReference();
                    // This opt-out check comes before the customer check, so a field that opts out
                    // returns even when it has no customer set.
                    if (entity.Contains("powerdx_fieldclicklabel") && entity.GetAttributeValue<string>("powerdx_fieldclicklabel").Equals("DoNotCreateActivityDetail"))
                        return;
                    if (entity.Contains("powerdx_customerfield"))
                    {
                        customerRef = entity.GetAttributeValue<EntityReference>("powerdx_customerfield");
                    }
                    else
                        throw new Exception("'Target Field' is null");
                    // Contains is true even when the attribute is present but null, so the value
                    // is tested separately.
                    if (customerRef == null)
                        throw new Exception("'Target Field' is null");

                    //get a list of all the optins that this customer has
                    QueryExpression query = new QueryExpression
                    {

                        EntityName = "telrinia_activity_detail",
                        ColumnSet = new ColumnSet("telrinia_optin"),
                        Distinct = true,
                        Criteria = new FilterExpression
                        {
                            Conditions =
                     {
                        new ConditionExpression
                        {
                            // Only active records (statecode 0) are matched.
                            AttributeName = "statecode",
                            Operator = ConditionOperator.Equal,
                            Values = { 0 }
                        }
                     }
                        },
                    };
                    // The link joins each activity detail's telrinia_optin to the opt-in's primary
                    // key, so only details with a linked opt-in are returned.
                    var link = query.AddLink("powerdx_optin", "telrinia_optin", "powerdx_optinid");
                    link.LinkCriteria.AddCondition("powerdx_optinmethod", ConditionOperator.Equal, 311060009); //email
                    // The customer is matched on Id alone, without its logical name.
                    link.LinkCriteria.AddCondition("powerdx_customerfield", ConditionOperator.Equal, customerRef.Id);

                    EntityCollection optInCollection = serviceProxy.RetrieveMultiple(query);
                    // With Distinct set on a single column, each row is a different opt-in
                    // reference. No ordering is set, so which opt-in comes first is not fixed.
                    if (optInCollection.Entities.Count >= 1)
                    {
                        // The flag is true only between here and a successful create, so it is
                        // still set in the catch block if the create throws.
                        isCreatePending = true;
                        Entity[] optInArray = optInCollection.Entities.ToArray();
                        if (optInArray[0] != null)
                        {
                            // A missing email attribute throws here; the catch block then wraps
                            // that error.
                            if (entity.Contains("powerdx_email"))
                            {
                                CreateNewActivityDetail(entity.GetAttributeValue<string>("powerdx_email"), optInArray[0].GetAttributeValue<EntityReference>("telrinia_optin"), serviceProxy);
                                isCreatePending = false;
                            }
                            else
                                throw new InvalidPluginExecutionException("Could not find email address in Field");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                tracer.Trace("Plugin exception: {0}", new object[] { ex.ToString() });
                if (isCreatePending)
                    tracer.Trace("Removing transaction.", new object[0]);

                // Callers receive a plain Exception whose message starts with "Plugin exception:
                // "; the full stack text goes only to the trace.
                throw new Exception("Plugin exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the same address to both address attributes, links the given opt-in, and sets a
        /// fixed method option value.
        /// </summary>
        private void CreateNewActivityDetail(string emailAddress, EntityReference OptIn, IOrganizationService serviceProxy)
        {
            // Instantiate an Entity Object

            Entity activityDetail = new Entity("telrinia_activity_detail");
            activityDetail.Attributes["telrinia_address"] = emailAddress;
            activityDetail.Attributes["telrinia_activityaddress"] = emailAddress;
            activityDetail.Attributes["telrinia_optin"] = OptIn;
            activityDetail.Attributes["telrinia_method"] = new OptionSetValue(311060000);
            serviceProxy.Create(activityDetail);
        }

    }
}
