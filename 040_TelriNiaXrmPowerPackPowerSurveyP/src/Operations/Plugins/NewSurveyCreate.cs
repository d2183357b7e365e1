/*
 * A plugin that reads a target record and creates a linked pair of placeholder records: a voided
 * survey invite, then a voided sent response that points back to that invite. The invite must be
 * created first, because its new Guid is what the response's pspc_surveyinvite reference holds.
 * Both records carry empty text fields and a zero cooldown period, so they exist only as voided
 * stubs. Any failure, including a missing Target, is rethrown as a plain Exception whose message
 * is prefixed with the plugin name.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.Plugins
{
    public class NewSurveyCreate:IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var pluginName = "PowerSurvey - NewSurveyCreate";

            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // The organization service runs as context.UserId, so both creates are checked
                // against the triggering user's privileges.
                var service = serviceFactory.CreateOrganizationService(context.UserId);


                // Only an Entity target is handled; an EntityReference target or no Target at all
                // falls to the else branch and throws.
                if (context.InputParameters.Contains("Target")
                        && context.InputParameters["Target"] is Entity)
                {
                    var entityName = context.PrimaryEntityName;

                    Entity targetEntity = (Entity)context.InputParameters["Target"];

                    tracingService.Trace("BEFORE GETTING TARGET ATTRIBUTES" + targetEntity.ToString());

                    // The invite's pspc_sentresponse lookup takes its Id from the target's
                    // pspc_sentto_id attribute, with the entity name fixed as pspc_sentresponse.
                    var regardingEntityReference = new EntityReference
                    {
                        Id = targetEntity.GetAttributeValue<Guid>("pspc_sentto_id"),
                        LogicalName = "pspc_sentresponse"
                    };

                    Entity surveyInvite = new Entity("pspc_surveyinvite");
                    surveyInvite["pspc_sentresponse"] = regardingEntityReference;
                    surveyInvite["pspc_name"] = "EMPTY Survey Invite";
                    surveyInvite["pspc_emailsentto"] = "";
                    surveyInvite["pspc_emailsubject"] = "";
                    surveyInvite["pspc_emailbody"] = "";
                    surveyInvite["pspc_template"] = "";
                    // Marking the stub voided with a zero cooldown leaves it with no email content
                    // of its own.
                    surveyInvite["pspc_isvoided"] = true;
                    surveyInvite["pspc_cooldownperiod"] = 0;

                    // The Guid returned here is the only link between the two records; the
                    // response below is built around it.
                    Guid surveyInviteGuid = service.Create(surveyInvite);

                    tracingService.Trace("BEFORE INVITE CREATION");

                    Entity surveyResponse = new Entity("pspc_sentresponse");
                    var regardingSurveyInvite = new EntityReference
                    {
                        Id = surveyInviteGuid,
                        LogicalName = "pspc_surveyinvite"
                    };

                    // The response points at the invite just created, so the two stubs reference
                    // each other's types.
                    surveyResponse["pspc_surveyinvite"] = regardingSurveyInvite;
                    surveyResponse["pspc_name"] = "EMPTY Survey Response";
                    surveyResponse["pspc_emailsentto"] = "";
                    surveyResponse["pspc_emailbody"] = "";
                    surveyResponse["pspc_template"] = "";
                    surveyResponse["pspc_isvoided"] = true;
                    surveyResponse["pspc_cooldownperiod"] = 0;

                    Guid surveyResponseGuid = service.Create(surveyResponse);

                    tracingService.Trace("BEFORE RESPONSE CREATION");
                }
                else
                {
                    throw new Exception("Target Not passed with any Entity");
                }
            }
            catch (Exception ex)
            {
                // Only the message text is carried into the new exception, prefixed with the
                // plugin name; the original exception type is not kept.
                throw new Exception(pluginName + " - " + ex.Message.ToString());
            }
        }
    }
}
