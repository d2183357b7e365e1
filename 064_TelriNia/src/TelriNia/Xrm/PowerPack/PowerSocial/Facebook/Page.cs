/*
 * Serves a plugin request for a Facebook page. It uses the same license check, parameter parsing
 * and RefPostId-to-access-token lookup as the user feed handler. Its request numbers cover only
 * reads: feed and page-list batches go out as a quoted "batch=" payload with "post", while
 * load-more and post-likes are single GET URLs passed to UtilFunctions.PerformSharepointSync. Page
 * and post ids come from the FacebookPageId and FacebookPostId parameters.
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
    public class Page : DrariVan
    {
        /// <summary>
        /// The numbering differs from NewsFeed's: here 5 means RetrievePages and load-more is 6, so
        /// one RequestTypes value means different things per class. None, LikeUnlikePost,
        /// PostComment and RetrieveNewUpdates have no case here and throw.
        /// </summary>
        protected enum RequestTypes
        {
            None = 0,
            RetrieveFeed = 1,
            LikeUnlikePost = 2,
            PostComment = 3,
            RetrieveNewUpdates = 4,
            RetrievePages = 5,
            RetrieveFeedLoadMore = 6,
            RetrievePostLikes = 10
        }

        protected enum SocialPostType
        {
            FacebookPostLike = 363980012,
            FacebookPostComment = 363980013
        }
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var licenseStatus = UtilFunctions.GetLicenseStatus(context.OrganizationId, context.OrganizationName, svc);
            if (!licenseStatus.CurrentRegistrationConfirmed)
            {
                throw new DrariVanException(licenseStatus.StatusMessage);
            }
            if (string.IsNullOrWhiteSpace(strParams))
            {
                throw new DrariVanException("RequestParam property data missing!!!");
            }

            // Same "|^|" and first-"=" parsing as the feed handler; a pair without "=" or a
            // repeated key throws.
            var config = (from param in strParams.Split(new[] { "|^|" }, StringSplitOptions.None)
                          select param.Split(new[] { '=' }, 2)).ToDictionary(c => c[0], c => c[1]);
            var userid = context.UserId;

            var requestTypes = 0;
            if (config.ContainsKey("RequestTypes"))
            {
                requestTypes = Convert.ToInt32(config["RequestTypes"]);
            }
            if (!config.ContainsKey("RefPostId") || string.IsNullOrWhiteSpace(config["RefPostId"]))
            {
                throw new DrariVanException("Invalid social post config id!");
            }
            // RefPostId must be a GUID because it is used directly as the id of the configuration
            // record that holds the token.
            Guid socialpostconfigid;
            if (!Guid.TryParse(config["RefPostId"], out socialpostconfigid))
            {
                throw new DrariVanException("Invalid social post config id GUID!");
            }
            var postConfigEntity = svc.Retrieve("pa_sociallistenconfiguration", socialpostconfigid, new ColumnSet("pa_accesstoken"));
            var accessToken = postConfigEntity.GetAttributeValue<string>("pa_accesstoken");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new DrariVanException("AccessToken is missing!!!"); 
            }
            var newslastupdatetime = string.Empty;
            var batchParam = string.Empty;
            var batchrequests = new List<Request>();
            switch (requestTypes)
            {
                case (int)RequestTypes.RetrieveFeed:
                    // FacebookPageId is read without a check, so a missing key throws
                    // KeyNotFoundException. With page id 123, the escaped URL becomes
                    // "123%2Ffeed%3Flimit%3D1%26fields%3Did".
                    batchrequests.Add(new Request { method = "GET", relative_url = Uri.EscapeDataString(string.Format("{0}/feed?limit={1}&fields=id", config["FacebookPageId"], 1)) });
                    batchrequests.Add(new Request { method = "GET", relative_url = Uri.EscapeDataString(string.Format("me/inbox?limit={0}&fields=id", 1)) });
                    batchrequests.Add(new Request { method = "GET", relative_url = "me/groups?admin_only=true&limit=200&fields=id,name" });
                    batchParam = UtilFunctions.GetBatchJsonString(batchrequests);
                    return UtilFunctions.PerformSharepointSync("\"batch=" + batchParam + "\"", accessToken, config, "post");
                case (int)RequestTypes.RetrievePages:
                    // Both entries query the same account list: the first caps it at 200 and asks
                    // for id and access_token, the second uses the endpoint's default fields.
                    batchrequests.Add(new Request { method = "GET", relative_url = "me/accounts?limit=200&fields=id,access_token" });
                    batchrequests.Add(new Request { method = "GET", relative_url = "me/accounts" });
                    batchParam = UtilFunctions.GetBatchJsonString(batchrequests);
                    return UtilFunctions.PerformSharepointSync("\"batch=" + batchParam + "\"", accessToken, config, "post");
                case (int)RequestTypes.RetrieveFeedLoadMore:
                    // Requests 10 posts with their comments and one level of replies, each
                    // carrying like_count, a likes summary, comment_count, author, message and
                    // creation time; this URL is sent unescaped.
                    var feedrelativeUrl = string.Format("{0}/feed?limit={1}&fields=id,from,message,updated_time,created_time,story,link,name,source,comments.fields(like_count,likes.summary(true),comment_count,from,message,created_time,comments.fields(like_count,likes.summary(true),comment_count,from,message,created_time))", config["FacebookPageId"], 10);
                    return UtilFunctions.PerformSharepointSync(feedrelativeUrl, accessToken, config, "GET");
                case (int)RequestTypes.RetrievePostLikes:
                    // Reads the FacebookPostId key, whereas NewsFeed uses PostId for the same
                    // request number.
                    var sharerelativeUrl = string.Format("{0}/likes?limit={1}", config["FacebookPostId"], 500);
                    return UtilFunctions.PerformSharepointSync(sharerelativeUrl, accessToken, config, "GET");
                // Reached for 0, 2, 3, 4 or any unknown number.
                default:
                    throw new DrariVanException("Some unhandled error");
            }
        }
    }
}
