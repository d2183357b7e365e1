/*
 * Pushes each create or update of a ppds_answer record to an outside service through
 * CommonMethods.PushData. Execute reads the plugin context and sets TLS 1.2 for outbound calls. It
 * then confirms registration through LicenseKeyStatus and requires an organization id and name,
 * which travel with the payload as an OrgInfo. On Create the Answer is built from the target
 * alone. On Update each field takes the target's value when present and otherwise the PreImage
 * value, so the Answer describes the record after the change. The service URL is looked up through
 * an organization service and sent with the message name, Answer and OrgInfo.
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
    /// Acts only when the Target input is an Entity whose logical name is ppds_answer; any other
    /// request finishes without pushing anything.
    /// </summary>
    public class PluginAnswer : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // This is a process-wide setting, not one for this request alone, and it is made
                // before the push so that the connection PushData opens uses TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // Runs before any validation, so if this call throws, no check below runs and
                // nothing is pushed.
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), LicenseKeyStatus.MallyNunaGinumi, serviceProvider);
                tracer.Trace("Organization Name");
                var ans = new Answer();
                var orgInfo = new OrgInfo();
                // Both organization checks come before the Target is examined, so even a request
                // for another entity fails here when the context lacks an id or a name.
                if (context.OrganizationId == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Get Organization Id <br />
                                                                Stage = 20");
                }
                // Null and empty names are rejected alike, while a name made only of whitespace
                // passes.
                if (context.OrganizationName == null || context.OrganizationName == "")
                {
                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Get Organization Name <br />
                                                                Stage = 20");
                }

                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;
                
                // A request with no Target, or with a Target that is not an Entity (such as an
                // EntityReference), skips the whole push.
                if (context.InputParameters.Contains("Target"))
                {
                    if (context.InputParameters["Target"] is Entity)
                    {
                        var entity = (Entity)context.InputParameters["Target"];
                        tracer.Trace(entity.LogicalName);
                        // The comparison is exact and case-sensitive.
                        if (entity.LogicalName == "ppds_answer")
                        {
                            // A missing ppds_surveypluskeyname reads as Guid.Empty; an Update whose
                            // target omits it is checked against the pre-image value instead.
                            if (entity.GetAttributeValue<Guid>("ppds_surveypluskeyname") == Guid.Empty
                                && !(context.MessageName == "Update" && !entity.Contains("ppds_surveypluskeyname")
                                     && context.PreEntityImages.Contains("PreImage") && context.PreEntityImages["PreImage"] != null
                                     && context.PreEntityImages["PreImage"].GetAttributeValue<Guid>("ppds_surveypluskeyname") != Guid.Empty))
                            {
                                // For example, an Update that changes only ppds_data fails here
                                // when no PreImage is registered, because the target lacks the
                                // key; the same Update passes when the pre-image holds a non-empty
                                // key.
                                throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                MessageName = Check Survey Id <br />
                                                                Stage = 20");
                            }
                            
                            // Any message other than Create or Update skips both branches and
                            // pushes the empty Answer created at the start.
                            if (context.MessageName == "Create")
                            {
                                EntityReference question = entity.GetAttributeValue<EntityReference>("ppds_question");
                                // A missing reference and one with an empty id are treated alike,
                                // so an Answer is never pushed without a question id.
                                if (question == null || question.Id == Guid.Empty)
                                {
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                            MessageName = Get Question Id <br />
                                                                                            Stage = 20");
                                }
                                
                                // Attributes absent from the target take GetAttributeValue
                                // defaults: false for the flags, 0 for displayorder,
                                // DateTime.MinValue for the dates and null for the strings. So a
                                // create that omits createdon pushes DateTime.MinValue.
                                ans = new Answer
                                {
                                    Id = entity.GetAttributeValue<Guid>("ppds_surveypluskeyname"),
                                    Question = question.Id,
                                    Data = entity.GetAttributeValue<string>("ppds_data"),
                                    CorrectAnswer = entity.GetAttributeValue<bool>("ppds_correctanswer"),
                                    Alignment = entity.GetAttributeValue<string>("ppds_alignment"),
                                    Display = entity.GetAttributeValue<string>("ppds_display"),
                                    CreatedOn = entity.GetAttributeValue<DateTime>("createdon"),
                                    DisplayOrder = entity.GetAttributeValue<int>("displayorder"),
                                    ModifiedOn = entity.GetAttributeValue<DateTime>("modifiedon"),
                                    DefaultFlag = entity.GetAttributeValue<bool>("ppds_defaultflag"),
                                    NA = entity.GetAttributeValue<bool>("ppds_na")
                                };
                            }
                            else if (context.MessageName == "Update")
                            {
                                // The pre-image supplies the key and every field the update leaves
                                // unchanged, so an Update step registered without an image named
                                // PreImage fails here.
                                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                                {
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                            MessageName = Get Answer Pre-Image <br />
                                                                                            Stage = 20");
                                }
                                Entity preImage = context.PreEntityImages["PreImage"];
                                // A target that explicitly clears ppds_question gives null here
                                // and throws below, even when the pre-image still holds a
                                // question.
                                EntityReference question = entity.Contains("ppds_question") ? entity.GetAttributeValue<EntityReference>("ppds_question") : preImage.GetAttributeValue<EntityReference>("ppds_question");
                                if (question == null || question.Id == Guid.Empty)
                                {
                                    throw new InvalidPluginExecutionException(@"OperationSource = Plugin<br />
                                                                                            MessageName = Get Question Id <br />
                                                                                            Stage = 20");
                                }
                                // Id is read from the pre-image, not the target. Example: a target
                                // with ppds_data "B" and a pre-image with ppds_data "A" and
                                // displayorder 3 gives Data "B" and DisplayOrder 3.
                                ans = new Answer
                                {
                                    Id = preImage.GetAttributeValue<Guid>("ppds_surveypluskeyname"),
                                    Question = question.Id,
                                    Data = entity.Contains("ppds_data") ? entity.GetAttributeValue<string>("ppds_data") : preImage.GetAttributeValue<string>("ppds_data"),
                                    DisplayOrder = entity.Contains("displayorder") ? entity.GetAttributeValue<int>("displayorder") : preImage.GetAttributeValue<int>("displayorder"),
                                    Display = entity.Contains("ppds_display") ? entity.GetAttributeValue<string>("ppds_display") : preImage.GetAttributeValue<string>("ppds_display"),
                                    Alignment = entity.Contains("ppds_alignment") ? entity.GetAttributeValue<string>("ppds_alignment") : preImage.GetAttributeValue<string>("ppds_alignment"),
                                    CorrectAnswer = entity.Contains("ppds_correctanswer") ? entity.GetAttributeValue<bool>("ppds_correctanswer") : preImage.GetAttributeValue<bool>("ppds_correctanswer"),
                                    NA = entity.Contains("ppds_na") ? entity.GetAttributeValue<bool>("ppds_na") : preImage.GetAttributeValue<bool>("ppds_na"),
                                    DefaultFlag = entity.Contains("ppds_defaultflag") ? entity.GetAttributeValue<bool>("ppds_defaultflag") : preImage.GetAttributeValue<bool>("ppds_defaultflag"),
                                    CreatedOn = entity.Contains("createdon") ? entity.GetAttributeValue<DateTime>("createdon") : preImage.GetAttributeValue<DateTime>("createdon"),
                                    ModifiedOn = entity.Contains("modifiedon") ? entity.GetAttributeValue<DateTime>("modifiedon") : preImage.GetAttributeValue<DateTime>("modifiedon"),
                                };

                            }
                            
                            // Passing a null user id gives a service that runs as the system user;
                            // it is used here only to read the push endpoint.
                            var url = CommonMethods.RetrieveServiceUrl(((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null));
                            tracer.Trace("Answer Modefied");
                            // The message name goes with the payload, and any exception from the
                            // push propagates and fails the operation.
                            CommonMethods.PushData(url, context.MessageName, ans, orgInfo);
                            tracer.Trace("Push Completed - Answer Created");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows the same exception object, so the InvalidPluginExecutionException
                // messages above still reach the platform.
                throw ex;
            }
        }
    }
}
