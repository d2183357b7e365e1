/*
 * Provides URL format templates and helper methods for company updates. Two builders require keys
 * in a parameter dictionary and fill a template with string.Format. Two posters validate their
 * keys and pass comment text, a parent post id and a fixed type code to
 * UtilFunctions.CreateThreadSocialPost, returning its result unchanged.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Linkedin
{
	public class LinkedinCompany : DrariVan
    {
        /// <summary>
        /// The members take the values 0 to 6 in declaration order.
        /// </summary>
        protected enum RequestTypes
        {
            None,
            RetrieveUpdates,
			LikeUnlike,
			PostComment,
			RetrieveCompanyLogoUrl,
			RetrieveNewUpdates,
			RetrieveMemberCompanies
        }

        /// <summary>
        /// Format for call to retrieve company details.
        /// </summary>
        private string strRetrieveCompanyDetails = "https://api.linkedin.com/v1/companies/{0}:(logo-url,square-logo-url);is-company-admin=true;category=authorized";

        /// <summary>
        /// Format for API HTTP GET call to retrieve all updates in a user's newsfeed
        /// </summary>
        private string strRetrieveCompanyUpdates = "https://api.linkedin.com/v1/companies/{0}/updates?event-type=status-update&count=20";

        /// <summary>
        /// Format for API HTTP POST call to like/unlike an update in the corporate updates stream.
        /// </summary>
        private string strLikeUnlikeCompanyUpdate = @"https://api.linkedin.com/v1/companies/{0}/updates/key={1}/is-liked";
        
        /// <summary>
        /// Format for API HTTP POST call to post a comment to an update in the corporate updates stream.
        /// </summary>
        private string strPostCommentCompanyUpdate = @"https://api.linkedin.com/v1/companies/{0}/updates/key={1}/update-comments";
        
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
			return string.Empty;
		}

        /// <summary>
        /// Both "cid" and "tmr" must be present, or a DrariVanException is thrown for the first one
        /// missing. string.Format ignores any arguments beyond the template's highest placeholder.
        /// </summary>
        private string BuildRetrieveCompanyUpdatesUrl(Dictionary<string, string> lstParams)
        {
            string strCompanyId, strTimestamp;

            if (!lstParams.ContainsKey("cid"))
            {
                throw new DrariVanException("Company Id not provided");
            }

            if (!lstParams.ContainsKey("tmr"))
            {
                throw new DrariVanException("Feed refresh time not provided");
            }

            strCompanyId = lstParams["cid"];
            strTimestamp = lstParams["tmr"];

            return string.Format(strRetrieveCompanyDetails, strCompanyId, strTimestamp);
        }
        
        /// <summary>
        /// Only the presence of "comment" and "parentid" is checked, so empty values pass through.
        /// The type code 363980009 separates these posts from those of PostThreadCompanyUpdate,
        /// which sends 363980010.
        /// </summary>
        private string PostCommentCompanyUpdate(Dictionary<string, string> lstParams, Guid socialProfileId, IOrganizationService svc)
        {
            string strComment, strParentSocialPostID;
            int intCommentType;
            string strResult;

            if (!lstParams.ContainsKey("comment"))
            {
                throw new DrariVanException("Comment text was empty");
            }

            if (!lstParams.ContainsKey("parentid"))
            {
                throw new DrariVanException("Parent Social Post ID not found");
            }

            strComment = lstParams["comment"];
            strParentSocialPostID = lstParams["parentid"];
            intCommentType = 363980009;

            // Whatever CreateThreadSocialPost returns is handed back unchanged, and exceptions it
            // throws are not caught here.
            strResult = UtilFunctions.CreateThreadSocialPost(strComment, strParentSocialPostID, socialProfileId, intCommentType, svc);

            return strResult;
        }

        /// <summary>
        /// Checks two keys in turn and throws the matching DrariVanException for the first one
        /// missing. It then posts with type code 363980010.
        /// </summary>
        private string PostThreadCompanyUpdate(Dictionary<string, string> lstParams, Guid socialProfileId, IOrganizationService svc)
        {
            string strParentSocialPostID, strComment;
            int intCommentType;
            string strResult;

            if (!lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15923)))
            {
                throw new DrariVanException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15938));
            }

            if (!lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15981)))
            {
                throw new DrariVanException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15998));
            }

            strParentSocialPostID = lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15981)];
            strComment = lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(15923)];
            intCommentType = 363980010;

            strResult = UtilFunctions.CreateThreadSocialPost(strComment, strParentSocialPostID, socialProfileId, intCommentType, svc);

            return strResult;
        }

        /// <summary>
        /// Requires "cid" and a second key. strRetrieveCompanyUpdates has only a {0} placeholder,
        /// so the second value is passed but never placed. For example, cid=1234 gives
        /// .../companies/1234/updates?event-type=status-update&amp;count=20.
        /// </summary>
        private string BuildRetrieveCompanyDetailsUrl(Dictionary<string, string> lstParams)
        {
            string strCompanyId, strParameter;

            if (!lstParams.ContainsKey("cid"))
            {
                throw new DrariVanException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(16035));
            }

            if (!lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(16068)))
            {
                throw new DrariVanException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(16099));
            }

            strCompanyId = lstParams["cid"];
            strParameter = lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(16068)];

            return string.Format(strRetrieveCompanyUpdates, strCompanyId, strParameter);
        }
		
	}
}
