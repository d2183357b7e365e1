/*
 * Handles a client extension call inside a CRM plug-in context in one of two modes, chosen by the
 * pipe-separated parameters: it either lists the file attachments linked to one record, or fetches
 * the bytes of one file from SharePoint. Execute first loads SharePoint settings from a
 * configuration entity and the caller's time zone code into instance fields. In listing mode it
 * fills lstSPAttachments from three queries (notes, activity attachments, email attachments) and
 * sorts the list newest first. In download mode it fills fileContent and fileName. Results and any
 * error message are exposed through read-only DataMember properties and returned as the JSON from
 * ToJSONString, so settings and time zone must be loaded before the finders or the download run.
 */
#region Directives
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Linq;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Contract.Helper;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.Helpers;
using TelriNia.Xrm.PowerPack.PowerAttachment.Configuration.DrariVan;
using Microsoft.Crm.Sdk.Messages;
#endregion
namespace TelriNia.Xrm.PowerPack.PowerAttachment.DrariVan
{
    #region Class SPAttachmentExtension
    [DataContract]
    public partial class SPAttachmentExtension : TelriNia.Xrm.Common.DrariVan
    {
        /// <summary>
        /// Format for every ModifiedOn string: zero-padded month and day, four-digit year, unpadded
        /// 12-hour hour, minutes and an AM/PM marker. The sort in Execute parses these strings back
        /// with Convert.ToDateTime, so the two must stay compatible.
        /// </summary>
        private const string DateTimeFormat = "MM/dd/yyyy h:mm tt";
        private readonly Dictionary<string, string> _parameters;
        /// <summary>
        /// _trace and _myContext are set at the start of Execute and read by every other method, so
        /// those methods only work after Execute has begun.
        /// </summary>
        private ITracingService _trace;
        private IPluginExecutionContext _myContext;
        /// <summary>
        /// Stays null until Execute reads the user's setting; the finder methods pass it to
        /// GetLocalTimeFromUtcTime for each row.
        /// </summary>
        private int? timezonecode = null;
        /// <summary>
        /// Created fresh in the entityid branch before the finders run, because each finder appends
        /// to it; in the SPURL branch it stays unset.
        /// </summary>
        private List<SPAttachment> lstSPAttachments;
        /// <summary>
        /// fileContent and fileName are filled only by DownloadFileFromSharePoint.
        /// </summary>
        private byte[] fileContent;
        private string fileName;
        /// <summary>
        /// The fields from here to strOutlookURL are filled by InitializeSharePointSiteUrl from
        /// configuration rows; a key with no row leaves its field null.
        /// </summary>
        private string strSharePointSiteURL;
        private string strSharePointDocumentLibraryName;
        /// <summary>
        /// Raw text of the on-premise setting. It is later read with bool.TryParse, so only "true"
        /// in any letter case counts as on-premise.
        /// </summary>
        private string strHasSPDeployed;
        private string strUserName;
        private string strPassword;
        private string strDomain;
        /// <summary>
        /// Holds the ProxyURL setting value and is handed to the download helper.
        /// </summary>
        private string strOutlookURL;
        /// <summary>
        /// Set only in Execute's catch block, so a client sees failures through ErrorMessage rather
        /// than as an exception.
        /// </summary>
        private string strErrorMessage;

        #region Constructor
        /// <summary>
        /// Creates a new instance of <see cref="SPAttachmentExtension" />
        /// </summary>
        /// <param name="extensionParams">Custom extension parameters</param>
        public SPAttachmentExtension(Dictionary<string, string> extensionParams)
        {
            // A null dictionary stops construction at once with a plug-in exception.
            if (extensionParams == null)
                throw new InvalidPluginExecutionException("Bad initialization, extensionParams shouldn't be null.");

            _parameters = extensionParams;
        }
        #endregion Constructor

        #region Data Extension Properties
        /// <summary>
        /// The empty setters on these DataMember properties let the serializer treat them as
        /// read/write members, while any value it assigns is dropped; the getters only expose the
        /// backing fields.
        /// </summary>
        [DataMember]
        public List<SPAttachment> SPAttachments
        {
            set { }
            get
            {
                return lstSPAttachments;
            }
        }

        [DataMember]
        public byte[] SPFileContent
        {
            set { }
            get
            {
                return fileContent;
            }
        }

