/*
 * A lazily created singleton that reads named rows from the cr5c7_configuration table through
 * IOrganizationService and returns their cr5c7_value text. Initialize must run before
 * EncryptionValues is read. It sets the logger's debug flag from a "disable" row, then loads the
 * key and IV rows, creating and saving random ones when they are missing. The default gateway
 * lookup maps the cr5c7_payment_gateway row to SupportedGatewaysEnum. When that row is blank or
 * absent, it picks the earliest-created per-gateway row and writes a new cr5c7_payment_gateway
 * row, so later calls take the direct path.
 */
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Logging;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Models.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Helpers
{
    public class Util
    {
        /// <summary>
        /// Shared by every caller once the Instance getter first creates it.
        /// </summary>
        private static Util _instance;
        /// <summary>
        /// Stays null until Initialize has run RetrieveEncryptionValues.
        /// </summary>
        public EncryptionValuesItem EncryptionValues { get; private set; }

        /// <summary>
        /// Private, so the Instance getter is the only way to obtain an object.
        /// </summary>
        private Util()
        {

        }

        public static Util Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Util();
                }

                return _instance;
            }
        }

        /// <summary>
        /// The debug flag is set first, so the forced log entries written while key or IV rows are
        /// created already see the configured logger state.
        /// </summary>
        public void Initialize(IOrganizationService service)
        {
            Logger.Instance.IsDebugEnabled = Instance.RetrieveConfigurationDebugValue(service);
            RetrieveEncryptionValues(service);
        }

        public String RetrieveConfigurationValue(string configurationRowName, IOrganizationService service)
        {
            return RetrieveConfigurationValue(configurationRowName, service, OrderType.Descending);
        }

        /// <summary>
        /// Returns null when no row matches or its value is null, empty or whitespace; for example,
        /// a stored value of "  " yields null.
        /// </summary>
        public String RetrieveConfigurationValue(string configurationRowName, IOrganizationService service, OrderType order)
        {
            String value = null;

            var entity = RetrieveConfigurationRecord(configurationRowName, service, order);

            if (entity != null)
            {
                string content = entity.GetAttributeValue<string>("cr5c7_value");

                if (!string.IsNullOrWhiteSpace(content))
                {
                    value = content;
                } 
            }

            return value;
        }

        public Entity RetrieveConfigurationRecord(string configurationRowName, IOrganizationService service)
        {
            return RetrieveConfigurationRecord(configurationRowName, service, OrderType.Descending);
        }

        /// <summary>
        /// Selects only the name, value and createdon columns and filters on an exact name match.
        /// The order argument only sets the sort on the name column.
        /// </summary>
        public Entity RetrieveConfigurationRecord(string configurationRowName, IOrganizationService service, OrderType order)
        {
            var query = new QueryExpression("cr5c7_configuration")
            {
                ColumnSet = new ColumnSet("cr5c7_name", "cr5c7_value", "createdon")
            };

            query.Orders.Add(new OrderExpression("cr5c7_name", order));

            var byNameExpression = new FilterExpression(LogicalOperator.And);
            byNameExpression.AddCondition(new ConditionExpression("cr5c7_name", ConditionOperator.Equal, configurationRowName));
            query.Criteria.Filters.Add(byNameExpression);

            // FirstOrDefault returns null when no row has the name, and callers treat that as "not
            // configured".
            return service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        /// <summary>
        /// The row is a "disable" flag, so the parsed value is inverted: "true" gives false and
        /// "False" gives true. A missing or unparsable value leaves retVal false, which turns debug
        /// off.
        /// </summary>
        public bool RetrieveConfigurationDebugValue(IOrganizationService service)
        {
            bool retVal;
            if (bool.TryParse(RetrieveConfigurationValue("cr5c7_disabledebug", service), out retVal))
                retVal = !retVal;

            return retVal;
        }

        /// <summary>
        /// A blank or missing value triggers auto-selection, which also persists its choice; any
        /// other value is parsed and may throw.
        /// </summary>
        public SupportedGatewaysEnum RetrieveDefaultGatewayValue(IOrganizationService service)
        {
            SupportedGatewaysEnum gateway = SupportedGatewaysEnum.Unknown;

            var gatewayValue = Instance.RetrieveConfigurationValue("cr5c7_payment_gateway", service);

            if (string.IsNullOrWhiteSpace(gatewayValue))
            {
                gateway = SetDefaultGatewayValue(service);
            }
            else
            {
                gateway = GetGatewayValue(gatewayValue);
            }

            return gateway;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower and accepts two spellings per gateway; for
        /// example, "Bambora" maps to BeanStream. Any other text throws
        /// InvalidPaymentGatewayException instead of returning Unknown.
        /// </summary>
        private SupportedGatewaysEnum GetGatewayValue(string gatewayValue)
        {
            SupportedGatewaysEnum gateway = SupportedGatewaysEnum.Unknown;

            switch (gatewayValue.ToLower())
            {
                case "authorizenet":
                case "authorize.net":
                    gateway = SupportedGatewaysEnum.AuthorizeNet;
                    break;
                case "beanstream":
                case "bambora":
                    gateway = SupportedGatewaysEnum.BeanStream;
                    break;
                case "braintree":
                case "braintreegateway":
                    gateway = SupportedGatewaysEnum.BrainTree;
                    break;
                case "eprocessingnetwork":
                case "epn":
                    gateway = SupportedGatewaysEnum.ePN;
                    break;
                default:
                    throw new InvalidPaymentGatewayException(String.Format("Unsupported configured payment gateway value '{0}'.  A Valid gateway configuration record is missing or current value is unsupported.", gatewayValue));
            }

            return gateway;
        }

        /// <summary>
        /// Looks up each per-gateway configuration row by its full name and keeps those that exist.
        /// </summary>
        private SupportedGatewaysEnum SetDefaultGatewayValue(IOrganizationService service)
        {
            SupportedGatewaysEnum gateway = SupportedGatewaysEnum.Unknown;

            var paypalConfigRecord = Instance.RetrieveConfigurationRecord("cr5c7_payment_gateway_paypal", service, OrderType.Ascending);
            var authNetConfigRecord = Instance.RetrieveConfigurationRecord("cr5c7_payment_gateway_authorizenet", service, OrderType.Ascending);
            var braintreeConfigRecord = Instance.RetrieveConfigurationRecord("cr5c7_payment_gateway_braintreegateway", service, OrderType.Ascending);
            var beanstreamConfigRecord = Instance.RetrieveConfigurationRecord("cr5c7_payment_gateway_beanstream", service, OrderType.Ascending);

            List<Entity> configRecords = new List<Entity>();

            if (paypalConfigRecord != null)
                configRecords.Add(paypalConfigRecord);

            if (authNetConfigRecord != null)
                configRecords.Add(authNetConfigRecord);

            if (braintreeConfigRecord != null)
                configRecords.Add(braintreeConfigRecord);

            if (beanstreamConfigRecord != null)
                configRecords.Add(beanstreamConfigRecord);

            // With no rows there is nothing to choose, so it throws. With two or more, it sorts
            // ascending by createdon so that First() is the oldest. A single row needs no sort.
            if (configRecords.Count == 0)
            {
                throw new InvalidPaymentGatewayException("No Payment Gateway has been configured.");
            }
            else if (configRecords.Count > 1)
            {
                configRecords = configRecords.OrderBy(record => record.GetAttributeValue<DateTime>("createdon")).ToList();
            }

            //Get first created gateway.  Users can always update configured value.  
            gateway = GetGatewayValue(configRecords.First().GetAttributeValue<string>("cr5c7_name").Replace("cr5c7_payment_gateway_", ""));

            // Saves the choice as the lowercase enum name. For example, BrainTree is stored as
            // "braintree", which GetGatewayValue accepts, so the next lookup reads this row
            // instead of choosing again.
            var entity = new Entity("cr5c7_configuration");
            entity["cr5c7_name"] = "cr5c7_payment_gateway";
            entity["cr5c7_value"] = gateway.ToString().ToLower();

            Guid newId = service.Create(entity);

            TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Logging.Logger.Instance.Log_Forced("Payment gateway auto setup to " + gateway.ToString().ToLower(), service);

            return gateway;
        }

        /// <summary>
        /// Uses the key and IV rows as stored when present. Otherwise it generates a 16-letter key
        /// or a 32-letter IV, saves it as a new configuration row, and writes a forced log entry.
        /// Both values are then wrapped in EncryptionValuesItem.
        /// </summary>
        private void RetrieveEncryptionValues(IOrganizationService service)
        {
            string key;

            var keyValue = RetrieveConfigurationValue("cr5c7_key_value", service);

            if (string.IsNullOrWhiteSpace(keyValue))
            {
                var entity = new Entity("cr5c7_configuration");
                entity["cr5c7_name"] = "cr5c7_key_value";
                key = RandomString(16, false).ToUpper();
                entity["cr5c7_value"] = key.ToString();

                Guid newId = service.Create(entity);

                TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Logging.Logger.Instance.Log_Forced("New Token configuration value created", service);
            }
            else
            {
                key = keyValue;
            }

            string iv;
            string ivValue = RetrieveConfigurationValue("cr5c7_iv_value", service);

            if (string.IsNullOrWhiteSpace(ivValue))
            {
                var entity = new Entity("cr5c7_configuration");
                entity["cr5c7_name"] = "cr5c7_iv_value";
                iv = RandomString(32, false).ToUpper();
                entity["cr5c7_value"] = iv.ToString();

                service.Create(entity);

                TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Logging.Logger.Instance.Log_Forced("New IV configuration value created", service);
            }
            else
            {
                iv = ivValue;
            }

            EncryptionValues = new EncryptionValuesItem(key, iv);
        }

        /// <summary>
        /// Builds the string one byte at a time from a cryptographic random generator until it
        /// holds size characters; a size of 0 returns an empty string.
        /// </summary>
        private string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder();
            char ch;

            using (var generator = RandomNumberGenerator.Create())
            {
                var buffer = new byte[1];

                while (builder.Length < size)
                {
                    generator.GetBytes(buffer);

                    // 234 is 9 × 26, so rejecting bytes 234 to 255 leaves values 0 to 233, which
                    // spread evenly over the 26 letters and favor none.
                    if (buffer[0] >= 234)
                    {
                        continue;
                    }

                    // Adding 65, the code for 'A', gives an uppercase letter; for example, byte 27
                    // gives 27 % 26 = 1, then 66, which is 'B'.
                    ch = Convert.ToChar(buffer[0] % 26 + 65);
                    builder.Append(ch);
                }
            }

            // Only changes letter case; the length and randomness stay the same.
            if (lowerCase)
            {
                return builder.ToString().ToLower();
            }

            return builder.ToString();
        }
    }
}
