/*
 * Handles image commands for a PowerPack email extension: it parses a prefixed command string,
 * calls a remote image service over WCF, and reports the outcome through serialized properties.
 * Execute reads the service address from Dataverse and builds a channel through
 * CreatePowerPackChannelFactory. It then dispatches on the command prefix to one private helper
 * and closes or aborts the channel in a finally block. Helpers write results only into the private
 * fields, which the data-member properties expose in the string returned through ToJSONString. Any
 * exception after setup is caught and turned into RegError plus a text built by
 * GetServiceErrorMessage.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerEmail.ImageUploaderExtensions
{

    /// <summary>
    /// Only members marked DataMember take part in data contract serialization, so the backing
    /// fields are reached only through the properties below.
    /// </summary>
    [DataContract]
    public class ImageUploaderExtension : DrariVan
    {

        #region Private Variables

        private ConfigParams _params;
        /// <summary>
        /// Filled by the save and get commands with the images stored under the id; it stays null
        /// for every other command.
        /// </summary>
        private List<PhotoRecord> _photos;

        /// <summary>
        /// Set true when the dispatch inside Execute finishes without an exception, including when
        /// no prefix matched and nothing was called.
        /// </summary>
        private Boolean _success = false;

        /// <summary>
        /// Set true for any exception caught in Execute, together with _errorMsg.
        /// </summary>
        private Boolean _regErr = false;
        private Boolean _sizeErr = false;

        private string _errorMsg = "";

        #endregion

        /// <summary>
        /// Each property has an empty setter, so values assigned through it, including during
        /// deserialization, are discarded and only the backing field read by the getter counts.
        /// </summary>
        [DataMember]
        public bool Success
        {
            set { }
            get { return _success; }
        }


        [DataMember]
        public ConfigParams Params
        {
            set { }
            get { return _params; }
        }


        [DataMember]
        public List<PhotoRecord> Photos
        {
            set { }
            get { return _photos; }
        }


        [DataMember]
        public Boolean RegError
        {
            set { }
            get { return _regErr; }
        }


        [DataMember]

        public Boolean SizeError
        {
            set { }
            get { return _sizeErr; }
        }

        [DataMember]
        public string ErrorMsg
        {
            set { }
            get { return _errorMsg; }
        }


        /// <summary>
        /// Expects strParams to start with a command prefix followed by '|'-separated arguments.
        /// Each branch drops a fixed number of leading characters before reading its arguments.
        /// Returns a plain message, not JSON, when no service address is configured.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            #region Setup Services

           
            // Sets the protocol on ServicePointManager for the whole process, not just for this
            // call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            var trace = (ITracingService)pvdr.GetService(typeof(ITracingService));

            // Runs before the try block, so a failing lookup or channel creation escapes Execute
            // instead of being reported through RegError.
            var URI = LookupURI(svc);

            if (String.IsNullOrEmpty(URI))
            {
                return "PowerPack Service URI not found.";
            }

            // Appends the fixed service path and operation segment to the stored base address.
            URI = URI + "/PowerPackService.svc/Image";

            var cf = CreatePowerPackChannelFactory<PowerEmail_WebSite.WCF.IImage>(URI);

            var pp = cf.CreateChannel();

            trace.Trace(URI);

            #endregion

            try
            {
                // Prefixes are tested in this order and the first match wins; "savedb" takes its
                // own branch below.
                if (strParams.StartsWith("save") && !strParams.StartsWith("savedb"))
                {
                    // Drops "save" and the one character after it; the rest is the id and the
                    // photo JSON, so a missing '|' makes arrPhotoParams[1] throw and the error is
                    // reported through the catch.
                    var photoParams = strParams.Substring(5);

                    var arrPhotoParams = photoParams.Split('|');
                    var id = "";
                    // Ids are lowercased and cut to 62 characters, so a 70-character id keeps its
                    // first 62; get and delete apply the same rule, so they address what save
                    // stored.
                    if (arrPhotoParams[0].Length > 62)
                    {
                        id = arrPhotoParams[0].ToLower().Substring(0, 62);
                    }
                    else
                    {
                        id = arrPhotoParams[0].ToLower();
                    }
                    var photo = arrPhotoParams[1];

                    trace.Trace("Method 'Save Photo' start.");

                    var photoToSave = DecodeJSON(photo);
                    // Only the Record inside the decoded SavePhoto is uploaded; the list is then
                    // read back so the reply shows every image now stored under the id.
                    SavePhotoBlob(id, pp, photoToSave.Record);

                    _photos = GetPhotosBlob(id, pp);

                    trace.Trace("Method 'Save Photo' finish.");
                }
                else if (strParams.StartsWith("get"))
                {
                    string id = "";
                    // Drops the first nine characters, so a command shorter than nine characters
                    // throws ArgumentOutOfRangeException, which is caught below; no '|' splitting
                    // is done, so the whole remainder is the id.
                    if (strParams.Substring(9).Length > 62)
                    {
                        id = strParams.Substring(9).ToLower().Substring(0, 62);
                    }
                    else
                    {
                        id = strParams.Substring(9).ToLower();
                    }
                    _photos = GetPhotosBlob(id, pp);
                }
                else if (strParams.StartsWith("delete"))
                {
                    var deleteParams = strParams.Substring(7);

                    var arrPhotoNames = deleteParams.Split('|');

                    var id = "";
                    if (arrPhotoNames[0].Length > 62)
                    {
                        id = arrPhotoNames[0].ToLower().Substring(0, 62);
                    }
                    else
                    {
                        id = arrPhotoNames[0].ToLower();
                    }

                    // Only the first name after the id is deleted; any further '|' parts are
                    // ignored.
                    var name = arrPhotoNames[1];

                    DeletePhotoBlob(id, name, pp);
                }
                else if (strParams.StartsWith("move"))
                {
                    // Needs three '|'-separated parts (old path, new path and folder); the paths
                    // are passed as given, without the lowercasing or length limit used for ids.
                    string moveParams = strParams.Substring(5);


                    var arrPhotoNames = moveParams.Split('|');

                    var oldPath = arrPhotoNames[0];


                    var newPath = arrPhotoNames[1];

                    var folder = arrPhotoNames[2];

                    MoveImageFTPtoBlob(oldPath, newPath, folder, pp);
                }
                else if (strParams.StartsWith("savedb"))
                {

                    // Drops nine characters and needs at least two '|' parts, or indexing throws;
                    // the organization id and name that are sent come from the plugin context.
                    var parts = strParams.Substring(9);

                    var arrparts = parts.Split('|');

                    var id = arrparts[0];

                    var type = arrparts[1];

                    // Two more Dataverse lookups; either may return "" when nothing matches, and
                    // that empty value is sent on to the service.
                    var url = LookupPublicURI(svc);

                    var source = LookupSource(svc);

                    CreateInteropMigrationRecord(context.OrganizationId.ToString(), context.OrganizationName, url, source, pp);
                }

                _success = true;

            }
            catch (Exception ex)
            {
                // Any exception here, including index and substring errors from malformed input,
                // ends up as RegError with a message labelled "POST", whichever command ran.
                _regErr = true;

                _errorMsg = GetServiceErrorMessage(ex, "POST");

                trace.Trace(_errorMsg);
            }
            finally
            {
                // The channel and its factory are closed, or aborted when faulted.
                var channel = (ICommunicationObject)pp;
                if (channel.State == CommunicationState.Faulted) channel.Abort(); else channel.Close();
                if (cf.State == CommunicationState.Faulted) cf.Abort(); else cf.Close();
            }

            // Serialization happens after the finally block, so the reply reflects the fields as
            // the try or catch left them.
            return ToJSONString();
        }

        /// <summary>
        /// Builds a factory for an HTTPS-only custom binding, so the address must use the https
        /// scheme.
        /// </summary>
        public static ChannelFactory<T> CreatePowerPackChannelFactory<T>(string powerPackServiceUri)
        {

            // Keep-alive is off, so each request uses a new connection; the size limits are raised
            // to int.MaxValue so large image payloads are not rejected.
            var httpBindingElement = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
              
            };

            var binding = new System.ServiceModel.Channels.CustomBinding(httpBindingElement);
            // A send that takes longer than 30 seconds raises a TimeoutException, which
            // GetServiceErrorMessage reports through its own branch.
            binding.SendTimeout= TimeSpan.FromSeconds(30);
            var endpointAddress = new EndpointAddress(powerPackServiceUri);
            return new ChannelFactory<T>(binding, endpointAddress);
        }

        #region Private Methods

        /// <summary>
        /// Forwards the three arguments unchanged; any result or fault comes only through the
        /// service call.
        /// </summary>
        private void MoveImageFTPtoBlob(string sOldPath, string sNewPath, string sFolder, PowerEmail_WebSite.WCF.IImage pp)
        {
            var emailGuids = string.Empty;
            pp.MovingImageFromFTPtoBlob(sOldPath, sNewPath, sFolder);
        }

        private void CreateInteropMigrationRecord(string sOrgID, string sOrgName, string sUrl, string sSource, PowerEmail_WebSite.WCF.IImage pp)
        {
            pp.InsertUpdateDBRecord(sOrgID, sOrgName, sUrl, sSource);
        }

        /// <summary>
        /// Asks the service for every image under emailGuid and copies each into a PhotoRecord;
        /// MimeType holds the enum name from ToString, not a MIME string. A null result would throw
        /// in the foreach and be reported by Execute.
        /// </summary>
        private List<PhotoRecord> GetPhotosBlob(string emailGuid, PowerEmail_WebSite.WCF.IImage pp)
        {
            var Message = string.Empty;

            var result = pp.RetrieveImageBlob(emailGuid, true);

            var records = new List<PhotoRecord>();

            foreach (var item in result)
            {
                records.Add(new PhotoRecord()
                {
                    Image = item.Image,
                    MimeType = item.Type.ToString(),
                    FileName = item.Name,
                });
            }

            return records;
        }

        /// <summary>
        /// Same mapping as GetPhotosBlob, but through the Retrieve operation, whose out message is
        /// discarded.
        /// </summary>
        private List<PhotoRecord> GetPhotos(string emailGuid, PowerEmail_WebSite.WCF.IImage pp)
        {
            var Message = string.Empty;
            var result = pp.Retrieve(emailGuid, true, out Message);

            var records = new List<PhotoRecord>();

            foreach (var item in result)
            {
                records.Add(new PhotoRecord()
                {
                    Image = item.Image,
                    MimeType = item.Type.ToString(),
                    FileName = item.Name,
                });
            }

            return records;
        }

        /// <summary>
        /// Encoding.Unicode gives UTF-16 little-endian bytes, which the JSON serializer detects and
        /// reads; malformed JSON throws a SerializationException that reaches the catch in Execute.
        /// </summary>
        private SavePhoto DecodeJSON(string photoJson)
        {
            SavePhoto savePhoto = null;

            //Read the JSON text into an object
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(photoJson)))
            {
                var serializer = new DataContractJsonSerializer(typeof(SavePhoto));
                savePhoto = serializer.ReadObject(ms) as SavePhoto;
            }

            return savePhoto;
        }

        /// <summary>
        /// Uploads one image through Save with type UnKnown; the out message from the service is
        /// discarded.
        /// </summary>
        private void SavePhoto(string id, PowerEmail_WebSite.WCF.IImage pp, PhotoRecord record, ConfigParams param)
        {
            var UploadImageInfo = new PowerEmail_WebSite.WCF.ImageItem();
            UploadImageInfo.Name = record.FileName;
            UploadImageInfo.Image = record.Image;
            UploadImageInfo.Type = PowerEmail_WebSite.WCF.ImageType.UnKnown;

            var imageList = new List<PowerEmail_WebSite.WCF.ImageItem>();
            imageList.Add(UploadImageInfo);

            string Message = string.Empty;

            pp.Save(id, imageList, out Message);
        }

        /// <summary>
        /// Wraps the record in a one-item list because the service takes a list; the type is sent
        /// as UnKnown whatever the file is.
        /// </summary>
        private void SavePhotoBlob(string id, PowerEmail_WebSite.WCF.IImage pp, PhotoRecord record)
        {
            var UploadImageInfo = new PowerEmail_WebSite.WCF.ImageItem();
            UploadImageInfo.Name = record.FileName;
            UploadImageInfo.Image = record.Image;
            UploadImageInfo.Type = PowerEmail_WebSite.WCF.ImageType.UnKnown;

            var imageList = new List<PowerEmail_WebSite.WCF.ImageItem>();
            imageList.Add(UploadImageInfo);

            pp.SaveImageBlob(id, imageList);
        }

        private void DeletePhoto(string id, string sImageName, PowerEmail_WebSite.WCF.IImage pp)
        {
            var UploadImageInfo = new PowerEmail_WebSite.WCF.ImageItem();
            UploadImageInfo.Name = sImageName;

            UploadImageInfo.Type = PowerEmail_WebSite.WCF.ImageType.UnKnown;

            var imageList = new List<PowerEmail_WebSite.WCF.ImageItem>();
            imageList.Add(UploadImageInfo);

            string Message = string.Empty;

            pp.Delete(id, imageList, out Message);
        }

        /// <summary>
        /// Only the name identifies the image to delete; Image stays unset.
        /// </summary>
        private void DeletePhotoBlob(string id, string sImageName, PowerEmail_WebSite.WCF.IImage pp)
        {
            var UploadImageInfo = new PowerEmail_WebSite.WCF.ImageItem();
            UploadImageInfo.Name = sImageName;

            UploadImageInfo.Type = PowerEmail_WebSite.WCF.ImageType.UnKnown;

            var imageList = new List<PowerEmail_WebSite.WCF.ImageItem>();
            imageList.Add(UploadImageInfo);

            pp.DeleteImageBlob(id, imageList);
        }

        /// <summary>
        /// Builds a two-line header and then appends one detail line; with transfer "POST" it
        /// starts "Error Message: POST was not created due to a service error." Types are matched
        /// exactly through GetType(), so a subclass of TimeoutException goes to the general branch,
        /// and only one level of inner exception or fault is shown.
        /// </summary>
        private string GetServiceErrorMessage(Exception ex, string transfer)
        {
            string message = "Error Message: " + transfer + " was not created due to a service error." + System.Environment.NewLine;

            message = message + "Error messages:" + System.Environment.NewLine;

            if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> faultException = (FaultException<OrganizationServiceFault>)ex;

                message = message + " Fault: " + faultException.Detail.Message;

                if (faultException.Detail.InnerFault != null)
                {
                    message = message + " Inner Fault: " + faultException.Detail.InnerFault.Message;
                }
            }
            else if (ex.GetType().Equals(typeof(TimeoutException)))
            {
                TimeoutException timeoutException = (TimeoutException)ex;

                message = message + " Fault: " + timeoutException.Message;

                if (timeoutException.InnerException != null)
                {
                    message = message + " Inner Fault: " + timeoutException.InnerException.Message;
                }
            }
            else
            {
                message = message + ex.Message;

                if (ex.InnerException != null)
                {
                    message = message + " Inner Fault: " + ex.InnerException.Message;
                }
            }

            return message;
        }

        /// <summary>
        /// Reads the public URL of the web role named 'PowerPack Service'. With no match or no
        /// value it returns "", which makes Execute stop early; if several rows match, the first
        /// one returned is used, since the fetch sets no order.
        /// </summary>
        private string LookupURI(IOrganizationService service)
        {
            var PublicURL = "";

            var fetchXml =
            @"<fetch version='1.0' output-format='xml-platform' mapping='logical'>
                <entity name='mspp_webrole'>
                    <attribute name='mspp_publicurl' />
                    <filter type='and'>
                        <condition attribute='mspp_name' operator='eq' value='PowerPack Service' />
                    </filter>
                </entity>
            </fetch>";

            var retrieved = service.RetrieveMultiple(new FetchExpression(fetchXml));

            if (retrieved != null && retrieved.Entities != null && retrieved.Entities.Count > 0)
            {
                var record = retrieved.Entities[0];
                if (record.Contains("mspp_publicurl"))
                {
                    PublicURL = record["mspp_publicurl"].ToString();
                }
            }

            return PublicURL;
        }

        /// <summary>
        /// Takes mspp_publicurl from the first organization row returned, or "" when there is no
        /// row or no value.
        /// </summary>
        private string LookupPublicURI(IOrganizationService service)
        {
            var PublicURL = "";

            var fetchXml =
                @"<fetch version='1.0' output-format='xml-platform' mapping='logical'>
                    <entity name='organization'>
                        <attribute name='mspp_publicurl' />
                    </entity>
                </fetch>";

            var retrieved = service.RetrieveMultiple(new FetchExpression(fetchXml));

            if (retrieved != null && retrieved.Entities != null && retrieved.Entities.Count > 0)
            {
                var record = retrieved.Entities[0];
                if (record.Contains("mspp_publicurl"))
                {
                    PublicURL = record["mspp_publicurl"].ToString();
                }
            }

            return PublicURL;
        }

        /// <summary>
        /// Returns source_value from the first row whose filter attribute equals the fixed value,
        /// or "" when no row matches.
        /// </summary>
        private string LookupSource(IOrganizationService service)
        {
            var query = new QueryExpression
            {
                EntityName = "source_entity",
                ColumnSet = new ColumnSet("source_value"),
                Criteria = new FilterExpression()
            };

            query.Criteria.AddCondition("source_filter_attribute", ConditionOperator.Equal, "source_filter_value");

            var retrieved = service.RetrieveMultiple(query);

            if (retrieved.Entities != null && retrieved.Entities.Count > 0)
            {
                // A matching row whose value is empty comes back without the key and gives "".
                return retrieved.Entities[0].GetAttributeValue<string>("source_value") ?? "";
            }

            return "";
        }

        #endregion
    }
}
