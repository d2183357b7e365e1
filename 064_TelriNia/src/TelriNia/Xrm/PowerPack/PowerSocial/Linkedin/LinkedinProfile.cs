/*
 * Declares a DrariVan subclass for profile requests; Execute returns an empty string without
 * reading its arguments.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.Common;
namespace TelriNia.Xrm.PowerPack.PowerSocial.Linkedin
{
	public class LinkedinProfile : DrariVan
	{
		private string ProfileUpdatesApiUrl = "http://api.linkedin.com/v1/people/~/network/updates";
		private string ProfilePublicApiUrl = "http://api.linkedin.com/v1/people/";
		private string UpdatesParams = string.Empty;

		/// <summary>
		/// Names overlap the group enum's but numbers differ, e.g. PostComment is 3 here and 5
		/// there, so values don't carry across classes.
		/// </summary>
		protected enum RequestTypes
		{
			RetrievePosts = 1,
			RetrieveNewUpdates = 2,
			PostComment = 3,
			LikeUnlike = 4,
			RetrieveMemberPublicProfileUrl = 5
		}
		public LinkedinProfile()
		{
		}
		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			return string.Empty;
		}
	}
}
