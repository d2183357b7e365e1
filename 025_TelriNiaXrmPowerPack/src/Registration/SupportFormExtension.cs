/*
 * Gathers organization, user and feature details during a plugin execution and returns them as
 * JSON through ToJSONString. Execute takes the tracer, execution context and a system-level
 * organization service from the service provider. It then fills the private fields in a fixed
 * order: organization details and user details come through the caller's service, and feature
 * details come through the system service using the dictionary given to the constructor. Any
 * exception is caught and stored in the success flag and error message, so Execute always returns
 * JSON rather than failing the call.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Collects organization, user and feature details for the support form
    /// </summary>
    [DataContract]
    public class SupportFormExtension : DrariVan
    {
        /// <summary>
        /// Backing fields are written only by Execute, and most of them directly through out
        /// arguments. Because of that, a step that throws partway can leave earlier fields of that
        /// step already filled in the returned JSON.
        /// </summary>
        private bool mSuccess;
        private string mErrorMessage;
        private Guid mOrgId;
        private string mOrgName;
        private string mInternalUrl;
        private string mOrgVersion;
        private Guid mUserId;
        private string mUserFirstName;
        private string mUserLastName;
        private string mUserEmailAddress;
        private string mFeatureCode;
        private string mPowerPackName;
        private string mPowerPackVersion;
        private int mUserCount;
        private string mSupportPageUrl;
        private string mFeaturePortalUrl;
        /// <summary>
        /// Held by reference from the constructor and never null. GetFeatureDetails needs the keys
        /// FeatureCode, PowerPackName, PowerPackVersion and FeaturePortalUrl, and throws if any one
        /// is absent.
        /// </summary>
        private readonly Dictionary<string, string> mExtParams;

        /// <summary>
        /// Initializes a new instance of the <see cref="SupportFormExtension"/> class.
        /// </summary>
        public SupportFormExtension(Dictionary<string, string> extensionParams)
        {
            // Only null is rejected here; an empty dictionary is accepted and fails later inside
            // Execute, where the error is recorded instead of thrown.
            if (extensionParams == null)
            {
                throw new InvalidPluginExecutionException(EntityNames.ObjectMissingOrEmpty);
            }
            // No copy is made, so changes the caller makes to the dictionary before Execute runs
            // are seen by GetFeatureDetails.
            mExtParams = extensionParams;
        }

        /// <summary>
        /// Success
        /// </summary>
        [DataMember]
        public bool Success { get { return mSuccess; } set { } }

        /// <summary>
        /// Error Mesage
        /// </summary>
        [DataMember]
        public string ErrorMessage { get { return mErrorMessage; } set { } }

        /// <summary>
        /// Organization Id
        /// </summary>
        [DataMember]
        public Guid OrgId { get { return mOrgId; } set { } }

        /// <summary>
        /// Organization Name
        /// </summary>
        [DataMember]
        public string OrgName { get { return mOrgName; } set { } }

        /// <summary>
        /// Organization Internal Url
        /// </summary>
        [DataMember]
        public string InternalUrl { get { return mInternalUrl; } set { } }

        /// <summary>
        /// Organization Version
        /// </summary>
        [DataMember]
        public string OrgVersion { get { return mOrgVersion; } set { } }

        /// <summary>
        /// The current user Id
        /// </summary>
        [DataMember]
        public Guid UserId { get { return mUserId; } set { } }

        /// <summary>
        /// The current user first name
        /// </summary>
        [DataMember]
        public string UserFirstName { get { return mUserFirstName; } set { } }

        /// <summary>
        /// The current user last name
        /// </summary>
        [DataMember]
        public string UserLastName { get { return mUserLastName; } set { } }

        /// <summary>
        /// The current user email address
        /// </summary>
        [DataMember]
        public string UserEmailAddress { get { return mUserEmailAddress; } set { } }

        /// <summary>
        /// The XrmLicense feature code
        /// </summary>
        [DataMember]
        public string FeatureCode { get { return mFeatureCode; } set { } }

        /// <summary>
        /// Feature name
        /// </summary>
        [DataMember]
        public string PowerPackName { get { return mPowerPackName; } set { } }

        /// <summary>
        /// Feature version
        /// </summary>
        [DataMember]
        public string PowerPackVersion { get { return mPowerPackVersion; } set { } }

        /// <summary>
        /// Number of users in the org
        /// </summary>
        [DataMember]
        public int UserCount { get { return mUserCount; } set { } }

        /// <summary>
        /// Url of the support page to redirect to
        /// </summary>
        [DataMember]
        public string SupportPageUrl { get { return mSupportPageUrl; } set { } }

        /// <summary>
        /// URL of the XRM Licensing Portal Site
        /// </summary>
        [DataMember]
        public string FeaturePortalUrl { get { return mFeaturePortalUrl; } set { } }

        /// <summary>
        /// Gathers the organization, user and feature details and returns them as JSON
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            var tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            var ctx = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            // Passing null to CreateOrganizationService yields a service running as the system
            // user. It is used only for the feature license query; the organization and user
            // lookups run through svc.
            var sys = ((IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null);

            // DateTime.Now is the local time of the server running the plugin; it pairs with the
            // finish time traced in the finally block.
            tracer.Trace(EntityNames.StartedAt + DateTime.Now); 
            tracer.Trace(string.Format(EntityNames.Params, ctx.CorrelationId, ctx.OperationId)); 

            try
            {
                tracer.Trace(EntityNames.ObjGetOrgDetails); 
                // Set before GetOrgDetails runs, so the organization id is reported even when that
                // call throws.
                mOrgId = ctx.OrganizationId;
                tracer.Trace(string.Format(EntityNames.OrgIdIs, OrgId));
                // The out arguments are the fields themselves, so values assigned before a failure
                // inside GetOrgDetails stay on this object.
                GetOrgDetails(ctx, svc, tracer, out mOrgName, out mOrgVersion, out mUserCount, out mInternalUrl);
                tracer.Trace(EntityNames.OrgNameIs + (OrgName ?? EntityNames.Empty));
                tracer.Trace(EntityNames.OrgVersionIs + (OrgVersion ?? EntityNames.Empty));
                tracer.Trace(string.Format(EntityNames.UserCountIs, this.UserCount));

                tracer.Trace(EntityNames.GetUserDetails); 
                // The user id comes from the execution context, meaning the user under whose
                // identity the plugin runs.
                mUserId = ctx.UserId;
                tracer.Trace(string.Format(EntityNames.CurrentUserIdIs, UserId));
                GetUserDetails(UserId, svc, tracer, out mUserFirstName, out mUserLastName, out mUserEmailAddress);
                tracer.Trace(EntityNames.UserFirstNameIs + (UserFirstName ?? EntityNames.Empty));
                tracer.Trace(EntityNames.UserLastNameIs + (UserLastName ?? EntityNames.Empty));
                tracer.Trace(EntityNames.EmailAddressIs + (UserEmailAddress ?? EntityNames.Empty));

                tracer.Trace(EntityNames.GetFeatureDetails);
                // Uses sys rather than svc, so the feature lookup does not depend on the calling
                // user's privileges.
                GetFeatureDetails(mExtParams, sys, tracer, out mFeatureCode, out mPowerPackName, out mPowerPackVersion, out mSupportPageUrl, out mFeaturePortalUrl);
                tracer.Trace(EntityNames.CodeIs + (FeatureCode ?? EntityNames.Empty));
                tracer.Trace(EntityNames.NameIs + (PowerPackName ?? EntityNames.Empty));
                tracer.Trace(EntityNames.VersionIs + (PowerPackVersion ?? EntityNames.Empty));
                tracer.Trace(EntityNames.SupportIs + (SupportPageUrl ?? EntityNames.Empty));
                
                // Reached only when all three lookups complete without throwing.
                mSuccess = true;
                tracer.Trace(string.Format(EntityNames.SuccessIs, this.Success));
            }
            catch (Exception ex)
            {
                // ex.ToString includes the exception type, message, stack trace and inner
                // exceptions.
                tracer.Trace(EntityNames.ErrorIs + ex.ToString());
                mSuccess = false;
                // The exception is not rethrown, so callers must read Success and ErrorMessage
                // from the JSON to detect a failure.
                mErrorMessage = ex.ToString();
            }
            finally
            {
                tracer.Trace(EntityNames.FinishedAt + DateTime.Now); 
            }
            // Runs after the finally block on both paths, serializing whatever fields were filled
            // before any failure.
            return ToJSONString();
        }
        /// <summary>
        /// The parameter named sys receives the caller's svc from Execute, not the system-level
        /// service.
        /// </summary>
        private void GetOrgDetails(IPluginExecutionContext ctx, IOrganizationService sys, ITracingService tracer, out string OrgName, out string OrgVersion, out int UserCount, out string InternalUrl)
        {
            try
            {
                tracer.Trace(EntityNames.ExecOrgRequest); 
                // The current organization's detail supplies the unique name, version and
                // endpoints used below.
                var response = (RetrieveCurrentOrganizationResponse)sys.Execute(new RetrieveCurrentOrganizationRequest());
                tracer.Trace(EntityNames.ExecOrgResp);
                // A separate request is needed because the active user count comes from
                // organization resources, not from the organization detail.
                var orgResponse = (RetrieveOrganizationResourcesResponse)sys.Execute(new RetrieveOrganizationResourcesRequest());
                tracer.Trace(EntityNames.ExecOrgResResp);
                // The context's organization name is preferred; the unique name from the response
                // is used only when that is null.
                OrgName = ctx.OrganizationName ?? response.Detail.UniqueName;
                tracer.Trace(EntityNames.OrgNameObj); 
                OrgVersion = response.Detail.OrganizationVersion;
                tracer.Trace(EntityNames.OrgVersionObj); 
                UserCount = orgResponse.OrganizationResources.CurrentNumberOfActiveUsers; 
                tracer.Trace(EntityNames.UserCountObj); 
                // Picks the web application endpoint from the organization's endpoint collection.
                InternalUrl = response.Detail.Endpoints[EndpointType.WebApplication]; 
            }
            catch (Exception ex)
            {
                tracer.Trace(EntityNames.ErrorGetOrgDet + ex.ToString()); 
                // A bare throw keeps the original stack trace for the trace written by Execute's
                // catch block.
                throw;
            }
        }
        private void GetFeatureDetails(Dictionary<string, string> extensionParams, IOrganizationService sys, ITracingService tracer, out string FeatureCode, out string PowerPackName, out string PowerPackVersion, out string SupportPageUrl, out string FeaturePortalUrl)
        {
            // Assigned first because it is the only out value that the success path may leave
            // unset, for example when no license record matches.
            SupportPageUrl = null;
            try
            {
                tracer.Trace(EntityNames.GetFeatures);
                // The && chain stops at the first missing key, and any missing key raises the same
                // ArgumentException. For example, a dictionary holding only FeatureCode sets
                // mFeatureCode and then throws.
                if (!(extensionParams.TryGetValue("FeatureCode", out FeatureCode)
                    && extensionParams.TryGetValue("PowerPackName", out PowerPackName)
                    && extensionParams.TryGetValue("PowerPackVersion", out PowerPackVersion)
                    && extensionParams.TryGetValue("FeaturePortalUrl", out FeaturePortalUrl)))
                {
                    throw new ArgumentException(EntityNames.ParamsNotPassed); 
                }

                // Only PowerPackName is checked for content; a present key with a null or blank
                // FeatureCode, version or portal URL passes through unchanged.
                if (string.IsNullOrWhiteSpace(PowerPackName)) 
                {
                    throw new ArgumentException(EntityNames.NoFeatureCodeSupplied + (PowerPackName ?? EntityNames.Empty)); 
                }

                tracer.Trace(EntityNames.ExecQuerySupportUrl);
                // Reads a single column, hntr_supporturl, from hntr_featurelicense records.
                QueryExpression request = new QueryExpression("hntr_featurelicense") { ColumnSet = new ColumnSet("hntr_supporturl") };
                // Exact equality on hntr_name, so the license record's name must match
                // PowerPackName as passed.
                request.Criteria.AddCondition("hntr_name", ConditionOperator.Equal, PowerPackName);
                // With no ordering set, if several records share the name, the first one returned
                // is used. If none match, SupportPageUrl stays null and Execute still reports
                // success.
                var obj = sys.RetrieveMultiple(request).Entities.FirstOrDefault(); 
                if (obj != null)
                {
                    // Retrieved entities omit attributes that have no value, so this check leaves
                    // SupportPageUrl null when the record has no URL.
                    if (obj.Contains("hntr_supporturl")) 
                    {
                        SupportPageUrl = obj.GetAttributeValue<string>("hntr_supporturl"); 
                    }
                }
            }
            catch (Exception ex)
            {
                tracer.Trace(EntityNames.ErrorGetFeature + ex.ToString()); 
                throw;
            }
        }
        private void GetUserDetails(Guid UserId, IOrganizationService sys, ITracingService tracer, out string FirstName, out string LastName, out string EmailAddress)
        {
            try
            {
                tracer.Trace(EntityNames.ObjGetUser); 
                // Asks only for the three columns read below. GetAttributeValue then yields null
                // for any of them that is empty on the user record.
                var user = sys.Retrieve("systemuser", UserId, new ColumnSet("firstname", "lastname", "internalemailaddress"));
                tracer.Trace(EntityNames.GotUser); 
                FirstName = user.GetAttributeValue<string>("firstname");
                LastName = user.GetAttributeValue<string>("lastname");
                EmailAddress = user.GetAttributeValue<string>("internalemailaddress");
            }
            catch (Exception ex)
            {
                // The error is traced here with its own prefix, then rethrown so Execute records
                // it in ErrorMessage.
                tracer.Trace(EntityNames.ErrorGetUser + ex.ToString());
                throw;
            }
        }
    }
}
