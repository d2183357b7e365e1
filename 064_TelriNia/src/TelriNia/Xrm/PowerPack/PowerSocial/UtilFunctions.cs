namespace TelriNia.Xrm.PowerPack.PowerSocial
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.PowerSocial.Facebook;

    using Registration;

    /// <summary>
    /// Utility functions 
    /// </summary>
    public static class UtilFunctions
    {
        /// <summary>
        /// Function to create a thread post
        /// </summary>
        /// <param name="replyMessage">Thread message from facebook</param>
        /// <param name="threadId">Thread id from Facebook</param>
        /// <param name="publisherId">Post publisher</param>
        /// <param name="socialPostType">Social post type</param>
        /// <param name="service">Organization service</param>
        /// <returns>Create thread result</returns>
        public static string CreateThreadSocialPost(
            string replyMessage, 
            string threadId, 
            Guid publisherId,
            int socialPostType,
                IOrganizationService service)
        {
            // The empty default is never returned as such: either Create succeeds and sets it, or
            // the exception propagates.
            string returnValue = string.Empty;

            try
            {
                var newThread = new Entity
                    {
                        LogicalName =
                            "msdyn_socialpost"
                    };

                // Set the parameters of the new post.
                newThread["msdyn_post"] = Uri.UnescapeDataString(replyMessage);
                newThread["msdyn_postid"] = threadId;
                // The post is owned by the publisher user rather than the caller, so it appears
                // under that user.
                newThread["ownerid"] = new EntityReference("systemuser", publisherId);
                // Stored in UTC so times compare across users in different time zones.
                newThread["msdyn_posttime"] = DateTime.UtcNow;
                newThread["msdyn_socialposttype"] = new OptionSetValue(socialPostType);

                var result = service.Create(newThread);
                // The new record id is returned wrapped in parentheses, for example "(" + id +
                // ")".
                returnValue = "(" + result + ")";
            }
            catch (Exception e)
            {
                // Rethrowing the caught variable resets the stack trace to this line, so traces
                // show this method rather than the original failure point.
                throw e;
            }

            return returnValue;
        }

        /// <summary>
        /// Function to json the serialize string
        /// </summary>
        /// <param name="t">Object to be serialized</param>
        /// <typeparam name="T">Type of object</typeparam>
        /// <returns>Serialized string</returns>
        public static string JsonSerializer<T>(T t)
        {
            // The serializer is built from the static type T, not the runtime type, so derived
            // members are written only if known to the contract.
            var ser = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream();
            ser.WriteObject(ms, t);
            // DataContractJsonSerializer writes UTF-8 by default, so the bytes are decoded with
            // the same encoding.
            var jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }

        /// <summary>
        /// Gets the license status for registration.
        /// </summary>
        /// <param name="orgID">Org unique id</param>
        /// <param name="orgName">Org unique name</param>
        /// <param name="service">IOrganization service</param>
        /// <returns>
        /// Return the license status
        /// </returns>
        public static LicenseKeyStatus GetLicenseStatus(Guid orgID, string orgName, IOrganizationService service)
        {       
            // The license is read from the configuration record whose name field equals "License".
            var infoConfig = new ConfigEntityInfo 
            { 
                EntityName = "telrinia_configentry", 
                NameField = "telrinia_name",
                ValueField = "telrinia_value", 
                NameFieldValue = "License" 
            };

            return new LicenseKeyStatus(infoConfig, "Register", orgID, orgName, service);
        }

        /// <summary>
        /// Function to Like or UnLike a Fb post
        /// </summary>
        /// <param name="dctParams">Parameters dictionary</param>
        /// <param name="publisherId">Publisher id</param>
        /// <param name="socialPostTypeCode">Post type Code</param>
        /// <param name="svc">Organization service</param>
        /// <returns>Like UnLike Thread Result </returns>
        public static string LikeUnlikePost(
            Dictionary<string, string> dctParams,
            Guid publisherId,
            int socialPostTypeCode,
            IOrganizationService svc)
        {
            // Only presence of the key is checked; an empty or null value still passes through to
            // the post.
            if (!dctParams.ContainsKey("likeUnlike"))
            {
                throw new DrariVanException("[Parameters]likeUnlike is empty");
            }

            if (!dctParams.ContainsKey("threadIdComment"))
            {
                throw new DrariVanException("Thread Id is empty");
            }

            // The like or unlike text becomes the post body, so the post type code alone tells a
            // like from an unlike.
            var message = dctParams["likeUnlike"];
            var threadId = dctParams["threadIdComment"];
            var postCreationResult = CreateThreadSocialPost(message, threadId, publisherId, socialPostTypeCode, svc);

            return postCreationResult;
        }

        /// <summary>
        /// Function to create a post comment
        /// </summary>
        /// <param name="dctParams">Parameters dictionary</param>
        /// <param name="publisherId">Publisher id</param>
        /// <param name="socialPostTypeCode">Network post type code</param>
        /// <param name="svc">Organization service</param>
        /// <returns>Create comment result</returns>
        public static string PostComment(
            Dictionary<string, string> dctParams, 
            Guid publisherId, 
            int socialPostTypeCode,
            IOrganizationService svc)
        {
            // Both keys must be present before any record is created, so a missing one never
            // leaves a partial post.
            if (!dctParams.ContainsKey("postComment"))
            {
                throw new DrariVanException("[Parameters]postComment is empty");
            }

            if (!dctParams.ContainsKey("threadIdComment"))
            {
                throw new DrariVanException("threadId is empty");
            }

            var threadId = dctParams["threadIdComment"];
            var message = dctParams["postComment"];
            var postCreationResult = CreateThreadSocialPost(message, threadId, publisherId, socialPostTypeCode, svc);

            return postCreationResult;
        }

        /// <summary>
        /// Function to serialize the array to json
        /// </summary>
        /// <param name="requests">Fb Requests</param>
        /// <returns>Json string</returns>
        public static string GetBatchJsonString(List<Request> requests)
        {
            // The list is serialised as a JSON array in list order; an empty list gives "[]".
            return JsonSerializer(requests);
        }

        /// <summary>
        /// Function to call the Graph API (FacebookMethods.GetFacebookDataResponse)
        /// </summary>
        /// <param name="url">Request url or batch parameter</param>
        /// <param name="accessToken">Access token</param>
        /// <param name="dctParams">Parameters dictionary</param>
        /// <param name="method">HTTP method</param>
        /// <returns>Graph API response</returns>
        public static string PerformSharepointSync(string url, string accessToken, Dictionary<string, string> dctParams, string method)
        {
            return FacebookMethods.GetFacebookDataResponse(url, accessToken, dctParams, method);
        }
    }
}
