using System;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.Net.Mail;
using System.IO;
using TelriNia.Xrm.PowerPack.PowerWebForm.Staging;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class ProcessWebFormAttachments : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Obtain the organization service reference.
            IOrganizationService service = ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(context.UserId);

            // The web form service is called over HTTPS, and this forces TLS 1.2 for the whole
            // process before the outbound call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var operationId = new OperationId()
            {
                OrgId = context.OrganizationId.ToString(),
                OrgName = context.OrganizationName,
                FeatureCode = "<feature-code>",
                Timestamp = DateTime.UtcNow
            };

            // The token is computed over the fields set above. Changing OrgId, OrgName,
            // FeatureCode or Timestamp after this line would leave the token out of step with the
            // values sent.
            operationId.Token = Signature.Sign(operationId);

            if (context.MessageName == "Create")
            {
                if (context.PrimaryEntityName == "powf_webformactivitydetail")
                {
                    Entity activityDetail = context.InputParameters["Target"] as Entity;

                    // Only records created with status 311060000 are processed. Every other status
                    // returns without a trace of work and without touching the record, so records
                    // this plugin itself moves to 311060001 or 311060002 are skipped.
                    if (activityDetail.GetAttributeValue<OptionSetValue>("statuscode").Value != 311060000)
                    {
                        tracer.Trace("Activity detail is not pending - nothing to process");
                        return;
                    }

                    try
                    {
                        EntityReference regBy = null;
                        Guid webFormPostId = Guid.Empty;
                        Guid powfFormFieldId = Guid.Empty;
                        string CRMUrl = string.Empty;

                        tracer.Trace("Processing webform activity detail {0}", activityDetail.Id);
                        tracer.Trace("Retrieving server URL");

                        //get base url
                        CRMUrl = Utility.GetServerURL(service, tracer);
                        // The service path is appended directly to this URL in
                        // GetAttachmentPayload, so the trailing slash is required.
                        CRMUrl += "/";

                        tracer.Trace("Getting Attachment metadata for activity detail {0}", activityDetail.Id);

                        //retreive & deserialize the note metadata
                        EntityCollection mainActivityDetailEC = Utility.GetCollectionOfEntities(service,
                                 new ColumnSet("subject", "powf_value", "regardingobjectid", "activityid"),
                                 "powf_webformactivitydetail",
                                 new ConditionExpression("activityid", ConditionOperator.Equal, activityDetail.Id),
                                 tracer);

                        // Only a null collection is caught here. An empty collection still fails
                        // on the [0] index below, and that failure lands in the catch block as
                        // well.
                        if (mainActivityDetailEC == null)
                        {
                            throw new InvalidPluginExecutionException(string.Format("Could not find attachment metadata for activity detail '{0}'.", activityDetail.Id));
                        }

                        string AttachmentMetadataStr = mainActivityDetailEC[0].GetAttributeValue<string>("powf_value");

                        tracer.Trace("Extract Metadara to Create Attachment for CRM.  Deserializing...");
                        WebFormActivityDetailAttachment attachmentWebFormActivityDetail = Utility.ToObjectFromJSON<WebFormActivityDetailAttachment>(AttachmentMetadataStr);
                        webFormPostId = attachmentWebFormActivityDetail.WebFormPostId;
                        powfFormFieldId = attachmentWebFormActivityDetail.PowfFormFieldId;

                        tracer.Trace("Webform Attachment Metadata extracted OK");

                        // Both ids are required to ask the service for the payload. A Guid that is
                        // missing from the JSON deserializes to Guid.Empty.
                        if (webFormPostId == Guid.Empty || powfFormFieldId == Guid.Empty)
                        {
                            throw new InvalidPluginExecutionException("Critical error: the attachment metadata does not contain the necessary values.");
                        }

                        tracer.Trace("Webform Attachment Metadata validated");

                        //get payload
                        WebFormNote noteInfo = GetAttachmentPayload(operationId, webFormPostId, powfFormFieldId, CRMUrl, tracer);

                        tracer.Trace("Attachment payload retrieved");

                        Entity annotation = new Entity("annotation");

                        annotation["filename"] = noteInfo.FileName;
                        // The MIME type is always generic here, whatever the real type of the
                        // uploaded file. The update path copies the same value onto existing
                        // notes.
                        annotation["mimetype"] = "application/octet-stream";
                        annotation["documentbody"] = noteInfo.DocumentBody;

                        tracer.Trace("Inserting Attachment in CRM");

                        //check for special entity that is attachable only to System User
                        bool flowField = service.Retrieve("powf_webformfield", attachmentWebFormActivityDetail.PowfFormFieldId
                                                                      , new ColumnSet("powf_isflow"))
                                                                      .GetAttributeValue<bool>("powf_isflow");
                        tracer.Trace("Field can be a FlowField {0}. Web Form Field Id {1}", flowField, attachmentWebFormActivityDetail.PowfFormFieldId);

                        EntityInfo regardingEntity = new EntityInfo();
                        // A flow field attaches the note to the record referenced by
                        // powf_regardingobject on the parent web form post. Every other field
                        // attaches it to the activity detail itself.
                        if (flowField)
                        {
                            tracer.Trace("This is a FlowField Attachment");
                            regBy = service.Retrieve("powf_webformpost", mainActivityDetailEC[0].GetAttributeValue<EntityReference>("regardingobjectid").Id,
                                                        new ColumnSet("powf_regardingobject")).GetAttributeValue<EntityReference>("powf_regardingobject");

                            // A web form post without powf_regardingobject leaves no record to
                            // hang the note on, so processing stops here.
                            if (regBy == null) { throw new InvalidPluginExecutionException(string.Format("Theres no reference to the web form post.RegardingObjectId:{0}",
                                                       mainActivityDetailEC[0].GetAttributeValue<EntityReference>("regardingobjectid").Id)); }
                            regardingEntity.EntityReference = regBy;
                            regardingEntity.LogicalName = regBy.LogicalName;

                            tracer.Trace("Regarding entity Name : {0}", regardingEntity.LogicalName);

                        }
                        else
                        {
                            regardingEntity.EntityReference = new EntityReference(activityDetail.LogicalName, activityDetail.Id);
                            regardingEntity.LogicalName = activityDetail.LogicalName;
                            tracer.Trace("Regarding entity Name : {0}", regardingEntity.LogicalName);
                        }

                        tracer.Trace("Added Attachment regarding entity reference");

                        // An empty AnnotationId in the stored metadata means no note has been
                        // attached yet. Any other value is treated as a note to look up and
                        // overwrite.
                        if (attachmentWebFormActivityDetail.AnnotationId == Guid.Empty)
                        {
                            tracer.Trace("Attachment is new");

                            // CREATE - there's no annotation to begin with
                            Guid newAnnotationId = CreateNewAnnotation(annotation, regardingEntity.EntityReference, service, tracer);
                            tracer.Trace("New annotation id: {0}", newAnnotationId);

                            //finally - update the detail
                            UpdateActivityDetailValue(activityDetail.Id, newAnnotationId, attachmentWebFormActivityDetail, service, tracer);
                        }
                        else
                        {
                            tracer.Trace("Searching for existing annotation {0}", regardingEntity.LogicalName);

                            //check that the annotation exists, was created off this regarding object
                            EntityCollection detailAnnotationsEC = Utility.GetCollectionOfEntities(service,
                                               new ColumnSet("annotationid", "mimetype", "filename", "documentbody"),
                                               "annotation",
                                               new ConditionExpression("annotationid", ConditionOperator.Equal, attachmentWebFormActivityDetail.AnnotationId),
                                               new ConditionExpression("objectid", ConditionOperator.Equal, regardingEntity.EntityReference.Id),
                                                tracer);

                            // If the stored annotation is not found under this regarding object, a
                            // fresh note is created. This covers a note that was deleted or moved
                            // since the metadata was written.
                            if (detailAnnotationsEC == null || detailAnnotationsEC.Entities.Count == 0)
                            {
                                // CREATE - existing annotation doesn't exist, probably manually deleted by user; we have to cater for this
                                tracer.Trace("Existing annotation {0} not found - this could be because it was deleted by the user", attachmentWebFormActivityDetail.AnnotationId);
                                tracer.Trace("Creating new annotation off Entity regarding {0} id {1}", regardingEntity.LogicalName, regardingEntity.EntityReference.Id);

                                Guid newAnnotationId = CreateNewAnnotation(annotation, regardingEntity.EntityReference, service, tracer);
                                tracer.Trace("New annotation id: {0}", newAnnotationId);

                                //finally - update the detail
                                UpdateActivityDetailValue(activityDetail.Id, newAnnotationId, attachmentWebFormActivityDetail, service, tracer);
                            }
                            else
                            {
                                // When the fetched annotation's id does not match the stored
                                // AnnotationId, nothing is written, and the activity detail keeps
                                // its original status.
                                if (attachmentWebFormActivityDetail.AnnotationId == detailAnnotationsEC[0].GetAttributeValue<Guid>("annotationid"))
                                {
                                    //UPDATE
                                    tracer.Trace("Existing annotation found {0}", attachmentWebFormActivityDetail.AnnotationId);
                                    tracer.Trace("Proceeding to update existing annotation");
                                    UpdateExistingAnnotation(detailAnnotationsEC[0], annotation, attachmentWebFormActivityDetail.AnnotationId, service, tracer);

                                    tracer.Trace("update complete - updating the activity detail with status and completing");
                                    var detail = new Entity("powf_webformactivitydetail");
                                    detail.Id = activityDetail.Id;
                                    detail["statuscode"] = new OptionSetValue(311060001);
                                    service.Update(detail);
                                    tracer.Trace("Completed updating the detail");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        tracer.Trace(string.Format("Unexpected exception handling webform activity - {0}", ex.ToString()));
                        tracer.Trace(string.Format("Primary entity id {0}", context.PrimaryEntityId));

                        // This path writes the failed status, 311060002, using the primary entity
                        // id rather than the Target. If this Retrieve or Update throws, the
                        // exception leaves the plugin, and the error that led here is visible only
                        // in the trace.
                        var entToUpdate = service.Retrieve("powf_webformactivitydetail", context.PrimaryEntityId, new ColumnSet(null));

                        entToUpdate["statuscode"] = new OptionSetValue(311060002);

                        service.Update(entToUpdate);

                        tracer.Trace(string.Format("Changed status to failed for {0}", activityDetail.Id));
                    }
                }
            }
        }

        /// <summary>
        /// Sets objectid on the passed-in annotation entity before creating it, so the caller's
        /// instance is changed. Returns the new annotation id.
        /// </summary>
        public Guid CreateNewAnnotation(Entity annotation, EntityReference entityRef, IOrganizationService service, ITracingService tracer)
        {
            Guid retId = Guid.Empty;
            try
            {
                annotation["objectid"] = entityRef;
                retId = service.Create(annotation);

                tracer.Trace("New annotation creation completed");
            }
            catch (Exception ex)
            {

                tracer.Trace("Unexpected exception creating new annotation:{0}", ex.ToString());
                throw;
            }

            return retId;
        }

        /// <summary>
        /// Opens a one-shot WCF channel to EncryptedService/Excel2.svc under serviceURL and returns
        /// the deserialized note. It throws when the call fails, when Success is false or Data is
        /// null, or when the file name or body is blank.
        /// </summary>
        public WebFormNote GetAttachmentPayload(OperationId operationId, Guid webFormPostId, Guid powfFormFieldId, string serviceURL, ITracingService tracer)
        {
            tracer.Trace("Connecting to Power Web Form service");
            WebFormNote attachment = null;
            //get the payload
            HttpsTransportBindingElement binding = new HttpsTransportBindingElement()
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                KeepAliveEnabled = false
            };
            // The send timeout is 30 seconds, which bounds how long the plugin waits for the
            // service.
            CustomBinding customBinding = new CustomBinding(binding) { SendTimeout = TimeSpan.FromSeconds(30) };
            tracer.Trace("URL: {0}", serviceURL + "EncryptedService/Excel2.svc");
            EndpointAddress endpointAddress = new EndpointAddress(serviceURL + "EncryptedService/Excel2.svc");
            ChannelFactory<IPowerWebFormService> channelFactory = new ChannelFactory<IPowerWebFormService>(customBinding, endpointAddress);
            try
            {
                IPowerWebFormService channel = channelFactory.CreateChannel();
                tracer.Trace("Querying service for attachment payload");
                Staging.Result<string> response = channel.GetAttachmentPayload(operationId,webFormPostId, powfFormFieldId);
                tracer.Trace("Done querying service for attachment payload");

                ((IClientChannel)channel).Close();
                channelFactory.Close();

                tracer.Trace("Validation " + response.Success.ToString());

                // A successful response with null Data is treated the same as a failed response.
                if ((!response.Success) || (response.Data == null))
                {
                    // The + binds before ??, so the ?? never applies to response.Message. A null
                    // Message just concatenates as empty.
                    tracer.Trace("Unexpected Exception : " + response.Message ?? "");
                    throw new InvalidPluginExecutionException(string.Format("The web form post {0} attachment payload was not found.", webFormPostId));
                }

                tracer.Trace("Deserializing the attachment...");
                attachment = Utility.ToObjectFromJSON<WebFormNote>(response.Data);
                tracer.Trace("Deserializing the attachment completed");

                tracer.Trace("Attachment filename " + (attachment.FileName ?? string.Empty));

                if (string.IsNullOrWhiteSpace(attachment.FileName))
                {
                    throw (new NullReferenceException("Fatal: couldn't get the name of the attachment file from the service"));
                }

                if (string.IsNullOrWhiteSpace(attachment.DocumentBody))
                {
                    throw (new NullReferenceException("Fatal: couldn't get the body of the attachment from the service"));
                }

                tracer.Trace("Validation completed");
            }
            catch (Exception ex)
            {
                tracer.Trace("Unexpected exception:" + ex.ToString());
                channelFactory.Abort();
                throw;
            }
            finally
            {
                // The finally block also runs after the explicit Close at the end of the try block
                // and after Abort in the catch block, so the factory is closed on every path,
                // including ones where it was already closed or aborted.
                channelFactory.Close();
            }

            // This is reached only when the try block completed, and by then attachment has
            // already been assigned and validated.
            if (attachment == null)
            {
                throw new InvalidPluginExecutionException("Critical error: Attachment not found.");
            }

            return attachment;
        }

        /// <summary>
        /// Writes the new annotation id back into the stored JSON metadata and marks the detail
        /// with status 311060001 in the same update. The caller's noteMetadata object is changed as
        /// well.
        /// </summary>
        public void UpdateActivityDetailValue(Guid activityDetailId, Guid annotationId, WebFormActivityDetailAttachment noteMetadata, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                //update the activity detail to track this annotation
                noteMetadata.AnnotationId = annotationId;

                tracer.Trace("Updating powf_webformactivitydetail");

                //write back the metadata without any other properties
                string noteMetadataString = Utility.ToJSONString(noteMetadata);

                var entity = new Entity("powf_webformactivitydetail");
                // The record is addressed through its activityid attribute rather than through
                // Entity.Id.
                entity["activityid"] = activityDetailId;
                entity["powf_value"] = noteMetadataString;
                entity["statuscode"] = new OptionSetValue(311060001);

                service.Update(entity);

                tracer.Trace("Done updating powf_webformactivitydetail");
            }
            catch (Exception ex)
            {
                tracer.Trace("Unexpected exception updating detail annotation id:{0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Overwrites the file fields of an already retrieved note with the freshly built
        /// annotation's values. The existing record is updated in place, so its id and regarding
        /// object stay the same.
        /// </summary>
        public void UpdateExistingAnnotation(Entity note, Entity annotation, Guid annotationId, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                tracer.Trace("Updating existing annotation {0}", annotationId);
                note["mimetype"] = annotation["mimetype"];
                note["annotationid"] = annotationId;
                note["filename"] = annotation["filename"];
                note["documentbody"] = annotation["documentbody"];

                //write back to crm
                service.Update(note);

                tracer.Trace("Done updating existing annotation {0}", annotationId);
            }
            catch (Exception ex)
            {
                tracer.Trace("Unexpected exception updating annotation id:{0}", ex.ToString());
                throw;
            }
        }

    }

    /// <summary>
    /// This is the JSON shape of the service payload. Only FileName and DocumentBody are used by
    /// the plugin, and both must be non-blank.
    /// </summary>
    public class WebFormNote
    {
        private string myFileName;
        private string myDocumentBody;
        private string myOverriddenCreatedOn;
        private string mySubject;

        public WebFormNote() { }

        public string FileName { get { return myFileName; } set { myFileName = value; } }
        public string DocumentBody { get { return myDocumentBody; } set { myDocumentBody = value; } }
        public string OverriddenCreatedOn { get { return myOverriddenCreatedOn; } set { myOverriddenCreatedOn = value; } }
        public string Subject { get { return mySubject; } set { mySubject = value; } }
    }

    /// <summary>
    /// A value type, so every copy holds its own reference and name. In this file it is filled in
    /// only inside Execute.
    /// </summary>
    public struct EntityInfo
    {
        private Microsoft.Xrm.Sdk.EntityReference entityReference;
        private string logicalName;

        public Microsoft.Xrm.Sdk.EntityReference EntityReference
        {
            get { return entityReference; }
            set { entityReference = value; }
        }

        public string LogicalName
        {
            get { return logicalName; }
            set { logicalName = value; }
        }
    }
}
