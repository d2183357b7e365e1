/*
 * Serves a plugin request for the feed of the token's owner ("me"). It runs a license check,
 * parses the parameter string and reads the access token from the pa_sociallistenconfiguration
 * record named by RefPostId. It then switches on RequestTypes. Read requests become either a JSON
 * batch of relative URLs or a single relative URL, which is passed to
 * UtilFunctions.PerformSharepointSync. Like and comment requests go to other UtilFunctions
 * helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Facebook
{
    public class NewsFeed : DrariVan
    {
        /// <summary>
        /// Values are not in declaration order; the switch compares the raw integer from the
        /// request, so RetrieveFeedLoadMore is 5. None and RetrieveNewUpdates have no case and
        /// reach the default throw.
        /// </summary>
        protected enum RequestTypes
        {
            None = 0,
            RetrieveFeed = 1,
            RetrieveFeedLoadMore = 5,
            LikeUnlike = 2,
            PostComment = 3,
            RetrieveNewUpdates = 4,
            RetrievePostLikes = 10
        }
        /// <summary>
        /// Integer codes handed unchanged to the UtilFunctions like and comment helpers.
        /// </summary>
        protected enum SocialPostType
        {
            FacebookPostLike = 363980012,
            FacebookPostComment = 363980013
        }
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // The context supplies the organization id and name for the license lookup and the
            // UserId passed to the like and comment helpers.
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var licenseStatus = UtilFunctions.GetLicenseStatus(context.OrganizationId, context.OrganizationName, svc);
            // The license check runs before the parameters are looked at, so an unlicensed
            // organization gets the status message even for malformed input.
            if (!licenseStatus.CurrentRegistrationConfirmed)
            {
                throw new DrariVanException(licenseStatus.StatusMessage);
            }
            if (string.IsNullOrWhiteSpace(strParams))
            {
                throw new DrariVanException("RequestParam property data missing!!!");
            }

            // Parameters arrive as "key=value" pairs joined by "|^|". A pair without "=" throws
            // when c[1] is read, and a repeated key makes ToDictionary throw. Each pair is split
            // on its first "=" only, so a value may itself contain "=".
            var config = (from param in strParams.Split(new[] { "|^|" }, StringSplitOptions.None) 
                          select param.Split(new[] { '=' }, 2)).ToDictionary(c => c[0], c => c[1]);
            var userid = context.UserId;

            // Stays 0 when the key is absent, which lands in the default branch and throws. A
            // non-numeric value makes Convert.ToInt32 throw; "RequestTypes=2" selects LikeUnlike.
            var requestTypes = 0;
            var newslastupdatetime = string.Empty;
            if (config.ContainsKey("RequestTypes"))
            {
                requestTypes = Convert.ToInt32(config["RequestTypes"]);
            }
            if (!config.ContainsKey("RefPostId") || string.IsNullOrWhiteSpace(config["RefPostId"]))
            {
                throw new DrariVanException("Invalid social post config id!");
            }
            Guid socialpostconfigid;
            if (!Guid.TryParse(config["RefPostId"],out socialpostconfigid))
            {
                throw new DrariVanException("Invalid social post config id GUID!");
            }
            var postConfigEntity = svc.Retrieve("pa_sociallistenconfiguration", socialpostconfigid, new ColumnSet("pa_accesstoken"));
            var accessToken = postConfigEntity.GetAttributeValue<string>("pa_accesstoken");
            // This check applies to every request type, including like and comment, which then
            // ignore the token.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new DrariVanException("AccessToken is missing in the social post config");
            }
            var batchParam = string.Empty;
            // Collects Request entries that GetBatchJsonString serializes into a single batch
            // payload.
            var batchrequests = new List<Request>();

            switch (requestTypes)
            {
                case (int)RequestTypes.RetrieveFeed:
                    // EscapeDataString also encodes "/", "?", "=" and "&", so
                    // "me/feed?limit=1&fields=id" is sent as
                    // "me%2Ffeed%3Flimit%3D1%26fields%3Did"; the groups URL below is left
                    // unescaped.
                    batchrequests.Add(new Request { method = "GET", relative_url = Uri.EscapeDataString(string.Format("me/feed?limit={0}&fields=id", 1)) });
                    batchrequests.Add(new Request { method = "GET", relative_url = Uri.EscapeDataString(string.Format("me/inbox?limit={0}&fields=id", 1)) });
                    batchrequests.Add(new Request { method = "GET", relative_url = string.Format("me/groups?admin_only=true&limit=200&fields=id,name") });
                    batchParam = UtilFunctions.GetBatchJsonString(batchrequests);
                    // The batch JSON is wrapped as "batch=..." inside literal double quotes and
                    // sent with method "post", while the other read cases pass a bare relative URL
                    // with "GET". The whole config dictionary travels along in both cases.
                    return UtilFunctions.PerformSharepointSync("\"batch=" + batchParam+"\"", accessToken, config, "post");
                case (int)RequestTypes.RetrieveFeedLoadMore:
                    // Asks for a single feed item carrying only its id, sent unescaped.
                    var feedrelativeUrl = string.Format("me/feed?limit={0}&fields=id", 1);
                    return UtilFunctions.PerformSharepointSync(feedrelativeUrl, accessToken, config, "GET");
                case (int)RequestTypes.RetrievePostLikes:
                    // Reads config["PostId"] without checking it first, so a missing key throws
                    // KeyNotFoundException instead of a DrariVanException.
                    var sharerelativeUrl = string.Format("{0}/likes?limit={1}", config["PostId"], 500);
                    return UtilFunctions.PerformSharepointSync(sharerelativeUrl, accessToken, config, "GET");
                case (int)RequestTypes.LikeUnlike:
                    // Like and comment calls are given the calling user's id as the post's owner and
                    // a social post type code, and do not use the access token read above.
                    return UtilFunctions.LikeUnlikePost(config, userid, (int)SocialPostType.FacebookPostLike, svc);
                case (int)RequestTypes.PostComment:
                    return UtilFunctions.PostComment(config, userid, (int)SocialPostType.FacebookPostComment, svc);
                // Reached for 0, 4 or any unknown number.
                default:
                    throw new DrariVanException("Some unhandled error");
            }
        }
    }
}
