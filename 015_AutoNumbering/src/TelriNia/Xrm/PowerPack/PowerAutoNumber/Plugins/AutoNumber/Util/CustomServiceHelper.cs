/*
 * Reads PowerAutoNumber settings from active new_configuration records: GetServiceUrl finds the
 * number service URL, and CustomRegistrationCheck confirms registration through LicenseKeyStatus.
 * Both methods are static and independent of each other; the URL lookup queries the organization
 * service directly, while the registration check passes the plugin's service provider on.
 */
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber.Util
{
    public class CustomServiceHelper
    {
        public CustomServiceHelper()
        {
        }

        /// <summary>
        /// Starts with the localhost URL and defaultCheck true, and only a PPSDK record changes
        /// them. When that record's value is the literal name PowerAutoNumber_Service_Url, it
        /// points to that record, whose value becomes the URL and defaultCheck turns false.
        /// Otherwise the PPSDK value itself is the URL and defaultCheck stays true. A
        /// PowerAutoNumber_Service_Url record without a PPSDK record leaves the defaults.
        /// </summary>
        public static void GetServiceUrl(IOrganizationService service, out bool defaultCheck, out string uri)
        {
            QueryExpression qex = new QueryExpression("new_configuration");
            qex.ColumnSet = new ColumnSet("new_name", "new_value");
            // Newest first, so FirstOrDefault below picks the latest record when a name is
            // duplicated.
            qex.AddOrder("createdon", OrderType.Descending);
            FilterExpression filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, 0));
            filter.AddCondition(new ConditionExpression("new_value", ConditionOperator.NotNull));
            FilterExpression innerFilter = new FilterExpression(LogicalOperator.Or);
            innerFilter.AddCondition(new ConditionExpression("new_name", ConditionOperator.Equal, "PowerAutoNumber_Service_Url_PPSDK"));
            innerFilter.AddCondition(new ConditionExpression("new_name", ConditionOperator.Equal, "PowerAutoNumber_Service_Url"));
            filter.AddFilter(innerFilter);
            qex.Criteria.AddFilter(filter);
            EntityCollection ec = service.RetrieveMultiple(qex);
            defaultCheck = true;
            uri = "http://localhost/PowerAutoNumber.Services/NumberService.svc";

            if (ec.Entities.Count > 0)
            {
                Entity customUrlEntity = ec.Entities.FirstOrDefault(x => x.GetAttributeValue<string>("new_name") == "PowerAutoNumber_Service_Url_PPSDK");
                if (customUrlEntity != null)
                {
                    string sName = customUrlEntity.GetAttributeValue<string>("new_value");
                    if (sName == "PowerAutoNumber_Service_Url")
                    {
                        // If the pointed-to record is absent, FirstOrDefault returns null and the
                        // attribute read throws. The catch keeps the default URL and leaves
                        // defaultCheck true.
                        try
                        {
                            customUrlEntity = ec.Entities.FirstOrDefault(x => x.GetAttributeValue<string>("new_name") == "PowerAutoNumber_Service_Url");
                            uri = customUrlEntity.GetAttributeValue<string>("new_value");
                            defaultCheck = false;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        uri = customUrlEntity.GetAttributeValue<string>("new_value");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once registration is confirmed. Any failure is rethrown as
        /// InvalidPluginExecutionException, so the method never returns false and the platform
        /// passes the message back to the caller.
        /// </summary>
        public static bool CustomRegistrationCheck(IServiceProvider service)
        {
            bool regCheck = false;
            // Points the check at the new_configuration record named PowerAutoNumber_Reg_PPSDK,
            // reading its new_value field.
            ConfigEntityInfo configuration = new ConfigEntityInfo
            {
                EntityName = "new_configuration",
                NameField = "new_name",
                ValueField = "new_value",
                NameFieldValue = "PowerAutoNumber_Reg_PPSDK"
            };

            try
            {
                LicenseKeyStatus.ConfirmRegistration(configuration, "PowerAutoNumber", service);
                regCheck = true;
            }
            catch (Exception)
            {
                throw new InvalidPluginExecutionException("Registration form validation failed, Please contact customer service");
            }

            return regCheck;
        }
    }
}
