/*
 * Runs before a geo log record is created and can block the create by throwing. Execute first
 * calls LicenseKeyStatus.ConfirmRegistration with the configuration entity details. It then reads
 * the FreeTrialNumber setting from the gl_powergeologgingconfiguration table as an integer,
 * failing if the setting is missing or not numeric. That number is used as a window in days: if
 * the initiating user already has a log with the same session ID dated within it, an exception
 * stops the new record. Every exception, including one for a missing target, is passed to the
 * inherited Throw.
 */
namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.PowerPack.Registration;

    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class GeoLogPreCreate : TelriNia.Xrm.Common.DiagnosticMode.PowerPackExceptionHelper, IPlugin
    {
        /// <summary>
        /// As in the post-create step, only a non-empty secure configuration is used, and it is
        /// passed to ToggleFailSilently.
        /// </summary>
        public GeoLogPreCreate(string unsecureConfiguration, string secureConfiguration)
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
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider
                    .GetService(typeof(IPluginExecutionContext));

                IOrganizationServiceFactory oservicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = oservicefactory.CreateOrganizationService(context.UserId);
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                Guid initiatingUser = context.InitiatingUserId;
                var userLicenseField = "gl_LicenseKey";
                var configInfo = new ConfigEntityInfo() { EntityName = "gl_powergeologgingconfiguration", NameField = "gl_ConfigurationName", ValueField = "gl_Value", NameFieldValue = "PowerGeoLogging" };
                // This runs ahead of every other check, so anything it throws reaches the catch
                // below before the target is even looked at.
                LicenseKeyStatus.ConfirmRegistration(configInfo, userLicenseField, serviceProvider);


                // There is no TopCount, so every row named FreeTrialNumber is returned; only the
                // first one is read.
                var configurationQuery = new QueryExpression("gl_powergeologgingconfiguration");
                configurationQuery.Criteria.AddCondition("gl_ConfigurationName", ConditionOperator.Equal, "FreeTrialNumber");
                configurationQuery.ColumnSet = new ColumnSet("gl_Value");

                var configurationResult = service.RetrieveMultiple(configurationQuery);

                int freeTrialNumber = 1;

                if (configurationResult != null &&
                    configurationResult.Entities != null &&
                    configurationResult.Entities.Count > 0)
                {
                    try
                    {
                        // gl_Value is stored as text; a null, empty or non-integer value makes
                        // int.Parse throw, and that exception is replaced by the generic message
                        // below.
                        freeTrialNumber = int.Parse(configurationResult.Entities[0].GetAttributeValue<string>("gl_Value"));
                    } catch
                    {
                        throw new Exception("Error getting free trial number. Please contact support at support@vendor.example");
                    }
                } else
                {
                    // A missing FreeTrialNumber row is also fatal, so the default of 1 above never
                    // reaches the usage query.
                    throw new Exception("Error getting free trial number. Please contact support at support@vendor.example");
                }

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity &&
                    ((Entity)context.InputParameters["Target"]).LogicalName.Equals(Constants.GeoLogEntityName) &&
                    ((Entity)context.InputParameters["Target"]).Attributes.Contains(Constants.TelriNiaLogSessionID))
                {
                    var targetEntity = context.InputParameters["Target"] as Entity;

                    //PreventEntryDuringTrialOnly, we need to check
                    QueryExpression usageQuery = new QueryExpression(Constants.GeoLogEntityName);
                    usageQuery.TopCount = 1;
                    FilterExpression filter = new FilterExpression(LogicalOperator.And);

                    // LastXDays uses freeTrialNumber as a day count: with a value of 7, any log by
                    // this user in this session dated within the last 7 days blocks the create.
                    filter.AddCondition(new ConditionExpression(Constants.TelriNiaLogDateTime, ConditionOperator.LastXDays, freeTrialNumber));
                    filter.AddCondition(new ConditionExpression(Constants.TelriNiaLogUser, ConditionOperator.Equal, initiatingUser));
                    // Unlike the post-create queries, this needs no Id exclusion, because the
                    // record being created is not in the table yet.
                    filter.AddCondition(new ConditionExpression(Constants.TelriNiaLogSessionID, ConditionOperator.Equal, targetEntity.GetAttributeValue<string>(Constants.TelriNiaLogSessionID)));

                    usageQuery.Criteria.AddFilter(filter);

                    var userUsages = service.RetrieveMultiple(usageQuery);

                    // A single match is enough to block the create, which is why TopCount is 1.
                    if (userUsages != null && userUsages.Entities != null && userUsages.Entities.Count > 0)
                    {
                       throw new Exception("You have used all of your free logs! Please contact support to purchase more! (Logs used: " + freeTrialNumber + ")");
                    }
                }
                else
                {
                    throw new Exception("Must contain a Target!");
                }
            } catch (Exception e)
            {
                Throw(new InvalidPluginExecutionException("An error occurred in the plug-in." + e.ToString(), e), "Exception caught: " + e.ToString(), trace);
            }
        }
    }
}
