/*
 * Declares a DrariVan subclass for group requests, with endpoint fields and a request-type enum;
 * its Execute override returns an empty string for any input without reading its arguments.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.Common;
namespace TelriNia.Xrm.PowerPack.PowerSocial.Linkedin
{
	public class LinkedinGroup : DrariVan
	{
		private string GroupsApiUrl = "http://api.linkedin.com/v1/groups/";
		private string GroupPostsApiUrl = "http://api.linkedin.com/v1/posts/";
		private string Postparams = "?format=json&category=discussion&count=20";
		private string ProfilePublicApiUrl = "http://api.linkedin.com/v1/people/";

		/// <summary>
		/// Numbering starts at 1, so default(RequestTypes), which is 0, matches no member.
		/// </summary>
		protected enum RequestTypes
		{
			RetrievePosts = 1,
			RetrieveMemberGroups = 2,
			LikeUnlike = 3,
			FollowUnFollow = 4,
			PostComment = 5,
			RetrieveGroupLogoUrl = 6,
			RetrieveNewUpdates = 7
		}
		public LinkedinGroup()
		{
		}
		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			return string.Empty;
		}
	}
}