        [DataMember]
        public string SharPointSiteURL
        {
            set { }
            get
            {
                return strSharePointSiteURL;
            }
        }

        [DataMember]
        public string SharPointDocLibName
        {
            set { }
            get
            {
                return strSharePointDocumentLibraryName;
            }
        }

        [DataMember]
        public string FileName
        {
            set { }
            get
            {
                return fileName;
            }
        }

        [DataMember]
        public string ErrorMessage
        {
            set { }
            get
            {
                return strErrorMessage;
            }
        }
        #endregion

        #region Extension Execute
        /// <summary>
        /// Executes when the Extension gets called on the client.
        /// </summary>
        /// <param name="strParams">string parameters from client request</param>
        /// <param name="pvdr">Service Provider <see cref="IServiceProvider" /></param>
        /// <param name="svc">Organization Service Proxy <see cref="IOrganizationService" /></param>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // These service lookups run outside the try block, so a failure here reaches the
            // caller as an exception instead of landing in ErrorMessage.
            _trace = (ITracingService)pvdr.GetService(typeof(ITracingService));
            var serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            _myContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            // Passing null gives a service that runs as the system user; it is used for the
            // configuration, time zone and download calls. userService runs as the calling user,
            // so the attachment queries only return rows that user may read.
            IOrganizationService service = serviceFactory.CreateOrganizationService(null);
            IOrganizationService userService = serviceFactory.CreateOrganizationService(_myContext.UserId);
            try
            {
                //Get timezonecode of Current User
                _trace.Trace("Execute - Start " + DateTime.Now);
                // Must come first: the download reads the SharePoint fields it sets, and
                // getTimeZoneCodeOfCurrentUser must finish before the finders convert ModifiedOn
                // values.
                InitializeSharePointSiteUrl(service);
                timezonecode = getTimeZoneCodeOfCurrentUser(service);
                // Parameters arrive as key=value pairs joined by '|'; for example
                // "entityid=<guid>|x=y" gives the keys "entityid" and "x". A pair without '='
                // throws on keyvalue[1], and a repeated key throws in ToDictionary. For a value
                // containing '=', only the text between the first and second '=' is kept. Any of
                // these exceptions ends in the catch block.
                var parameters = strParams.Split('|');
                var parametersDictionary = parameters.Select(parameter => parameter.Split('=')).ToDictionary(keyvalue => keyvalue[0], keyvalue => keyvalue[1]);

                // entityid wins when both keys are present. If neither is present, nothing is
                // loaded and the JSON of the empty state is returned.
                if (parametersDictionary.ContainsKey("entityid"))
                {
                    string strEntityId = parametersDictionary["entityid"];
                    _trace.Trace("Get Entity Id");
                    // new Guid throws FormatException for malformed text, which the catch block
                    // turns into ErrorMessage.
                    Guid entityid = new Guid(strEntityId);
                    // Rebuilt on every listing call, so results from an earlier call on the same
                    // instance do not pile up.
                    lstSPAttachments = new List<SPAttachment>();
                    FindNotesAttachments(userService, entityid);
                    FindActivityAttachments(userService, entityid);
                    FindEmailAttachments(userService, entityid);

                    // Orders newest first. CompareTo gives -1 when the first date is earlier, and
                    // multiplying by -1 turns that into 1, so the later item moves ahead. For
                    // example, with A on 01/02 and B on 01/05, A.CompareTo(B) is -1, the delegate
                    // returns 1, and B sorts before A. A null ModifiedOn converts to
                    // DateTime.MinValue and sinks to the end.
                    lstSPAttachments.Sort(
                           delegate (SPAttachment SPAttachment1, SPAttachment SPAttachment2)
                           {
                               int orderByModifiedOnValue = -1;
                               DateTime date1 = Convert.ToDateTime(SPAttachment1.ModifiedOn);
                               return orderByModifiedOnValue * date1.CompareTo(Convert.ToDateTime(SPAttachment2.ModifiedOn));
                           }
                           );
                    _trace.Trace("Get Activity Record Id End");
                }
                else if (parametersDictionary.ContainsKey("SPURL"))
                {
                    _trace.Trace("Get Activity Record Id End");
                    string spURL = parametersDictionary["SPURL"];
                    // The system-user service is passed on here; the download itself reads the
                    // SharePoint settings loaded earlier.
                    DownloadFileFromSharePoint(service, spURL);
                    _trace.Trace("Get Activity Record Id End");
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the client; the stack trace goes to the trace log
                // alone.
                strErrorMessage = ex.Message;
                _trace.Trace("Error Message" + ex.Message + "StackTrace" + ex.StackTrace);
            }
            // Reached in both branches and after errors, so the JSON holds whatever fields were
            // filled before any failure.
            return ToJSONString();
        }
        #endregion

