/*
 * Answers one command request from inside a Dynamics CRM plugin and returns this object as JSON.
 * Execute parses an ampersand-separated key=value string, and each command keyword found in the
 * raw text runs its own loader. The loaders write into private fields that the [DataMember]
 * getters expose to ToJSONString. Settings are cwp_setting rows found by cwp_name, attachments are
 * cwp_attachment rows, and license checks go over HTTP to a base URL read from a contact record.
 * When one string holds several keywords they run in the order written in Execute, and all of them
 * share flags such as _success and _errorMessage.
 */
using Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using PowerAttachemntWCF;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web;
using TelriNia.Xrm.PowerPack.PowerWebForm.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.DrariVan
{
    /// <summary>
    /// Under data-contract serialization only the [DataMember] properties below are written, so the
    /// private fields reach the JSON reply through these getters alone.
    /// </summary>
    [DataContract]
    public class DrariVanEntities : TelriNia.Xrm.Common.DrariVan
    {
        /// <summary>
        /// Stays null until a GetAttachmentPath command fills it, so the serialized Entities is
        /// null for every other command.
        /// </summary>
        private List<EntityMetadata> _entities = null;
        /// <summary>
        /// LoadAttachments replaces this with a new list on each call, and LoadRelatedAttachments
        /// appends to that same list.
        /// </summary>
        private List<EmailAttachments> _emailAttachments = null;
        /// <summary>
        /// Each command branch in Execute sets this to true, and the general catch resets it to
        /// false, so a later failure overrides an earlier success in the same request.
        /// </summary>
        private Boolean _success = false;
        private Boolean _isCloudReg = false;
        /// <summary>
        /// Set by CheckLicense when at least one license-key setting row exists, and cleared if any
        /// step of that check throws.
        /// </summary>
        private Boolean _isLicenseExist = false;
        private Boolean _cloudRegistered = false;
        /// <summary>
        /// Filled from ServiceHelper.BuildExceptionText when Execute catches an error, or from the
        /// credential service's message in VaidateEmail.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// Holds the cwp_value of the attachment-download setting row after StripPrefix removes
        /// everything up to its first comma.
        /// </summary>
        private String _excludedEntities = string.Empty;
        /// <summary>
        /// Id of the attachment-download setting row, either read from the row or returned by
        /// Create when the row is new.
        /// </summary>
        private String _recordId = string.Empty;
        /// <summary>
        /// Payload returned by the credential service when the mail-sender test succeeds.
        /// </summary>
        private string _data = "";

        [DataMember]
        public bool Success
        {
            get
            {
                return _success;
            }
            set
            {

            }
        }

        [DataMember]
        public bool IscloudReg
        {
            get
            {
                return _isCloudReg;
            }
            set
            {

            }
        }

        [DataMember]
        public bool IsLicenseExist
        {
            get
            {
                return _isLicenseExist;
            }
            set
            {
            }
        }
        [DataMember]
        public bool CloudRegistred
        {
            get
            {
                return _cloudRegistered;
            }
            set
            {
            }
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
            }
        }

        [DataMember]
        public List<EntityMetadata> Entities
        {
            get
            {
                return _entities;
            }
            set
            {
            }
        }

        [DataMember]
        public string ExcludedEntites
        {
            get
            {
                return _excludedEntities;
            }
            set
            {
            }
        }

        [DataMember]
        public string RecordID
        {
            get
            {
                return _recordId;
            }
            set
            {
            }
        }

        [DataMember]
        public List<EmailAttachments> EmailAttachments
        {
            get
            {
                return _emailAttachments;
            }
            set
            {
            }
        }

        [DataMember]
        public string Data
        {
            get
            {
                return _data;
            }
            set
            {
            }
        }


        public DrariVanEntities()
        {

        }

        /// <summary>
        /// Services come from pvdr, and CreateOrganizationService(null) makes calls run in the
        /// system user's context. Any exception other than NoCurrentRegistrationException becomes
        /// ErrorMessage with Success false, and the JSON reply is produced on every path.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IOrganizationServiceFactory OrgFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = OrgFactory.CreateOrganizationService(null);
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                string licenseKey, retVal, UseCloud, CloudRegistration;

                if (string.IsNullOrWhiteSpace(strParams))
                {
                    throw new DrariVanException("You must specifiy some parameters in the format of key=value");
                }
                else
                {
                    // Each pair is split on '=', so "GetLicenseValid=1&UseCloud=abc" yields
                    // {GetLicenseValid:"1", UseCloud:"abc"}. A pair with no '=' fails on
                    // keyValue[1] and a repeated key fails in ToDictionary; both errors land in
                    // the general catch. A value that itself holds '=' keeps only the text before
                    // that second '='.
                    parameters = strParams.Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=')).ToDictionary(keyValue => keyValue[0], keyValue => keyValue[1]);
                }

                // Commands are matched with Contains on the raw string rather than on dictionary
                // keys, so a keyword counts wherever it appears, even inside a value, and several
                // commands can run in one call.
                if (strParams.Contains("GetAttachmentPath"))
                {
                    LoadEntityMetadata(pvdr);
                    LoadAttachmentSetting(pvdr);
                    _success = true;
                }
                if (strParams.Contains("IsCurrentUserHasMetadataPrivileges"))
                {
                    // The LicenseKey value here is a cwp_setting record id, not a license. A
                    // missing retVal key throws KeyNotFoundException, which the general catch
                    // reports.
                    if (parameters.ContainsKey("LicenseKey"))
                    {
                        licenseKey = Convert.ToString(parameters["LicenseKey"]);
                        retVal = Convert.ToString(parameters["retVal"]);
                        if (!string.IsNullOrWhiteSpace(licenseKey))
                            UpdateAttachmentSetting(pvdr, licenseKey, retVal);
                        _success = true;
                    }
                }
                if (strParams.Contains("RetriveUseCloud"))
                {
                    // UseCloud wins when both keys are present. Either way the key's value is
                    // passed as the attachment record id, and the third argument selects the query
                    // mode: "true" for a plain lookup, "" for the lookup that also includes
                    // related quote attachments.
                    if (parameters.ContainsKey("UseCloud"))
                    {
                        UseCloud = Convert.ToString(parameters["UseCloud"]);
                        LoadAttachments(pvdr, UseCloud, "true");
                        _success = true;
                    }
                    else if (parameters.ContainsKey("CloudRegistration"))
                    {
                        CloudRegistration = Convert.ToString(parameters["CloudRegistration"]);
                        LoadAttachments(pvdr, CloudRegistration, "");
                        _success = true;
                    }
                }
                if (strParams.Contains("GetLicenseValid"))
                {
                    // Organization id and name come from the execution context, and the check uses
                    // the system-context service created at the top of this method.
                    CheckLicense(service, ((IExecutionContext)context).OrganizationId.ToString(), ((IExecutionContext)context).OrganizationName);
                    _success = true;
                }

                // Unlike the other branches, this one leaves _success to VaidateEmail, which sets
                // it only when the credential service reports success.
                if (strParams.Contains("MailsenderGeneratePass"))
                {
                    VaidateEmail(pvdr);
                }
            }
            catch (TelriNia.Xrm.PowerPack.Registration.NoCurrentRegistrationException)
            { }
            catch (Exception ex)
            {
                _errorMessage = ServiceHelper.BuildExceptionText(ex);
                _success = false;
            }
            return ToJSONString();
        }

        /// <summary>
        /// Calls the WCF CredentialService hosted under the organization's site URL, passing only
        /// the org id and name, and copies the service's Data or Message into this object.
        /// </summary>
        private void VaidateEmail(IServiceProvider pvdr)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(null);

            // SiteUrlCache.LoadSiteUrl supplies the base, and the fixed service path is appended
            // to it directly, so the base is expected to have no trailing slash.
            string serviceUrl = SiteUrlCache.LoadSiteUrl(service) + "/XRMServices/2011/PowerAttachemntWCF/CredentialService.svc";
            ChannelFactory<ICredentialService> channelFactory = SiteUrlCache.CreateChannelFactory<ICredentialService>(serviceUrl);
            ICredentialService credentialService = channelFactory.CreateChannel();
            OrgInfo orgInfo = new OrgInfo
            {
                OrgId = context.OrganizationId,
                OrgName = context.OrganizationName
            };
            Result<string> result;
            try
            {
                result = credentialService.TestCrmUsernameAndPassword(orgInfo);
            }
            finally
            {
                // Both are closed, or aborted when faulted, even when the call throws.
                IClientChannel channel = (IClientChannel)credentialService;
                if (channel.State == CommunicationState.Faulted) channel.Abort(); else channel.Close();
                if (channelFactory.State == CommunicationState.Faulted) channelFactory.Abort(); else channelFactory.Close();
            }

            // This point is reached only when the call returned. A thrown call skips it and
            // propagates to Execute's general catch after the finally block has run.
            if (result.Success)
            {
                _success = true;
                _data = result.Data;
            }
            else
            {
                _errorMessage = result.Message;
            }
        }

        /// <summary>
        /// Fills _entities with one entry per entity that is valid for Advanced Find, carrying its
        /// logical name and user-localized display name.
        /// </summary>
        private void LoadEntityMetadata(IServiceProvider serviceProvider)
        {
            try
            {
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(null);

                List<EntityMetadata> entities = new List<EntityMetadata>();
                //Retrieve the all entities metadata.
                MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
                // The filter is applied on the server, so entities hidden from Advanced Find never
                // come back.
                entityFilter.Conditions.Add(new MetadataConditionExpression("IsValidForAdvancedFind", MetadataConditionOperator.Equals, true));


                //Specify the required properties of the entity's metadata.
                MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression
                {
                    AllProperties = false
                };
                // Asking for three properties instead of AllProperties keeps the metadata response
                // small. PrimaryIdAttribute is requested here, but the loop below copies only
                // DisplayName and LogicalName.
                entityProperties.PropertyNames.AddRange("DisplayName", "LogicalName", "PrimaryIdAttribute");

                //Define a query expression for the retrieve entity metadata.
                EntityQueryExpression entityQuery = new EntityQueryExpression()
                {
                    Criteria = entityFilter,
                    Properties = entityProperties
                };

                //Define the request to retrive the required metadata.
                RetrieveMetadataChangesRequest metadataRequest = new RetrieveMetadataChangesRequest()
                {
                    Query = entityQuery
                };

                RetrieveMetadataChangesResponse metadataResponse = (RetrieveMetadataChangesResponse)service.Execute(metadataRequest);
                foreach (Microsoft.Xrm.Sdk.Metadata.EntityMetadata metadata in metadataResponse.EntityMetadata)
                {
                    //Assignt the Enitiy metadata to the each entity metadata.
                    EntityMetadata e = new EntityMetadata();
                    // Entities with no label in the user's language keep the default DisplayName
                    // of the list element type, and they are still added.
                    if (metadata.DisplayName.UserLocalizedLabel != null)
                    {
                        e.DisplayName = metadata.DisplayName.UserLocalizedLabel.Label;
                    }
                    e.LogicalName = metadata.LogicalName;
                    entities.Add(e);
                }
                _entities = entities;
                _success = true;
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack, and Execute's general catch turns it into
                // ErrorMessage.
                throw;
            }
        }

        /// <summary>
        /// Builds a LicenseKeyStatus for the product name given here, pointed at the cwp_setting
        /// row whose cwp_name is the license-key name, with cwp_value as the field that holds the
        /// key.
        /// </summary>
        private LicenseKeyStatus GetLicenseKeyStatus(Guid organizationId, string organizationName, IOrganizationService service)
        {
            ConfigEntityInfo configEntityInfo = new ConfigEntityInfo()
            {
                EntityName = "cwp_setting",
                NameField = "cwp_name",
                ValueField = "cwp_value",
                NameFieldValue = "Galvivia-License-Key"
            };
            return new LicenseKeyStatus(configEntityInfo, "PowerAttachment", organizationId, organizationName, service);
        }

        /// <summary>
        /// Reads the attachment-download setting row and creates it if it is missing, so a
        /// GetAttachmentPath call always ends with a RecordID the client can later pass back to
        /// UpdateAttachmentSetting.
        /// </summary>
        private void LoadAttachmentSetting(IServiceProvider serviceProvider)
        {
            try
            {
                bool settingFound = false;
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(null);
                string fetchSettingsElement = @"<fetch mapping='logical'>
							<entity name='cwp_setting'>
								<filter type='and'>
									<condition attribute='cwp_name' operator='eq' value='Galvivia-Attachment-Download' />
								</filter>
							</entity>
						</fetch>";

                EntityCollection setting = service.RetrieveMultiple(new FetchExpression(fetchSettingsElement));
                if (setting != null && setting.Entities != null && setting.Entities.Count > 0)
                {
                    // If several rows share the name, the last one that has both cwp_name and
                    // cwp_value decides both fields. A row lacking cwp_value is skipped and does
                    // not count as found.
                    foreach (Entity settingEntity in setting.Entities)
                    {
                        if (settingEntity.Attributes.Contains("cwp_name") && settingEntity.Attributes.Contains("cwp_value"))
                        {
                            settingFound = true;
                            _excludedEntities = settingEntity.Attributes.Contains("cwp_value") ? StripPrefix(settingEntity.Attributes["cwp_value"].ToString()) : "";
                            // A GUID string contains no comma, so StripPrefix leaves the id
                            // unchanged.
                            _recordId = settingEntity.Attributes.Contains("cwp_settingid") ? StripPrefix(settingEntity.Attributes["cwp_settingid"].ToString()) : "";
                        }
                    }
                }
                // New rows store only the fixed message. ExcludedEntites is then reported empty
                // rather than echoing that text.
                if (!settingFound)
                {
                    Entity newSetting = new Entity("cwp_setting");
                    newSetting["cwp_name"] = "Galvivia-Attachment-Download";
                    newSetting["cwp_value"] = "You are using a feature of TelriNia Attachment that is only supported in v5.2.0.0 and higher";
                    Guid settingId = service.Create(newSetting);
                    _excludedEntities = string.Empty;
                    _recordId = settingId.ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Drops everything up to and including the first comma, but only when that comma is not
        /// the first character. For example, "a,b,c" becomes "b,c", ",x" stays ",x", and text with
        /// no comma comes back as it was. A null value throws on IndexOf.
        /// </summary>
        private string StripPrefix(string value)
        {

            int commaIndex = value.IndexOf(',');
            if (commaIndex > 0)
            {
                value = value.Substring(commaIndex + 1, value.Length - (commaIndex + 1));
            }

            return value;
        }

        #region "Fetch the Attachment and the Setting Values as Per the RecordID everry time from the Crm"
        /// <summary>
        /// Writes the fixed message followed by value into the setting row with the given id. The
        /// service is created for context.UserId, so the update runs with the calling user's own
        /// privileges and fails if that user may not update the row. A recordId that is not a GUID
        /// throws FormatException in new Guid, and Execute reports it.
        /// </summary>
        private void UpdateAttachmentSetting(IServiceProvider serviceProvider, string recordId, string value)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                Entity setting = new Entity("cwp_setting");
                setting.Id = new Guid(recordId);
                setting["cwp_value"] = "You are using a feature of TelriNia Attachment that is only supported in v5.2.0.0 and higher" + value;
                service.Update(setting);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Rebuilds _emailAttachments from the cwp_attachment row with the given id, and in "" mode
        /// also from attachments tied to a quote with that id. Queries run as the calling user, so
        /// records that user cannot read are not returned.
        /// </summary>
        private void LoadAttachments(IServiceProvider serviceProvider, string recordId, string useCloud)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            int filesize = 0;
            string _Query = string.Empty;
            EmailAttachments emailAttachment = null;
            _emailAttachments = new List<EmailAttachments>();
            //If the UseCloud is true then pick the Atachment Entry from the Crm Without any Lookup.
            if (useCloud == "true")
                _Query = @"<fetch><entity name='cwp_attachment'><filter type='and'><condition attribute='cwp_attachmentid' operator='eq' value='" + SecurityElement.Escape(recordId) + "' /></filter></entity></fetch>";
            else
            {
                // In this mode the link to annotation has no link-type, and FetchXML then uses an
                // inner join. Only attachments that have a note are returned, with one result row
                // per linked note.
                if (string.IsNullOrEmpty(useCloud))
                    _Query = "<fetch><entity name='cwp_attachment'><all-attributes /><filter type='and'><condition attribute='cwp_attachmentid' operator='eq' value='" + SecurityElement.Escape(recordId) + "' /></filter><link-entity name='annotation' from='objectid' to='cwp_attachmentid' alias='a'><attribute name='mimetype' /></link-entity></entity></fetch>";
            }

            EntityCollection _Atchments = service.RetrieveMultiple(new FetchExpression(_Query));
            if (_Atchments != null && _Atchments.Entities != null && _Atchments.Entities.Count > 0)
            {
                foreach (Entity e in _Atchments.Entities)
                {
                    // Reset on every row so that a row with no cwp_filesize, or with a value
                    // TryParse rejects, reports 0 instead of the previous row's size.
                    filesize = 0;
                    emailAttachment = new EmailAttachments();
                    emailAttachment.Id = e.Id.ToString();
                    //If the cloud registraion is true then fetch the data according to the cloud entities.
                    if (useCloud == "true")
                    {
                        emailAttachment.Name = e.Attributes.Contains("cwp_name") ? e.Attributes["cwp_name"].ToString() : "";
                        emailAttachment.URL = e.Attributes.Contains("cwp_url") ? e.Attributes["cwp_url"].ToString() : "";
                        if (e.Attributes.Contains("cwp_filesize")) { int.TryParse(e.Attributes["cwp_filesize"].ToString(), out filesize); }
                        // createdon is cast to DateTime and written in yyyy-MM-dd form. A missing
                        // or null value gives an empty string.
                        emailAttachment.CreatedOn = e.Attributes.Contains("createdon") && e["createdon"] != null ? ((System.DateTime)e["createdon"]).ToString("yyyy-MM-dd") : string.Empty;
                    }
                    else if (string.IsNullOrEmpty(useCloud))
                    {

                        emailAttachment.Name = e.Attributes.Contains("cwp_name") ? e.Attributes["cwp_name"].ToString() : "";
                        emailAttachment.URL = e.Attributes.Contains("cwp_url") ? e.Attributes["cwp_url"].ToString() : "";
                        if (e.Attributes.Contains("cwp_filesize")) { int.TryParse(e.Attributes["cwp_filesize"].ToString(), out filesize); }
                        emailAttachment.CreatedOn = e.Attributes.Contains("createdon") && e["createdon"] != null ? ((System.DateTime)e["createdon"]).ToString("yyyy-MM-dd") : string.Empty;
                    }
                    emailAttachment.Filesize = filesize;
                    _emailAttachments.Add(emailAttachment);
                }
            }

            // Only the "" mode adds related attachments, and in that mode recordId is used as a
            // quote id.
            if (string.IsNullOrEmpty(useCloud))
            {
                LoadRelatedAttachments(recordId, service);
            }
        }

        /// <summary>
        /// Finds the activities whose regarding record is the quote with this id, then loads
        /// cwp_attachment rows whose cwp_createdbyemail is null or equals one of those activity
        /// ids, and appends them to _emailAttachments.
        /// </summary>
        private void LoadRelatedAttachments(string recordId, IOrganizationService service)
        {
            int filesize = 0;
            EmailAttachments emailAttachment = null;
            String userQuery = @"<fetch mapping='logical'>
									<entity name='quote'>
									<filter>
											<condition attribute='quoteid' operator='eq' value='" + SecurityElement.Escape(recordId) + @"'/>
									</filter>
									<link-entity name='activitypointer' from='regardingobjectid' to='quoteid' link-type='inner' alias='ap'>
										<all-attributes/>
									</link-entity>
									</entity>
								</fetch>";

            // The inner link returns one row per related activity. A quote with no activities
            // returns nothing, and the method then adds no attachments.
            EntityCollection _UserCollection = service.RetrieveMultiple(new FetchExpression(userQuery));
            string _UserMailIds = string.Empty;
            if (_UserCollection.Entities.Count > 0)
            {
                // With two activities the built fragment is an or-filter holding a null condition
                // and two eq conditions, one for each activity id. Because of the null condition,
                // attachments with no cwp_createdbyemail match no matter which quote they belong
                // to.
                _UserMailIds = "<filter type='or'>";
                _UserMailIds = _UserMailIds + "<condition attribute='cwp_createdbyemail' operator='null' />";
                foreach (Entity u in _UserCollection.Entities)
                {
                    // Columns from the aliased link come back as AliasedValue under "ap.<column>".
                    // A row without ap.activityid would make Value throw a NullReferenceException.
                    _UserMailIds = _UserMailIds + "<condition attribute='cwp_createdbyemail' operator='eq' value='" + u.GetAttributeValue<AliasedValue>("ap.activityid").Value.ToString() + "' />";
                }
                _UserMailIds = _UserMailIds + "</filter >";
            }

            if (!string.IsNullOrEmpty(_UserMailIds))
            {
                // This link has an explicit not-null filter on objectid, so only attachments that
                // have a linked note are loaded.
                string _Query = @"<fetch><entity name='cwp_attachment'><all-attributes />" +
                _UserMailIds + @"<link-entity name='annotation' from='objectid' to='cwp_attachmentid' alias='a'>
										<attribute name='mimetype' />
										<filter type='and'>
											<condition attribute='objectid' operator='not-null' />
										</filter>
									</link-entity>
								</entity>
							</fetch>";

                EntityCollection _Atchments = service.RetrieveMultiple(new FetchExpression(_Query));
                if (_Atchments != null && _Atchments.Entities != null && _Atchments.Entities.Count > 0)
                {
                    foreach (Entity e in _Atchments.Entities)
                    {
                        filesize = 0;
                        emailAttachment = new EmailAttachments();
                        emailAttachment.Id = e.Id.ToString();
                        emailAttachment.Name = e.Attributes.Contains("cwp_name") ? e.Attributes["cwp_name"].ToString() : "";
                        emailAttachment.URL = e.Attributes.Contains("cwp_url") ? e.Attributes["cwp_url"].ToString() : "";
                        if (e.Attributes.Contains("cwp_filesize")) { int.TryParse(e.Attributes["cwp_filesize"].ToString(), out filesize); }
                        emailAttachment.Filesize = filesize;
                        emailAttachment.CreatedOn = e.Attributes.Contains("createdon") && e["createdon"] != null ? ((System.DateTime)e["createdon"]).ToString("yyyy-MM-dd") : string.Empty;
                        _emailAttachments.Add(emailAttachment);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads every license-key setting row, creates a copy of each with the same name and
        /// value, and then deletes the originals, so the key ends up on new record ids. It then
        /// looks up the license server URL and validates against it. Any exception leaves
        /// IsLicenseExist false.
        /// </summary>
        private void CheckLicense(IOrganizationService service, string organizationId, string organizationName)
        {
            string licenseKey = "";
            try
            {
                string name = string.Empty, value = "";
                string fetchSettingsElement = @"<fetch mapping='logical'>
											<entity name='cwp_setting'>
												<filter type='and'>
													<condition attribute='cwp_name' operator='eq' value='Galvivia-License-Key'/>
												</filter>
											</entity>
											</fetch>";

                EntityCollection licenseSettings = service.RetrieveMultiple(new FetchExpression(fetchSettingsElement));
                if (licenseSettings != null && licenseSettings.Entities != null && licenseSettings.Entities.Count > 0)
                {
                    // Rows missing cwp_name or cwp_value are neither copied nor deleted.
                    foreach (Entity entity in licenseSettings.Entities)
                    {
                        if (entity.Attributes.Contains("cwp_name") && entity.Attributes.Contains("cwp_value"))
                        {
                            name = entity.Attributes.Contains("cwp_name") ? entity.Attributes["cwp_name"].ToString() : "";
                            value = entity.Attributes.Contains("cwp_value") ? entity.Attributes["cwp_value"].ToString() : "";
                            if (!string.IsNullOrWhiteSpace(name))
                                CreateSetting(name, value, service);
                        }
                    }
                    // Set as soon as any license-key row exists, even if none of them had both
                    // attributes.
                    _isLicenseExist = true;
                }
                // The copies made above are not in licenseSettings, so only the rows originally
                // read are deleted.
                if (_isLicenseExist == true)
                    DeleteLicenseSettings(licenseSettings, service);

                // Despite the variable name, this holds the license server's base URL, taken from
                // a contact's cwp_value.
                licenseKey = GetLicenseServerUrl(service);
                if (!string.IsNullOrWhiteSpace(licenseKey))
                    ValidateLicense(licenseKey, organizationId, organizationName);
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault>) { _isLicenseExist = false; }
            catch (Exception) { _isLicenseExist = false; }
        }

        /// <summary>
        /// Creates one cwp_setting row. Every exception is swallowed, so a failed create leaves the
        /// caller unaware.
        /// </summary>
        private void CreateSetting(string name, string value, IOrganizationService service)
        {
            try
            {
                Entity setting = new Entity("cwp_setting");
                setting["cwp_name"] = name;
                setting["cwp_value"] = value;
                Guid settingId = service.Create(setting);
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault>) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes each given setting row that has both cwp_name and cwp_value. The first error
        /// swallowed ends the loop, so rows after it are not deleted.
        /// </summary>
        private void DeleteLicenseSettings(EntityCollection settings, IOrganizationService service)
        {
            try
            {
                foreach (Entity setting in settings.Entities)
                {
                    if (setting.Attributes.Contains("cwp_name") && setting.Attributes.Contains("cwp_value"))
                    {
                        service.Delete("cwp_setting", setting.Id);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault>) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds the product-first validation route from serverUrl, then the matched base URL,
        /// then the organization id. serverUrl must end with '/', because the path is appended
        /// without a separator. An unknown server gives an empty base and a double slash in the
        /// route.
        /// </summary>
        private void ValidateLicense(string serverUrl, string organizationId, string organizationName)
        {
            try
            {
                bool re = false;
                string ee = GetCloudBaseUrl(serverUrl);

                string b = serverUrl + "api/cloudsx/registration/ValidateLicensedUser/poAttachment/" + ee + "/" + organizationId;

                WebClient webClient = new WebClient();
                webClient.Headers = new WebHeaderCollection();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Headers.Add("Accept", "application/json");
                webClient.Encoding = Encoding.UTF8;

                // A blank body leaves re false, and "true" or "false" parse in any letter case.
                // Other text makes bool.Parse throw, which the empty catch swallows, so the
                // fallback route is then skipped.
                string r = webClient.DownloadString(b);
                if (!string.IsNullOrWhiteSpace(r))
                    re = bool.Parse(r);
                // On a false or blank reply the second route is tried, with the product name last
                // and the organization name added.
                if (!re)
                    ValidateLicensedUser(serverUrl, organizationId, organizationName);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Returns true when the second validation route answers with any non-blank body. Network
        /// and HTTP errors are swallowed and give false.
        /// </summary>
        private bool ValidateLicensedUser(string serverUrl, string organizationId, string organizationName)
        {
            bool gg = false;
            try
            {
                WebClient webClient = new WebClient();
                webClient.Headers = new WebHeaderCollection();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Headers.Add("Accept", "application/json");
                webClient.Encoding = Encoding.UTF8;

                string ee = GetCloudBaseUrl(serverUrl);
                string aa = "poAttachment";
                string b = serverUrl + "api/cloudsx/registration/ValidateLicensedUser/" + ee + "/";
                b = b + organizationId + "/" + organizationName + "/" + aa;

                string r = webClient.DownloadString(b);
                if (!string.IsNullOrWhiteSpace(r))
                    gg = true;
            }
            catch (Exception)
            {}

            return gg;
        }

        /// <summary>
        /// Reads the cwp_value of a contact found by a fixed email address. With several matches
        /// the last row wins, and with none, or on any error, the result is an empty string.
        /// </summary>
        private string GetLicenseServerUrl(IOrganizationService service)
        {
            string licenseKey = "";
            try
            {
                string contactQuery = @"<fetch mapping='logical'> 
											<entity name='contact'> 
												<filter> 
													<condition attribute='emailaddress1' operator='eq' value='marketing@telrinia.com' /> 
												</filter> 
											</entity> 
										</fetch>";
                EntityCollection results = service.RetrieveMultiple(new FetchExpression(contactQuery));
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    foreach (Entity e in results.Entities)
                    {
                        licenseKey = e.Attributes.Contains("cwp_value") ? e.Attributes["cwp_value"].ToString() : "";
                    }
                }
            }
            catch (Exception) { }
            return licenseKey;
        }

        /// <summary>
        /// Maps serverUrl to one of a fixed set of base URLs, comparing without regard to letter
        /// case. Each entry includes its trailing slash, so a URL without the slash matches nothing
        /// and gets "".
        /// </summary>
        private string GetCloudBaseUrl(string serverUrl)
        {
            if (serverUrl.ToLower() == "https://cloud.poweropenstage.com/".ToLower())
                return "https://cloud.poweropenstage.com/";
            else if (serverUrl.ToLower() == "https://cloud.telriniaqa.com/".ToLower())
                return "https://cloud.telriniaqa.com/";
            else if (serverUrl.ToLower() == "http://telriniadev.com:125/".ToLower())
                return "http://telriniadev.com:125/";
            else if (serverUrl.ToLower() == "http://localhost:7197/".ToLower())
                return "http://localhost:7197/";
            else if (serverUrl.ToLower() == "https://license.example/".ToLower())
                return "https://license.example/";
            else
                return "";
        }
    }
}
