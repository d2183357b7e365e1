/*
 * Runs one of two configuration commands, chosen by the start of the parameter string, and reports
 * the outcome as JSON. The refresh command makes sure three named records exist in
 * carbon_extensionconfig, creating any that are missing and filling blank fields on those that
 * exist. The validate command sends the organization's id and name to a remote credential service.
 * Both commands record their outcome in private fields that back the serialized properties.
 * Execute catches any exception, stores its message, and returns ToJSONString() in every case.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Starts false and is set true only by a command that completes, so an unknown command or
        /// a caught exception leaves Success false.
        /// </summary>
        private bool _success = false;
        /// <summary>
        /// The setters discard any assigned value, so these properties change only through their
        /// private fields.
        /// </summary>
        [DataMember]
        public bool Success { get { return _success; } set { } }
        private string _errormessage = "";
        [DataMember]
        public string ErrorMessage { get { return _errormessage; } set { } }
        private string _data = "";
        [DataMember]
        public string Data { get { return _data; } set { } }

        public ConfigExtension()
        {
            
        }

        /// <summary>
        /// Command Reference
        /// </summary>
        private const string REFRESH_CONFIGS_COMMAND = "refreshconfigs";
        private const string VALIDATE_KEY_COMMAND = "validatekey";

        /// <summary>
        /// If strParams matches neither command, nothing runs and the defaults are returned. A null
        /// strParams throws at StartsWith, and the general catch stores that message.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // ServicePointManager is process-wide, so this setting applies to every outbound call
            // in the process, including the credential service call in ValidateKey.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                // This is a prefix match, so "refreshconfigs-anything" also selects this branch.
                // The refresh check runs before the validate check.
                if (strParams.StartsWith(REFRESH_CONFIGS_COMMAND))
                {
                    SaveConfigs(pvdr);
                }
                else if (strParams.StartsWith(VALIDATE_KEY_COMMAND))
                {
                    ValidateKey(pvdr);
                }
            }
            catch (FaultException<OrganizationServiceFault> f)
            {
                // The detail message is appended directly after the fault message, with no
                // separator before the "GetRecord Error: " text.
                _errormessage = f.Message;
                if (f.Detail != null && !string.IsNullOrWhiteSpace(f.Detail.Message))
                    _errormessage += "GetRecord Error: " + f.Detail.Message;
            }
            catch (Exception e)
            {
                _errormessage = e.Message;
            }
            return ToJSONString();
        }

        private void SaveConfigs(IServiceProvider pvdr)
        {
            IOrganizationServiceFactory orgServiceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = orgServiceFactory.CreateOrganizationService(null);

            //Save the configurations.
            QueryExpression qry = new QueryExpression
            {
                EntityName = "carbon_extensionconfig",
                ColumnSet = new ColumnSet("carbon_name", "carbon_value2", "carbon_secured"),
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.Or,
                    Conditions =
                    {
                        new ConditionExpression("carbon_name", ConditionOperator.In, "API-KEY", "CLICKONCE-URL", "SERVICE-URL"),
                    }
                },
                Orders =
                {
                    new OrderExpression("createdon", OrderType.Ascending),
                },
                NoLock = true,
            };
            // Results are ordered by createdon ascending. If several records share a name, the
            // loop below keeps the last one, which is the most recently created.
            EntityCollection configs = orgService.RetrieveMultiple(qry);
            // A null collection skips all three create or update calls and leaves Success false.
            if (configs != null)
            {
                Entity ApiKey = null;
                Entity ClickOnceUrl = null;
                Entity ServiceUrl = null;

                // When no records exist, all three variables stay null, so each CreateUpdateConfig
                // call below creates a new record.
                if (configs.Entities.Count > 0)
                {
                    foreach (Entity ent in configs.Entities)
                    {
                        string name = ent.GetAttributeValue<string>("carbon_name");
                        if (name == "API-KEY")
                        {
                            ApiKey = ent;
                        }
                        else if (name == "CLICKONCE-URL")
                        {
                            ClickOnceUrl = ent;
                        }
                        else if (name == "SERVICE-URL")
                        {
                            ServiceUrl = ent;
                        }
                    }
                }
                // Each call either creates the record with these defaults or fills blanks in the
                // record it found. For SERVICE-URL, carbon_value differs from carbon_value2 by its
                // "/CRM.svc/Credential" suffix.
                CreateUpdateConfig(ApiKey, "API-KEY", "YOUR-API-KEY", "true", "YOUR-API-KEY", orgService);
                CreateUpdateConfig(ClickOnceUrl, "CLICKONCE-URL", "http://service.vendor.example/carbon", "true", "http://service.vendor.example/carbon", orgService);
                CreateUpdateConfig(ServiceUrl, "SERVICE-URL", "http://service.vendor.example/carbon", "true", "http://service.vendor.example/carbon/CRM.svc/Credential", orgService);

                // Set only after all three calls return. An exception from Create or Update
                // reaches Execute first, so Success stays false.
                _success = true;
            }            
        }
        /// <summary>
        /// For an existing record, only a blank carbon_value2 or carbon_secured is filled.
        /// carbon_value and any non-blank field are left as they are, and Update is sent only when
        /// something was filled. The secured flag is stored as the string "true".
        /// </summary>
        private void CreateUpdateConfig(Entity config, string name, string value2, string secured, string value, IOrganizationService orgService)
        {
            if (config == null)
            {
                config = new Entity("carbon_extensionconfig");
                config["carbon_name"] = name;
                config["carbon_value2"] = value2;
                config["carbon_secured"] = secured;
                config["carbon_value"] = value;
                orgService.Create(config);
            }
            else
            {
                bool updateRequired = false;
                string value2Check = config.GetAttributeValue<string>("carbon_value2");
                if (string.IsNullOrWhiteSpace(value2Check))
                {
                    config["carbon_value2"] = value2;
                    updateRequired = true;
                }
                string secureCheck = config.GetAttributeValue<string>("carbon_secured");
                if (string.IsNullOrWhiteSpace(secureCheck))
                {
                    config["carbon_secured"] = secured;
                    updateRequired = true;
                }
                if (updateRequired)
                {
                    orgService.Update(config);
                }
            }
        }

        private void ValidateKey(IServiceProvider pvdr)
        {
            IPluginExecutionContext executionContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            //Connect to the Organization service.
            IOrganizationServiceFactory orgServiceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = orgServiceFactory.CreateOrganizationService(null);

            // The service address is the base URL from Utility with "/CRM.svc/Credential"
            // appended.
            string wsAddress = Utility.GetWebServiceUrl(orgService) + "/CRM.svc/Credential";
            ChannelFactory<Services.ICredentialService> cnlFactory = Utility.CreateChannelFactory<Services.ICredentialService>(wsAddress);
            Services.ICredentialService proxy = cnlFactory.CreateChannel();
            // The organization id and name come from the plugin execution context.
            OrgInfo user = new OrgInfo
            {
                OrgId = executionContext.OrganizationId,
                OrgName = executionContext.OrganizationName,
            };
            // The channel and factory are closed, or aborted when faulted, even when this call
            // throws. The exception is reported through Execute.
            Result<string> result;
            try
            {
                result = proxy.TestCrmUsernameAndPassword(user);
            }
            finally
            {
                // A faulted channel is aborted rather than closed, because Close on a faulted WCF
                // channel throws, and that exception would replace the original one.
                if (((IClientChannel)proxy).State == CommunicationState.Faulted) ((IClientChannel)proxy).Abort(); else ((IClientChannel)proxy).Close();
                if (cnlFactory.State == CommunicationState.Faulted) cnlFactory.Abort(); else cnlFactory.Close();
            }

            // On success, Data carries the service's returned string. Otherwise only the service's
            // message is kept and Success stays false.
            if (result.Success)
            {
                _success = true;
                _data = result.Data;
            }
            else
            {
                _errormessage = result.Message;
            }
        }
    }
}
