/*
 * Records an email's attachment state as a row in the popat_powerattachmentprocessqueueemail table
 * and reads the configuration that drives it. GetAttachmentsDetailforEmail queries an email's
 * attachments and returns their largest and total sizes with a list of ActivityAttachment items.
 * The entry points Alexander, Seleucus, Chanakya and ChanakyaReceived then create or update a
 * queue row through AddEmailToQueue, UpdateProcessQueue or UpdateProcessQueueNew, choosing a
 * status from the constants below. The create and update helpers catch their own errors, trace
 * them and return an empty id or false, and the entry points use that result to pick a fallback.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue
{
    public class EmailQueueHelper
    {
        #region Private Constants
        private const string POPATName = "popat_name";
        private const string POPATValue = "popat_value";
        private const string POPATPowerAttConfigId = "popat_powerattachmentconfigurationid";
        private const string POPATPowerAttConfiguration = "popat_powerattachmentconfiguration";
        private const string POPATEmailQueue = "popat_powerattachmentprocessqueueemail";
        #endregion

        #region Public Constants Status Area
        /// <summary>
        /// Status reason values written to the queue row's statuscode; the entry points pass them
        /// to the create and update helpers.
        /// </summary>
        public const int WAITING_PROCESS = 253040000;
        public const int PROCESSED_NO_ATTACHMENT = 253040001;
        public const int RETRY = 253040005;
        public const int PROCESSED_EXCLUDED = 253040006;
        #endregion

        #region Private Variables
        /// <summary>
        /// Always true, so every trace guarded by it runs.
        /// </summary>
        private static readonly bool _doTrace = true;
        /// <summary>
        /// These static fields are shared by every call in the same process and are only traced;
        /// Chanakya takes the sizes as parameters.
        /// </summary>
        private static int _minFileSizeInEmail = 0;
        private static int _maxFileSizeInEmail = 0;
        private static int _totalFileSizeInEmail = 0;
        #endregion

        #region Defaults
        /// <summary>
        /// Clears the sizes stored by GetAttachmentsDetailforEmail. Because they are static, they
        /// otherwise keep the last email's values across calls in the same process.
        /// </summary>
        public static void ResetEmailFileSizes()
        {
            _minFileSizeInEmail = 0;
            _maxFileSizeInEmail = 0;
            _totalFileSizeInEmail = 0;
        }

        /// <summary>
        /// Handles only the case of no attachments. With a count of zero, an update marks the queue
        /// row whose id is TheEntity.Id, and a create treats TheEntity as the email and adds a row
        /// with PROCESSED_NO_ATTACHMENT and zero sizes. Any other count returns an empty string
        /// without writing anything.
        /// </summary>
        public static string Alexander(
            IOrganizationService service,
            ITracingService tracer,
            Entity TheEntity,
            int EmailAttachmentCount,
            bool IsUpdate = false)
        {
            string emailProcessQueueID = string.Empty;
            if (EmailAttachmentCount == 0)
            {
                string message = "No Attachment in Email";
                if (IsUpdate)
                {
                    // On update, the returned id is TheEntity's own id, and only when the update
                    // call succeeded; a failed update gives an empty string.
                    bool isUpdated = EmailQueueHelper.UpdateProcessQueue(service, tracer, TheEntity.Id,
                           PROCESSED_NO_ATTACHMENT, message);
                    if (isUpdated)
                        emailProcessQueueID =
                            TheEntity.Id.ToString();
                    else
                        emailProcessQueueID = string.Empty;
                }
                else
                {
                    emailProcessQueueID = EmailQueueHelper.AddEmailToQueue(TheEntity,
                           service, tracer, message, 0, 0, EmailQueueHelper.PROCESSED_NO_ATTACHMENT);
                }
            }
            return emailProcessQueueID;
        }

        /// <summary>
        /// Counts attachments whose extension is not in the configured list. When every attachment
        /// fails, it writes a no-attachment status in the same way Alexander does. A queue id is
        /// returned only in that case; when at least one attachment is supported, or the write
        /// fails, the result is empty.
        /// </summary>
        public static string Seleucus(
            IOrganizationService service,
            ITracingService tracer,
            Entity TheEntity,
            List<ActivityAttachment> EmailAttachments,
            bool IsUpdate = false)
        {
            string emailProcessQueueID = string.Empty;
            int invalidAttachmentCount = 0;            
            foreach (ActivityAttachment act in EmailAttachments)
            {
                string extension = act.Extension;
                // The configuration is queried again for every attachment. When the setting is
                // empty, or null because the query threw, the attachment is not counted as invalid
                // at all.
                string supportedExtensions = EmailQueueHelper.GetSupportedExtensions(service);
                // For a setting of "pdf, .docx;png", the split gives pdf, .docx and png. An
                // attachment with extension DOCX is then valid, and one with doc is not.
                if (!string.IsNullOrWhiteSpace(supportedExtensions))
                {
                    // Each entry of the list, without a leading dot, must match the extension
                    // whole, so "doc" does not match "docx". The comparison ignores case.
                    bool isValidExtension = supportedExtensions.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(x => x.TrimStart('.').Equals(extension ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    string msg = "=> is Valid Extenstion";

                    // An empty extension is forced to invalid here.
                    if (string.IsNullOrEmpty(extension))
                        isValidExtension = false;

                    if (!isValidExtension)
                    {
                        invalidAttachmentCount += 1;
                        msg = "=> is NOT Valid Extenstion";
                    }
                    if (_doTrace)
                        tracer.Trace(supportedExtensions + "-" + extension + msg);
                }                
            }

            // With three attachments that all have unsupported extensions, the count is 3 and
            // equals the list size, so a no-attachment row is written. An empty list gives 0 == 0
            // and takes this path too. When no extension setting is found nothing is counted, so
            // only an empty list reaches this branch.
            if (invalidAttachmentCount == EmailAttachments.Count)
            {
                string message = "No Attachment in Email";
                if (IsUpdate)
                {
                    bool isUpdated = EmailQueueHelper.UpdateProcessQueue(service, tracer, TheEntity.Id,
                           PROCESSED_NO_ATTACHMENT, message);
                    if (isUpdated)
                        emailProcessQueueID =
                            TheEntity.Id.ToString();
                    else
                        emailProcessQueueID = string.Empty;
                }
                else
                    emailProcessQueueID =
                        EmailQueueHelper.AddEmailToQueue(TheEntity,
                           service, tracer, message, 0, 0, EmailQueueHelper.PROCESSED_NO_ATTACHMENT);

                if (_doTrace)
                    tracer.Trace("ID=>" + emailProcessQueueID + " Message=>" + message);
            }

            // This trace also runs when some attachments were supported, because no queue id is
            // produced in that case.
            if (string.IsNullOrEmpty(emailProcessQueueID))
            {
                tracer.Trace(string.Format("Invalid Email Attachment Found.  Total Attachment {0} AND Supported Attachment {1}",invalidAttachmentCount, EmailAttachments.Count));
            }
            return emailProcessQueueID;
        }


        /// <summary>
        /// Nothing is written when the largest attachment size is zero.
        /// </summary>
        public static string Chanakya(
            IOrganizationService service,
            ITracingService tracer,
            Entity TheEntity,
            string ParentLogicalName,
            int MaxFileSize,
            int TotalFileSize)
        {
            tracer.Trace(string.Format("Max {0} - Total {1}", MaxFileSize, TotalFileSize));
            string emailProcessQueueID = string.Empty;
            // With a positive largest size, it first tries to update the queue row whose id is
            // TheEntity.Id. The update sets WAITING_PROCESS, stores both sizes, writes
            // ParentLogicalName into popat_regardingname and clears the error text.
            if (MaxFileSize > 0)
            {
                bool isUpdated = EmailQueueHelper.UpdateProcessQueueNew(service, tracer, TheEntity.Id,
                           MaxFileSize,
                           TotalFileSize,
                           EmailQueueHelper.WAITING_PROCESS,
                           ParentLogicalName, string.Empty);

                if (isUpdated)
                    emailProcessQueueID = TheEntity.Id.ToString();
                else
                    emailProcessQueueID = string.Empty;

                // If the update throws, for example because no queue row has that id, the result
                // is empty and control goes to the create branch instead.
                if (!string.IsNullOrEmpty(emailProcessQueueID))
                {
                    if (_doTrace)
                        tracer.Trace("=>ENTITY ALREADY EXIST IN QUEUE ENTITY RECORDID=>" + emailProcessQueueID + "-UPDATED POPAT_READYTOPROCESS => TRUE");
                }
                else // if not available already
                {                   
                    // The fallback treats TheEntity as the email and creates a new row with RETRY
                    // status. Its new id is not assigned, so the method returns empty and the
                    // trace prints no id.
                    EmailQueueHelper.AddEmailToQueue(TheEntity,
                           service, tracer, string.Empty, MaxFileSize,
                           TotalFileSize,
                           EmailQueueHelper.RETRY);
                    if (_doTrace)
                        tracer.Trace("=>ENTITY CREATE SUCCESSFULL RECORDID=>" + emailProcessQueueID + "SET POPAT_READYTOPROCESS => TRUE");
                }
            }
            return emailProcessQueueID;
        }

        /// <summary>
        /// Always tries a create with WAITING_PROCESS, treating TheEntity as the email and never
        /// checking the sizes. If that create fails, it tries once more with RETRY. The second
        /// row's id is not kept, so the result stays empty even when the retry succeeds.
        /// </summary>
        public static string ChanakyaReceived(
            IOrganizationService service,
            ITracingService tracer,
            Entity TheEntity,
            int MaxFileSize,
            int TotalFileSize)
        {
            tracer.Trace(string.Format("Max {0} - Total {1}", MaxFileSize, TotalFileSize));
            string emailProcessQueueID = string.Empty;
            emailProcessQueueID = EmailQueueHelper.AddEmailToQueue(TheEntity,
                           service, tracer, string.Empty, MaxFileSize,
                           TotalFileSize,
                           WAITING_PROCESS);
            if (!string.IsNullOrEmpty(emailProcessQueueID))
            {
                if (_doTrace)
                    tracer.Trace("=>ENTITY CREATE SUCCESSFULL RECORDID=>" + emailProcessQueueID + "-CREATED POPAT_READYTOPROCESS => TRUE");
            }
            else // if not available already
            {                
                EmailQueueHelper.AddEmailToQueue(TheEntity,
                       service, tracer, string.Empty, MaxFileSize,
                       TotalFileSize,
                       EmailQueueHelper.RETRY);
                if (_doTrace)
                    tracer.Trace("=>ENTITY CREATE SUCCESSFULL RECORDID=>" + emailProcessQueueID + "SET POPAT_READYTOPROCESS => FALSE");
            }
            return emailProcessQueueID;
        }
        #endregion

        #region Message Queue
        /// <summary>
        /// Builds a queue row for the email and returns its new id as text. The result is empty
        /// when Create throws or returns an empty Guid. The sizes are stored exactly as passed, and
        /// Status takes the signature's default when omitted.
        /// </summary>
        public static string AddEmailToQueue(Entity email, IOrganizationService service,
                                               ITracingService tracer, string Message,
                                               int MaxFileSize, int TotalFileSize, int Status = 253040004)
        {

            string emailProcessQueueID = string.Empty;
            try
            {
                Entity entity = new Entity("popat_powerattachmentprocessqueueemail");
                // The email id is stored as text, not as a lookup, and the same holds for the
                // regarding id below.
                entity["popat_emailid"] = email.Id.ToString();
                entity["statuscode"] = new OptionSetValue(Status);
                entity["popat_maxattachmentsize"] = MaxFileSize;
                entity["popat_totalattachmentsize"] = TotalFileSize;
                // The regarding fields are set only for an email with a regardingobjectid.
                if (email.GetAttributeValue<EntityReference>("regardingobjectid") != null)
                {
                    entity["popat_regardingid"] = email.GetAttributeValue<EntityReference>("regardingobjectid")
                       .Id.ToString();
                    entity["popat_regardingname"] = email.GetAttributeValue<EntityReference>("regardingobjectid")
                       .LogicalName;
                }
                // Message is written even when empty, so callers that pass string.Empty clear the
                // error column on the new row.
                entity["popat_errorstatus"] = Message;
                Guid guid = service.Create(entity);
                if (guid != Guid.Empty)
                {
                    emailProcessQueueID = guid.ToString();
                }
            }
            catch (Exception ex)
            {
                tracer.Trace("Error in Create Email Record to Power Attachment " + ex.ToString());
                emailProcessQueueID = string.Empty;
            }
            return emailProcessQueueID;
        }

        /// <summary>
        /// Reads popat_supportedextensions from the first configuration record that holds it.
        /// Returns empty when no record holds it and null when the query throws.
        /// </summary>
        public static string GetSupportedExtensions(IOrganizationService service)
        {
            string entityName = "popat_powerattachmentconfiguration";
            string supportedExtensions = string.Empty;
            try
            {
                // The filter skips configuration rows without a value. If several rows have one,
                // the first row returned wins, and the query sets no order.
                string fetchXml = "<fetch version=\"1.0\"  output-format=\"xml-platform\"  mapping=\"logical\" distinct=\"false\"><entity name=\"" + entityName + @"""><all-attributes /><filter><condition attribute=""popat_supportedextensions"" operator=""not-null"" /></filter></entity></fetch>";				
                EntityCollection configCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));
                if (configCollection != null && configCollection.Entities.Count > 0 && configCollection.Entities[0].Attributes.Contains("popat_supportedextensions"))
                {
                    supportedExtensions = configCollection.Entities[0].Attributes["popat_supportedextensions"].ToString();
                }
            }
            catch (Exception)
            {
                supportedExtensions=null;
            }
            return supportedExtensions;
        }

        /// <summary>
        /// Reads every configuration row but keeps only the last row's popat_supportedextensions,
        /// because each pass of the loop overwrites the variable. A last row without the column
        /// yields an empty list even if earlier rows had a value. Query errors are rethrown
        /// unchanged.
        /// </summary>
        public static List<string> GetExcludeEntityList(IOrganizationService service)
        {
            List<string> _excludeKeywords = new List<string>();
            try
            {
                string queryExcludeEntity = string.Empty;
                string entityName = "popat_powerattachmentconfiguration";                
                string fetchXml = "<fetch version=\"1.0\"  output-format=\"xml-platform\"  mapping=\"logical\" distinct=\"false\"><entity name=\"" + entityName + @"""><all-attributes /></entity></fetch>";				
                EntityCollection configCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));
                if (configCollection != null && configCollection.Entities != null && configCollection.Entities.Count > 0)
                {
                    foreach (var entity in configCollection.Entities)
                    {
                        queryExcludeEntity = entity.Attributes.Contains("popat_supportedextensions") ? entity.Attributes["popat_supportedextensions"].ToString() : "";
                    }
                    if (!string.IsNullOrWhiteSpace(queryExcludeEntity))
                    {
                        // Splitting on commas alone keeps spaces and dots, so "pdf, .docx" gives
                        // "pdf" and " .docx".
                        string[] excludeKeywords = queryExcludeEntity.Split(',');
                        _excludeKeywords.AddRange(System.Linq.Enumerable.ToList(excludeKeywords));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return _excludeKeywords;
        }


        /// <summary>
        /// Runs the same query and steps as GetExcludeEntityList and returns the same result.
        /// </summary>
        public static List<string> GetExcludeEntityListSecond(IOrganizationService service)
        {
            List<string> _excludeKeywords = new List<string>();
            try
            {
                string queryExcludeEntity = string.Empty;
                string entityName = "popat_powerattachmentconfiguration";                
                string fetchXml = "<fetch version=\"1.0\"  output-format=\"xml-platform\"  mapping=\"logical\" distinct=\"false\"><entity name=\"" + entityName + @"""><all-attributes /></entity></fetch>";				
                EntityCollection configCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));
                if (configCollection != null && configCollection.Entities != null && configCollection.Entities.Count > 0)
                {
                    foreach (var entity in configCollection.Entities)
                    {
                        queryExcludeEntity = entity.Attributes.Contains("popat_supportedextensions") ? entity.Attributes["popat_supportedextensions"].ToString() : "";
                    }
                    if (!string.IsNullOrWhiteSpace(queryExcludeEntity))
                    {
                        string[] excludeKeywords = queryExcludeEntity.Split(',');
                        _excludeKeywords.AddRange(System.Linq.Enumerable.ToList(excludeKeywords));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return _excludeKeywords;
        }

        /// <summary>
        /// Sets the status reason and error text on an existing queue row by id. It returns true
        /// only when Update returns without throwing, and otherwise traces the exception message
        /// and returns false.
        /// </summary>
        public static bool UpdateProcessQueue(IOrganizationService service, ITracingService tracer,
            Guid RecordId, int StatusReason, string Error)
        {
            bool isUpdated = false;

            try
            {
                Entity entity = new Entity("popat_powerattachmentprocessqueueemail");
                entity.Id = RecordId;
                entity["statuscode"] = new OptionSetValue(StatusReason);
                entity["popat_errorstatus"] = Error;
                service.Update(entity);
                isUpdated = true;
            }
            catch (Exception ex)
            {
                tracer.Trace("Error in Update Email Process Queue Record" + ex.Message);
            }
            return isUpdated;
        }

        /// <summary>
        /// Works like UpdateProcessQueue but also overwrites both size columns and
        /// popat_regardingname. Each call therefore replaces the stored regarding name with
        /// ParentLogicalName, even when that value is empty.
        /// </summary>
        public static bool UpdateProcessQueueNew(IOrganizationService service,
               ITracingService tracer, Guid RecordId, int MaxSize, int TotalSize,
               int StatusReason, string ParentLogicalName, string Error)
        {
            bool isUpdated = false;
            try
            {
                Entity entity = new Entity("popat_powerattachmentprocessqueueemail");
                entity.Id = RecordId;
                entity["statuscode"] = new OptionSetValue(StatusReason);
                entity["popat_errorstatus"] = Error;
                entity["popat_maxattachmentsize"] = MaxSize;
                entity["popat_totalattachmentsize"] = TotalSize;
                entity["popat_regardingname"] = ParentLogicalName;
                service.Update(entity);
                isUpdated = true;
            }
            catch (Exception ex)
            {
                tracer.Trace("Error in Update Email Process Queue Record" + ex.Message);
            }
            return isUpdated;
        }
        #endregion

        #region Email Attachment and File Size
        /// <summary>
        /// Returns (max size, total size, attachments) in attachmentnumber order. Any error is
        /// thrown to the caller. The static size fields are overwritten with these results.
        /// </summary>
        public static Tuple<int, int, List<ActivityAttachment>> GetAttachmentsDetailforEmail(IOrganizationService service, ITracingService tracer,
            string EmailID)
        {
            List<ActivityAttachment> activityAttachment = new List<ActivityAttachment>();
            int minFileSize = 0;
            int maxFileSize = 0;
            int totalFileSize = 0;
            try
            {
                // EmailID is escaped with SecurityElement.Escape because it is placed inside an
                // XML attribute value of the query.
                string emailAttachmentFetch = "<fetch version=\"1.0\"  output-format=\"xml-platform\" mapping=\"logical\" distinct=\"false\"><entity name=\"activitymimeattachment\"><attribute name=\"activitymimeattachmentid\" /><attribute name=\"objectid\" /><attribute name=\"filename\" /><attribute name=\"filesize\" /><order attribute=\"attachmentnumber\" descending=\"false\" /><filter type=\"and\"><condition attribute=\"objectid\" operator=\"eq\" uitype=\"email\" value=\"" + System.Security.SecurityElement.Escape(EmailID) + "\" /></filter></entity></fetch>";
                RetrieveMultipleRequest fetchRequest =
                new RetrieveMultipleRequest
                {
                    Query = new FetchExpression(emailAttachmentFetch)
                };
                EntityCollection emailAttachmentCollection = ((RetrieveMultipleResponse)service.Execute(fetchRequest)).EntityCollection;
                // A null collection would throw here, before the null check below, and is thrown
                // to the caller.
                if (emailAttachmentCollection.Entities.Count == 0)
                {
                    if (_doTrace)
                        tracer.Trace("No Email Attachments found!!");
                }
                if (emailAttachmentCollection != null && emailAttachmentCollection.Entities.Count > 0)
                {
                    activityAttachment.Clear();
                    int index = 0;
                    foreach (Entity attachment in emailAttachmentCollection.Entities)
                    {
                        ActivityAttachment act = new ActivityAttachment();
                        act.ActivityAttachmentId = attachment.Id;
                        act.ObjectId = attachment.GetAttributeValue<EntityReference>("objectid");
                        act.FileName = attachment.GetAttributeValue<string>("filename") ?? string.Empty;
                        // GetAttributeValue<int> reads a missing filesize as 0, and that 0 still
                        // counts towards the minimum and the total.
                        act.FileSize = attachment.GetAttributeValue<int>("filesize");
                        activityAttachment.Add(act);

                        // Names of two characters or fewer, such as ".x", get an empty extension
                        // even though they hold a dot, while "a.b" gives "b".
                        string extension = string.Empty;
                        // For "report.pdf", GetExtension gives ".pdf" and TrimStart('.') gives
                        // "pdf". A name ending in "." gives an empty extension, and so does a null
                        // filename, which is taken as empty.
                        if (act.FileName.Contains('.') && act.FileName.Length > 2)
                        {
                            extension = System.IO.Path.GetExtension(act.FileName);
                            act.Extension = extension.TrimStart('.');
                        }
                        else if (!act.FileName.Contains('.'))                        
                            act.Extension = string.Empty;                        
                        else                                                    
                            act.Extension = string.Empty;                        

                        #region Find Min Max Email Att Size
                        int fSize = act.FileSize;
                        // The first attachment seeds all three values. For sizes 300, 100 and 500,
                        // this gives a minimum of 100, a maximum of 500 and a total of 900. With
                        // no attachments, all three stay 0.
                        if (index == 0)
                        {
                            minFileSize = fSize;
                            maxFileSize = fSize;
                            totalFileSize = fSize;
                        }
                        else
                        {
                            if (fSize < minFileSize) minFileSize = fSize;
                            if (fSize > maxFileSize) maxFileSize = fSize;
                            totalFileSize = totalFileSize + fSize;
                        }
                        #endregion Find Min Max Email Att Size
                        index++;
                    }
                    // Clearing the fetched collection does not affect the returned list, which
                    // holds separately built ActivityAttachment objects.
                    emailAttachmentCollection.Entities.Clear();
                }
            }
            catch (Exception)
            {
                throw;
            }
            // These static writes happen only when the query succeeds. An exception skips them and
            // leaves the previous email's values in place.
            _minFileSizeInEmail = minFileSize;
            _maxFileSizeInEmail = maxFileSize;
            _totalFileSizeInEmail = totalFileSize;
            if (_doTrace)
                tracer.Trace(_minFileSizeInEmail + "-" + _maxFileSizeInEmail + "-" + _totalFileSizeInEmail);

            // The minimum size is traced and stored, but it is not part of the returned tuple.
            return new Tuple<int, int, List<ActivityAttachment>>(maxFileSize, totalFileSize, activityAttachment);
        }
        #endregion Email Att and File Size
    }
    
    /// <summary>
    /// Holder filled by GetAttachmentsDetailforEmail. ObjectId starts as an empty reference and is
    /// then replaced by the attachment's objectid, which is null when that column is missing.
    /// </summary>
    public class ActivityAttachment
    {
        public ActivityAttachment()
        {
            this.ObjectId = new EntityReference();
        }
        public System.Guid ActivityAttachmentId { get;set; }
        public string FileName { get;set; }
        public string Extension { get; set; }
        public int FileSize { get; set; }
        public EntityReference ObjectId { get;set; }
    }
}
