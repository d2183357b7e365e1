/*
 * Runs as a plugin that reads the ppfm_state value on a web form post and hands the post to one of
 * two handlers. Execute takes the state from the Target entity, retrieves the post again with the
 * columns that handler needs, and passes it to either ProcessWebFormActivityDetails or
 * PowerWebformExtension. Any exception along the way is caught, traced and turned into a
 * ppfm_state update on the same post rather than rethrown. The helper region turns activity
 * details into unsaved ppfm_webformpostdetail entities and queries form fields by web form ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerWebForm.Entities;
using posts = TelriNia.Xrm.PowerPack.PowerWebForm.Entities.ppfm_webformpostdetail;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class ProcessWebFormActivity : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service from service provider.
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var osFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user from the context, so the retrieves and the
            // state update in the catch run with that user's privileges.
            var serv = osFactory.CreateOrganizationService(context.UserId);
            Entity post = null;
            Entity webFormPostDetail = null;

            try
            {
                // Fixes "The request was aborted: Could not create SSL/TLS secure channel" error
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                trace.Trace("ExecutePowerSearchWebFormActivity started...");

                if (context.MessageName != "Create")
                {
                    if (context.PrimaryEntityName != "ppfm_webformpost")
                    {
                        Guid id = context.PrimaryEntityId;
                        throw new InvalidPluginExecutionException("Plugin target is for PowerWebForm Post entities ONLY!");
                    }
                }

                trace.Trace("Context triggered successfully...");
                trace.Trace("Input parameter found...");

                // Messages with no Target, or whose Target is not an Entity, skip both branches
                // and end at the trace below without changing anything.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    trace.Trace("Target found...");
                    post = (Entity)context.InputParameters["Target"];
                    trace.Trace("POST Converted...");
                    // If the Target does not carry ppfm_state, GetAttributeValue returns null and
                    // .Value throws, which lands in the catch and writes state 311060006.
                    var postState = post.GetAttributeValue<OptionSetValue>("ppfm_state").Value;

                    // Only this state goes to ProcessWebFormActivityDetails, which is given just
                    // name and state, so a narrower column set is retrieved here.
                    if (postState == 311060002)
                    {
                        trace.Trace("Process Selected...creating post activity");
                        trace.Trace($"Retrieving post ID: {context.PrimaryEntityId}");
                        webFormPostDetail = serv.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId,
                            new ColumnSet("ppfm_name", "ppfm_state"));
                        trace.Trace($"Post retreived... Post ID: {context.PrimaryEntityId}");

                        var processPostDetails = new ProcessWebFormActivityDetails(serv, webFormPostDetail, trace);
                        processPostDetails.AssociateActivityDetails(311060002);

                        return;
                    }
                    // Together these checks let 311060001 and 311060003 fall through to the
                    // extension below. For example, 311060003 passes the first test, fails the
                    // second and continues. Every other value returns.
                    if (postState != 311060001)
                    {
                        trace.Trace("POST state is not pending...");
                        if (postState != 311060003)
                        {
                            trace.Trace("POST state is not set for attachment processing...");
                            trace.Trace("No action required for POST state...exiting plugin...");
                            return;
                        }
                    }

                    trace.Trace($"POST state = {postState}");
                    trace.Trace($"Retrieving post ID: {context.PrimaryEntityId}");
                    // The post is retrieved rather than read from Target, because on an update
                    // Target holds only the changed attributes, while the extension needs the web
                    // form and attachment columns.
                    webFormPostDetail = serv.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId,
                        new ColumnSet("ppfm_webform",
                            "ppfm_attachmentid",
                            "ppfm_attachmentname",
                            "ppfm_name",
                            "ppfm_name",
                            "ppfm_state"));
                    trace.Trace($"Post retreived... Post ID: {context.PrimaryEntityId}");
                    trace.Trace("Get Attachment...");

                    var ext = new PowerWebformExtension();

                    // The extension receives the factory and the user ID rather than serv.
                    ext.Execute(osFactory, trace, webFormPostDetail, context.UserId);

                    trace.Trace("Get Attachment completed...");

                    return;
                }

                trace.Trace("Exceeded message context...exiting plugin...");

            }
            catch (Exception ex)
            {
                trace.Trace("Error {0}", new object[1]
                {
                    ex.ToString()
                });

                trace.Trace($"Setting post ID: {context.PrimaryEntityId} state to denied");
                // An empty ColumnSet is enough because only ppfm_state is written back. If this
                // Retrieve or the Update throws, that exception escapes the plugin.
                webFormPostDetail = serv.Retrieve("ppfm_webformpost", context.PrimaryEntityId, new ColumnSet());

                // The match is on the exact inner message text. With no inner exception, the
                // comparison is against null and the else branch runs.
                if (ex.InnerException?.Message == "No PowerWebForm activity found for specified id.")
                {
                    trace.Trace($"PowerWebForm activity not found...denying request");
                    webFormPostDetail["ppfm_state"] = new OptionSetValue(311060005);
                }
                else
                {
                    trace.Trace("General exception...denying request");
                    webFormPostDetail["ppfm_state"] = new OptionSetValue(311060006);
                }

                serv.Update(webFormPostDetail);

                trace.Trace($"Post ID: {context.PrimaryEntityId} state set to denied");
            }
        }

        #region Helper Methods

        /// <summary>
        /// Builds one unsaved ppfm_webformpostdetail entity per activity, in input order, and
        /// returns an empty list for an empty input. Activities whose FormFieldId matches a record
        /// in ec get a reference to that field.
        /// </summary>
        private List<Entity> BuildingFormFieldEntities(List<WebFormActivityDetail> activities, EntityCollection ec,
            string parentEntity, ITracingService tracingService)
        {
            var formFields = new List<Entity>();

            foreach (var activity in activities)
            {
                // Matching is by record ID only. Each lookup scans the whole collection, so the
                // cost grows with the number of activities times the number of fields.
                if (ec.Entities.FirstOrDefault(e => e.Id == activity.FormFieldId) != null)
                {
                    tracingService.Trace($"Activity ID {activity.FormFieldId} found...setting post detail");

                    var postDetail = new Entity(posts.EntityLogicalName);
                    postDetail[posts.PrimaryEntityAttribute] = new EntityReference("powerf_webformfield", activity.FormFieldId);
                    postDetail[posts.Fields.ppfm_name] = activity.Name;
                    postDetail[posts.Fields.ppfm_Value] = activity.Value;
                    postDetail["createdon"] = activity.OverriddenCreatedOn;
                    formFields.Add(postDetail);
                }
                else
                {
                    // Unmatched activities get no field reference and the fixed name _Attachment.
                    tracingService.Trace($"Activity ID {activity.FormFieldId} is attachment...setting post detail");

                    var postDetail = new Entity(posts.EntityLogicalName);
                    postDetail[posts.Fields.ppfm_name] = "_Attachment";
                    postDetail[posts.Fields.ppfm_Value] = activity.Value;
                    postDetail["createdon"] = activity.OverriddenCreatedOn;
                    formFields.Add(postDetail);
                }
            }

            return formFields;
        }

        /// <summary>
        /// Returns the powerf_webformfield records whose ppfm_webform equals the given ID.
        /// </summary>
        private EntityCollection GetFormFields(Guid webformId, IOrganizationService service)
        {
            var query = new QueryExpression("powerf_webformfield");
            query.Criteria.AddCondition("ppfm_webform", ConditionOperator.Equal, webformId);
            // No columns are named, so the rows come back with their IDs, which is all
            // BuildingFormFieldEntities compares.
            return service.RetrieveMultiple(query);
        }
        #endregion
    }
}
