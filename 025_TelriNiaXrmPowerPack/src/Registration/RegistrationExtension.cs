/*
 * Handles registration calls from a plug-in. Execute takes the plug-in context, builds a user
 * service and a system service, parses the parameter string and dispatches on its Call value.
 * Retrieve, Submit, Unsubscribe and UpdateKey each open a RegisterClient to the registration web
 * service, send organization, feature and version details, then close or abort the channel; Submit
 * and UpdateKey also store the returned license key. CheckStatus builds a LicenseKeyStatus from
 * the license config row. ConfigParams comes from the constructor, while the context and services
 * exist only once Execute has run.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class RegistrationExtension : DrariVan, IGetLicenseKeyFromCloud
    {
        /// <summary>
        /// The config dictionary is kept for the life of the instance; Execute throws if it is
        /// null.
        /// </summary>
        public RegistrationExtension(Dictionary<string, string> dct)
        {
            ConfigParams = dct;
        }

        /// <summary>
        /// Context and services are assigned in Execute, so every helper that reads them needs
        /// Execute to have run first.
        /// </summary>
        protected IPluginExecutionContext m_ctxt = null;
        protected IOrganizationService m_svc = null;
        protected IOrganizationService m_svcSys = null;

        protected Dictionary<string, string> ConfigParams { get; set; }

        protected Dictionary<string, string> m_dctParams { get; set; } //filled in Execute() with runtime params

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            if (ConfigParams == null) { throw new DrariVanException("Missing config parameters."); }
            if (strParams == null) { throw new DrariVanException("Missing call."); }
            m_svc = svc;
            m_ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // A null user id asks the factory for a system-context service; SaveLicenseKey and the
            // user count query go through it.
            m_svcSys = factory.CreateOrganizationService(null);
            this.m_dctParams = DrariVan.ParseInput(strParams);
            // Call is read by indexer, so input without it throws KeyNotFoundException instead of
            // reaching the default case.
            switch (m_dctParams["Call"])
            {
                case "Retrieve":
                    {
                        RetrieveResults retResults = CloudCallRetrieve();
                        return new RetrieveResponseWrapper(retResults).ToJSONString();
                    }
                case "Submit":
                    {
                        SubmitResults subResults = CloudCallSubmit();
                        // The key is saved before the status is built, so a failed save surfaces
                        // as an exception and no status JSON is returned.
                        this.SaveLicenseKey(subResults.LicenseKey);
                        return new StatusWrapper(subResults.Status).ToJSONString();
                    }
                case "Unsubscribe":
                    {
                        Status stat = CloudCallUnsubscribe();
                        return new StatusWrapper(stat).ToJSONString();
                    }

                case "CheckStatus":
                    {
                        // FeatureCode is indexed directly, so it must be configured; this
                        // instance, which implements IGetLicenseKeyFromCloud, is passed in too.
                        var status = new LicenseKeyStatus(this.GetLicenseEntityInfo(), this.ConfigParams["FeatureCode"], pvdr, this);
                        return status.ToJSONString();
                    }
                case "UpdateKey":
                    {
                        string strLicenseKey = this.CloudCallGetLicenseKey();
                        this.SaveLicenseKey(strLicenseKey);
                        return new LicenseKeyWrapper(strLicenseKey).ToJSONString();
                    }
                default: { throw new DrariVanException("Invalid call."); }

            }
        }

        protected RetrieveResults CloudCallRetrieve()
        {
            RetrieveResults ret = null;
            ErrorCode err = null;
            RegisterClient rwcf = null;

            try
            {
                rwcf = CreateRegisterClient(null);
                // The info and version lookups run inside the try after the client exists, so an
                // exception from their queries still reaches the finally block.
                ret = rwcf.Retrieve(GetOrgFeatureInfo(), GetVersionInfo(), out err);
            }
            finally
            {
                // A healthy channel is closed but a faulted one is aborted, because Close on a
                // faulted WCF channel throws.
                if (rwcf != null && rwcf.State != CommunicationState.Faulted) { rwcf.Close(); }
                else if (rwcf != null) { rwcf.Abort(); }
            }
            // The error is checked before the null result, so a service error code is reported
            // even when no result came back.
            if (err != null) { throw new DrariVanException("Error retrieving registration information.  Reference number:  " + err.Code); }
            if (ret == null) { throw new DrariVanException("Missing Retrieve response from the cloud."); }
            return ret;
        }

        protected SubmitResults CloudCallSubmit()
        {
            SubmitResults ret = null;
            ErrorCode err = null;
            // Built once, because the same organization info goes into both the call and the
            // encrypted user count.
            OrgFeatureInfo ofinfo = GetOrgFeatureInfo();
            RegisterClient rwcf = null;

            try
            {
                rwcf = CreateRegisterClient(null);
                // RegFormValues and ServerUrl must be among the runtime parameters; Eula is
                // optional and sent as null when absent.
                ret = rwcf.Submit(ofinfo, GetVersionInfo(),
                    RegFormValuesWrapper.GetRegFormValues(this.m_dctParams["RegFormValues"]),
                    this.m_dctParams.ContainsKey("Eula") ? this.m_dctParams["Eula"] : null,
                    this.m_dctParams["ServerUrl"],
                    UserCount.GetEncryptedCount(ofinfo, this.m_svcSys),
                    GetOrgFriendlyName(),
                    out err);
            }
            finally
            {
                if (rwcf != null && rwcf.State != CommunicationState.Faulted) { rwcf.Close(); }
                else if (rwcf != null) { rwcf.Abort(); }
            }
            if (err != null) { throw new DrariVanException("Error submitting registration information.  Reference number:  " + err.Code); }
            if (ret == null) { throw new DrariVanException("Missing Submit response from the cloud."); }
            return ret;
        }

        protected Status CloudCallUnsubscribe()
        {
            Status stat = null;
            ErrorCode err = null;
            RegisterClient rwcf = null;
            try
            {
                rwcf = CreateRegisterClient(null);
                stat = rwcf.Unsubscribe(GetOrgFeatureInfo(), GetVersionInfo(), out err);
            }
            finally
            {
                if (rwcf != null && rwcf.State != CommunicationState.Faulted) { rwcf.Close(); }
                else if (rwcf != null) { rwcf.Abort(); }
            }
            if (err != null) { throw new DrariVanException("Error canceling subscription.  Reference number:  " + err.Code); }
            // Unlike Retrieve and Submit, a null status is returned as it is, and Execute wraps it
            // unchanged.
            return stat;
        }

        /// <summary>
        /// Public, yet it reads m_ctxt and m_svcSys, which only Execute sets. A null key is
        /// returned as it is when the service reports no error.
        /// </summary>
        public string CloudCallGetLicenseKey()
        {
            string strRet = null;
            ErrorCode err = null;
            OrgFeatureInfo ofinfo = GetOrgFeatureInfo();
            RegisterClient rwcf = null;

            try
            {
                rwcf = CreateRegisterClient(null);
                strRet = rwcf.GetLicenseKey(ofinfo, GetVersionInfo(), UserCount.GetEncryptedCount(ofinfo, m_svcSys), out err);
            }
            finally
            {
                if (rwcf != null && rwcf.State != CommunicationState.Faulted) { rwcf.Close(); }
                else if (rwcf != null) { rwcf.Abort(); }
            }
            if (err != null) { throw new DrariVanException("Error getting license key.  Reference number:  " + err.Code); }
            return strRet;
        }

        protected ConfigEntityInfo GetConfigEntityInfo()
        {
            // All four keys are checked together, so any one missing fails the lookup with a
            // single message.
            bool b = ConfigParams.ContainsKey("EntityName") &&
                ConfigParams.ContainsKey("NameField") &&
                ConfigParams.ContainsKey("ValueField") &&
                ConfigParams.ContainsKey("NameFieldValue");
            if (!b) { throw new DrariVanException("Missing Config Parameters."); }
            return new ConfigEntityInfo()
            {
                EntityName = ConfigParams["EntityName"],
                NameField = ConfigParams["NameField"],
                ValueField = ConfigParams["ValueField"],
                NameFieldValue = ConfigParams["NameFieldValue"]
            };
        }

        /// <summary>
        /// Reuses the config entity settings but overrides the name value with License, so the key
        /// lives in a row of the same config entity.
        /// </summary>
        protected ConfigEntityInfo GetLicenseEntityInfo()
        {
            ConfigEntityInfo ret = GetConfigEntityInfo();
            ret.NameFieldValue = "License";
            return ret;
        }

        protected RegisterClient CreateRegisterClient(string strUriEndpoint)
        {
            // The endpoint is chosen in this order: the argument, then the RegistrationServiceUrl
            // setting, then a built-in default. Every caller here passes null, so the setting or
            // the default decides.
            if (string.IsNullOrWhiteSpace(strUriEndpoint))
            {
                if (ConfigParams.ContainsKey("RegistrationServiceUrl")) { strUriEndpoint = ConfigParams["RegistrationServiceUrl"]; }
            }
            if (string.IsNullOrWhiteSpace(strUriEndpoint))
            {
                strUriEndpoint = "https://registration.example/registration2018/2018/Register.svc/custom";
            }

            // HTTPS transport with message and buffer-pool limits at int.MaxValue and keep-alive
            // off; the binding below makes sends time out after two minutes.
            HttpsTransportBindingElement tranportLayer = new HttpsTransportBindingElement()
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                KeepAliveEnabled = false,
            };

            CustomBinding binding = new CustomBinding(tranportLayer) { SendTimeout = TimeSpan.FromMinutes(2) };

            return new RegisterClient(binding, new EndpointAddress(strUriEndpoint));
        }

        /// <summary>
        /// Organization id and unique name come from the plug-in context; a missing FeatureCode
        /// throws before anything is built.
        /// </summary>
        protected OrgFeatureInfo GetOrgFeatureInfo()
        {
            if (!ConfigParams.ContainsKey("FeatureCode")) { throw new DrariVanException("Configuration error:  Feature Code missing in Registration plug-in."); }
            return new OrgFeatureInfo()
            {
                FeatureCode = ConfigParams["FeatureCode"],
                OrgId = m_ctxt.OrganizationId,
                UniqueOrgName = m_ctxt.OrganizationName
            };
        }

        protected VersionInfo GetVersionInfo()
        {
            return new VersionInfo()
            {
                ComponentVersion = GetPowerPackVersion(),
                CRMVersion = GetCrmVersion()
            };
        }

        /// <summary>
        /// Returns the version string of the solution whose unique name matches the SolutionName
        /// setting, or null when none matches; with several matches the first returned row wins.
        /// </summary>
        protected string GetPowerPackVersion()
        {
            if (!ConfigParams.ContainsKey("SolutionName")) { throw new DrariVanException("Configuration error:  Solution Name missing in Registration plug-in."); }
            QueryExpression query = new QueryExpression("solution");
            query.ColumnSet = new ColumnSet("version");
            query.Criteria.AddCondition("uniquename", ConditionOperator.Equal, ConfigParams["SolutionName"]);
            EntityCollection col = m_svc.RetrieveMultiple(query);
            return col.Entities.Count == 0 ? null : col.Entities[0].GetAttributeValue<string>("version");
        }
        
        protected string GetCrmVersion()
        {
            RetrieveVersionRequest VerReq = new RetrieveVersionRequest();
            RetrieveVersionResponse VerRes = (RetrieveVersionResponse)m_svc.Execute(VerReq);
            // A null response yields the text unavailable rather than an exception.
            return VerRes == null ? "unavailable" : VerRes.Version;
        }

        protected string GetOrgFriendlyName()
        {
            Entity ent = m_svc.Retrieve("organization", m_ctxt.OrganizationId, new ColumnSet("name"));
            // Uses the organization row's name attribute when present and falls back to the unique
            // name from the context.
            return (ent != null && ent.Contains("name")) ? ent.GetAttributeValue<string>("name") : m_ctxt.OrganizationName;
        }

        /// <summary>
        /// Keeps one license row per config name: it updates the newest row, deletes older
        /// duplicates, or creates a row when none exists.
        /// </summary>
        public void SaveLicenseKey(string strKey)
        {
            // The lock is static, so saves from all instances in the same process run one at a
            // time; it does not coordinate across processes.
            lock (s_objSaveLicenseKeyLock)
            {
                //from the system context since users may have limited access to this config record
                ConfigEntityInfo info = GetLicenseEntityInfo();
                QueryExpression query = new QueryExpression(info.EntityName);
                query.ColumnSet = new ColumnSet(info.ValueField);
                query.Criteria.AddCondition(info.NameField, ConditionOperator.Equal, info.NameFieldValue);
                // Newest first, so index 0 is the row kept. For example, with three matches row 0
                // is kept or updated and rows 1 and 2 are deleted.
                query.AddOrder("modifiedon", OrderType.Descending);
                EntityCollection col = m_svcSys.RetrieveMultiple(query);
                if (col.Entities.Count > 0)
                {
                    //only care about the most recent one; remove duplicates, if exist
                    Entity ent = col.Entities[0];
                    // An unchanged value is skipped, so no update is sent.
                    if (strKey != ent.GetAttributeValue<string>(info.ValueField))
                    {
                        ent[info.ValueField] = strKey;
                        m_svcSys.Update(ent);
                    }
                    for (int i = 1; i < col.Entities.Count; i++)
                    {
                        // Delete failures are swallowed so one stuck duplicate does not stop the
                        // save; that row stays and is tried again on a later save.
                        try { m_svcSys.Delete(info.EntityName, col.Entities[i].Id); }
                        catch (Exception) { }
                    }
                }
                else
                {
                    // No row yet: one is created holding the License name value and the key as
                    // given, even if the key is null.
                    Entity ent = new Entity(info.EntityName);
                    ent[info.NameField] = info.NameFieldValue;
                    ent[info.ValueField] = strKey;
                    m_svcSys.Create(ent);
                }
            }
        }

        /// <summary>
        /// Shared by all instances of this class and its subclasses as the lock for SaveLicenseKey.
        /// </summary>
        protected static object s_objSaveLicenseKeyLock = new object();
    }
}
