/*
 * Gathers details about the organization, the calling user and a feature, and exposes them as
 * data-contract properties whose setters do nothing. Execute fills the private fields in a fixed
 * order. First come the organization values from the current-organization and resource requests,
 * then the user's name and email, then feature settings from the constructor's dictionary plus a
 * version looked up through a system-level service. Each helper traces its progress, rethrows on
 * failure and writes its results straight into the fields through out parameters. Execute turns
 * any caught failure into Success false with the exception text, and returns the ToJSONString
 * result in both outcomes.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;

namespace TelriNia.Xrm.PowerPack.Registration
{
    //This goes in TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
    [DataContract]
    public class SupportFormExtension : DrariVan
    {
        /// <summary>
        /// Set only in Execute's catch block, to the full exception text including its stack trace;
        /// stays null on success.
        /// </summary>
        private string _errorMessage;
        private Guid _orgId;
        private string _orgName;
        private string _orgVersion;
        private Guid _userId;
        private string _userFirstName;
        private string _userLastName;
        private string _userEmailAddress;
        private string _featureCode;
        private string _powerPackName;
        private string _powerPackVersion;
        private int _userCount;
        private string _supportPageUrl;
        private string _featurePortalUrl;
        /// <summary>
        /// Assigned once by the constructor and never null afterwards. GetFeatureInfo reads the
        /// feature code, pack name, page name and portal URL from it.
        /// </summary>
        private readonly Dictionary<string, string> _extensionParams;
        /// <summary>
        /// Starts false and becomes true only after all three lookups in Execute finish without
        /// throwing.
        /// </summary>
        private bool _success = false;


        /// <summary>
        /// A null dictionary is rejected here, so GetFeatureInfo can call TryGetValue without a
        /// null check. The caller's dictionary is kept by reference, not copied.
        /// </summary>
        public SupportFormExtension(Dictionary<string, string> extensionParams)
        {
            if (extensionParams != null)
            {
                _extensionParams = extensionParams;
            }
            else
            {
                throw new InvalidPluginExecutionException("Critical Error: Invalid extension params provided.");
            }
        }

        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { } //Needed for JSON serializer
        }
        [DataMember]
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { } //Needed for JSON serializer
        }
        /// <summary>
        /// Like Success and ErrorMessage, every property below returns its backing field and
        /// discards any assigned value, so only Execute and its helpers can change what gets
        /// serialized.
        /// </summary>
        [DataMember]
        public Guid OrgId
        {
            get { return _orgId; }
            set { }
        }
        [DataMember]
        public string OrgName
        {
            get { return _orgName; }
            set { }
        }
        [DataMember]
        public string OrgVersion
        {
            get { return _orgVersion; }
            set { }
        }
        [DataMember]
        public Guid UserId
        {
            get { return _userId; }
            set { }
        }
        [DataMember]
        public string UserFirstName
        {
            get { return _userFirstName; }
            set { }
        }
        [DataMember]
        public string UserLastName
        {
            get { return _userLastName; }
            set { }
        }
        [DataMember]
        public string UserEmailAddress
        {
            get { return _userEmailAddress; }
            set { }
        }
        [DataMember]
        public string FeatureCode
        {
            get { return _featureCode; }
            set { }
        }
        [DataMember]
        public string PowerPackName
        {
            get { return _powerPackName; }
            set { }
        }
        [DataMember]
        public string PowerPackVersion
        {
            get { return _powerPackVersion; }
            set { }
        }
        [DataMember]
        public int UserCount
        {
            get { return _userCount; }
            set { }
        }
        [DataMember]
        public string SupportPageUrl
        {
            get { return _supportPageUrl; }
            set { }
        }
        [DataMember]
        public string FeaturePortalUrl
        {
            get { return _featurePortalUrl; }
            set { }
        }


        /// <summary>
        /// strParams is not read. svc serves the organization and user lookups, while the service
        /// built from the factory serves only the PowerPack version query.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            ITracingService tracingSvc = (ITracingService)pvdr.GetService(typeof(ITracingService));
            IPluginExecutionContext exeCtx = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // Passing null as the user id makes the factory create a service that runs as the
            // system user.
            IOrganizationService svcAdmin = factory.CreateOrganizationService(null);

            tracingSvc.Trace("------------------" + DateTime.Now.ToString());
            tracingSvc.Trace(String.Format("Correlation ID: {0}, Operation ID: {1}", exeCtx.CorrelationId, exeCtx.OperationId));

            try
            {
                tracingSvc.Trace("Retreving orgId");
                // The organization id comes from the execution context, not from the organization
                // request made in GetOrgValues.
                _orgId = exeCtx.OrganizationId;

                tracingSvc.Trace(String.Format("CRM orgName: {0}", OrgId));
                // The out arguments alias the fields. A value assigned before a later statement
                // throws stays in its field and is still serialized alongside Success false.
                GetOrgValues(exeCtx, svc, tracingSvc, out _orgName, out _orgVersion, out _userCount);
                tracingSvc.Trace(String.Format("CRM orgName: {0}", OrgName ?? "Null"));
                tracingSvc.Trace(String.Format("CRM org Ver: {0}", OrgVersion ?? "Null"));
                tracingSvc.Trace(String.Format("CRM User Count: {0}", UserCount));

                tracingSvc.Trace("Retreving user id");
                _userId = exeCtx.UserId;

                tracingSvc.Trace(String.Format("CRM userId: {0}", UserId));
                // The user id from the context selects the record whose first name, last name and
                // internal email are read.
                GetUserInfo(UserId, svc, tracingSvc, out _userFirstName, out _userLastName, out _userEmailAddress);
                tracingSvc.Trace(String.Format("CRM First Name: {0}", UserFirstName ?? "Null"));
                tracingSvc.Trace(String.Format("CRM Last Name: {0}", UserLastName ?? "Null"));
                tracingSvc.Trace(String.Format("CRM Email: {0}", UserEmailAddress ?? "Null"));

                tracingSvc.Trace("Retreving extension params");
                // Uses svcAdmin, so the version query does not depend on the calling user's
                // access.
                GetFeatureInfo(_extensionParams, svcAdmin, tracingSvc, out _featureCode, out _powerPackName, out _powerPackVersion, out _supportPageUrl, out _featurePortalUrl);
                tracingSvc.Trace(String.Format("CRM Feature Code: {0}", FeatureCode ?? "Null"));
                tracingSvc.Trace(String.Format("CRM PowerPackName: {0}", PowerPackName ?? "Null"));
                tracingSvc.Trace(String.Format("CRM PowerPackVersion: {0}", PowerPackVersion ?? "Null"));
                tracingSvc.Trace(String.Format("CRM SupportPageId: {0}", SupportPageUrl ?? "Null"));

                // Reached only if no helper threw. A missing version or blank feature code does
                // not prevent success.
                _success = true;
                tracingSvc.Trace(String.Format("success: {0}", Success));
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. The caller learns of the failure only through
                // Success and ErrorMessage in the returned string.
                tracingSvc.Trace(String.Format("ERROR: {0}", ex.ToString()));
                _success = false;
                _errorMessage = ex.ToString();
            }
            finally
            {
                tracingSvc.Trace("------------------" + DateTime.Now.ToString());
            }

            // Runs after both the success path and the catch path. Exceptions thrown before the
            // try block, such as from GetService or the factory, skip it.
            return ToJSONString();
        }


        /// <summary>
        /// Sends RetrieveCurrentOrganization and RetrieveOrganizationResources through the given
        /// service before any out value is assigned, so a failure in either request leaves all
        /// three outputs unset.
        /// </summary>
        private void GetOrgValues(IPluginExecutionContext ctx, IOrganizationService svc, ITracingService tracingSvc, out string orgName, out string orgVersion, out int userCount)
        {
            try
            {
                tracingSvc.Trace(String.Format("Loading org values..."));
                RetrieveCurrentOrganizationResponse orgInfo = (RetrieveCurrentOrganizationResponse)svc.Execute(new RetrieveCurrentOrganizationRequest());
                tracingSvc.Trace(String.Format("Got org resources..."));
                RetrieveOrganizationResourcesResponse orgRes = (RetrieveOrganizationResourcesResponse)svc.Execute(new RetrieveOrganizationResourcesRequest());

                tracingSvc.Trace(String.Format("Got org name..."));
                // Prefers the context's OrganizationName and falls back to the detail's UniqueName
                // only when the context value is null.
                orgName = ctx.OrganizationName ?? orgInfo.Detail.UniqueName ?? null;

                tracingSvc.Trace(String.Format("Got org Ver..."));
                orgVersion = orgInfo.Detail.OrganizationVersion ?? null;

                tracingSvc.Trace(String.Format("Got user count..."));
                // Reads the same resource property that UserCount.GetCount returns.
                userCount = orgRes.OrganizationResources.CurrentNumberOfActiveUsers;

            }
            catch (Exception ex)
            {
                tracingSvc.Trace(String.Format("Error retrieving org values: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// Requires four keys in the dictionary. Because || short-circuits, lookups stop at the
        /// first missing key and SupportForm's argument message is thrown. The version is then read
        /// from the first record matching the pack name.
        /// </summary>
        private void GetFeatureInfo(Dictionary<string, string> pluginParams, IOrganizationService svc, ITracingService tracingSvc, out string featureCode, out string powerPackName, out string powerPackVersion, out string powerwebformUrlName, out string featurePortalUrl)
        {
            // Assigned up front because the version is set later only when a matching record with
            // that attribute exists; without a match it stays null.
            powerPackVersion = null;

            try
            {
                tracingSvc.Trace(String.Format("Loading feature values..."));
                
                if (!pluginParams.TryGetValue(ConfigurationPropertyKeys.FeatureCode, out featureCode)
                    || !pluginParams.TryGetValue(ConfigurationPropertyKeys.PowerPackName, out powerPackName)
                    || !pluginParams.TryGetValue(SupportForm.PowerWebFormPageNameParam, out powerwebformUrlName)
                    || !pluginParams.TryGetValue(ConfigurationPropertyKeys.FeaturePortalUrl, out featurePortalUrl)
                    )
                {
                    throw new ArgumentException(SupportForm.PowerWebFormStepArgumentException);
                }

                // A key can be present with an empty value. For example, a pack name of "  "
                // passes TryGetValue but is rejected here. The other three values are not checked
                // for blanks.
                if (String.IsNullOrWhiteSpace(powerPackName))
                {
                    throw new ArgumentException(String.Format("Power Pack Name not found: {0}", powerPackName ?? "Null"));
                }

                tracingSvc.Trace(String.Format("Looking for version..."));
                // Asks the entity named by PowerPack's constant for a single attribute, filtered
                // by an equality condition on powerPackName.
                var queryPP = new QueryExpression(PowerPack.CEstr511f9f00dfd211f0f8149000c0035749)
                {
                    ColumnSet = new ColumnSet(PowerPack.Fieldstr351a16b823c5d129f4893b4498fe7e58)
                };
                queryPP.Criteria.AddCondition(PowerPack.Fieldstr1908af1198ac2e87a3a69148b31b4a38, ConditionOperator.Equal, powerPackName);
                var ppResult = svc.RetrieveMultiple(queryPP);

                // Takes the first row with no sort order, so with duplicate names the record that
                // supplies the version is not fixed.
                var entVersion = ppResult.Entities.FirstOrDefault();
                // A record lacking the version attribute is treated like no record, and the
                // version stays null.
                if (entVersion != null && entVersion.Contains(PowerPack.Fieldstr351a16b823c5d129f4893b4498fe7e58))
                {
                    powerPackVersion = entVersion.GetAttributeValue<string>(PowerPack.Fieldstr351a16b823c5d129f4893b4498fe7e58);
                }

            }
            catch (Exception ex)
            {
                tracingSvc.Trace(String.Format("Error retrieving feature values: {0}", ex.ToString()));
                throw;
            }
        }

        private void GetUserInfo(Guid userId, IOrganizationService svc, ITracingService tracingSvc, out string userFirstName, out string userLastName, out string userEmailAddress)
        {
            try
            {
                tracingSvc.Trace(String.Format("Loading user values..."));
                // Retrieves only the three attributes needed. GetAttributeValue<string> returns
                // null for any of them that is absent, and Execute traces that as "Null".
                var user = svc.Retrieve(CSRegardingObject.ENTITY_NAME, userId, new ColumnSet(CSRegardingObject.Schema.Attributes.firstname, CSRegardingObject.Schema.Attributes.lastname, CSRegardingObject.Schema.Attributes.internalemailaddress));

                tracingSvc.Trace(String.Format("Got user props..."));
                userFirstName = user.GetAttributeValue<string>(CSRegardingObject.Schema.Attributes.firstname);
                userLastName = user.GetAttributeValue<string>(CSRegardingObject.Schema.Attributes.lastname);
                userEmailAddress = user.GetAttributeValue<string>(CSRegardingObject.Schema.Attributes.internalemailaddress);

            }
            catch (Exception ex)
            {
                tracingSvc.Trace(String.Format("Error retrieving user values: {0}", ex.ToString()));
                // Rethrowing keeps the original stack trace, and Execute's catch records it in
                // ErrorMessage.
                throw;
            }
        }

    }
}
