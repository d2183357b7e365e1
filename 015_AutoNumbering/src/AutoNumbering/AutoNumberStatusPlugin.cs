/*
 * Handles messages whose Target is a new_autonumber record. It first requires the Target to be an
 * Entity that carries both new_format and new_entity, and then branches on the pipeline stage. In
 * stage 20 it hands the work to AutoNumberPlugin.Execute. In stage 40 it runs
 * RelatedRecordSync.Sync and then, if any autonumber record exists, changes the state of the
 * single pa_autonumbersetting row named "Default". Targets of other entities pass the Target check
 * and are then ignored.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace AutoNumbering
{
    internal class AutoNumberStatusPlugin
    {
        public void ProcessStatusChange(IPluginExecutionContext context, IOrganizationService service)
        {
            try
            {
                Entity entity = new Entity();

                // A message whose Target is not an Entity, such as one that carries only an
                // EntityReference, is rejected rather than skipped.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    entity = (Entity)context.InputParameters["Target"];
                }
                else
                {
                    throw new InvalidPluginExecutionException("This message is not supported for this entity.");
                }

                if (entity.LogicalName != "new_autonumber") return;

                if (!entity.Contains("new_format"))
                    throw new InvalidPluginExecutionException("The autonumber format is required.");
                if (!entity.Contains("new_entity"))
                    throw new InvalidPluginExecutionException("The autonumber entity is required.");

                // In the platform's pipeline, stage 20 is pre-operation and stage 40 is
                // post-operation, so a single call runs at most one of the two branches.
                if (context.Stage == 20)
                {
                    AutoNumberPlugin.Execute(context, service);
                }

                if (context.Stage == 40)
                {
                    RelatedRecordSync.Sync(context, service);

                    QueryExpression query = new QueryExpression("new_autonumber");
                    query.ColumnSet.AddColumns("new_autonumberid");
                    // The query has no filter, so it only tests whether any autonumber record
                    // exists at all.
                    EntityCollection autoNumbers = service.RetrieveMultiple(query);

                    if (autoNumbers.Entities.Count > 0)
                    {
                        QueryExpression settingQuery = new QueryExpression("pa_autonumbersetting");
                        settingQuery.ColumnSet.AddColumns("pa_autonumbersettingid", "new_autonumbersetting", "pa_databaseserver");
                        settingQuery.Criteria = new FilterExpression();
                        settingQuery.Criteria.AddCondition("new_autonumbersetting", ConditionOperator.Equal, "Default");
                        EntityCollection resultsColl = service.RetrieveMultiple(settingQuery);
                        // When no "Default" setting exists, or more than one does, the state
                        // change is skipped without raising an error.
                        if (resultsColl.Entities.Count == 1)
                        {
                            Entity setting = resultsColl.Entities[0];
                            SetStateRequest stateRequest = new SetStateRequest();
                            stateRequest.EntityMoniker = new EntityReference()
                            {
                                LogicalName = setting.LogicalName,
                                Id = setting.Id
                            };
                            // A Status of -1 asks the platform to apply the default status for the
                            // requested state.
                            stateRequest.State = new OptionSetValue(0);
                            stateRequest.Status = new OptionSetValue(-1);
                            service.Execute(stateRequest);
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException e)
            {
                // Only InvalidPluginExecutionException is rewrapped here, and just its message is
                // kept; any other exception thrown by the called helpers passes through unchanged.
                throw new InvalidPluginExecutionException(e.Message);
            }

        }
    }
}
