/*
 * Checks a section record when it is created or updated, then sends a snapshot of it to a service
 * endpoint. Execute first forces TLS 1.2 and runs a license check. It then rejects an empty
 * organization id or name and copies both into an OrgInfo. For a pp_section target it builds a
 * Section model: on Create from the target alone, and on Update by merging the changed attributes
 * from the target with the unchanged ones from the pre-image named PreImage. The model, the
 * message name and the OrgInfo go to CommonMethods.PushData, together with a URL that
 * RetrieveServiceUrl obtains through an organization service.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Client;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.Registration;


namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class PluginSection : IPlugin
    {
        public PluginSection() : base() { }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // This is set before any outgoing call. ServicePointManager is static, so the
                // setting applies to the whole process and stays in effect for other code running
                // in it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                //Check if the user has license for plugin execution
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), "PowerSurveyPlusLdoP", serviceProvider);

                #region Set & Check organization info

                // The model starts empty. If the message is neither Create nor Update, the
                // branches below leave it untouched and it is pushed in this empty state.
                TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Section section = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Section();
                TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.OrgInfo orgInfo = new TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.OrgInfo();

                if (context.OrganizationId == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException("OrganizationId cannot be empty.");
                }


                // Null and empty names are rejected, but a name made only of whitespace passes.
                if (context.OrganizationName == null || context.OrganizationName == "")
                {
                    throw new InvalidPluginExecutionException("OrganizationName cannot be blank or empty.");
                }


                orgInfo.OrgId = context.OrganizationId;
                orgInfo.OrgName = context.OrganizationName;

                #endregion

                // If the target is missing, is not an Entity, or belongs to another table, the
                // plugin ends silently without pushing anything.
                if (context.InputParameters.Contains("Target"))
                {
                    if (context.InputParameters["Target"] is Entity)
                    {
                        Entity Entity = (Entity)context.InputParameters["Target"];
                        tracingService.Trace(Entity.LogicalName);
                        if (Entity.LogicalName == "pp_section")
                        {
                            // GetAttributeValue returns Guid.Empty when the attribute is absent,
                            // so a target without pp_sectionid fails here for every message.
                            if (Entity.GetAttributeValue<Guid>("pp_sectionid") == Guid.Empty)
                            {
                                throw new InvalidPluginExecutionException("Section Id cannot be empty.");
                            }
                            if (context.MessageName == "Create")
                            {
                                EntityReference page = Entity.GetAttributeValue<EntityReference>("pp_pagesectionid");
                                if (page == null || page.Id == Guid.Empty)
                                {
                                    throw new InvalidPluginExecutionException("Page Id cannot be empty.");
                                }
                                // Attributes absent from the target fall back to type defaults:
                                // null for the strings, 0 for DisplayOrder and false for the three
                                // flags. For example, a target with only id, page and name yields
                                // DisplayOrder 0 and Visible false.
                                section = new Models.Section()
                                {
                                    Id = Entity.GetAttributeValue<Guid>("pp_sectionid"),
                                    Page = page.Id,
                                    Name = Entity.GetAttributeValue<string>("pp_name"),
                                    DisplayOrder = Entity.GetAttributeValue<int>("pp_displayorder"),
                                    Action = Entity.GetAttributeValue<string>("pp_action"),
                                    Header = Entity.GetAttributeValue<string>("pp_header"),
                                    Paragraph = Entity.GetAttributeValue<string>("pp_paragraph"),
                                    Footer = Entity.GetAttributeValue<string>("pp_footer"),
                                    Template = Entity.GetAttributeValue<bool>("pp_template"),
                                    Repeatable = Entity.GetAttributeValue<bool>("pp_repeatable"),
                                    Visible = Entity.GetAttributeValue<bool>("pp_visible"),
                                    LinkToImage = Entity.GetAttributeValue<string>("pp_linktoimage")
                                };
                            }
                            else if (context.MessageName == "Update")
                            {
                                // The Update step must be registered with a pre-entity image named
                                // PreImage that carries the section columns, or every update stops
                                // here.
                                if (!context.PreEntityImages.Contains("PreImage") || context.PreEntityImages["PreImage"] == null)
                                {
                                    throw new InvalidPluginExecutionException("Sorry, could not fetch pre-image sections.");
                                }
                                Entity PreEntity = context.PreEntityImages["PreImage"];
                                // The page is read from the target when the update carries the
                                // page lookup, and from the pre-image otherwise.
                                EntityReference page = Entity.Contains("pp_pagesectionid") ? Entity.GetAttributeValue<EntityReference>("pp_pagesectionid") : PreEntity.GetAttributeValue<EntityReference>("pp_pagesectionid");
                                if (page == null || page.Id == Guid.Empty)
                                {
                                    throw new InvalidPluginExecutionException("Page Id cannot be empty.");
                                }
                                // Each field prefers the target and falls back to PreImage.
                                // Contains is true even when the update sets a column to null, so
                                // a cleared pp_header becomes null here rather than keeping the
                                // old text. For example, an update that changes only pp_visible to
                                // true takes Visible from the target and every other field from
                                // PreImage.
                                section = new Models.Section()
                                {
                                    Id = Entity.GetAttributeValue<Guid>("pp_sectionid"),
                                    Page = page.Id,
                                    Name = Entity.Contains("pp_name") ? Entity.GetAttributeValue<string>("pp_name") : PreEntity.GetAttributeValue<string>("pp_name"),
                                    DisplayOrder = Entity.Contains("pp_displayorder") ? Entity.GetAttributeValue<int>("pp_displayorder") : PreEntity.GetAttributeValue<int>("pp_displayorder"),
                                    Action = Entity.Contains("pp_action") ? Entity.GetAttributeValue<string>("pp_action") : PreEntity.GetAttributeValue<string>("pp_action"),
                                    Header = Entity.Contains("pp_header") ? Entity.GetAttributeValue<string>("pp_header") : PreEntity.GetAttributeValue<string>("pp_header"),
                                    Paragraph = Entity.Contains("pp_paragraph") ? Entity.GetAttributeValue<string>("pp_paragraph") : PreEntity.GetAttributeValue<string>("pp_paragraph"),
                                    Footer = Entity.Contains("pp_footer") ? Entity.GetAttributeValue<string>("pp_footer") : PreEntity.GetAttributeValue<string>("pp_footer"),
                                    Template = Entity.Contains("pp_template") ? Entity.GetAttributeValue<bool>("pp_template") : PreEntity.GetAttributeValue<bool>("pp_template"),
                                    Repeatable = Entity.Contains("pp_repeatable") ? Entity.GetAttributeValue<bool>("pp_repeatable") : PreEntity.GetAttributeValue<bool>("pp_repeatable"),
                                    Visible = Entity.Contains("pp_visible") ? Entity.GetAttributeValue<bool>("pp_visible") : PreEntity.GetAttributeValue<bool>("pp_visible"),
                                    LinkToImage = Entity.Contains("pp_linktoimage") ? Entity.GetAttributeValue<string>("pp_linktoimage") : PreEntity.GetAttributeValue<string>("pp_linktoimage")
                                };
                            }

                            // The organization service is used only to look up the URL handed to
                            // PushData. The message name is passed through unchanged, whatever its
                            // value.
                            CommonMethods.PushData<TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models.Section>(CommonMethods.RetrieveServiceUrl(((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null)), context.MessageName, section, orgInfo);
                            // This is reached only if PushData returns without throwing.
                            tracingService.Trace("Success!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the validation errors raised above, is rethrown, so
                // the plugin fails instead of continuing.
                throw ex;
            }
        }
    }
}
