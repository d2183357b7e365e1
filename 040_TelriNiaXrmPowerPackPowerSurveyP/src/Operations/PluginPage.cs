/*
 * Runs as a Dataverse plugin on a pps_page record: it turns the Target into a Page model and hands
 * it, with the organization's id and name, to CommonMethods.PushData. Execute first forces TLS 1.2
 * and calls the registration check, then validates the organization fields from the execution
 * context before it looks at the Target. On Create every model field comes from the Target. On
 * Update each field comes from the Target when present and from the pre-image named "Image"
 * otherwise. Each failed check throws InvalidPluginExecutionException, so the run stops before
 * PushData.
 */
using Microsoft.Xrm.Sdk;

using System;
using System.Net;


namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Stateless: Execute keeps everything in locals, so one instance can serve any number of calls
    /// without shared data.
    /// </summary>
    public class PluginPage : IPlugin
    {
        /// <summary>
        /// Pulls the execution context, the tracing service and the organization service factory
        /// from serviceProvider. It returns nothing; its only effects are the PushData call or an
        /// exception.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // The context supplies the organization id and name, the message name,
                // InputParameters and PreEntityImages used below.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // The protocol setting applies to the whole process, not just this call, and takes
                // effect for connections opened afterwards, so it is set before the registration
                // check and PushData run.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The tracing service is used only at the two Trace calls below.
                ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                //Confirm Registration
                TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(
                    CommonMethods.GetConfigInfo(), new Guid("98dff7c1-287d-e311-8e07-00155dba0001").ToString(), serviceProvider);

                //Prepare empty data objects to push entity data into
                TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Page page = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Page();
                // If the message is neither Create nor Update, page stays this empty model and is
                // still passed to PushData.
                TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.OrgInfo orgInfo = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.OrgInfo();

                //Get OrganizationID using context
                if (context.OrganizationId == Guid.Empty)
                {
                    // A Guid.Empty organization id stops the plugin here, before any Target
                    // handling.
                    throw new InvalidPluginExecutionException("The OrganizationId in the plugin context is invalid.");
                }

                //Get OrganizationName using context
                if (context.OrganizationName != null && context.OrganizationName != "")
                {
                }
                else
                {
                    // Null and the empty string both land here; a name made only of spaces passes
                    // the check.
                    throw new InvalidPluginExecutionException("The OrganizationName in the plugin context is invalid.");
                }

                //Assign orgId and orgName to data object
                orgInfo.OrgId = context.OrganizationId;
                // orgInfo is filled once and sent unchanged alongside the page.
                orgInfo.OrgName = context.OrganizationName;

                //Ensure the input parameters contains the value "Target" first before trying to access it.
                if (context.InputParameters.Contains("Target"))
                {
                    //Check to make sure the "Target" object is of type entity
                    if (context.InputParameters["Target"] is Entity)
                    {
                        // Obtain the target business entity from the input parmameters.
                        Entity entity = (Entity)context.InputParameters["Target"];

                        // Logs the logical name before the entity check, so the trace shows which
                        // entity reached the plugin even when it is not pps_page and nothing else
                        // happens.
                        trace.Trace(entity.LogicalName);

                        //Ensures that this is a pps_page
                        if (entity.LogicalName == TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.EntityInfo.EntityLogicalName)
                        {
                            // GetAttributeValue returns default(Guid) when the attribute is
                            // absent, so a Target lacking pps_pageId fails here just like one
                            // holding Guid.Empty.
                            if (entity.GetAttributeValue<Guid>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_pageId) == Guid.Empty)
                            {
                                throw new InvalidPluginExecutionException("The pps_page GUID is invalid");
                            }

                            //Proceed only for Create and Update
                            if ((context.MessageName == MessageName.Create))
                            {
                                //Ensuring we have required info
                                EntityReference survey = entity.GetAttributeValue<EntityReference>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Survey);
                                // Only the survey lookup is checked. Other absent attributes fall
                                // back to GetAttributeValue defaults: for example, a Create
                                // without pps_DisplayOrder, pps_Template or pps_Visible yields
                                // DisplayOrder 0 and Template and Visible false, and missing text
                                // fields become null.
                                if(survey == null || survey.Id == Guid.Empty)
                                {
                                    // Create has no pre-image fallback, so a Target without a
                                    // survey lookup stops here.
                                    throw new InvalidPluginExecutionException("The survey GUID is invalid");
                                }

                                //Populate only the fields that we need from entity
                                page = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Page()
                                {
                                    Id = entity.GetAttributeValue<Guid>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_pageId),
                                    Survey = survey.Id,
                                    Name = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_name),
                                    DisplayOrder = entity.GetAttributeValue<int>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_DisplayOrder),
                                    Subtitle = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subtitle),
                                    Header = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Header),
                                    Action = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Action),
                                    Subheader = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subheader),
                                    Paragraph = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Paragraph),
                                    Footer = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Footer),
                                    Template = entity.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Template),
                                    Visible = entity.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Visible),
                                    LinkToImage = entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_LinkToImage)
                                };
                            } else if ((context.MessageName == MessageName.Update)) {

                                //Confirm we have a pre-entity image
                                if ((!context.PreEntityImages.Contains("Image")) || (context.PreEntityImages["Image"] == null))
                                {
                                    // The image must be registered under the name "Image". Each
                                    // model field below falls back to it when the Target lacks
                                    // that attribute. For example, an Update carrying only
                                    // pps_name "Intro" yields Name "Intro" with every other field
                                    // from the image. A Target attribute present with a null value
                                    // still counts as supplied, so that field goes to PushData as
                                    // null rather than the stored value.
                                    throw new InvalidPluginExecutionException("This plugin expects to have a pre-created entity image, but it is missing.");
                                }

                                //Updates always expect a pre-image
                                Entity entityImage = context.PreEntityImages["Image"];

                                //Ensuring we have required info
                                EntityReference survey = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Survey) ? entity.GetAttributeValue<EntityReference>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Survey) : entityImage.GetAttributeValue<EntityReference>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Survey);
                                // On Update the survey is read from the Target when it is supplied,
                                // and from the pre-image otherwise.
                                if (survey == null || survey.Id == Guid.Empty)
                                {
                                    // A page whose stored survey lookup is empty fails on every
                                    // Update unless the Target supplies a survey.
                                    throw new InvalidPluginExecutionException("The survey GUID is invalid");
                                }

                                //Populate only the fields that we need from entity -- we use the supplied values, and we use pre-image values otherwise
                                page = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Page()
                                {
                                    Id = entity.GetAttributeValue<Guid>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_pageId),
                                    Survey = survey.Id,
                                    Name = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_name) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_name) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_name),
                                    DisplayOrder = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_DisplayOrder) ? entity.GetAttributeValue<int>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_DisplayOrder) : entityImage.GetAttributeValue<int>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_DisplayOrder),
                                    Subtitle = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subtitle) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subtitle) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subtitle),
                                    Header = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Header) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Header) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Header),
                                    Action = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Action) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Action) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Action),
                                    Subheader = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subheader) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subheader) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Subheader),
                                    LinkToImage = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_LinkToImage) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_LinkToImage) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_LinkToImage),
                                    Paragraph = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Paragraph) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Paragraph) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Paragraph),
                                    Footer = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Footer) ? entity.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Footer) : entityImage.GetAttributeValue<string>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Footer),
                                    Template = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Template) ? entity.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Template) : entityImage.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Template),
                                    Visible = entity.Contains(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Visible) ? entity.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Visible) : entityImage.GetAttributeValue<bool>(TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm.pps_page.Fields.pps_Visible)
                                };
                            }
                            
                            // Reached for any pps_page Target that passed the checks above,
                            // whatever the message. context.MessageName is forwarded so PushData
                            // receives the operation name with the model. The organization service
                            // is created with a null user id and used here only to obtain the URL
                            // passed to PushData.
                            CommonMethods.PushData(CommonMethods.RetrieveServiceUrl((serviceProvider.GetService(typeof(IOrganizationServiceFactory)) as IOrganizationServiceFactory).CreateOrganizationService(null)), context.MessageName, page, orgInfo);
                            // Written only after PushData returns, so its absence from a trace
                            // means the run ended earlier or threw.
                            trace.Trace("Bottom of Plugin");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the steps above, validation failures included, leaves
                // Execute through this rethrow, so the platform receives the same exception object
                // and its message.
                throw ex;
            }
        }
    }
}
