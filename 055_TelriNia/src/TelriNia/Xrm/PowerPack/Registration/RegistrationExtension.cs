/*
 * Connects the platform to a remote registration service. Execute reads an Action from the parsed
 * parameters and runs one cloud call or a local check, returning the result wrapped as a JSON
 * string. Execute must run first, because it stores the caller's service, the plugin context and a
 * system-level service that the helper methods read. Each cloud call builds its own client from
 * ConfigParams, sends organization, feature and version details, and turns a returned error code
 * into an exception. License keys from Submit and Ping are written to a configuration record
 * through SaveLicenseKey.
 */
#region Using Directives

using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

#endregion

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class RegistrationExtension : DrariVan, IGetLicenseKeyFromCloud
    {
        protected IPluginExecutionContext m_ctxt = null;
        protected IOrganizationService m_svc = null;
        protected IOrganizationService m_svcSys = null;

        /// <summary>
        /// Static, so one lock is shared by every instance in the process and SaveLicenseKey runs
        /// one call at a time across them.
        /// </summary>
        protected static object s_objSaveLicenseKeyLock = new object();

        /// <summary>
        /// ConfigParams supplies ComponentId, ComponentVersionId, the four ConfigEntity keys and,
        /// optionally, RegEndpoint. A missing required key only fails when the method that reads it
        /// runs.
        /// </summary>
        public RegistrationExtension(Dictionary<string, string> dct)
        {
            ConfigParams = dct;
        }

        #region Overrides

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            if (ConfigParams == null)
            {
                throw new DrariVanException("Missing required param dictionary in RegistrationExtension.");
            }

            if (strParams == null)
            {
                throw new DrariVanException("Missing required parameters in RegistrationExtension.");
            }

            m_svc = svc;

            m_ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var isofactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a service that runs as the system account. SaveLicenseKey and
            // the user count use it, while the version and organization name lookups use the
            // caller's svc.
            m_svcSys = isofactory.CreateOrganizationService(null);

            // ParseInput must yield an Action key, or the dictionary indexer below throws
            // KeyNotFoundException; Submit also reads regformvalues and RequestLicense from it.
            m_dctParams = ParseInput(strParams);

            // Matching is exact and case-sensitive, so a value such as retrieve reaches the
            // default case and throws.
            switch (m_dctParams["Action"])
            {
                case "Retrieve":
                    {
                        RetrieveResults res = CloudCallRetrieve();
                        return new RetrieveResponseWrapper(res).ToJSONString();
                    }
                case "Submit":
                    {
                        SubmitResults res = CloudCallSubmit();
                        // The key is saved only after the call succeeds, because CloudCallSubmit
                        // throws on an error code or a null result before reaching here.
                        SaveLicenseKey(res.LicenseKey);
                        return new StatusWrapper(res.Status).ToJSONString();
                    }
                case "Unsubscribe":
                    {
                        Status res = CloudCallUnsubscribe();
                        return new StatusWrapper(res).ToJSONString();
                    }
                case "Check":
                    {
                        // Passes this instance, which implements IGetLicenseKeyFromCloud, together
                        // with entity details whose NameFieldValue is fixed to LicenseKey.
                        var licInfo = new LicenseKeyStatus(GetLicenseEntityInfo(), ConfigParams["ComponentId"], pvdr, this);
                        return licInfo.ToJSONString();
                    }
                case "Ping":
                    {
                        // CloudCallGetLicenseKey does not check for a null key, so a null result
                        // is saved and returned unchanged.
                        string licenseKey = CloudCallGetLicenseKey();
                        SaveLicenseKey(licenseKey);
                        return new LicenseKeyWrapper(licenseKey).ToJSONString();
                    }
                default:
                    {
                        throw new DrariVanException("Invalid action supplied to RegistrationExtension.");
                    }
            }

        }

        protected Dictionary<string, string> ConfigParams { get; set; }

        protected Dictionary<string, string> m_dctParams { get; set; }

        #endregion

        #region Internal methods

        /// <summary>
        /// Each cloud call has the same shape: create a client and make one call. In finally it
        /// aborts a faulted channel or closes a healthy one. Only afterwards does it inspect
        /// errorResult and the result, so the channel is released even when the call throws.
        /// </summary>
        protected RetrieveResults CloudCallRetrieve()
        {
            RetrieveResults results = null;
            ErrorCode errorResult = null;
            RegisterClient proxy = null;

            try
            {
                proxy = CreateRegisterClient(null);
                results = proxy.Retrieve(GetOrgFeatureInfo(), GetVersionInfo(), out errorResult);
            }
            finally
            {
                if (proxy.State == CommunicationState.Faulted)
                {
                    proxy.Abort();
                }
                else
                {
                    proxy.Close();
                }
            }

            // A non-null error code takes precedence over any result, and its Code goes into the
            // exception message.
            if (errorResult != null)
            {
                throw new DrariVanException("An error occurred calling the registration service: " + errorResult.Code);
            }

            if (results == null)
            {
                throw new DrariVanException("Unknown error communicating with the registration service.");
            }

            return results;
        }

        protected SubmitResults CloudCallSubmit()
        {
            SubmitResults results = null;

            ErrorCode errorResult = null;

            // Built before the client exists, so a missing ComponentId throws before any channel
            // is created. The same instance feeds both the call and the encrypted user count.
            OrgFeatureInfo orgFeatureInfo = GetOrgFeatureInfo();

            RegisterClient proxy = null;

            try
            {
                proxy = CreateRegisterClient(null);

                // regformvalues and RequestLicense must be present in the parsed input or the
                // indexer throws; regformvalues2 is optional and is sent as null when absent.
                results =
                    proxy.Submit(
                        orgFeatureInfo,
                        GetVersionInfo(),
                        RegFormValuesWrapper.GetRegFormValues(m_dctParams["regformvalues"]),
                        m_dctParams.ContainsKey("regformvalues2") ? m_dctParams["regformvalues2"] : null,
                        m_dctParams["RequestLicense"],
                        UserCount.GetEncryptedCount(orgFeatureInfo, m_svcSys)
                        ,
                        GetOrgFriendlyName(),
                        out errorResult);
            }
            finally
            {
                if (proxy.State == CommunicationState.Faulted)
                {
                    proxy.Abort();
                }
                else
                {
                    proxy.Close();
                }
            }

            if (errorResult != null)
            {
                throw new DrariVanException("An error occurred calling the registration service: " + errorResult.Code);
            }

            if (results == null)
            {
                throw new DrariVanException("Unknown error communicating with the registration service.");
            }

            return results;
        }

        protected Status CloudCallUnsubscribe()
        {
            Status results = null;

            ErrorCode errorResult = null;

            RegisterClient proxy = null;

            try
            {
                proxy = CreateRegisterClient(null);
                results = proxy.Unsubscribe(GetOrgFeatureInfo(), GetVersionInfo(), out errorResult);
            }
            finally
            {
                if (proxy.State == CommunicationState.Faulted)
                {
                    proxy.Abort();
                }
                else
                {
                    proxy.Close();
                }
            }

            if (errorResult != null)
            {
                throw new DrariVanException("An error occurred calling the registration service: " + errorResult.Code);
            }

            // Unlike Retrieve and Submit, a null Status is not treated as an error and is returned
            // to the caller.
            return results;
        }

        /// <summary>
        /// Public so other code holding this instance can fetch a key, but it reads m_ctxt and
        /// m_svcSys, which Execute sets.
        /// </summary>
        public string CloudCallGetLicenseKey()
        {
            string strLicenseKey = null;
            ErrorCode errorResult = null;
            var ofinfo = GetOrgFeatureInfo();

            RegisterClient proxy = null;
            try
            {
                proxy = CreateRegisterClient(null);

                strLicenseKey = proxy.GetLicenseKey(ofinfo, GetVersionInfo(), UserCount.GetEncryptedCount(ofinfo, m_svcSys), out errorResult);
            }
            finally
            {
                if (proxy.State == CommunicationState.Faulted)
                {
                    proxy.Abort();
                }
                else
                {
                    proxy.Close();
                }
            }

            if (errorResult != null)
            {
                throw new DrariVanException("An error occurred calling the registration service: " + errorResult.Code);
            }

            return strLicenseKey;
        }
        protected ConfigEntityInfo GetConfigEntityInfo()
        {
            // All four keys must be present, and ConfigEntityValue is required here even though
            // GetLicenseEntityInfo replaces its value.
            if (!ConfigParams.ContainsKey("ConfigEntityName") ||
                !ConfigParams.ContainsKey("ConfigEntityNameField") ||
                !ConfigParams.ContainsKey("ConfigEntityValueField") ||
                !ConfigParams.ContainsKey("ConfigEntityValue"))
            {
                throw new DrariVanException("ConfigEntityInfo information is not present in DB");
            }

            return new ConfigEntityInfo
            {
                EntityName = ConfigParams["ConfigEntityName"],
                NameField = ConfigParams["ConfigEntityNameField"],
                ValueField = ConfigParams["ConfigEntityValueField"],
                NameFieldValue = ConfigParams["ConfigEntityValue"]
            };
        }

        protected ConfigEntityInfo GetLicenseEntityInfo()
        {
            // Each call builds a fresh ConfigEntityInfo, so changing NameFieldValue here leaves
            // ConfigParams and other callers untouched.
            ConfigEntityInfo configInfo = GetConfigEntityInfo();

            configInfo.NameFieldValue = "LicenseKey";  //this is the profile key value for the license key
            return configInfo;
        }

        protected RegisterClient CreateRegisterClient(string strUriEndpoint)
        {
            // The endpoint comes from the argument, then from the RegEndpoint config entry, then
            // from the built-in default. Every caller here passes null, so the config entry or the
            // default is what gets used.
            if (string.IsNullOrWhiteSpace(strUriEndpoint))
            {
                if (ConfigParams.ContainsKey("RegEndpoint"))
                {
                    strUriEndpoint = ConfigParams["RegEndpoint"];
                }
            }

            if (string.IsNullOrWhiteSpace(strUriEndpoint))
            {
                strUriEndpoint = "https://registration.example/RegisterService.svc";
            }

            // Uses HTTPS only, very large buffer and message limits, no keep-alive, and a
            // two-minute send timeout for each call.
            var httpsBinding = new HttpsTransportBindingElement
            {
                MaxBufferPoolSize = 2147483647,
                MaxReceivedMessageSize = 2147483647,
                KeepAliveEnabled = false
            };

            var customBinding = new CustomBinding(httpsBinding)
            {
                SendTimeout = TimeSpan.FromMinutes(2)
            };

            RegisterClient proxy = new RegisterClient(customBinding, new System.ServiceModel.EndpointAddress(strUriEndpoint));
            return proxy;
        }

        // Gets org/feature/plugin instance information from CRM and creates structures for the service call
        protected OrgFeatureInfo GetOrgFeatureInfo()
        {
            if (!ConfigParams.ContainsKey("ComponentId"))
            {
                throw new DrariVanException("Missing required params. Make sure RegistrationExtension is configured with a ComponentId");
            }

            return new OrgFeatureInfo
            {
                FeatureCode = ConfigParams["ComponentId"],
                OrgId = m_ctxt.OrganizationId,
                UniqueOrgName = m_ctxt.OrganizationName
            };
        }

        protected VersionInfo GetVersionInfo()
        {
            return new VersionInfo
            {
                ComponentVersion = GetPowerPackVersion(),
                CRMVersion = GetCrmVersion()
            };
        }

        protected string GetPowerPackVersion()
        {
            if (!ConfigParams.ContainsKey("ComponentVersionId"))
            {
                throw new DrariVanException("Missing required params for components version. Make sure RegistrationExtension is configured with a ComponentVersionId");
            }

            var vers = new QueryExpression("solution");

            vers.ColumnSet = new ColumnSet("version");

            vers.Criteria.AddCondition(new ConditionExpression("uniquename", ConditionOperator.Equal, ConfigParams["ComponentVersionId"]));

            // Runs through the caller's service rather than the system one, so the solution lookup
            // depends on what the calling user can read.
            var enc = m_svc.RetrieveMultiple(vers);

            // Takes the version of the first matching solution, or null when no solution has that
            // unique name.
            return enc.Entities.Count > 0 ? enc.Entities[0].GetAttributeValue<string>("version") : null;
        }

        protected string GetCrmVersion()
        {
            var vsn = new RetrieveVersionRequest();

            var res = (RetrieveVersionResponse)m_svc.Execute(vsn);

            // A null response yields the text Not found instead of a version string.
            if (res == null)
            {
                return "Not found";
            }

            return res.Version;
        }

        protected string GetOrgFriendlyName()
        {
            // Falls back to the unique organization name from the context when the friendlyname
            // column is absent.
            var orginfo = m_svc.Retrieve("organization", m_ctxt.OrganizationId, new ColumnSet("friendlyname"));

            return orginfo != null && orginfo.Contains("friendlyname")
                ? orginfo.GetAttributeValue<string>("friendlyname")
                : m_ctxt.OrganizationName;
        }

        public void SaveLicenseKey(string strKey)
        {
            //The problem is parallel threads accessing this process need a connection at the same time and all but the first will fail if not locked
            lock (s_objSaveLicenseKeyLock)
            {
                ConfigEntityInfo poKey = GetLicenseEntityInfo();  //use a new ConfigEntityInfo instance otherwise we will overrwrite the ConfigParams dictionary entry
                var qry = new QueryExpression(poKey.EntityName);

                qry.ColumnSet = new ColumnSet(poKey.ValueField);

                qry.Criteria.AddCondition(new ConditionExpression(poKey.NameField, ConditionOperator.Equal, poKey.NameFieldValue));

                //just in case more than one is returned we will sort by the most recent and delete all but the first
                qry.AddOrder("createdon", OrderType.Descending);

                var ents = m_svcSys.RetrieveMultiple(qry);

                // With three matching rows, the newest at index 0 is kept and updated if its value
                // differs, and the two older rows are deleted. A failed delete is ignored, so the
                // save still completes.
                if (ents.Entities.Count > 0)
                {
                    var config = ents.Entities[0];

                    // Skipping the update when the stored value already matches avoids a needless
                    // write on repeated saves of the same key.
                    if (strKey != config.GetAttributeValue<string>(poKey.ValueField))
                    {
                        config[poKey.ValueField] = strKey;
                        m_svcSys.Update(config);
                    }

                    //if there is more than one entry in the table with this key delete the extras (this will self-cleanup any duplicates)
                    for (var i = 1; i < ents.Entities.Count; i++)
                    {
                        try
                        {
                            m_svcSys.Delete(poKey.EntityName, ents.Entities[i].Id);
                        }
                        catch (Exception)
                        {
                            //don't care
                        }
                    }
                }
                else
                {
                    //no entry so add one
                    var config = new Entity(poKey.EntityName);

                    // The new record uses the fixed LicenseKey name, so later saves find it with
                    // the same filter.
                    config[poKey.NameField] = poKey.NameFieldValue;
                    config[poKey.ValueField] = strKey;

                    m_svcSys.Create(config);
                }
            }
        }

        #endregion
    }
}
