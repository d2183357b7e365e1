using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

// === The following packages are from BouncyCastle (see bouncycastle.org)
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class LicenseKeyStatus
    {
        #region Protected data

        protected bool m_bSuccess = false;
        protected string m_strStatus = null;
        protected string m_strErrorMessage = null;
        protected string m_strLicenseKey = null;
        protected ConfigEntityInfo m_ceinfoLicenseKey = null;
        protected string m_strFeatureCode = null;
        protected IPluginExecutionContext zm_ctxt = null;
        protected Guid m_idOrg = Guid.Empty;
        protected string m_strUniqueOrgName = null;
        protected IOrganizationService m_svc = null;

        #endregion
        #region Ctor/Dtor

        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, null);
            GetStatus();
        }
        
        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, 
            Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            GetStatus();
        }

        public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
        {
            // The IGetLicenseKeyFromCloud caller is passed in the constructor to avoid race conditions in which
            // independent threads might try to alter the caller concurrently.
            SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, caller);
            GetStatus();
        }

        #endregion
        #region Static properties

        public static readonly string REGISTERED = "registered";
        public static readonly string NOTREGISTERED = "not registered";
        public static readonly string EXPIRED = "expired";
        /// <summary>The survey product's feature code, which 040's PluginAnswer and PluginExpression confirm.</summary>
        public static readonly string MallyNunaGinumi = "PowerSurveyPlus";
        /// <summary>The licence row and feature code that 032's SearchExtension and ReadingPaneExtension confirm
        /// (the row of 032's ConfigExtension's "trial|" check).</summary>
        public const string LicenseKeyEntityName = "po_configuration";
        public const string LicenseKeyNameField = "po_name";
        public const string LicenseKeyValueField = "po_value";
        public const string PowerSearchLicenseKeyNameFieldValue = "LicenseKey";
        public const string PowerPackName = "Power Pack";

        #endregion
        #region Static variables

        protected static object s_objDetermineStatusLock = new object();
        protected static LicenseKeyStatus s_lksLastResult = null;


        #region BouncyCastle public key

        static readonly RsaKeyParameters s_keyParams = new RsaKeyParameters(false, new BigInteger(1, System.Convert.FromBase64String(
            @"2ZILczVjZ6ZxELSkdF/8R7Ftb6I="))
            , new BigInteger(1, System.Convert.FromBase64String(
               @"EQAB")));
        
        #endregion

        #region Memory cache variables

        protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 0);
        protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;
        protected static object s_objLockLastPosResult = new object();

        #endregion

        #endregion
        #region Public methods

        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);
            if (!lks.CurrentRegistrationConfirmed)
                throw new NoCurrentRegistrationException(lks.StatusMessage);
        }

        public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, 
            Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            LicenseKeyStatus lks = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
            if (!lks.CurrentRegistrationConfirmed)
                throw new NoCurrentRegistrationException(lks.StatusMessage);
        }

        public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg,
            string strUniqueOrgName, string strFeatureCode)
        {
            return ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode);
        }

        #endregion
        #region Private methods and properties

        [DataMember]
        public bool Success
        {
            get
            {
                return m_bSuccess;
            }
            set
            {
            }
        }

        [DataMember]
        public string Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
            }
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return m_strErrorMessage;
            }
            set
            {
            }
        }

        /// <summary>
        /// 2013/10/23: This is here for backward compatibility.
        /// </summary>
        public bool CurrentRegistrationConfirmed 
        {  
            get
            {
                return m_bSuccess && m_strStatus == REGISTERED;
            }
        }

        /// <summary>
        /// StatusMessge returns a S[ecial instance of ErrorMessage that is to be set to the user if the status is something other than registered.
        /// It contains a basic description of the error.
        /// These messages are used in PowerSocial to decide which screen to display to the client.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                if (!Success)
                    return ErrorMessage;

                if (Status == NOTREGISTERED)
                    return "Not registered.";

                if (Status == EXPIRED)
                    return "The organization's PowerSocial trial has expired. Please visit www.lorvabex.com to purchase a license.";

                return null;
            }
        }

        /// <summary>
        /// This method must be public so other assemblies can call it.
        /// </summary>
        public string ToJSONString()
        {
            string strJSON = null;
            using(MemoryStream msJson = new MemoryStream())
            {
                DataContractJsonSerializer js = new DataContractJsonSerializer(this.GetType());
                js.WriteObject(msJson, this);
                msJson.Position = 0;
                using (StreamReader sr = new StreamReader(msJson))
                {
                    strJSON = sr.ReadToEnd();
                }
            }
            return strJSON;
        }

        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
        {
            // Set state variables
            m_ceinfoLicenseKey = ceinfoLicenseKey;

            // For backward compatibility, we assume that Powersocial keys are stored in the organization's wp_ integration record if the NameFieldValue is null, not set.
            if (m_ceinfoLicenseKey.NameFieldValue == null)
            {
                m_ceinfoLicenseKey.NameFieldValue = "wp_integration";
            }

            m_strFeatureCode = strFeatureCode;

            IOrganizationServiceFactory ofac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            m_idOrg = ctxt.OrganizationId;
            m_strUniqueOrgName = ctxt.OrganizationName;
            m_svc = ofac.CreateOrganizationService(null);
            LicenseKeyCaller = caller;
        }

        /// <summary>
        /// Gets the status using organization-level information passed in, bypassing the need to get this information from an IServiceProvider wrapped in a plugin.
        /// </summary>
        protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
        {
            // Set state variables
            m_ceinfoLicenseKey = ceinfoLicenseKey;
            m_strFeatureCode = strFeatureCode;
            m_idOrg = idOrg;
            m_strUniqueOrgName = strUniqueOrgName;
            m_svc = svc;
            LicenseKeyCaller = null;
        }

        protected void GetStatus()
        {
            bool bLockTaken = false;

            try
            {
                Monitor.TryEnter(s_objDetermineStatusLock, ref bLockTaken);
                if (bLockTaken)
                {
                    // If we were able to grab the lock, then nobody else is going through this process for some reason.
                    // Go ahead and raise the CPU with the validation code, then assign it to the last result for future callers.
                    DetermineStatus();
                    s_lksLastResult = this;
                    return;
                }
                else
                {
                    // The key is being checked by someone else, so we block here.
                    Monitor.Enter(s_objDetermineStatusLock, ref bLockTaken);

                    // If we could then grab the lock, another caller snuck in front. Hopefully, we will have a value.
                    // Just return it. If it doesn't appear, because of a crash on the other caller, just try again.
                    if(bLockTaken)
                    {
                        if (s_lksLastResult != null)
                        {
                            m_bSuccess = s_lksLastResult.Success;
                            m_strStatus = s_lksLastResult.Status;
                            m_strErrorMessage = s_lksLastResult.ErrorMessage;
                        }
                        else
                        {
                            DetermineStatus();
                            s_lksLastResult = this;
                        }
                    }
                    else
                    {
                        m_bSuccess = false;
                        m_strErrorMessage = "Timeout exception checking the registration status of the organization. Please contact lorvabex.";
                    }
                }
            }
            finally
            {
                if (bLockTaken)
                {
                    Monitor.Exit(s_objDetermineStatusLock);
                }
            }
        }

        protected void DetermineStatus()
        {
            // First, check if we are in the middle of a recent 'registered' status, registered.
            // If so, we read the last result from memory
            if (HadRecentPositiveResult())
            {
                m_bSuccess = true;
                m_strStatus = REGISTERED;
                return;
            }

            // Make sure we have the most recent license key. 
            CheckLicenseKey(null);

            // Kick out early if registered.
            if (Status == REGISTERED)
            {
                SetLastPositiveResult();
                return;
            }

            // If here, call the cloud openly to update the license key if it has changed
            string strUpdatedLicenseKey = UpdateLicenseKeyFromCloud();

            if (strUpdatedLicenseKey != null && strUpdatedLicenseKey != m_strLicenseKey)
            {
                CheckLicenseKey(strUpdatedLicenseKey);
            }

            // Do validation
            if (m_strStatus == REGISTERED)
            {
                SetLastPositiveResult();
            }
        }

        /// <summary>
        /// Checks the current license key and determines status.
        /// If strLicenseKey is set to null, then we use the current license key.
        /// </summary>
        protected void CheckLicenseKey(string strLicenseKey)
        {
            try
            {
                // If we are given a license key, then this was from the caller-- we may want to save it in future calls.
                if (strLicenseKey != null)
                {
                    m_strLicenseKey = strLicenseKey;
                }
                else
                {
                    // Read License key for given org
                    QueryExpression query = new QueryExpression(m_ceinfoLicenseKey.EntityName);
                    query.ColumnSet = new ColumnSet(new string[] { m_ceinfoLicenseKey.ValueField });
                    query.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, m_ceinfoLicenseKey.NameFieldValue));
                    query.AddOrder("createdon", OrderType.Descending);

                    EntityCollection ecLicenseKey = m_svc.RetrieveMultiple(query);

                    if (ecLicenseKey.Entities.Count == 0 || !ecLicenseKey.Entities[0].Contains(m_ceinfoLicenseKey.ValueField))
                    {
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;     // Admittedly, a funny place to return, but this is an unusual situation where we want to go back to the caller
                    }
                    m_strLicenseKey = ecLicenseKey.Entities[0].GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField);

                    if (m_strLicenseKey == null)
                    {
                        m_bSuccess = true;
                        m_strStatus = NOTREGISTERED;
                        return;     // Admittedly, a funny place to return, but this is an unusual situation where we want to go back to the caller
                    }

                    // Delete duplicate license keys.
                    int i = 1;
                    while (i < ecLicenseKey.Entities.Count)    // Saving that first one.
                    {
                        try
                        {
                            m_svc.Delete(m_ceinfoLicenseKey.EntityName, ecLicenseKey.Entities[i].Id);
                        }
                        catch (Exception)
                        {

                        }
                        ++i;
                    }
                }

                // Now validate the key.
                DateTime dtLicenseExpiration = ValidateKeyGetExpirationDateBouncyCastle();

                // Now validate the organization, feature code, and expiration date.
                m_bSuccess = true;
                m_strStatus = dtLicenseExpiration.CompareTo(DateTime.UtcNow) >= 0 ? REGISTERED : EXPIRED;
            }
            catch(Exception ex)
            {
                m_bSuccess = false;
                m_strErrorMessage = ex.Message;
                m_strStatus = null;
            }
        }

        protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
        {
            return ValidateKeyGetExpirationDateBouncyCastle(m_strLicenseKey, m_idOrg, m_strUniqueOrgName, m_strFeatureCode);
        }

        protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg,
            string strUniqueOrgName, string strFeatureCode)
        {
            // Parse out the expiration date and signature for the license
            LicenseKey objKey = new LicenseKey(strLicenseKey);
            // The info block contains the information we feed into the hash function
            LicenseInfo objInfo = new LicenseInfo
            {
                OrgId = idOrg,
                OrgUniqueName = strUniqueOrgName,
                FeatureCode = strFeatureCode,
                ExpirationDate = objKey.ExpirationDate
            };
                

            byte[] abytInfo = objInfo.ToByteArray();

            // Create the info hash
            Sha512Digest digest = new Sha512Digest();
            digest.BlockUpdate(abytInfo, 0, abytInfo.Length);
            byte[] rv = new byte[digest.GetDigestSize()];
            int rvSize = digest.DoFinal(rv, 0);

            // Decrypt using the license signature and public key.
            Pkcs1Encoding PKCS1 = new Pkcs1Encoding(new RsaEngine());
            PKCS1.Init(false, s_keyParams);
            byte[] verification = PKCS1.ProcessBlock(objKey.Signature, 0, objKey.Signature.Length);
            if (!DigestsAreEqual(rv, verification))
            {
                throw new Exception("Key does not match expected values - digests are not equal.");
            }

            return objKey.ExpirationDate;
        }

        protected static bool DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
        {
            int iDifference = abytDigest.Length - abytDecryptedSignature.Length;
            for (int i = 0; i < abytDigest.Length; ++i)
            {
                if (i < iDifference)
                {
                    if (abytDigest[i] != 0x00)
                        return false;
                }
                else
                {
                    if (abytDigest[i] != abytDecryptedSignature[i - iDifference])
                        return false;
                }
            }
            return true;
        }

        private IGetLicenseKeyFromCloud m_licenseKeyCaller;
        public IGetLicenseKeyFromCloud LicenseKeyCaller
        {
            get
            {
                return m_licenseKeyCaller;
            }
            set
            {
                m_licenseKeyCaller = value;
            }
        }

        protected string UpdateLicenseKeyFromCloud()
        {
            // If we have a caller, use it-- we are setting up PowerSocial.
            // If no caller, we read the key from the POnline registration row.
            if (LicenseKeyCaller !=  null)
            {
                string strKey = LicenseKeyCaller.CloudCallGetLicenseKey();
                LicenseKeyCaller.SaveLicenseKey(strKey);
                return strKey;
            }
            return UpdateKeyFromDrariVan();
        }

        /// <summary>
        /// Reads the refreshed license key from the org-level registration row.
        /// </summary>
        protected string UpdateKeyFromDrariVan()
        {
            // Get the org-level registration row.
            QueryExpression query = new QueryExpression(m_ceinfoLicenseKey.EntityName);
            query.ColumnSet = new ColumnSet(new string[] { m_ceinfoLicenseKey.ValueField });
            query.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, "wp_onlineregistration"));
            query.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.ValueField, ConditionOperator.Equal, "REGISTRATION_VALUE"));

            EntityCollection ecLicenseKey = m_svc.RetrieveMultiple(query);

            if (ecLicenseKey.Entities.Count != 1)
            {
                throw new Exception("Expected exactly one org-level register row. Found " + ecLicenseKey.Entities.Count + " rows" );
            }

            Entity eRegister = ecLicenseKey.Entities[0];

            if (!eRegister.Contains(m_ceinfoLicenseKey.ValueField))
            {
                throw new Exception("The POnline registration response did not have a value. Please contact TelriNia support.");
            }

            UpdateKeyResponse ukr = UpdateKeyResponse.DeserializeJSON(eRegister.GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField));

            if (!ukr.Success)
            {
                throw new Exception("TelriNia error returned when registering organization: " + ukr.ErrorMessage);
            }
            
            return ukr.LicenseKey;
        }

        protected static bool HadRecentPositiveResult()
        {
            TimeSpan tsTimeSinceLastPositive;
            lock (s_objLockLastPosResult)
            {
                tsTimeSinceLastPositive = DateTime.Now.Subtract(s_dtLastPositiveResult);
            }
            return tsTimeSinceLastPositive < s_tsTrustLastPositiveResult;
        }

        protected static void SetLastPositiveResult()
        {
            lock(s_objLockLastPosResult)
            {
                s_dtLastPositiveResult = DateTime.Now;
            }
        }

        #endregion
    }
}
