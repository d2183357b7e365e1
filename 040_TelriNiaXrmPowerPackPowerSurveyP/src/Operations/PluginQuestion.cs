/*
 * Turns a create or update of a pss_question record into a Question model and sends it, with the
 * organization's id and name, to a service whose URL CommonMethods looks up. Execute first forces
 * TLS 1.2 and runs the PowerSurveyPlus license check. It then checks the organization fields and
 * the target entity. On Create every field comes from the target alone; on Update each field comes
 * from the target when the target carries that column, and from the pre-image named Image
 * otherwise. Both paths read the type label from the post-image named Image, then push the model
 * together with the message name.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Security;
using System.Web.Services.Protocols;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// This plugin is triggered when a question is created or updated. It collects the question's data and pushes it to the survey service.
    /// </summary>
    public class PluginQuestion : IPlugin
    {
        /// <summary>
        /// Empty Constructor
        /// </summary>
        public PluginQuestion()
        {
        }
        /// <summary>
        /// Executes method that gets called once the plugin has been triggered
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Every step, including the license check and the push, runs inside this block, so any
            // failure along the way reaches the catch at the end.
            try
            {
                // Retrieve the plugin execution context
                var context =
                    (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // This sets the protocol for the whole process, not just this call, so the
                // outbound requests made by the license check and by PushData both use TLS 1.2. It
                // has to run before those calls.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The tracer is used only twice: once to log the target's logical name and once
                // after a successful push.
                var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // The license check runs on every trigger, before the organization and target
                // checks below, whatever the entity or message.
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), "PowerSurveyPlus", serviceProvider);

                // The question stays this empty object unless the message is Create or Update. For
                // any other message that reaches the push, this empty object is what gets sent.
                Models.Question question = new Models.Question();
                // orgInfo is filled from the execution context and sent with every push, so both
                // checks below must pass first.
                Models.OrgInfo orgInfo = new Models.OrgInfo();

                // A context with no organization id stops the plugin before any record data is
                // read.
                if (context.OrganizationId == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException("No Org Id - Exiting");
                }
                // Both null and the empty string count as a missing name.
                if (context.OrganizationName == null || context.OrganizationName == "")
                {
                    throw new InvalidPluginExecutionException("No Org Name - Exiting");
                }

                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;

                // Without a Target parameter, or with a Target that is not an Entity, the plugin
                // ends quietly and pushes nothing.
                if (context.InputParameters.Contains("Target"))
                {
                    if (context.InputParameters["Target"] is Entity)
                    {
                        var entity = (Entity)context.InputParameters["Target"];
                        // The name is traced before the filter below, so targets of other entities
                        // still show up in the trace log.
                        tracer.Trace(entity.LogicalName);
                        // Only pss_question targets go on. Any other entity falls through with
                        // nothing pushed.
                        if (entity.LogicalName == "pss_question")
                        {
                            // GetAttributeValue returns Guid.Empty when the column is absent, so
                            // both a missing id and an empty id throw here.
                            if (entity.GetAttributeValue<Guid>("pss_questionid") == Guid.Empty)
                            {
                                throw new InvalidPluginExecutionException("No Primary Id - Exiting");
                            }
                            if (context.MessageName == "Create")
                            {
                                // On Create the section must be in the target itself, since there
                                // is no pre-image to fall back on.
                                var parent = entity.GetAttributeValue<EntityReference>("pss_section");
                                if (parent == null || parent.Id == Guid.Empty)
                                {
                                    throw new InvalidPluginExecutionException("No section - Exiting");
                                }
                                // On Create, a column missing from the target comes back as its
                                // type default: null for strings, 0 for ints, false for bools and
                                // DateTime.MinValue for dates. The target has no formatted values,
                                // so the type's label is read from the post-image "Image".
                                question = new Models.Question()
                                {
                                    Id = entity.GetAttributeValue<Guid>("pss_questionid"),
                                    Section = parent.Id,
                                    Name = entity.GetAttributeValue<string>("pss_name"),
                                    CheckedValue = entity.GetAttributeValue<string>("pss_checkedvalue"),
                                    CreatedOn = entity.GetAttributeValue<DateTime>("createdon"),
                                    DisplayOrder = entity.GetAttributeValue<int>("pss_displayorder"),
                                    SurveyQuestion = entity.GetAttributeValue<string>("pss_surveyquestion"),
                                    DisplayChoice = entity.GetAttributeValue<string>("pss_displaychoice"),
                                    Footnote = entity.GetAttributeValue<string>("pss_footnote"),
                                    HighDescription = entity.GetAttributeValue<string>("pss_highdescription"),
                                    InputType = entity.GetAttributeValue<string>("pss_inputtype"),
                                    IncludeNA = entity.GetAttributeValue<bool>("pss_includena"),
                                    isScored = entity.GetAttributeValue<bool>("pss_isscored"),
                                    LowDescription = entity.GetAttributeValue<string>("pss_lowdescription"),
                                    ModifiedOn = entity.GetAttributeValue<DateTime>("modifiedon"),
                                    NumberRequiredCorrect = entity.GetAttributeValue<int>("pss_numberrequiredcorrect"),
                                    Rating = entity.GetAttributeValue<int>("pss_rating"),
                                    RatingStyle = entity.GetAttributeValue<string>("pss_ratingstyle"),
                                    Required = entity.GetAttributeValue<bool>("pss_required"),
                                    Score = entity.GetAttributeValue<int>("pss_score"),
                                    ScoreOperator = entity.GetAttributeValue<string>("pss_scoreoperator"),
                                    ScoreValue = entity.GetAttributeValue<string>("pss_scorevalue"),
                                    TagName = entity.GetAttributeValue<string>("pss_tagname"),
                                    Template = entity.GetAttributeValue<bool>("pss_template"),
                                    Action = entity.GetAttributeValue<string>("pss_action"),
                                    Type = context.PostEntityImages["Image"].FormattedValues["pss_type"],
                                    UncheckedValue = entity.GetAttributeValue<string>("pss_uncheckedvalue"),
                                    MinValue = entity.GetAttributeValue<string>("pss_minvalue"),
                                    MaxValue = entity.GetAttributeValue<string>("pss_maxvalue"),
                                    LinkToImage = entity.GetAttributeValue<string>("pss_linktoimage"),
                                    Visible = entity.GetAttributeValue<bool>("pss_visible")

                                };
                            }
                            else if (context.MessageName == "Update")
                            {
                                // An Update step must be registered with a pre-image named Image.
                                // This check turns a missing or null one into a clear error
                                // instead of a failed lookup.
                                if (!context.PreEntityImages.Contains("Image") || context.PreEntityImages["Image"] == null)
                                {
                                    throw new InvalidPluginExecutionException("No Pre-Image - Exiting");
                                }
                                // The pre-image supplies every column that this update does not
                                // change. A column missing from both the target and the pre-image
                                // comes back as its type default.
                                var preImage = context.PreEntityImages["Image"];
                                // The section is read from the target when this update changes it,
                                // and from the pre-image otherwise, which must then include
                                // pss_section.
                                var parent = entity.Contains("pss_section") ? entity.GetAttributeValue<EntityReference>("pss_section") : preImage.GetAttributeValue<EntityReference>("pss_section");
                                // A section that is missing, or whose id is empty, in both sources
                                // stops the update.
                                if (parent == null || parent.Id == Guid.Empty)
                                {
                                    // Nothing has been pushed at this point, so a failed update
                                    // leaves the remote copy unchanged.
                                    throw new InvalidPluginExecutionException("No section - Exiting");
                                }
                                // Each field uses the target if the target contains the column,
                                // even when the value there is null. For example, if an update
                                // changes only pss_name to a new value, Name takes that value and
                                // every other field is copied from the pre-image. If the update
                                // clears pss_footnote, Footnote becomes null rather than the old
                                // text. On both paths the type label needs a post-image named
                                // Image whose formatted values include pss_type, or the lookup
                                // throws.
                                question = new Models.Question()
                                {
                                    Id = entity.GetAttributeValue<Guid>("pss_questionid"),
                                    Section = parent.Id,
                                    Name = entity.Contains("pss_name") ? entity.GetAttributeValue<string>("pss_name") : preImage.GetAttributeValue<string>("pss_name"),
                                    CheckedValue = entity.Contains("pss_checkedvalue") ? entity.GetAttributeValue<string>("pss_checkedvalue") : preImage.GetAttributeValue<string>("pss_checkedvalue"),
                                    Action = entity.Contains("pss_action") ? entity.GetAttributeValue<string>("pss_action") : preImage.GetAttributeValue<string>("pss_action"),
                                    CreatedOn = entity.Contains("createdon") ? entity.GetAttributeValue<DateTime>("createdon") : preImage.GetAttributeValue<DateTime>("createdon"),
                                    DisplayOrder = entity.Contains("pss_displayorder") ? entity.GetAttributeValue<int>("pss_displayorder") : preImage.GetAttributeValue<int>("pss_displayorder"),
                                    SurveyQuestion = entity.Contains("pss_surveyquestion") ? entity.GetAttributeValue<string>("pss_surveyquestion") : preImage.GetAttributeValue<string>("pss_surveyquestion"),
                                    DisplayChoice = entity.Contains("pss_displaychoice") ? entity.GetAttributeValue<string>("pss_displaychoice") : preImage.GetAttributeValue<string>("pss_displaychoice"),
                                    Footnote = entity.Contains("pss_footnote") ? entity.GetAttributeValue<string>("pss_footnote") : preImage.GetAttributeValue<string>("pss_footnote"),
                                    HighDescription = entity.Contains("pss_highdescription") ? entity.GetAttributeValue<string>("pss_highdescription") : preImage.GetAttributeValue<string>("pss_highdescription"),
                                    InputType = entity.Contains("pss_inputtype") ? entity.GetAttributeValue<string>("pss_inputtype") : preImage.GetAttributeValue<string>("pss_inputtype"),
                                    IncludeNA = entity.Contains("pss_includena") ? entity.GetAttributeValue<bool>("pss_includena") : preImage.GetAttributeValue<bool>("pss_includena"),
                                    isScored = entity.Contains("pss_isscored") ? entity.GetAttributeValue<bool>("pss_isscored") : preImage.GetAttributeValue<bool>("pss_isscored"),
                                    LowDescription = entity.Contains("pss_lowdescription") ? entity.GetAttributeValue<string>("pss_lowdescription") : preImage.GetAttributeValue<string>("pss_lowdescription"),
                                    NumberRequiredCorrect = entity.Contains("pss_numberrequiredcorrect") ? entity.GetAttributeValue<int>("pss_numberrequiredcorrect") : preImage.GetAttributeValue<int>("pss_numberrequiredcorrect"),
                                    Rating = entity.Contains("pss_rating") ? entity.GetAttributeValue<int>("pss_rating") : preImage.GetAttributeValue<int>("pss_rating"),
                                    RatingStyle = entity.Contains("pss_ratingstyle") ? entity.GetAttributeValue<string>("pss_ratingstyle") : preImage.GetAttributeValue<string>("pss_ratingstyle"),
                                    Required = entity.Contains("pss_required") ? entity.GetAttributeValue<bool>("pss_required") : preImage.GetAttributeValue<bool>("pss_required"),
                                    Score = entity.Contains("pss_score") ? entity.GetAttributeValue<int>("pss_score") : preImage.GetAttributeValue<int>("pss_score"),
                                    ScoreOperator = entity.Contains("pss_scoreoperator") ? entity.GetAttributeValue<string>("pss_scoreoperator") : preImage.GetAttributeValue<string>("pss_scoreoperator"),
                                    ScoreValue = entity.Contains("pss_scorevalue") ? entity.GetAttributeValue<string>("pss_scorevalue") : preImage.GetAttributeValue<string>("pss_scorevalue"),
                                    TagName = entity.Contains("pss_tagname") ? entity.GetAttributeValue<string>("pss_tagname") : preImage.GetAttributeValue<string>("pss_tagname"),
                                    Template = entity.Contains("pss_template") ? entity.GetAttributeValue<bool>("pss_template") : preImage.GetAttributeValue<bool>("pss_template"),
                                    Type = context.PostEntityImages["Image"].FormattedValues["pss_type"],
                                    UncheckedValue = entity.Contains("pss_uncheckedvalue") ? entity.GetAttributeValue<string>("pss_uncheckedvalue") : preImage.GetAttributeValue<string>("pss_uncheckedvalue"),
                                    MinValue = entity.Contains("pss_minvalue") ? entity.GetAttributeValue<string>("pss_minvalue") : preImage.GetAttributeValue<string>("pss_minvalue"),
                                    MaxValue = entity.Contains("pss_maxvalue") ? entity.GetAttributeValue<string>("pss_maxvalue") : preImage.GetAttributeValue<string>("pss_maxvalue"),
                                    LinkToImage = entity.Contains("pss_linktoimage") ? entity.GetAttributeValue<string>("pss_linktoimage") : preImage.GetAttributeValue<string>("pss_linktoimage"),
                                    Visible = entity.Contains("pss_visible") ? entity.GetAttributeValue<bool>("pss_visible") : preImage.GetAttributeValue<bool>("pss_visible")
                                };
                            }
                            // An organization service built with a null user id runs as the system
                            // user and is used only to find the service URL. PushData then gets
                            // the message name, so the receiver can tell a Create from an Update.
                            CommonMethods.PushData(
                                CommonMethods.RetrieveServiceUrl(
                                    ((IOrganizationServiceFactory)
                                        serviceProvider.GetService(typeof(IOrganizationServiceFactory)))
                                        .CreateOrganizationService(null)),
                                context.MessageName,
                                question,
                                orgInfo);
                            // This trace marks a completed push. If it is missing from the log,
                            // the run stopped at one of the checks above or inside PushData.
                            tracer.Trace("After pushing, returning.");
                        }
                    }

                }
            }
            catch (Exception exception)
            {
                // Every exception, including the InvalidPluginExecutionException errors thrown
                // above, leaves through this rethrow, so the platform sees the failure and the
                // triggering operation fails with it.
                throw exception;
            }
        }
    }
}