        #region Find the list of attachments
        /// <summary>
        /// Find the attachments for Notes(Annotation)
        /// </summary>
        /// <param name="service">CRM webservice</param>
        /// <param name="EntityId"> Guid of record</param>
        private void FindNotesAttachments(IOrganizationService service, Guid EntityId)
        {
            _trace.Trace("Get Task Notes Start");
            try
            {
                // Queries notes regarding the record, inner-joined to the attachment entity on
                // _IdField = _ObjectIdField, so notes without a matching attachment row are left
                // out.
                QueryExpression query = new QueryExpression();
                query.EntityName = _AnnotationEntityName;

                query.ColumnSet = new ColumnSet(_IdField, _RegardingObjectId, _SubjectField, _DescriptionField, _ModifiedByField, _ModifiedOnField);

                LinkEntity AttachmentLoopUp = new LinkEntity(_AnnotationEntityName, _AttachmentEntityName, _IdField, _ObjectIdField, JoinOperator.Inner);
                AttachmentLoopUp.EntityAlias = _AttachmentAlias;

                // Linked columns come back as AliasedValue entries keyed "<alias>.<column>", which
                // is why the reads below prefix them with _AttachmentAlias and a dot.
                AttachmentLoopUp.Columns = new ColumnSet(filename, attachmentbodyfieldname, filesize);

                FilterExpression filter1 = new FilterExpression(LogicalOperator.And);

                // Notes are matched on their own regarding field, equal to the requested record
                // id.
                filter1.AddCondition(_RegardingObjectId, ConditionOperator.Equal, EntityId);

                query.LinkEntities.Add(AttachmentLoopUp);
                query.Criteria.AddFilter(filter1);

                EntityCollection CRMresults = service.RetrieveMultiple(query);

                foreach (Entity record in CRMresults.Entities)
                {
                    // Each row becomes one item tagged ParentEntity.Notes; RegardingObjectId is
                    // the requested id, not a value read from the row.
                    SPAttachment SPAttachment = new SPAttachment();
                    SPAttachment.RegardingObjectId = EntityId;
                    SPAttachment.AttachmentParent = ParentEntity.Notes;
                    // Each attribute is copied only when present in the row, so missing values
                    // leave the item's defaults.
                    if (record.Contains(_IdField))
                    {
                        SPAttachment.RecordId = record.GetAttributeValue<Guid>(_IdField);
                    }
                    if (record.Contains(_SubjectField))
                        SPAttachment.Subject = record.GetAttributeValue<string>(_SubjectField);
                    if (record.Contains(_DescriptionField))
                        SPAttachment.Description = record.GetAttributeValue<string>(_DescriptionField);
                    if (record.Contains(_ModifiedByField))
                        SPAttachment.ModifiedBy = record.GetAttributeValue<EntityReference>(_ModifiedByField).Name;
                    if (record.Contains(_ModifiedOnField))
                    {
                        // Converted through GetLocalTimeFromUtcTime and then formatted with
                        // DateTimeFormat, which costs one service call per row.
                        DateTime utcModifiedOn = record.GetAttributeValue<DateTime>(_ModifiedOnField);
                        //Display Annotation.ModifiedOn value based on preferred timezone of current user
                        DateTime localModifiedOn = GetLocalTimeFromUtcTime(utcModifiedOn, this.timezonecode, service);
                        SPAttachment.ModifiedOn = localModifiedOn.ToString(DateTimeFormat);
                    }

                    if (record.Contains(_AttachmentAlias + "." + filename))
                        SPAttachment.FileName = (string)record.GetAttributeValue<AliasedValue>(_AttachmentAlias + "." + filename).Value;
                    if (record.Contains(_AttachmentAlias + "." + attachmentbodyfieldname))
                        SPAttachment.FileURL = (string)record.GetAttributeValue<AliasedValue>(_AttachmentAlias + "." + attachmentbodyfieldname).Value;
                    if (record.Contains(_AttachmentAlias + "." + filesize))
                        SPAttachment.FileSize = (int)record.GetAttributeValue<AliasedValue>(_AttachmentAlias + "." + filesize).Value;
                    lstSPAttachments.Add(SPAttachment);
                }
                _trace.Trace("Get Task Notes End");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Find the attachments for Appointments
        /// </summary>
        /// <param name="service">CRM webservice</param>
        /// <param name="EntityId"> Guid of record</param>
        private void FindActivityAttachments(IOrganizationService service, Guid EntityId)
        {
            _trace.Trace("Get Activity Attachment Start");
            try
            {
                // Starts from the attachment entity, inner-joins it to ActivityMimeAttachment and
                // that to Activity; Distinct drops repeated rows that the two joins can produce.
                QueryExpression query = new QueryExpression();
                query.Distinct = true;
                query.EntityName = _AttachmentEntityName;

                query.ColumnSet = new ColumnSet(filename, attachmentbodyfieldname, filesize);

                // The attachment row joins to ActivityMimeAttachment through _FileAttachmentField
                // matched to its Id field.
                LinkEntity AttLinkEntity = new LinkEntity(_AttachmentEntityName, ActivityMimeAttachment.EntityName, _FileAttachmentField, ActivityMimeAttachment.Fields.Id, JoinOperator.Inner);
                AttLinkEntity.EntityAlias = ActivityMimeAttachment.EntityName;
                AttLinkEntity.Columns = new ColumnSet(ActivityMimeAttachment.Fields.Id, RegardingObjectId, _SubjectField, ActivityMimeAttachment.Fields.Body, _ModifiedByField, _ModifiedOnField);

                LinkEntity ActLinkEntity = new LinkEntity(ActivityMimeAttachment.EntityName, Activity.EntityName, ActivityMimeAttachment.Fields.Id, _RegardingObjectId, JoinOperator.Inner);
                ActLinkEntity.EntityAlias = Activity.EntityAlias;
                ActLinkEntity.Columns = new ColumnSet(IdField, _RegardingObjectId, DescriptionField, _SubjectField);

                FilterExpression filter1 = new FilterExpression(LogicalOperator.And);

                // The condition sits in the link criteria, so it is tested against the joined
                // ActivityMimeAttachment rows; only attachments whose linked row regards the
                // requested record remain.
                filter1.AddCondition(RegardingObjectId, ConditionOperator.Equal, EntityId);

                AttLinkEntity.LinkCriteria.AddFilter(filter1);
                AttLinkEntity.LinkEntities.Add(ActLinkEntity);
                query.LinkEntities.Add(AttLinkEntity);

                EntityCollection CRMresults = service.RetrieveMultiple(query);

                foreach (Entity record in CRMresults.Entities)
                {
                    SPAttachment SPAttachment = new SPAttachment();
                    SPAttachment.RegardingObjectId = EntityId;
                    // Items from this query are tagged ParentEntity.Appointment.
                    SPAttachment.AttachmentParent = ParentEntity.Appointment;
                    // The record id comes from the Activity alias, while subject, body and
                    // modified fields come from the ActivityMimeAttachment alias.
                    if (record.Contains(Activity.EntityAlias + "." + IdField))
                    {
                        SPAttachment.RecordId = (Guid)record.GetAttributeValue<AliasedValue>(Activity.EntityAlias + "." + IdField).Value;
                    }
                    if (record.Contains(ActivityMimeAttachment.EntityName + "." + _SubjectField))
                        SPAttachment.Subject = (string)record.GetAttributeValue<AliasedValue>(ActivityMimeAttachment.EntityName + "." + _SubjectField).Value;
                    if (record.Contains(ActivityMimeAttachment.EntityName + "." + ActivityMimeAttachment.Fields.Body))
                        SPAttachment.Description = (string)record.GetAttributeValue<AliasedValue>(ActivityMimeAttachment.EntityName + "." + ActivityMimeAttachment.Fields.Body).Value;
                    if (record.Contains(ActivityMimeAttachment.EntityName + "." + _ModifiedByField))
                        SPAttachment.ModifiedBy = ((EntityReference)record.GetAttributeValue<AliasedValue>(ActivityMimeAttachment.EntityName + "." + _ModifiedByField).Value).Name;
                    if (record.Contains(ActivityMimeAttachment.EntityName + "." + _ModifiedOnField))
                    {
                        DateTime utcModifiedOn = (DateTime)record.GetAttributeValue<AliasedValue>(ActivityMimeAttachment.EntityName + "." + _ModifiedOnField).Value;
                        //Display ModifiedOn value based on preferred timezone of current user
                        DateTime localModifiedOn = GetLocalTimeFromUtcTime(utcModifiedOn, this.timezonecode, service);
                        SPAttachment.ModifiedOn = localModifiedOn.ToString(DateTimeFormat);
                    }

                    // The file columns belong to the root entity, so they are read without an
                    // alias prefix and without AliasedValue.
                    if (record.Contains(filename))
                        SPAttachment.FileName = record.GetAttributeValue<string>(filename);
                    if (record.Contains(attachmentbodyfieldname))
                        SPAttachment.FileURL = record.GetAttributeValue<string>(attachmentbodyfieldname);
                    if (record.Contains(filesize))
                        SPAttachment.FileSize = record.GetAttributeValue<int>(filesize);
                    lstSPAttachments.Add(SPAttachment);
                }
                _trace.Trace("Get Activity Attachment End");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Find the Email Message Attachments
        /// </summary>
        /// <param name="service">CRM webservice</param>
        /// <param name="EntityId"> Guid of record</param>
        private void FindEmailAttachments(IOrganizationService service, Guid EntityId)
        {
            _trace.Trace("Get Email Attachments Start");
            try
            {
                // Same shape as the activity query, but it joins through _EmailAttachmentField to
                // EmailEntityName and reads EmailModifiedByField and EmailModifiedOnField.
                QueryExpression query = new QueryExpression();
                query.Distinct = true;
                query.EntityName = _AttachmentEntityName;

                query.ColumnSet = new ColumnSet(filename, attachmentbodyfieldname, filesize);

                LinkEntity EmailLinkEntity = new LinkEntity(_AttachmentEntityName, EmailEntityName, _EmailAttachmentField, ActivityMimeAttachment.Fields.Id, JoinOperator.Inner);
                EmailLinkEntity.EntityAlias = EmailEntityName;

                EmailLinkEntity.Columns = new ColumnSet(ActivityMimeAttachment.Fields.Id, RegardingObjectId, _SubjectField, ActivityMimeAttachment.Fields.Body, EmailModifiedByField, EmailModifiedOnField);
                LinkEntity ActLinkEntity = new LinkEntity(EmailEntityName, Activity.EntityName, ActivityMimeAttachment.Fields.Id, _RegardingObjectId, JoinOperator.Inner);
                ActLinkEntity.EntityAlias = Activity.EntityAlias;
                ActLinkEntity.Columns = new ColumnSet(IdField, _RegardingObjectId, DescriptionField, _SubjectField);

                FilterExpression filter1 = new FilterExpression(LogicalOperator.And);

                filter1.AddCondition(RegardingObjectId, ConditionOperator.Equal, EntityId);

                // The record filter again sits on the email link, so only attachments whose email
                // regards the requested record are returned.
                EmailLinkEntity.LinkCriteria.AddFilter(filter1);
                EmailLinkEntity.LinkEntities.Add(ActLinkEntity);
                query.LinkEntities.Add(EmailLinkEntity);

                EntityCollection CRMresults = service.RetrieveMultiple(query);

                foreach (Entity record in CRMresults.Entities)
                {
                    SPAttachment SPAttachment = new SPAttachment();

                    SPAttachment.RegardingObjectId = EntityId;
                    // Items from this query are tagged ParentEntity.Email.
                    SPAttachment.AttachmentParent = ParentEntity.Email;
                    if (record.Contains(Activity.EntityAlias + "." + IdField))
                        SPAttachment.RecordId = (Guid)record.GetAttributeValue<AliasedValue>(Activity.EntityAlias + "." + IdField).Value;
                    if (record.Contains(EmailEntityName + "." + _SubjectField))
                        SPAttachment.Subject = (string)record.GetAttributeValue<AliasedValue>(EmailEntityName + "." + _SubjectField).Value;
                    if (record.Contains(EmailEntityName + "." + ActivityMimeAttachment.Fields.Body))
                        SPAttachment.Description = (string)record.GetAttributeValue<AliasedValue>(EmailEntityName + "." + ActivityMimeAttachment.Fields.Body).Value;
                    if (record.Contains(EmailEntityName + "." + EmailModifiedByField))
                        SPAttachment.ModifiedBy = ((EntityReference)record.GetAttributeValue<AliasedValue>(EmailEntityName + "." + EmailModifiedByField).Value).Name;
                    if (record.Contains(EmailEntityName + "." + EmailModifiedOnField))
                    {
                        DateTime utcModifiedOn = (DateTime)record.GetAttributeValue<AliasedValue>(EmailEntityName + "." + EmailModifiedOnField).Value;
                        //Display ModifiedOn value based on preferred timezone of current user
                        DateTime localModifiedOn = GetLocalTimeFromUtcTime(utcModifiedOn, this.timezonecode, service);
                        SPAttachment.ModifiedOn = localModifiedOn.ToString(DateTimeFormat);
                    }

                    if (record.Contains(filename))
                        SPAttachment.FileName = record.GetAttributeValue<string>(filename);
                    if (record.Contains(attachmentbodyfieldname))
                        SPAttachment.FileURL = record.GetAttributeValue<string>(attachmentbodyfieldname);
                    if (record.Contains(filesize))
                        SPAttachment.FileSize = record.GetAttributeValue<int>(filesize);
                    lstSPAttachments.Add(SPAttachment);
                }
                _trace.Trace("Get Email Attachments End");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Download the file from SharePoint
        /// </summary>
        /// <param name="service">CRM webservice</param>
        /// <param name="FileURL">file URL in SharePoint</param>
        private void DownloadFileFromSharePoint(IOrganizationService service, string FileURL)
        {
            try
            {
                // Path.GetFileName keeps the text after the last slash or backslash; for example
                // ".../Shared Documents/report.pdf" gives "report.pdf".
                this.fileName = Path.GetFileName(FileURL);
                // The organisation URL comes from the settings factory, separately from
                // strSharePointSiteURL.
                string orgURL = _SettingsFactory.SharePointSiteUrl(service);
                bool onPremise = false;
                // TryParse leaves onPremise false for null or unparseable text; for example "Yes"
                // gives false.
                bool.TryParse(strHasSPDeployed, out onPremise);
                // When not on-premise, the stored domain is cleared on the instance before the
                // call and the last argument becomes true.
                if (!onPremise)
                {
                    this.strDomain = null;
                }
                // Combines the settings loaded by InitializeSharePointSiteUrl with the
                // organisation id and name from the context; the returned bytes are exposed as
                // SPFileContent.
                this.fileContent = Util.DownLoadFileFromSharePoint(this.strSharePointSiteURL, FileURL, this.strUserName, this.strPassword, this.strDomain, this.strOutlookURL, _myContext.OrganizationId.ToString(), _myContext.OrganizationName, orgURL, !onPremise);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>  
        /// Retrieves all required Settings of SPAttachment from config table in CRM.   
        /// </summary>  
        /// <param name="service">CRM OrganizationService.</param>  
        /// <returns>void.</returns>  
        private void InitializeSharePointSiteUrl(IOrganizationService service)
        {
            // A single query with an OR filter fetches every wanted setting key in one round trip.
            QueryExpression query = new QueryExpression();
            query.Distinct = true;
            query.EntityName = _xrmconfiguration;
            query.ColumnSet = new ColumnSet(_Key, _SettingField);

            FilterExpression filter1 = new FilterExpression(LogicalOperator.Or);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SharePointSiteUrl);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SharePointDocumentLibraryName);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SharePointUser);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SharePointPassword);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SharePointDomain);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.ProxyURL);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.AuthenticationPolicyType);
            filter1.AddCondition(_Key, ConditionOperator.Equal, SPAttachmentExtension.SPDeployedOnPremise);

            query.Criteria.AddFilter(filter1);
            EntityCollection CRMresults = service.RetrieveMultiple(query);

            // Rows are handled in the order returned; if one key has several rows, the last one
            // overwrites the earlier ones.
            foreach (Entity record in CRMresults.Entities)
            {
                switch (record.GetAttributeValue<string>(_Key))
                {
                    case SPAttachmentExtension.SharePointSiteUrl:
                        // TrimEnd removes every trailing '/', so "site/a//" becomes "site/a". A
                        // null setting value throws here, and the exception ends in Execute's
                        // catch block.
                        this.strSharePointSiteURL = record.GetAttributeValue<string>(_SettingField).TrimEnd('/');
                        break;
                    case SPAttachmentExtension.SharePointDocumentLibraryName:
                        this.strSharePointDocumentLibraryName = record.GetAttributeValue<string>(_SettingField).TrimEnd('/');
                        break;
                    case SPAttachmentExtension.SharePointUser:
                        this.strUserName = record.GetAttributeValue<string>(_SettingField);
                        break;
                    case SPAttachmentExtension.SharePointPassword:
                        this.strPassword = record.GetAttributeValue<string>(_SettingField);
                        break;
                    case SPAttachmentExtension.SharePointDomain:
                        this.strDomain = record.GetAttributeValue<string>(_SettingField);
                        break;
                    case SPAttachmentExtension.ProxyURL:
                        this.strOutlookURL = record.GetAttributeValue<string>(_SettingField);
                        break;
                    case SPAttachmentExtension.SPDeployedOnPremise:
                        this.strHasSPDeployed = record.GetAttributeValue<string>(_SettingField);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Retrieve current user's timezone setting
        /// </summary>
        /// <param name="service">CRM webservice</param>
        private int? getTimeZoneCodeOfCurrentUser(IOrganizationService service)
        {
            // Reads the usersettings row of the context user through the service it is given,
            // which Execute passes as the system-user service.
            QueryExpression userQuery = new QueryExpression("usersettings");
            userQuery.ColumnSet = new ColumnSet("timezonecode");
            userQuery.Criteria = new FilterExpression
            {
                Conditions =
                {
                    new ConditionExpression("systemuserid", ConditionOperator.Equal, _myContext.UserId)
                }
            };

            // Entities[0] throws when no row comes back; the exception surfaces as ErrorMessage
            // through Execute.
            Entity usersettings = service.RetrieveMultiple(userQuery).Entities[0].ToEntity<Entity>();
            // The code is read through the attribute indexer and cast to a nullable int.
            return (int?)usersettings.Attributes["timezonecode"];
        }

        /// <summary>
        /// Convert Utc time into current user's timeZoneCode time
        /// </summary>
        /// <param name="utcTime">DateTime on Utc</param>
        /// <param name="timeZoneCode">TimeZone Setting code for current user</param>
        /// <param name="service">CRM webservice</param>
        private DateTime GetLocalTimeFromUtcTime(DateTime utcTime, int? timeZoneCode, IOrganizationService service)
        {
            if (timeZoneCode == null)
                return DateTime.Now;

            // The conversion is done by the server's LocalTimeFromUtcTime message using the user's
            // time zone code, so the rules come from that code and not from the server clock.
            LocalTimeFromUtcTimeRequest localTimeFromUtcTimeRequest =
                  new LocalTimeFromUtcTimeRequest
                  {
                      TimeZoneCode = timeZoneCode.Value,
                      UtcTime = utcTime.ToUniversalTime()
                  };
            // Sends one request per call, so listing n attachments sends n conversion requests.
            LocalTimeFromUtcTimeResponse localTimeFromUtcTimeResponse =
                   (LocalTimeFromUtcTimeResponse)service.Execute(localTimeFromUtcTimeRequest);

            return localTimeFromUtcTimeResponse.LocalTime;
        }

        /// <summary>
        /// Convert user's time to Utc
        /// </summary>
        /// <param name="localTime">Local DateTime</param>
        /// <param name="timeZoneCode">TimeZone Setting code for current user</param>
        /// <param name="service">CRM webservice</param>
        private DateTime GetUtcTimeFromLocalTime(DateTime localTime, int? timeZoneCode, IOrganizationService service)
        {
            if (timeZoneCode == null)
                return DateTime.Now;

            // The reverse of GetLocalTimeFromUtcTime: the UtcTimeFromLocalTime message with the
            // same time zone code, with localTime passed unchanged.
            UtcTimeFromLocalTimeRequest utcTimeFromTimeZoneRequest =
                  new UtcTimeFromLocalTimeRequest
                  {
                      TimeZoneCode = timeZoneCode.Value,
                      LocalTime = localTime
                  };
            // The UTC value in the response is returned directly.
            UtcTimeFromLocalTimeResponse utcTimeFromTimeZoneResponse =
                   (UtcTimeFromLocalTimeResponse)service.Execute(utcTimeFromTimeZoneRequest);

            return utcTimeFromTimeZoneResponse.UtcTime;
        }
        #endregion
    }
    #endregion
}
