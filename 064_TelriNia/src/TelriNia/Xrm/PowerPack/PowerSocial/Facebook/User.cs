/*
 * Handles a plugin call that confirms registration, parses a "key=value&key=value" parameter
 * string and loads the OAuth token stored on a social profile record. The numeric request type
 * then selects a Graph call made through FacebookMethods, and the raw response text is returned.
 * Batch cases collect Request entries, serialize them with UtilFunctions.GetBatchJsonString and
 * send them by POST. The other cases issue a single GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Facebook
{
    public class User : DrariVan
    {
        /// <summary>
        /// The numbers sent in "frq" map to None 0, RetrieveFeed 1, RetrieveUserInfo 2,
        /// RetrieveFeedLoadMore 3 and RetrievePostLikes 10. Values 4 to 9 have no member and reach
        /// the final throw.
        /// </summary>
        protected enum RequestTypes
        {
            None,
            RetrieveFeed,
			RetrieveUserInfo,
			RetrieveFeedLoadMore,
			RetrievePostLikes = 10
        }


        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            LicenseKeyStatus license = UtilFunctions.GetLicenseStatus(context.OrganizationId, context.OrganizationName,
                svc);

            // Registration is checked before any parameter parsing, so an unconfirmed license
            // fails even when the input is valid.
            if (!license.CurrentRegistrationConfirmed)
            {
                throw new DrariVanException(license.StatusMessage);
            }

            if (string.IsNullOrWhiteSpace(strParams))
            {
                throw new DrariVanException("null string passed");
            }

            // For example, "frq=1&spi=abc" becomes {frq:1, spi:abc}. A pair without '=' throws
            // IndexOutOfRangeException at p[1], and a repeated key throws ArgumentException from
            // ToDictionary. For "a=b=c" only "b" is kept as the value. No URL decoding is done.
            Dictionary<string, string> lstParams = strParams.Split(new string[] { "&" }, StringSplitOptions.None).Select(s => s.Split('=')).ToDictionary(p => p[0], p => p[1]);

            Guid userId = context.UserId;

            // When "frq" is absent the type stays 0, which is None and ends in the invalid-type
            // exception.
            int intRequestType = 0;
            string strSocialProfileId = string.Empty;
            if (lstParams.ContainsKey("frq"))
            {
                // Non-numeric text throws FormatException. Numbers with no enum member cast
                // without error and fall through the switch.
                intRequestType = Convert.ToInt32(lstParams["frq"]);
            }

            if (!lstParams.ContainsKey("spi") || string.IsNullOrWhiteSpace(lstParams["spi"]))
            {
                throw new DrariVanException("Social Profile ID not provided!");
            }
            
            Guid socialProfileId;
            // TryParse accepts the usual Guid forms, hyphenated or in braces.
            if (!Guid.TryParse(lstParams["spi"], out socialProfileId))
            {
                throw new DrariVanException("Social Profile ID passed is not a valid guid value.");
            }

            // Only po_token is fetched. Retrieve throws if no po_socialprofile record has this id.
            Entity entSocialProfile = svc.Retrieve("po_socialprofile", socialProfileId, new ColumnSet("po_token"));

            #region check for valid facebook access token

            string strOAuthToken = entSocialProfile.GetAttributeValue<string>("po_token");

            if (string.IsNullOrWhiteSpace(strOAuthToken))
            {
                throw new DrariVanException("A valid facebook oauth token was not found for this user.  Please grant access to this application.");
            }

            #endregion

            string strJsonRequest = string.Empty;
			// The list starts empty for every call, and each batch case fills it in its own order.
			List<Request> batchRequests = new List<Request>();
            switch ((RequestTypes)intRequestType)
            {
                case RequestTypes.RetrieveFeed:

                    // EscapeDataString percent-encodes ?, =, {, } and commas, so "?" becomes %3F
                    // inside the batch entry.
                    batchRequests.Add(new Request() { method = "GET", relative_url = Uri.EscapeDataString("me?fields=feed.limit(25){link,to,from,message,story,comments{message,from,like_count,comment_count,created_time},type,object_id,picture,link,source,icon,created_time,likes}") });

                    batchRequests.Add(new Request() { method = "GET", relative_url = Uri.EscapeDataString(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(11425)) });

                    batchRequests.Add(new Request() { method = "GET", relative_url = "me?fields=id,first_name,middle_name,last_name,name,picture"});

                    // Graph batch replies come back in request order, so the caller reads each
                    // result by its position in this list.
                    strJsonRequest = UtilFunctions.GetBatchJsonString(batchRequests);

                    // The token is appended after this path by GetFacebookDataResponse. lstParams
                    // is passed along so its keys can add a paging fragment.
                    return FacebookMethods.GetFacebookDataResponse("requests=" + strJsonRequest + "&access_token=", strOAuthToken, lstParams, "POST");

                case RequestTypes.RetrieveFeedLoadMore:
                    string strUrl = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14964);

                    return FacebookMethods.GetFacebookDataResponse(strUrl, strOAuthToken, lstParams, "GET");

                case RequestTypes.RetrievePostLikes:
                    // A missing "plr" key throws KeyNotFoundException. For plr=123_456 the URL
                    // becomes .../v2.0/123_456/likes?limit=50, used as a complete URL in place of
                    // a path.
                    string likesUrl = "https://graph.facebook.com/v2.0/" + lstParams["plr"] + "/likes?limit=50";

                    return FacebookMethods.GetFacebookDataResponse(likesUrl, strOAuthToken, lstParams, "GET");

                case RequestTypes.RetrieveUserInfo:

                    // This case sends a four-entry batch, with the results read by position as in
                    // RetrieveFeed.
                    batchRequests.Add(new Request() { method = "GET", relative_url = "me?fields=permissions" });

                    batchRequests.Add(new Request() { method = "GET", relative_url = "me?fields=picture.type(large){url}" });

                    batchRequests.Add(new Request() { method = "GET", relative_url = Uri.EscapeDataString(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(11425)) });

                    batchRequests.Add(new Request() { method = "GET", relative_url = "me?fields=id,first_name,middle_name,last_name,name,picture"});

                    strJsonRequest = UtilFunctions.GetBatchJsonString(batchRequests);

                    return FacebookMethods.GetFacebookDataResponse("requests=" + strJsonRequest + "&access_token=", strOAuthToken, lstParams, "POST");
            }


            // Reached for None and for any number with no case.
            throw new DrariVanException("Invalid request type detected");
        }

    }

    /// <summary>
    /// Only members marked DataMember are serialized. With no Name given, the lowercase property
    /// names method and relative_url are the serialized names.
    /// </summary>
    [DataContract]
    public class Request
    {
        private string _method;
        private string _relative_url;

        [DataMember]
        public string method
        {
            get
            {
                return _method;
            }
            set
            {
                this._method = value;
            }
        }
        [DataMember]
        public string relative_url
        {
            get
            {
                return _relative_url;
            }
            set
            {
                this._relative_url = value;
            }
        }
    }
}
