/*
 * Runs after a geo log record is created and decides whether to flag it as a warning and send an
 * email about it. Execute checks that the target is a geo log with a session ID and skips users
 * that ConfigHelper reports as disabled. It then uses ExecutePreviousLogsQuery to see whether the
 * user already has an earlier log in this session. Only the first log of a session is evaluated.
 * If the always-notify setting is on, that log is flagged at once; otherwise ExecuteLastLoginQuery
 * fetches the user's newest log from another session and the distance between the two positions is
 * compared with the configured mile limit. A flag is an Update of the status followed by
 * EmailHelper.CreateAndSendWarningEmail, and every exception is routed to the inherited Throw.
 */
namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Discovery;
    using TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Helper;
    using TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Model;

    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class GeoLogPostCreate :  TelriNia.Xrm.Common.DiagnosticMode.PowerPackExceptionHelper, IPlugin
    {
        /// <summary>
        /// The unsecure configuration is ignored; a non-empty secure configuration is handed to the
        /// inherited ToggleFailSilently.
        /// </summary>
        public GeoLogPostCreate(string unsecureConfiguration, string secureConfiguration)
        {
            if (!String.IsNullOrEmpty(secureConfiguration))
            {
                ToggleFailSilently(secureConfiguration);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                IOrganizationServiceFactory oservicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IDiscoveryService discoveryService = (IDiscoveryService)serviceProvider.GetService(typeof(IDiscoveryService));
                // Calls made through this service run as context.UserId, while logs are queried
                // and reported for InitiatingUserId, and the two can differ when the step runs
                // under another identity.
                IOrganizationService service = oservicefactory.CreateOrganizationService(context.UserId);
                // ServicePointManager is static, so this changes the TLS setting for the whole
                // process, not just for this plug-in.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                Guid initiatingUser = context.InitiatingUserId;

                // Only a create made directly (Depth 1) is evaluated; creates caused by other
                // plug-ins or workflows return without any check.
                if (context.Depth > 1)
                {
                    return;
                }

                if (context.Depth <= 1 &&
                    context.InputParameters.Contains("Target") &&
                    context.InputParameters["Target"] is Entity &&
                    ((Entity)context.InputParameters["Target"]).LogicalName.Equals(Constants.GeoLogEntityName) &&
                    ((Entity)context.InputParameters["Target"]).Attributes.Contains(Constants.TelriNiaLogSessionID))
                {
                    Entity targetEntity = context.InputParameters["Target"] as Entity;

                    //Dont check if user has been disabled
                    if (ConfigHelper.GetUserDisabled(initiatingUser, service))
                    {
                        return;
                    }

                    bool alwaysNotify = ConfigHelper.GetAlwaysNotifyValue(service);
                    int distanceMiles = ConfigHelper.GetDistanceWarnValue(service);

                    // An empty result means no earlier log by this user carries the same session
                    // ID, so this record opens the session; when such logs already exist, or the
                    // result is null, nothing more happens.
                    var previousLogs = ExecutePreviousLogsQuery(service, targetEntity, initiatingUser);

                    //first time users
                    if (previousLogs != null &&
                            previousLogs.Entities != null &&
                            previousLogs.Entities.Count == 0)
                    {
                        if (alwaysNotify)
                        {
                            // A new Entity holding only the Id and the status means the Update
                            // writes just that one column rather than every attribute of the
                            // target.
                            Entity entityToUpdate = new Entity(Constants.GeoLogEntityName);
                            entityToUpdate.Id = targetEntity.Id;
                            entityToUpdate.Attributes[Constants.TelriNiaLogStatus] = new OptionSetValue((int)GeoLogLevel.Warn);

                            service.Update(entityToUpdate);

                            //send email
                            EmailHelper.CreateAndSendWarningEmail(initiatingUser, targetEntity, service);
                        } else
                        {
                            // If the user has no log from any other session, the result is empty
                            // and no warning is raised.
                            var lastLogin = ExecuteLastLoginQuery(service, targetEntity, initiatingUser);

                            if (lastLogin != null && lastLogin.Entities != null && lastLogin.Entities.Count > 0)
                            {
                                Entity logs = lastLogin.Entities[0];
                                // GetAttributeValue<double> yields 0 when an attribute is absent,
                                // so a missing coordinate reads as 0 here.
                                double logsLatitude = logs.GetAttributeValue<double>(Constants.TelriNiaLogLatitude);
                                double logsLongitude = logs.GetAttributeValue<double>(Constants.TelriNiaLogLongitude);
                                double lastLatitude = targetEntity.GetAttributeValue<double>(Constants.TelriNiaLogLatitude);
                                double lastLongitude = targetEntity.GetAttributeValue<double>(Constants.TelriNiaLogLongitude);


                                // A zero in any of the four values sends control to the exception
                                // below, and so to Throw, instead of to a distance comparison.
                                if (logsLatitude != 0 && logsLongitude != 0 && lastLatitude != 0 && lastLongitude != 0)
                                {
                                    double distance = DistanceHelper.DistanceMiles(logsLatitude, logsLongitude, lastLatitude, lastLongitude);

                                    // The test is strictly greater: with a limit of 100 miles, a
                                    // distance of 100 gives no warning and 100.5 does.
                                    if (distance > distanceMiles)
                                    {
                                        Entity entityToUpdate = new Entity(Constants.GeoLogEntityName);
                                        entityToUpdate.Id = targetEntity.Id;
                                        entityToUpdate.Attributes[Constants.TelriNiaLogStatus] = new OptionSetValue((int)GeoLogLevel.Warn); //Signed in far away

                                        service.Update(entityToUpdate);

                                        //send email here
                                        EmailHelper.CreateAndSendWarningEmail(initiatingUser, targetEntity, service);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Something went wrong when trying to get Logs from TelriNiaLogLatitude, TelriNiaLogLongitude, LastLatitude or LastLongitude.");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the target is missing, is not an Entity, is not a geo log, or
                    // has no session ID.
                    throw new Exception("Must contain a Target!");
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception; how it is reported or
                // suppressed is left to the inherited Throw, which also receives the trace
                // service.
                Throw(new InvalidPluginExecutionException("An error occurred in the plug-in." + e.ToString(), e), "Exception caught: " + e.ToString(), trace);
            }
        }

        /// <summary>
        /// TopCount 1 and no ordering, because only existence matters. Without the date-time
        /// attribute on the target, the current time is used.
        /// </summary>
        public EntityCollection ExecutePreviousLogsQuery(IOrganizationService service, Entity geoLogEntity, Guid userId)
        {
            // Returns at most one row: a log by this user in the same session, dated no later than
            // the target, that is not the target itself.
            QueryExpression qe = new QueryExpression(Constants.GeoLogEntityName);
            qe.TopCount = 1;
            qe.Criteria.AddCondition(Constants.TelriNiaLogDateTime, ConditionOperator.OnOrBefore, geoLogEntity.Contains(Constants.TelriNiaLogDateTime) ? geoLogEntity[Constants.TelriNiaLogDateTime] : DateTime.UtcNow);
            // In a post-create step the target already exists in the table, so without this
            // condition it would always match itself and no session would look new.
            qe.Criteria.AddCondition(Constants.GeoLogEntityIDField, ConditionOperator.NotEqual, geoLogEntity.Id);
            qe.Criteria.AddCondition(Constants.TelriNiaLogSessionID, ConditionOperator.Equal, geoLogEntity.Attributes[Constants.TelriNiaLogSessionID] as string);
            qe.Criteria.AddCondition(Constants.TelriNiaLogUser, ConditionOperator.Equal, userId);

            return service.RetrieveMultiple(qe);
        }

        /// <summary>
        /// Returns the most recent log by this user that is dated no later than the target and
        /// belongs to a different session, loading only latitude and longitude; the descending date
        /// order combined with TopCount 1 is what picks the newest one.
        /// </summary>
        public EntityCollection ExecuteLastLoginQuery(IOrganizationService service, Entity geoLogEntity, Guid userId)
        {
            QueryExpression qe = new QueryExpression(Constants.GeoLogEntityName);
            qe.TopCount = 1;
            qe.ColumnSet = new ColumnSet(Constants.TelriNiaLogLatitude, Constants.TelriNiaLogLongitude);
            qe.AddOrder(Constants.TelriNiaLogDateTime, OrderType.Descending);
            qe.Criteria.AddCondition(Constants.TelriNiaLogDateTime, ConditionOperator.OnOrBefore, geoLogEntity.Contains(Constants.TelriNiaLogDateTime) ? geoLogEntity[Constants.TelriNiaLogDateTime] : DateTime.UtcNow);
            qe.Criteria.AddCondition(Constants.GeoLogEntityIDField, ConditionOperator.NotEqual, geoLogEntity.Id);
            // NotEqual here, against Equal in ExecutePreviousLogsQuery, is what makes the
            // comparison point a log from another session.
            qe.Criteria.AddCondition(Constants.TelriNiaLogSessionID, ConditionOperator.NotEqual, geoLogEntity.Attributes[Constants.TelriNiaLogSessionID] as string);
            qe.Criteria.AddCondition(Constants.TelriNiaLogUser, ConditionOperator.Equal, userId);

            return service.RetrieveMultiple(qe);
        }
    }
}
