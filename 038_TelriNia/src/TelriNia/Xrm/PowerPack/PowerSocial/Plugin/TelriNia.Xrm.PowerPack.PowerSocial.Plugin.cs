/*
 * Adjusts the posoc_poststatus and posoc_sendmessagenow values on the Target of a Create or Update
 * before the platform saves it, depending on the new flag value and on whether the initiating user
 * may update the posoc_sendmessagenow column. Execute reads the context, tracing and organization
 * services, then branches on the message name. Both branches may call CheckApprovePermission,
 * which reads column metadata and the user's field privileges. They then call SetPostStatus or
 * SetPostStatusUnApproved, which only write attributes onto the in-memory Target. The DataContract
 * classes map LinkedIn comment JSON keys, including hyphenated ones, onto properties.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.Registration;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Plugin
{
    /// <summary>
    /// When serialized as DataContract JSON, the three properties map to the keys comment,
    /// visibility and content, and the last two nest as JSON objects.
    /// </summary>
    [DataContract]
    public class LinkedInComments
    {
        [DataMember(Name = "comment")]
        public string comment { get; set; }
        [DataMember(Name = "visibility")]
        public CommentVisiblity visibility { get; set; }
        [DataMember(Name = "content")]
        public LinkedInContent content { get; set; }
    }

    [DataContract]
    public class CommentVisiblity
    {
        [DataMember(Name = "code")]
        public string code { get; set; }
    }

    /// <summary>
    /// The JSON keys submitted-url and submitted-image-url are not valid C# identifiers, so the
    /// DataMember names carry them while the properties use underscores.
    /// </summary>
    [DataContract]
    public class LinkedInContent
    {
        [DataMember(Name = "title")]
        public string title { get; set; }
        [DataMember(Name = "submitted-url")]
        public string submitted_url { get; set; }
        [DataMember(Name = "submitted-image-url")]
        public string submitted_image_url { get; set; }

    }
    /// <summary>
    /// Holds a success flag and message text; unlike the classes above it has no DataContract
    /// attributes.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Message { get; set; }

    }

    public class SocialPost : Microsoft.Xrm.Sdk.IPlugin
    {
        /// <summary>
        /// Option set values written to posoc_poststatus: SetPostStatusUnApproved writes Scheduled
        /// and SetPostStatus writes Completed.
        /// </summary>
        readonly int Scheduled = 363980000;
        readonly int Completed = 363980001;
        const string EntityName = "posoc_socialpost";
        /// <summary>
        /// Compared with context.Stage; 20 is the platform's pre-operation stage, where changes
        /// made to Target are saved together with the record.
        /// </summary>
        const int Stage = 20;
        const string Create = "Create";
        const string Update = "Update";
        /// <summary>
        /// All edits go onto the Target entity rather than through service.Update, so they persist
        /// only through the platform's own save of Target.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (Microsoft.Xrm.Sdk.IPluginExecutionContext)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));
            //Skip only when neither the entity nor the stage matches
            if (context.PrimaryEntityName != EntityName && context.Stage != Stage)
            {
                return;
            }

            Microsoft.Xrm.Sdk.ITracingService tracingService = (Microsoft.Xrm.Sdk.ITracingService)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.ITracingService));
            Microsoft.Xrm.Sdk.Entity entity = null;
            if (tracingService == null)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("tracingService is null");
            }
            // Logs the Stage constant, not context.Stage.
            tracingService.Trace($"Executing for stage = {Stage}");
            tracingService.Trace("Created Tracing service");

            // Obtain the organization service reference.
            Microsoft.Xrm.Sdk.IOrganizationServiceFactory factory = (Microsoft.Xrm.Sdk.IOrganizationServiceFactory)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IOrganizationServiceFactory));
            // The service runs as context.UserId, but the permission check later looks up
            // privileges for context.InitiatingUserId.
            Microsoft.Xrm.Sdk.IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            if(context.InputParameters["Target"] != null)
            {
                entity = (Microsoft.Xrm.Sdk.Entity)context.InputParameters["Target"];
            }
            // Without a Target entity there is nothing to adjust, so the plugin stops.
            if (entity == null) { return; }

            if (context.MessageName == Create)
            {
                
                tracingService.Trace("Create Message");
                try
                {
                    tracingService.Trace("");
                    bool sendMessageNow = false;
                    // The null check keeps the unboxing cast from throwing when the attribute is
                    // present but empty; a missing or null value counts as false.
                    if ((entity.Attributes.Contains("posoc_sendmessagenow")) && (entity.Attributes["posoc_sendmessagenow"] != null))
                    {
                        sendMessageNow = (bool)entity.Attributes["posoc_sendmessagenow"];
                    }

                    //Check if has permission to update SendMessageNow
                    bool hasApprovePermission = this.CheckApprovePermission(tracingService, entity,context,service);

                   
                    
                    // Create outcomes: flag true with permission gives status Completed and keeps
                    // the flag; true without permission forces the flag to false and sets status
                    // Scheduled; false with permission sets the flag to true and status Completed;
                    // false without permission changes nothing.
                    if(sendMessageNow)
                    {
                        if(hasApprovePermission)
                        {
                            tracingService.Trace("We have permission, default to Completed");
                            this.SetPostStatus(tracingService, entity, context, service, false);
                            tracingService.Trace("We are expecting a message");
                        }
                        else
                        {
                            //Default it to unapproved and set flag to false
                            this.SetPostStatusUnApproved(tracingService, entity, context, service, true);
                        }
                        
                        
                    }
                    else
                    {
                        if(hasApprovePermission)
                        {
                            tracingService.Trace("We have permission, default to Completed");
                            this.SetPostStatus(tracingService, entity, context, service, true);
                            tracingService.Trace("We are expecting a message");
                        }
                        
                    }
                    



                }
                catch (Exception ex)
                {
                    tracingService.Trace("ERROR FROM EXECUTE {0}", ex.Message);
                    // Rethrowing passes the failure back to the platform, which cancels the
                    // operation; the message is traced first so it appears in the plugin trace
                    // log.
                    throw ex;

                }
                
            }

            else if (context.MessageName == Update)
            {
                //We are not persisting an image on update so we have to check post image.
                tracingService.Trace("Update Message");
                try
                {
                    Microsoft.Xrm.Sdk.Entity postImage = null;

                    // Reads the image registered under the name PostImage from PreEntityImages;
                    // when no such image is registered, the update passes through unchanged.
                    if ((context.PreEntityImages.Contains("PostImage")) && (context.PreEntityImages["PostImage"] != null))
                    {
                        postImage = context.PreEntityImages["PostImage"];
                    }
                    if (postImage == null)
                    {
                        return;
                    }

                    // Once posoc_sent is true in the image, any update that reaches this point is
                    // rejected with an InvalidPluginExecutionException, whose message the platform
                    // reports to the caller.
                    if ((postImage.Attributes.Contains("posoc_sent")) )
                    {
                        bool hasBeenSent = (bool)postImage.Attributes["posoc_sent"];
                        if (hasBeenSent)
                        {
                            tracingService.Trace("We've been signed.");
                            throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("This has already been sent out and cannot be modified, please create a new one.");
                        }
                    }

                    bool sendMessageNow = false;
                    bool preImageSendMessageNow = false;
                    if (entity.Attributes.Contains("posoc_sendmessagenow"))
                    {
                        tracingService.Trace("Entity HAS SendMessageNow");
                        // Unlike the Create path, this cast has no null check, so a null value
                        // throws here and is traced and rethrown by the catch below.
                        sendMessageNow = (bool)entity.Attributes["posoc_sendmessagenow"];
                        // On Update, the new flag value alone picks the status, with no permission
                        // check: true gives Completed and false gives Scheduled. The flag keeps
                        // its sent value because sendFlag is false.
                        if (sendMessageNow)
                        {
                            tracingService.Trace("We have permission, default to Completed");
                            this.SetPostStatus(tracingService, entity, context, service, false);
                        }
                        else
                        {
                            tracingService.Trace("No Permission on default to False");
                            this.SetPostStatusUnApproved(tracingService, entity, context, service, false);
                        }
                        tracingService.Trace("We are expecting a message");
                    }
                    // postImage cannot be null here because of the earlier return; the image's
                    // flag defaults to false when absent.
                    if ((postImage != null) && (postImage.Attributes.Contains("posoc_sendmessagenow")))
                    {
                        preImageSendMessageNow = (bool)postImage.Attributes["posoc_sendmessagenow"];

                    }

                    // Covers an update that clears the flag, or edits posoc_createpost or
                    // posoc_message, while the image still shows the flag set. Example: the image
                    // flag is true and Target changes only posoc_message, so sendMessageNow stays
                    // false. Without update permission on the flag, Target gets the flag false and
                    // status Scheduled; with permission, nothing changes.
                    if (((entity.Attributes.Contains("posoc_sendmessagenow")) || (entity.Attributes.Contains("posoc_createpost")) || (entity.Attributes.Contains("posoc_message"))) && (!sendMessageNow) && (preImageSendMessageNow))
                    {
                        //Check if has permission to update SendMessageNow
                        bool permission = this.CheckApprovePermission(tracingService, entity, context, service);
                        if (!permission)
                        {
                            this.SetPostStatusUnApproved(tracingService, entity, context, service, true);
                        }
                    }
                }
                catch(Exception ex)
                {
                    tracingService.Trace("ERROR FROM EXECUTE {0}", ex.Message);
                    throw ex;

                }
            }

        }
        /// <summary>
        /// Returns whether the initiating user holds update rights on the posoc_sendmessagenow
        /// column, by matching the user's field privileges against that column's metadata id.
        /// </summary>
        public bool CheckApprovePermission(Microsoft.Xrm.Sdk.ITracingService tracingService, Microsoft.Xrm.Sdk.Entity entity, Microsoft.Xrm.Sdk.IPluginExecutionContext context, Microsoft.Xrm.Sdk.IOrganizationService service)
        {


            tracingService.Trace("Checking Perrmission");


            // RetrieveAsIfPublished false reads the published metadata; only MetadataId is used
            // from it, as the key that links the column to entries in the privilege list.
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
            {
                EntityLogicalName = entity.LogicalName,
                LogicalName = "posoc_sendmessagenow",
                RetrieveAsIfPublished = false
            };

            RetrieveAttributeResponse retrieveAttributeResponse =
                (RetrieveAttributeResponse)service.Execute(
                retrieveAttributeRequest);

            // AttributePrivilege entries identify columns by metadata id, not by logical name,
            // which is why this lookup has to come first.
            Guid attributeId = retrieveAttributeResponse.AttributeMetadata.MetadataId.Value;



            // The permission belongs to the user who performs the operation
            Guid userId = context.InitiatingUserId;



            // Returns the column-level (field security) privileges the user holds, each entry
            // carrying a CanUpdate value among others.
            Microsoft.Crm.Sdk.Messages.RetrievePrincipalAttributePrivilegesRequest request =
                new Microsoft.Crm.Sdk.Messages.RetrievePrincipalAttributePrivilegesRequest
                {
                    Principal = new Microsoft.Xrm.Sdk.EntityReference("systemuser", userId)

                };

            Microsoft.Crm.Sdk.Messages.RetrievePrincipalAttributePrivilegesResponse response =
                (Microsoft.Crm.Sdk.Messages.RetrievePrincipalAttributePrivilegesResponse)service.Execute(
                request);


            Microsoft.Xrm.Sdk.AttributePrivilegeCollection  privileges = response.AttributePrivileges;

           
            bool permission = false;

            // The loop keeps scanning after a match, so the result is true if any entry for the
            // column has a nonzero CanUpdate; an empty collection or no match leaves it false.
            foreach(Microsoft.Xrm.Sdk.AttributePrivilege privilege in privileges)
            {
                if (privilege.AttributeId == attributeId && privilege.CanUpdate != 0)
                    permission = true;
            }

            return permission;
        }
        /// <summary>
        /// Marks the Target as not approved by writing status Scheduled; when sendFlag is true it
        /// also forces posoc_sendmessagenow to false.
        /// </summary>
        private void SetPostStatusUnApproved(Microsoft.Xrm.Sdk.ITracingService tracingService, Microsoft.Xrm.Sdk.Entity entity, Microsoft.Xrm.Sdk.IPluginExecutionContext context, Microsoft.Xrm.Sdk.IOrganizationService service, bool sendFlag)
        {

            tracingService.Trace("Setting Post status unapproved.");

            if(sendFlag)
            {
                entity["posoc_sendmessagenow"] = false;
            }
            
            entity["posoc_poststatus"] = new Microsoft.Xrm.Sdk.OptionSetValue(Scheduled);
        }

        /// <summary>
        /// Counterpart of SetPostStatusUnApproved: writes status Completed and, when sendFlag is
        /// true, sets posoc_sendmessagenow to true.
        /// </summary>
        private void SetPostStatus(Microsoft.Xrm.Sdk.ITracingService tracingService, Microsoft.Xrm.Sdk.Entity entity, Microsoft.Xrm.Sdk.IPluginExecutionContext context, Microsoft.Xrm.Sdk.IOrganizationService service, bool sendFlag)
        {

            tracingService.Trace("Setting post status approved.");

            //We have permission, default to Completed
            if (sendFlag)
            {
                entity["posoc_sendmessagenow"] = true;
            }
            entity["posoc_poststatus"] = new Microsoft.Xrm.Sdk.OptionSetValue(Completed);
        }
    }

}
