/*
 * Handles saves of poa_powerautonumber records according to the plug-in stage. Each pass requires
 * the sequence and code fields on the Target. In the pre-operation stage it applies the auto
 * number. In the post-operation stage it synchronises references and then, if any auto-number rows
 * exist, sets a single related record matching a fixed filter back to state 0.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

// Microsoft Dynamics CRM namespace(s)
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace Plugins
{
    using System.ServiceModel;

    internal class AutoNumberDeactivationPlugin
    {
        public AutoNumberDeactivationPlugin()
        {
        }

        public void ProcessDeactivation(IPluginExecutionContext context, IOrganizationService service)
        {
            try
            {
                Entity entity = new Entity();

                // Without an Entity Target nothing can be checked, so the pipeline is stopped with
                // a message.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    entity = (Entity)context.InputParameters["Target"];
                }
                else
                {
                    string exceptionmsg = "No entity parameters defined, process has stopped";

                    throw new InvalidPluginExecutionException(exceptionmsg);
                }
                
                // Any other entity type passes through untouched.
                if (entity.LogicalName != "poa_powerautonumber") return;

                if (!entity.Contains(StringPool.ReadString(2223)))
                {
                    throw new InvalidPluginExecutionException("Please Select a sequence");
                }

                if (!entity.Contains(StringPool.ReadString(2349)))
                {
                    throw new InvalidPluginExecutionException(StringPool.ReadString(6013));
                }

                // Stage 20 is the pre-operation step, so changes made here are still part of the
                // same save.
                if (context.Stage == 20)
                {
                    AutoNumberPlugin.ApplyAutoNumber(context, service);
                }

                // Stage 40 runs after the save, so the synchronisation and state change see the
                // committed record.
                if (context.Stage == 40)
                {
                    ReferenceSyncPlugin.ProcessRecord(context, service);

                    QueryExpression autoNumberQuery = new QueryExpression("poa_powerautonumber");
                    autoNumberQuery.ColumnSet.AddColumns(StringPool.ReadString(1340));

                    // No filter is set, so this returns every auto-number row; it is used only to
                    // test whether any exist.
                    EntityCollection autoNumbers = service.RetrieveMultiple(autoNumberQuery);

                    if (autoNumbers.Entities.Count > 0)
                    {
                        QueryExpression relatedQuery = new QueryExpression(StringPool.ReadString(3855));
                        relatedQuery.ColumnSet.AddColumns(StringPool.ReadString(6082), StringPool.ReadString(713), StringPool.ReadString(2893));
                        relatedQuery.Criteria = new FilterExpression();
                        relatedQuery.Criteria.AddCondition(StringPool.ReadString(713), ConditionOperator.Equal, StringPool.ReadString(6103));

                        EntityCollection relatedRecords = service.RetrieveMultiple(relatedQuery);

                        // Zero or several matches leave every record as it is; only a single
                        // unambiguous match is changed.
                        if (relatedRecords.Entities.Count == 1)
                        {
                            Entity relatedRecord = relatedRecords.Entities[0];

                            SetStateRequest setState = new SetStateRequest();
                            setState.EntityMoniker = new EntityReference(relatedRecord.LogicalName, relatedRecord.Id);
                            setState.State = new OptionSetValue(0);
                            // Status -1 asks the platform to use the default status for the chosen
                            // state.
                            setState.Status = new OptionSetValue(-1);

                            service.Execute(setState);
                        }
                    }
                }
            }

            catch(InvalidPluginExecutionException e)
            {
                // Only the message is carried over; other exception types are not caught here and
                // propagate unchanged.
                throw new InvalidPluginExecutionException(e.Message);
            }

        }


    }
}
