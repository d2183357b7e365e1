/*
 * Plugin that, on a Delete message, retrieves the full target record and acts on two entity types.
 * For a note attached to a PowerShare document, it deletes the related attachment records that
 * were never opened and blanks the document GUID on the rest. For a PowerShare document, it blocks
 * the delete with an InvalidPluginExecutionException that lists the notes still attached. Other
 * messages, other entities and targets that are not references return without doing anything.
 * Unexpected errors are rewrapped as a plain Exception.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Text;
using TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models;

namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins
{
    public class DeleteDocument: IPlugin
    {
        /// <summary>
        /// Retrieves the target with all columns, so it relies on the record still existing when
        /// the plugin runs.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            Entity entity;

            ITracingService               tracingService  = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            
            if (tracingService == null)
                throw new InvalidPluginExecutionException("Delete PowerShare Document: Failed to retrieve the tracing service.");

            IPluginExecutionContext       context         = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            
            // The comparison is case-sensitive against the enum name, so only a MessageName of
            // exactly "Delete" continues.
            if (context.MessageName          != ContextMessage.Delete.ToString())
                return;

            IOrganizationServiceFactory   serviceFactory  = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the triggering user, so that user's permissions apply to the
            // retrieve, the deletes and the updates below.
            IOrganizationService          service         = serviceFactory.CreateOrganizationService(context.UserId);

            // Delete targets arrive as an EntityReference, and any other shape ends the plugin
            // quietly.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference target = (EntityReference)context.InputParameters["Target"];
                // Retrieving all columns supplies the objectid that DeleteAnnotation reads and the
                // pops_name that DeletePowerShareDocument shows in its message.
                entity                 = service.Retrieve(target.LogicalName, target.Id, new ColumnSet(true));

                if (entity.LogicalName != "annotation" 
                 && entity.LogicalName != "pops_powersharedocument")
                    return;
            }
            else
            {
                return;
            }
            
                try
                {
                    switch(entity.LogicalName)
                    {
                        case "annotation":
                            DeleteAnnotation(entity, service);
                            break;
                        case "pops_powersharedocument":
                            DeletePowerShareDocument(entity, service);
                            break;
                        default:
                            return;
                    }
                }
                catch (InvalidPluginExecutionException)
                {
                    // Rethrown unchanged so the platform shows its own text, such as the list of
                    // notes that block a document delete.
                    throw;
                }
                catch (System.Exception ex)
                {
                    // Any other failure becomes a generic Exception whose message keeps the
                    // original message after this notice.
                    string exceptionMessage = "\r\n\r\nAn unknown error has prevented the Delete operation.  ";
                    exceptionMessage += "Please download the log file for more information.\r\n\r\n";

                    throw new System.Exception(exceptionMessage + "\r\n\r\n" + ex.Message);
                }
        }

        /// <summary>
        /// For a note attached to a PowerShare Document, delete the related PowerShare Attachment records that were never opened and clear the Document GUID on the others.
        /// </summary>
        private void DeleteAnnotation(Entity entity, IOrganizationService service)
        {
            // A note without objectid has no parent record, so there are no attachments to clean
            // up.
            if (!entity.Contains("objectid"))
                return;

            EntityReference objectReference = ((EntityReference)entity["objectid"]);

            if (objectReference.LogicalName != "pops_powersharedocument")
                return;

            // Attachments are matched by pops_documentguid equal to the note's own id, not the
            // parent document's id.
            string fetch = $@"
                <fetch distinct='false' mapping='logical' version='1.0'>
                    <entity name='pops_powershareattachment'> 
                        <attribute name='pops_name'/> 
                        <attribute name='pops_powershareattachmentid'/> 
                        <attribute name='pops_documentguid'/> 
                        <attribute name='pops_openedcount'/> 
                            <filter type='and'> 
                                <condition attribute='pops_documentguid' operator='eq' value='{entity.Id.ToString()}'/> 
                            </filter> 
                    </entity> 
                </fetch>";

            EntityCollection psAttachments = service.RetrieveMultiple(new FetchExpression(fetch));

            if (psAttachments == null)
                return;

            foreach(Entity psAttachment in psAttachments.Entities)
            {
                bool delete = false;

                // A missing open count is treated as never opened. For example, no value deletes
                // the record, 0 deletes it, and 3 keeps it and blanks its GUID.
                if(psAttachment.Contains("pops_openedcount"))
                {
                    int opened = Convert.ToInt32(psAttachment["pops_openedcount"]);

                    if (opened < 1)
                        delete = true;
                }
                else
                    delete = true;
                
                if(delete)
                {
                    service.Delete(psAttachment.LogicalName, psAttachment.Id);
                }
                else
                {
                    // there has been content opend by someone, we can't delete it, so instead we'll set the DocGUID to blank
                    Entity attachmentUpdate = new Entity();
                    attachmentUpdate.LogicalName = psAttachment.LogicalName;
                    attachmentUpdate.Id = psAttachment.Id;
                    // Blanking the GUID unlinks the attachment, so a later query on this note's id
                    // no longer finds it.
                    attachmentUpdate["pops_documentguid"] = string.Empty;
                    service.Update(attachmentUpdate);
                }
            }
        }

        /// <summary>
        /// Delete-time checks to ensure we don't remove a PS Document with related Supporting Documents
        /// </summary>
        private void DeletePowerShareDocument(Entity entity, IOrganizationService service)
        {
            try
            {
                // Joins notes to the document through objectid and keeps only the notes on this
                // document.
                string fetch = $@"
                <fetch distinct='false' mapping='logical' version='1.0'>
                    <entity name='annotation'> 
                        <attribute name='subject'/> 
                        <attribute name='notetext'/> 
                        <attribute name='filename'/> 
                        <attribute name='annotationid'/>
                            <link-entity name='pops_powersharedocument' alias='aa' to='objectid' from='pops_powersharedocumentid'>
                                <filter type='and'> 
                                    <condition attribute='pops_powersharedocumentid' operator='eq' value='{entity.Id.ToString()}' /> 
                                </filter>
                            </link-entity>
                    </entity> 
                </fetch>";

            EntityCollection supportDocs = service.RetrieveMultiple(new FetchExpression(fetch));
            // A single attached note is enough to block the delete.
            int total = supportDocs.Entities.Count;

            if (total > 0)
            {
                StringBuilder lstDocs = new StringBuilder();
                lstDocs.AppendLine();
                // If pops_name is null, the quotes in the message are left empty.
                lstDocs.AppendLine("Please remove the following notes from the PowerShare Document named " +
                    "'" + entity.GetAttributeValue<string>("pops_name") + "' before proceeding:");

                foreach (Entity supportDoc in supportDocs.Entities)
                {
                    // A note with no subject is listed by its file name.
                    lstDocs.AppendLine(supportDoc.GetAttributeValue<string>("subject") ?? supportDoc.GetAttributeValue<string>("filename"));
                }

                lstDocs.AppendLine();

                // Throwing InvalidPluginExecutionException cancels the delete and shows this text
                // to the user. The catch below rethrows it untouched.
                throw new InvalidPluginExecutionException(lstDocs.ToString());
            }

            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // Rewraps other failures with the full exception text, including stack trace.
                throw new System.Exception(ex.ToString());
            }
        }
    }
}
