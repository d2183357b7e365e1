/*
 * Checks whether the initiating user already has a registration under a given license key within a
 * configured day window, and answers with a pipe-separated status string. The license key comes
 * from the parameter string, a settings row supplies the window length, and a second query looks
 * for a matching registration; "1|" plus a message means one was found, "0|" means none.
 */
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Validation
{
    public class CheckDuplicate : DrariVan
    {
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Parses name=value pairs separated by '|', e.g. "licensekey=ABC|x=1" gives
            // licensekey→ABC; a pair without '=' or a repeated name throws.
            var parameters = strParams.Split('|').Select(p => p.Split('=')).ToDictionary(k => k[0], k => k[1]);
            // Throws KeyNotFoundException when no licensekey pair was passed.
            var licenseKey = parameters["licensekey"];

            var pluginContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));

            var userId = pluginContext.InitiatingUserId;

            //get settingsId
            var query = new QueryExpression("pobs_settings");
            query.Criteria.AddCondition("pobs_name", ConditionOperator.Equal, "settingsId");
            query.ColumnSet = new ColumnSet("pobs_value");

            var maxLimitUsers = svc.RetrieveMultiple(query);
            var maxLimitUsersInt = 1;
            // A missing settings row and a non-integer value both surface as the same "isn't
            // registered" error.
            if (maxLimitUsers == null || maxLimitUsers.Entities == null || maxLimitUsers.Entities.Count == 0)
                throw new Exception("This user isn't registered");

            try
            {
                maxLimitUsersInt = int.Parse(maxLimitUsers.Entities[0].GetAttributeValue<string>("pobs_value"));
            }
            catch
            {
                throw new Exception("This user isn't registered");
            }

            var query2 = new QueryExpression("pobs_registeredusers");
            query2.TopCount = 1;
            var filterExp = new FilterExpression(LogicalOperator.And);
            // The settings value is the day count for LastXDays; e.g. "30" matches registrations
            // whose range start falls within the last 30 days.
            filterExp.AddCondition(new ConditionExpression("pobs_rangestart", ConditionOperator.LastXDays, maxLimitUsersInt));
            filterExp.AddCondition(new ConditionExpression("createdby", ConditionOperator.Equal, userId));
            filterExp.AddCondition(new ConditionExpression("pobs_parent", ConditionOperator.Equal, licenseKey));
           
            query2.Criteria.AddFilter(filterExp);
            var registeredUsers = svc.RetrieveMultiple(query2);

            // Only existence matters, so TopCount 1 keeps the query to a single row.
            if (registeredUsers != null && registeredUsers.Entities != null && registeredUsers.Entities.Count > 0)
            {
                return "1|The user is already registered.";
            } else
            {
                return "0|";
            }
        }
    }
}
