/*
 * Turns the log entries that Create placed in the LogsOutput output parameter into
 * pc_credit_card_logs records linked to the credit card. It first looks up pc_creditcard records
 * named Log_Level. Only when exactly one exists are log records made, and that record's processing
 * type text decides whether all entries are stored or only the forced ones. LogsOutput is set to
 * null at the end whether or not record creation succeeded.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    public class CreateLogs : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(pluginContext.UserId);

            if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)pluginContext.InputParameters["Target"];
                // Only a Target of another entity ends the plugin early; when Target is absent or
                // is not an Entity the code goes on, and the later cast of Target in the
                // single-match branch throws into the catch below.
                if (entity.LogicalName != "pc_creditcard") return;
            }

            try
            {
                // DEFINE THE QUERY OF THE CREDIT CARD
                QueryByAttribute query = new QueryByAttribute("pc_creditcard");
                query.ColumnSet = new ColumnSet("pc_name", "pc_processing_type");
                query.Attributes.AddRange("pc_name");
                query.Values.AddRange(new object[] { "Log_Level" });
                // RETRIEVE MULTIPLES
                string cName;
                EntityCollection adEntities = service.RetrieveMultiple(query);

                // Zero or several Log_Level records leave cName as "EPN" and only trace a message;
                // log records are created only in the single-match branch.
                if (adEntities.Entities.Count() == 0)
                {
                    cName = "EPN";
                    tracer.Trace("No CC Found, we'll need to figure out what it is later... will log generic EPN logs temp", new object[0]);
                }
                else if (adEntities.Entities.Count() > 1) {
                    cName = "EPN";
                    tracer.Trace("multi-records -- we cannot determine WHICH credit card (gateway) is used... will log generic EPN logs temp", new object[0]);
                }
                else
                {
                    // The type text of the single Log_Level record is kept in cName and compared
                    // against "forced" below.
                    cName = adEntities.Entities[0].Attributes["pc_processing_type"].ToString();

                    Entity target = (Entity)pluginContext.InputParameters["Target"];
                    // Keys carry the log text and values carry the level.
                    Dictionary<string, string> LogsObject = (Dictionary<string, string>)pluginContext.OutputParameters["LogsOutput"];
                    foreach(KeyValuePair<string, string> kvp in LogsObject)
                    {
                        // Each key needs at least two ']' characters. For the key "[1] [Trace]
                        // Saving data", the split gives "[1", " [Trace" and " Saving data", so
                        // logMethod becomes "Trace" and the header becomes "Saving data". A key
                        // with fewer parts throws IndexOutOfRangeException, which the outer catch
                        // handles, ending the loop.
                        string[] splitValue = kvp.Key.Split(']');
                        string level = kvp.Value;
                        string logMethod = splitValue[1];
                        while (logMethod.Contains('[')) {
                            int removeIndex = logMethod.IndexOf('[');
                            logMethod = logMethod.Remove(removeIndex, 1);
                        }
                        logMethod = logMethod.Trim();

                        string logHeaderText = splitValue[2].Trim();

                        Entity logs = new Entity();
                        // pc_name keeps only the first 450 characters, so a 600-character header
                        // is stored cut to 450.
                        if (logHeaderText.Length > 450) logHeaderText = logHeaderText.Substring(0, 450);

                        logs.LogicalName = "pc_credit_card_logs";
                        logs["pc_name"] = logHeaderText;
                        // The Target must carry pc_name, because the entity indexer throws when
                        // the attribute is missing.
                        logs["pc_object_direction"] = target["pc_name"];
                        logs["pc_credit_card_id"] = new EntityReference("pc_creditcard", target.Id);

                        // Only entries whose level is "forced", or all entries when the
                        // Log_Level type text reads "forced", become log records.
                        if (level.ToLower() == "forced" || cName.ToLower() == "forced")
                        {
                            Guid response = service.Create(logs);
                        }
                    }
                }

                // Clearing LogsOutput here and in the catch leaves it null once this plugin has
                // run, whichever path was taken.
                pluginContext.OutputParameters["LogsOutput"] = null;
            }
            catch (Exception ex)
            {
                tracer.Trace("Error creating logs: " + ex.Message, new object[0]);
                pluginContext.OutputParameters["LogsOutput"] = null; 
            }
        }
    }
}
