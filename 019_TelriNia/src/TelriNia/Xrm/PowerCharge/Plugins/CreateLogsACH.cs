/*
 * Writes the entries of the "Result" output parameter as new_logs records linked to the triggering
 * ACH account. It reads the single log-configuration record to get a level and parses each entry's
 * key into a record name. A record is created when either the entry's value or the level is "all".
 * Result is cleared to null before returning, whether the step succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Turns the collected "Result" output into log records tied to the ACH account; only
    /// records with logical name new_achaccount are handled.
    /// </summary>
    public class CreateLogsACH: IPlugin
    {
        #region IPlugin interface ===> Execute()
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];
                // Returns only when Target is an Entity of another type; a missing or non-Entity
                // Target falls through to the try block.
                if (entity.LogicalName != "new_achaccount") return;
            }
            try
            {
                
                QueryByAttribute propertiesQuery = new QueryByAttribute("new_configuration");
                propertiesQuery.ColumnSet = new ColumnSet("new_name", "new_parameters");
                propertiesQuery.Attributes.AddRange("new_name");
                propertiesQuery.Values.AddRange("log-configuration");

                string logLevel;
                EntityCollection config = service.RetrieveMultiple(propertiesQuery);

                // Zero or several log-configuration records give a placeholder level and create no
                // logs, because only the single-match branch walks Result.
                if (config.Entities.Count() == 0)
                {
                    logLevel = "Not Found";
                    tracer.Trace("As there is no 'log-configuration' property, no logging will be performed.");
                }
                else if (config.Entities.Count() > 1)
                {
                    logLevel = "Multiple Found";
                    tracer.Trace("Detected multiple 'log-configuration' properties, but expecting only one.");
                }
                else
                {
                    // The new_parameters text is the configured level; a record without that
                    // attribute throws here and lands in the catch below.
                    logLevel = config.Entities[0].Attributes["new_parameters"].ToString();
                    Entity postImage = (Entity)context.InputParameters["Target"];
                    Dictionary<string, string> oMessage = (Dictionary<string, string>)context.OutputParameters["Result"];
                    foreach (KeyValuePair<string, string> requestMessage in oMessage)
                    {

                        // Keys are split on ']': for a key "x]y [z]w", logData[1] is "y [z" and
                        // logData[2] is "w". A key with fewer than two ']' throws and ends the
                        // loop through the catch.
                        string[] logData = requestMessage.Key.Split(']');
                        string requestType = requestMessage.Value;

                        string logMessage = logData[1];
                        while (logMessage.Contains('[')) // remove line number and message type from the message.
                        {
                            int firstIndex = logMessage.IndexOf('[');
                            logMessage = logMessage.Remove(firstIndex, 1);
                        }
                        logMessage = logMessage.Trim();
                        string logLineNo = logData[2].Trim();

                        // Create a log entity
                        Entity logEntity = new Entity();

                        // max length is 450 characters.
                        if (logLineNo.Length > 450) logLineNo = logLineNo.Substring(0, 450);

                        logEntity.LogicalName = "new_logs";
                        logEntity["new_name"] = logLineNo;
                        // Every record created in one run carries the Target's new_name as content
                        // and links to the same account.
                        logEntity["new_content"] = postImage["new_name"];
                        logEntity["new_achaccountid"] = new EntityReference("new_achaccount", postImage.Id);

                        // log when a) property said ALL or b) logging=ALL
                        if (requestType.ToLower() == "all" || logLevel.ToLower() == "all")
                        {
                            // Both comparisons ignore case, so "ALL" also qualifies; entries
                            // failing both tests are skipped silently.
                            Guid logId = service.Create(logEntity);
                        }
                    }
                }
                context.OutputParameters["Result"] = null;
            }
            catch (Exception ex)
            {
                // Only the message is traced and nothing is rethrown, so a failure here does not
                // fail the pipeline operation.
                tracer.Trace("Exception caught while logging ACHEntity: " + ex.Message);
                context.OutputParameters["Result"] = null;
            }
        }
        #endregion
    }
}
