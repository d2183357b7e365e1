/*
 * Runs as a Dynamics/Dataverse plugin on contact Create and Update to check the text field
 * new_entityname. It treats that field as an entity logical name and checks it against
 * organization metadata. Execute copies only that field from the Target onto a bare contact entity
 * and branches on the message name. Create only validates the name through EntityExists. When an
 * Update changes the field compared with the "pre" image, RetrieveContactEcs finds this contact's
 * new_contactec rows and UpdateContactEcs blanks their new_entityname, after EntityExists first
 * validates any non-empty new value.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Security;
using System.Web.Services.Protocols;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.ValidateRelatedEntity
{
    public class ValidateRelatedEntity : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService) serviceProvider.GetService(typeof(ITracingService));

            try
            {
                var context = (IPluginExecutionContext) serviceProvider.GetService(typeof(IPluginExecutionContext));

                // ServicePointManager is static, so this forces TLS 1.2 for outbound connections
                // across the whole process, not just this call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                tracer.Trace("...Start...");

                // Messages whose Target is not an Entity skip all checks but still reach the
                // "...End..." trace.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    //always for create or update - target is an entity
                    var primaryEntity = new Entity(context.PrimaryEntityName) {Id = context.PrimaryEntityId};

                    // primaryEntity receives new_entityname only when this request carries it, so
                    // later Contains checks mean "this request sets the field".
                    var targetEntity = context.InputParameters["Target"] as Entity;
                    if (targetEntity != null)
                    {
                        if (targetEntity.Contains("new_entityname"))
                          primaryEntity["new_entityname"] = targetEntity.GetAttributeValue<string>("new_entityname");
                    }

                    if (primaryEntity == null || primaryEntity.LogicalName != "contact")
                    {
                        tracer.Trace("Note Entity is not contact");
                        return;
                    }

                    var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service acts as the calling user, so metadata reads and new_contactec
                    // updates run under that user's privileges.
                    var service = factory.CreateOrganizationService(context.UserId);

                    if (context.MessageName == "Create")
                    {
                        tracer.Trace("context.MessageName = Create");

                        // A Create with the field absent or empty is accepted without any metadata
                        // check.
                        if (!primaryEntity.Contains("new_entityname") || string.IsNullOrEmpty(primaryEntity.GetAttributeValue<string>("new_entityname")))
                        {
                            tracer.Trace("Notecreated without id to check. Abort");
                            return;
                        }

                        // A false result throws here, but an unknown name normally makes the
                        // metadata request fail first, and EntityExists turns that into the same
                        // message.
                        if (!EntityExists(service, primaryEntity["new_entityname"].ToString(), tracer))
                        {
                            throw new Exception("Unable to create the PowerWebForm Note, the entity you were trying to associate this note with no longer exists.");
                        }
                    }
                    else if (context.MessageName == "Update") //update
                    {
                        // Returning here means an Update that leaves the field alone never reads
                        // the pre-image.
                        if (!primaryEntity.Contains("new_entityname")) //no change to regarding id
                        {
                            return;
                        }

                        //take the pre image of the record we are updating to check the regarding
                        var preImage = new Entity();
                        // The step must register a pre-image under the alias "pre" containing
                        // new_entityname, or this lookup fails and the request is aborted through
                        // the catch below.
                        preImage = context.PreEntityImages["pre"];

                        if (preImage.Contains("new_entityname")) //pre regarding is = to updated regarding - no changes
                        {
                            // Both values are strings, so object Equals compares text: resending
                            // "account" over a stored "account" changes nothing and exits. If the
                            // pre-image lacks the field, the code treats the value as changed.
                            if (Equals(primaryEntity["new_entityname"], preImage["new_entityname"]))
                            {
                                return;
                            }
                        }

                        //update to null id
                        if (primaryEntity["new_entityname"] == null || primaryEntity["new_entityname"].ToString() == "")
                        {
                            //retrieve associated contact ecs
                            var contactCollection = new EntityCollection();
                            // Clearing the field to null or "" blanks new_entityname on every
                            // related new_contactec row; a null result means there were none.
                            contactCollection = RetrieveContactEcs(primaryEntity.Id, service, tracer);

                            if (contactCollection == null)
                            {
                                //there is no associated contact ecs, exit
                                return;
                            }

                            //remove regarding entry in each related contact ec
                            UpdateContactEcs(contactCollection, service, tracer);
                        }
                        else //normal update
                        {
                            // A non-empty new name must resolve in metadata before related rows
                            // are touched, so an invalid name leaves them unchanged.
                            if (!EntityExists(service, primaryEntity["new_entityname"].ToString(), tracer))
                            {
                                throw new Exception("Unable to create the PowerWebForm Note, the entity you were trying to associate this note with no longer exists.");
                            }

                            //regarding ids should be different, find associated contact ecs and clear their regarding
                            var contactCollection = new EntityCollection();
                            // Related rows are cleared even when the new name is valid, exactly as
                            // in the empty-value branch.
                            contactCollection = RetrieveContactEcs(primaryEntity.Id, service, tracer);
                            if (contactCollection == null)
                            {
                                //there is no associated contact ecs, exit
                                return;
                            }

                            UpdateContactEcs(contactCollection, service, tracer);
                        }
                    }
                }

                tracer.Trace("...End...");
            }
            catch (SoapException ex)
            {
                // Both handlers only add a trace line; plain throw rethrows the original exception
                // with its stack, so the platform still fails the operation.
                tracer.Trace("SoapException: {0}", ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception: {0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Passes the stored text as a logical name to RetrieveEntityRequest and returns whether
        /// the returned metadata has exactly that name. Any failure, including an unknown name,
        /// becomes one generic exception whose message the user sees. The details go only to the
        /// trace.
        /// </summary>
        private bool EntityExists(IOrganizationService service, string entityName, ITracingService tracer)
        {
            try
            {
                tracer.Trace("...Start Entity Exists...");

                var request = new RetrieveEntityRequest();
                request.LogicalName = entityName;
                tracer.Trace("...Retrieve Entity Request...");
                var resp = new RetrieveEntityResponse();
                resp = (RetrieveEntityResponse) service.Execute(request);

                var exists = false;
                // String == is ordinal and case-sensitive, so false comes back only when the
                // returned logical name differs in spelling or case from the input.
                if (resp.EntityMetadata.LogicalName == entityName)
                {
                    tracer.Trace("{0} exists", entityName);
                    exists = true;
                }
                else
                {
                    tracer.Trace("{0} does not exist", entityName);
                }

                return exists;
            }
            catch (Exception ex)
            {
                tracer.Trace("EntityExists Exception: {0}", ex.ToString());
                throw new Exception("Unable to create the PowerWebForm Note, the entity you were trying to associate this note with no longer exists.");
            }
        }

        /// <summary>
        /// Fetches new_contactec rows whose contact attribute equals this contact's id. It returns
        /// null instead of an empty collection, which is why both callers test for null.
        /// </summary>
        private EntityCollection RetrieveContactEcs(Guid primaryEntityId, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                var condition = new ConditionExpression();
                condition.AttributeName = "contact";
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(primaryEntityId);

                var filter = new FilterExpression();
                filter.Conditions.Add(condition);
                var query = new QueryExpression("new_contactec");
                // Only new_entityname (plus the record id) is retrieved, so each row later sent to
                // Update carries just that field.
                query.ColumnSet.AddColumns("new_entityname");
                query.Criteria.AddFilter(filter);
                var collection = service.RetrieveMultiple(query);
                return collection.Entities.Count > 0 ? collection : null;
            }
            catch (Exception ex)
            {
                tracer.Trace("RetrieveContactEcs Exception: {0}", ex.ToString());
                throw;
            }
            
        }

        /// <summary>
        /// Blanks the field on each row with a separate Update call. An exception stops the loop
        /// and is rethrown after tracing.
        /// </summary>
        private void UpdateContactEcs(EntityCollection contactCollection, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                if (contactCollection == null)
                {

                    return;
                }

                for (var i = 0; i < contactCollection.Entities.Count; i++)
                {
                    // An empty string is written rather than null, so these rows end with "" in
                    // new_entityname.
                    contactCollection.Entities[i]["new_entityname"] = "";
                    service.Update(contactCollection.Entities[i]);
                }

            }
            catch (Exception ex)
            {
                tracer.Trace("UpdateContactEcs Exception: {0}", ex.ToString());
                throw;
            }
            
        }
    }
}
