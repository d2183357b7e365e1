namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Helper
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Reads the settings of GeoLogPostCreate: name/value rows of gl_powergeologgingconfiguration, the entity
    /// and fields GeoLogPreCreate reads FreeTrialNumber from, and the user's own record.
    /// </summary>
    public static class ConfigHelper
    {
        public static bool GetUserDisabled(Guid userId, IOrganizationService service)
        {
            return service.Retrieve("systemuser", userId, new ColumnSet("isdisabled")).GetAttributeValue<bool>("isdisabled");
        }

        /// <summary>
        /// "true" warns on every new session; a missing row or any other value compares locations.
        /// </summary>
        public static bool GetAlwaysNotifyValue(IOrganizationService service)
        {
            bool alwaysNotify;
            return bool.TryParse(GetValue("AlwaysNotify", service), out alwaysNotify) && alwaysNotify;
        }

        /// <summary>
        /// The distance in miles beyond which a new session's location is warned of. As with FreeTrialNumber,
        /// a missing row or a value that is not an integer fails the run.
        /// </summary>
        public static int GetDistanceWarnValue(IOrganizationService service)
        {
            int distanceMiles;
            if (!int.TryParse(GetValue("DistanceWarn", service), out distanceMiles))
            {
                throw new Exception("Error getting the warning distance. Please contact support at support@vendor.example");
            }
            return distanceMiles;
        }

        private static string GetValue(string name, IOrganizationService service)
        {
            var configurationQuery = new QueryExpression("gl_powergeologgingconfiguration");
            configurationQuery.Criteria.AddCondition("gl_ConfigurationName", ConditionOperator.Equal, name);
            configurationQuery.ColumnSet = new ColumnSet("gl_Value");

            var configurationResult = service.RetrieveMultiple(configurationQuery);
            return configurationResult.Entities.Count > 0 ? configurationResult.Entities[0].GetAttributeValue<string>("gl_Value") : null;
        }
    }
}
