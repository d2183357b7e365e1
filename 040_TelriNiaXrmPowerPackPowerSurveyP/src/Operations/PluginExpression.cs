/*
 * Pushes each create or update of a ppds_expression record to an outside service as an
 * ActionExpression. After setting TLS 1.2, confirming registration and requiring an organization
 * id and name for the OrgInfo, Execute builds the expression. On Create it comes from the target
 * alone; on Update it comes from the target merged over the PreImage. Each expression is tied to
 * one parent: the question if set, else the page, else the section, with the other two left as
 * Guid.Empty. A record with none of the three throws. The service URL is looked up through an
 * organization service and passed with the message name, expression and OrgInfo to
 * CommonMethods.PushData.
 */
using System;
using System.Net;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Acts only on an Entity Target named ppds_expression; requests with any other target, or with
    /// no Target at all, finish without a push.
    /// </summary>
    public class PluginExpression : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // This is a process-wide setting, made before the push so that its connection
                // negotiates TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // If the registration check throws, no validation and no push follow.
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), LicenseKeyStatus.MallyNunaGinumi, serviceProvider);
                var exp = new ActionExpression();
                var orgInfo = new OrgInfo();
                // These organization checks run for every request, before the Target's type or
                // logical name is looked at.
                if (context.OrganizationId == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Get Organization Id <br />
                                                                Stage = 20");
                }
                // Null and empty names are rejected, but a name made only of whitespace passes.
                if (context.OrganizationName == null || context.OrganizationName == "")
                {
                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Get Organization Name <br />
                                                                Stage = 20");
                }

                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;
                
                if (context.InputParameters.Contains("Target"))
                {
                    if (context.InputParameters["Target"] is Entity)
                    {
                        var entity = (Entity)context.InputParameters["Target"];
                        tracer.Trace(entity.LogicalName);
                        if (entity.LogicalName == "ppds_expression")
                        {
                            // GetAttributeValue returns Guid.Empty when the attribute is absent
                            // from the target, so on Update the check applies only when the change
                            // includes ppds_surveypluskeyname.
                            if ((context.MessageName != "Update" || entity.Contains("ppds_surveypluskeyname")) && entity.GetAttributeValue<Guid>("ppds_surveypluskeyname") == Guid.Empty)
                            {
                                // Example: a Create without the key throws here, while an Update
                                // that changes only ppds_value passes whether or not the pre-image
                                // has a key.
                                throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Check Survey Id <br />
                                                                Stage = 20");
                            }
                            // Messages other than Create and Update skip both branches and push
                            // the default ActionExpression created earlier.
                            if (context.MessageName == "Create")
                            {

                                // All three parent ids start as Guid.Empty so that only the one
                                // chosen below is non-empty; Id is the target record's own id, not
                                // the survey key.
                                exp = new ActionExpression
                                {
                                    Section = Guid.Empty,
                                    Page = Guid.Empty,
                                    Question = Guid.Empty,
                                    Id = entity.Id,
                                    Operator = entity.GetAttributeValue<string>("ppds_operator"),
                                    ExpOperator = entity.GetAttributeValue<string>("ppds_expressionoperator"),
                                    Tag = entity.GetAttributeValue<string>("ppds_tag"),
                                    RefQuestionType = entity.GetAttributeValue<string>("ppds_refquestiontype"),
                                    Value = entity.GetAttributeValue<string>("ppds_value"),
                                    DisplayOrder = entity.GetAttributeValue<int>("displayorder"),
                                    CreatedOn = entity.GetAttributeValue<DateTime>("createdon")
                                };

                                // Precedence is question, then page, then section, and a reference
                                // that is present but null counts as unset. Example: a target
                                // carrying both ppds_page and ppds_section gets Page set and
                                // leaves Section as Guid.Empty.
                                if (entity.Contains("ppds_question") && entity.GetAttributeValue<EntityReference>("ppds_question") != null)
                                {
                                    exp.Question = ((EntityReference)entity["ppds_question"]).Id;
                                }
                                else if (entity.Contains("ppds_page") && entity.GetAttributeValue<EntityReference>("ppds_page") != null)
                                {
                                    exp.Page = ((EntityReference)entity["ppds_page"]).Id;
                                }
                                else if (entity.Contains("ppds_section") && entity.GetAttributeValue<EntityReference>("ppds_section") != null)
                                {
                                    exp.Section = ((EntityReference)entity["ppds_section"]).Id;
                                }
                                else
                                {
                                    // Reached when none of the three references is present with a
                                    // value, so a Create with no parent fails instead of pushing.
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                MessageName = Get Question References <br />
                                                                                Stage = 20");
                                }
                            }
                            else if (context.MessageName == "Update")
                            {
                                // The unchanged fields and the parent links are read from this
                                // image, so an update cannot be pushed without one named PreImage.
                                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                                {
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                MessageName = Get Question Pre-Image <br />
                                                                                Stage = 20");
                                }
                                Entity preImage = context.PreEntityImages["PreImage"];
                                // Unlike Create, Id comes from the pre-image and CreatedOn is not
                                // assigned, so it keeps whatever default ActionExpression gives
                                // it.
                                exp = new ActionExpression
                                {
                                    Id = preImage.Id,
                                    Question = Guid.Empty,
                                    Section = Guid.Empty,
                                    Page = Guid.Empty,
                                    Operator = entity.Contains("ppds_operator") ? entity.GetAttributeValue<string>("ppds_operator") : preImage.GetAttributeValue<string>("ppds_operator"),
                                    ExpOperator = entity.Contains("ppds_expressionoperator") ? entity.GetAttributeValue<string>("ppds_expressionoperator") : preImage.GetAttributeValue<string>("ppds_expressionoperator"),
                                    Tag = entity.Contains("ppds_tag") ? entity.GetAttributeValue<string>("ppds_tag") : preImage.GetAttributeValue<string>("ppds_tag"),
                                    RefQuestionType = entity.Contains("ppds_refquestiontype") ? entity.GetAttributeValue<string>("ppds_refquestiontype") : preImage.GetAttributeValue<string>("ppds_refquestiontype"),
                                    Value = entity.Contains("ppds_value") ? entity.GetAttributeValue<string>("ppds_value") : preImage.GetAttributeValue<string>("ppds_value"),
                                    DisplayOrder = entity.Contains("displayorder") ? entity.GetAttributeValue<int>("displayorder") : preImage.GetAttributeValue<int>("displayorder"),
                                };

                                // Each parent takes the new value when the target contains it,
                                // otherwise the pre-image value, so a change of question, page or
                                // section in this update is reflected in what is pushed.
                                EntityReference question = entity.Contains("ppds_question") ? entity.GetAttributeValue<EntityReference>("ppds_question") : preImage.GetAttributeValue<EntityReference>("ppds_question");
                                EntityReference page = entity.Contains("ppds_page") ? entity.GetAttributeValue<EntityReference>("ppds_page") : preImage.GetAttributeValue<EntityReference>("ppds_page");
                                EntityReference section = entity.Contains("ppds_section") ? entity.GetAttributeValue<EntityReference>("ppds_section") : preImage.GetAttributeValue<EntityReference>("ppds_section");
                                // Same order as on Create. Example: a pre-image with a question
                                // and a target that sets ppds_question to null give a null
                                // question here, so a page from the pre-image, if there is one,
                                // becomes the parent instead.
                                if (question != null)
                                {
                                    exp.Question = question.Id;
                                }
                                else if (page != null)
                                {
                                    exp.Page = page.Id;
                                }
                                else if (section != null)
                                {
                                    exp.Section = section.Id;
                                }
                                else
                                {
                                    // Thrown when the merged record has no question, page or
                                    // section.
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                MessageName = Get Question References <br />
                                                                                Stage = 20");
                                }

                            }
                            // A null user id gives a service running as the system user, used here
                            // only to look up the push endpoint.
                            var url = CommonMethods.RetrieveServiceUrl(((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null));
                            // An exception from the push propagates, so the trace after it is
                            // written only when PushData returns normally.
                            CommonMethods.PushData(url, context.MessageName, exp, orgInfo);
                            tracer.Trace("Action Expression Modified");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Rethrows the same exception object, so the validation errors above still reach
                // the platform as InvalidPluginExecutionException.
                throw ex;
            }
        }
    }
}
