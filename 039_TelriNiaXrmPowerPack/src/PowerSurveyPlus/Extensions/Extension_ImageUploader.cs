/*
 * Handles text commands for a photo store on a remote image service and reports the outcome as a
 * serialized status object. Execute reads the service base URL from the first bsp_license record,
 * builds a WCF client for it, and picks an action from the command prefix: save, list, show one,
 * delete, or build an upload page link. The private helpers call the client and turn error strings
 * from the service into exceptions. Execute catches those exceptions, records them in the status
 * fields, and closes or aborts the client in every case. PhotoRecord and SavePhoto are the data
 * shapes exchanged with the caller.
 */
namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Linq;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk;

    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions.ImageClient;
    using System.Runtime.Serialization;
    using System.ServiceModel.Channels;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;

    /// <summary>
    /// Extension that saves, retrieves and deletes photos on the image service.
    /// </summary>
    [DataContract]
    public class ImageUploaderExtension : DrariVan
    {
    #region Fields

    /// <summary>
    /// Each backing field below starts at a neutral value and is set by at most one Execute call.
    /// The status returned to the caller is read from these fields through the DataMember
    /// properties.
    /// </summary>
    private ConfigParams _params;
    /// <summary>
    /// Stays null unless a SAVE, RETRIEVE_ALL or RETRIEVE_SHOW command succeeds; SAVE leaves a
    /// single record holding the URL the service returned.
    /// </summary>
    private List<PhotoRecord> _photos;
    private bool _success = false;
    private bool _regError = false;
    private bool _sizeError = false;
    private string _errorMsg = "";
    /// <summary>
    /// Set to "RELOAD" after SAVE or DELETE and to "SHOW_PHOTOS" after RETRIEVE_ALL; any other
    /// command leaves it as "".
    /// </summary>
    private string _performAction = "";
    /// <summary>
    /// Filled only by GET_PAGE with the uploader page address.
    /// </summary>
    private string _base64URL = "";

    #endregion Fields

    #region Properties

    /// <summary>
    /// Each property's setter ignores the value assigned to it, so only the code in this class
    /// changes the status; the getters supply what gets serialized.
    /// </summary>
    [DataMember]
    public bool Success { get { return _success; } set { } }

    [DataMember]
    public ConfigParams Params { get { return _params; } set { } }

    [DataMember]
    public List<PhotoRecord> Photos { get { return _photos; } set { } }

    [DataMember]
    public bool RegError { get { return _regError; } set { } }

    [DataMember]
    public bool SizeError { get { return _sizeError; } set { } }

    [DataMember]
    public string ErrorMsg { get { return _errorMsg; } set { } }

    [DataMember]
    public string PerformAction { get { return _performAction; } set { } }

    [DataMember]
    public string Base64URL { get { return _base64URL; } set { } }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Executes the extension.
    /// </summary>
    /// <param name="strParams">The extension paramters</param>
    /// <param name="pvdr"></param>
    /// <param name="svc"></param>
    /// <returns>The result of the execution (Serialized status object.)</returns>
    public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
    {
        // ServicePointManager is static, so this forces TLS 1.2 for every later connection in the
        // application domain, not only for this client.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

        // With no license record, or no bsp_url on it, the method returns "N" before building any
        // client. Every other outcome returns the status JSON.
        string LicenseUrl = getLicense(svc);
        if (string.IsNullOrEmpty(LicenseUrl))
            return "N";
        ImageClient.ImageClient client;
        // Create the endpoint address of ImageUploaderService
        String endPointURI = LicenseUrl + "/ImageService.svc";

        // Create binding information using a custom https binding
        XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
        {
            MaxStringContentLength = int.MaxValue,
            MaxArrayLength = int.MaxValue,
            MaxBytesPerRead = int.MaxValue,
            MaxDepth = int.MaxValue,
            MaxNameTableCharCount = int.MaxValue
        };

        // Both the reader quotas and the message size limits are raised to int.MaxValue, so large
        // base64 image payloads are not rejected by default WCF limits.
        var textElement = new TextMessageEncodingBindingElement { ReaderQuotas = quotas };
        var transportElement = new HttpsTransportBindingElement
        {
            KeepAliveEnabled = false,
            MaxReceivedMessageSize = int.MaxValue,
            MaxBufferSize = int.MaxValue
        };
        // Each WCF phase is capped at 30 seconds. A slow service surfaces as a TimeoutException,
        // which ExMsg formats separately.
        var binding = new CustomBinding
        {
            SendTimeout = TimeSpan.FromSeconds(30d),
            ReceiveTimeout = TimeSpan.FromSeconds(30d),
            CloseTimeout = TimeSpan.FromSeconds(30d),
            OpenTimeout = TimeSpan.FromSeconds(30d)
        };
        // The order matters: WCF requires the transport element to be the last element of a custom
        // binding, so the encoder goes in first.
        binding.Elements.Add(textElement);
        binding.Elements.Add(transportElement);

        var address = new EndpointAddress(new Uri(endPointURI));

        client = new ImageClient.ImageClient(binding, address);

        try
        {
            // Prefixes are tested in order, and each Substring length equals its prefix length
            // ("SAVE:" is 5 characters). An unknown prefix matches no branch but still ends with
            // _success set to true and nothing else changed.
            if (strParams.StartsWith("SAVE:"))
            {
                // SAVE:1234Org|WebResourceName|{photo - JSON Serialized}
                string strArgs = strParams.Substring(5);
                // Expects "Folder|Record type|JSON". The JSON must contain no '|' character,
                // because only the third piece is parsed. If there are fewer than three pieces, an
                // IndexOutOfRangeException is raised and reported as _regError.
                string[] strArrParams = strArgs.Split('|');
                // Client ID or Org Name
                string strFolderName = strArrParams[0];
                // Type of Record
                string strRecordType = strArrParams[1];
                SavePhoto photo = ConvertSavePhotoFromJSON(strArrParams[2]);

                // The URL returned by the service replaces ImageURL on the deserialized record, so
                // the caller receives the stored location back.
                photo.Record.ImageURL = AddPhotoImageServer(strFolderName, strRecordType, client, photo.Record, LicenseUrl, photo.Config);

                _photos = new List<PhotoRecord>() { photo.Record };
                _performAction = "RELOAD";
            }
            else if (strParams.StartsWith("RETRIEVE_ALL:"))
            {
                // RETRIEVE_ALL:1234Org|WebResourceName
                string strArgs = strParams.Substring(13);
                string[] strArrParams = strArgs.Split('|');
                // Client ID or Org Name
                string strFolderName = strArrParams[0];
                // Type of Record
                string strRecordType = strArrParams[1];

                // The list contains one PhotoRecord for each ImageItem returned by the service.
                _photos = RetrieveAllPhotosImageServer(strFolderName, strRecordType, client, LicenseUrl, svc);
                _performAction = "SHOW_PHOTOS";
            }
            else if (strParams.StartsWith("RETRIEVE_SHOW:"))
            {
                // RETRIEVE_SHOW:1234Org|WebResourceName|Image_Unique_Identifier
                string strArgs = strParams.Substring(14);
                string[] strArrParams = strArgs.Split('|');
                // Client ID or Org Name
                string strFolderName = strArrParams[0];
                // Type of Record
                string strRecordType = strArrParams[1];
                // Image identifier
                string strImageId = strArrParams[2];

                // This branch does not set _performAction, so it stays "".
                _photos = RetrieveSelectedPhotoImageServer(strFolderName, strRecordType, strImageId, client, LicenseUrl, svc);
            }
            else if (strParams.StartsWith("DELETE:"))
            {
                // DELETE:1234Org|Webresource|Unique_ID
                string strArgs = strParams.Substring(7);
                string[] strArrParams = strArgs.Split('|');
                string strFolderName = strArrParams[0];
                string strRecordType = strArrParams[1];
                string strImageId = strArrParams[2];

                DeletePhotoImageServer(strFolderName, strRecordType, strImageId, client, LicenseUrl);

                _performAction = "RELOAD";
            }
            else if (strParams.StartsWith("GET_PAGE:"))
            {
                string strArgs = strParams.Substring(9);
                // For example, "GET_PAGE:Org|Web|u|p" splits into four pieces. With only
                // "Org|Web", the credentials stay empty and are left out of the query.
                string[] strArrParams = strArgs.Split('|');

                string strFolderName = strArrParams[0];
                string strRecordType = strArrParams[1];
                string strUser = string.Empty;
                string strPassword = string.Empty;
                if (!(strArrParams.Length < 4))
                {
                    strUser = strArrParams[2];
                    strPassword = strArrParams[3];
                }

                WhoAmIRequest whoReq = new WhoAmIRequest();
                // WhoAmI is used here only to get the organization id, which goes into the page
                // parameters.
                WhoAmIResponse whoResp = (WhoAmIResponse)svc.Execute(whoReq);
                string OrgId = whoResp.OrganizationId.ToString();
                string sParameters = "OrgId=" + OrgId + "&Context=" + strFolderName + "&Web=" + strRecordType;
                if (!(strArrParams.Length < 4))
                    sParameters += "&Usr=" + Uri.EscapeDataString(strUser) + "&Pwd=" + Uri.EscapeDataString(strPassword);

                byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(sParameters);

                // The query string is UTF-8 encoded, converted to base64 and then escaped, because
                // base64 can contain '+', '/' and '='. The result becomes a single p parameter.
                _base64URL = LicenseUrl + "/Uploader?p=" + Uri.EscapeDataString(System.Convert.ToBase64String(plainTextBytes));

            }
            // This line is reached only when the chosen branch finishes without throwing, so
            // Success and RegError are never both true.
            _success = true;
            return ToJSONString();
        }
        catch (Exception ex)
        {
            // Any exception from parsing, the organization service or the image service ends up
            // here. _success stays false, and the formatted message goes back inside the same JSON
            // shape.
            _regError = true;
            _errorMsg = ExMsg(ex, "Error returned from the server.");
			return ToJSONString();
        }
        finally
        {
            // A faulted WCF channel throws from Close, so it is aborted instead. This runs after
            // the return value has already been computed.
            if (client.State == CommunicationState.Faulted) client.Abort(); else client.Close();
        }
    }

/// <summary>
/// Retrieves the photo's saved on the Image Gallery Service.
/// </summary>
/// <param name="strCID"></param>
/// <param name="strWebresource"></param>
/// <param name="client"></param>
/// <param name="strLicenseURL"></param>
/// <param name="svc"></param>
    private List<PhotoRecord> RetrieveAllPhotosImageServer(string strCID, string strWebresource, ImageClient.ImageClient client, string strLicenseURL, IOrganizationService svc)
    {
        string RetErrorMsg = string.Empty;

        // The service reports errors through the out string rather than a fault, so any non-empty
        // value is turned into an exception for Execute to catch.
        ImageItem[] images = client.Retrieve(out RetErrorMsg, strLicenseURL, strCID, strWebresource, true);
        if (!string.IsNullOrEmpty(RetErrorMsg)) throw new Exception(RetErrorMsg);

        List<PhotoRecord> ptrRecords = new List<PhotoRecord>();
        foreach (ImageItem i in images)
        {
            // MimeType receives the name of the ImageType enum member, not a content type.
            ptrRecords.Add(new PhotoRecord() { Image = i.Image, MimeType = i.Type.ToString(), FileName = i.Name, ImageURL = i.ImageURL });
        }
        return ptrRecords;
    }

    private List<PhotoRecord> RetrieveSelectedPhotoImageServer(string strCID, string strWebresource, string strImageId, ImageClient.ImageClient client, string strLicenseURL, IOrganizationService svc)
    {
        List<PhotoRecord> ptrRecords = new List<PhotoRecord>();

        // RetrieveItem has no error output. If it returns null, reading its members throws, and
        // Execute reports that exception.
        ImageItem image = client.RetrieveItem(strLicenseURL, strCID, strWebresource, strImageId);

        ptrRecords.Add(new PhotoRecord() { Image = image.Image, MimeType = image.Type.ToString(), FileName = image.Name, ImageURL = image.ImageURL });

        return ptrRecords;
    }

    private SavePhoto ConvertSavePhotoFromJSON(string strPhoto)
    {
        SavePhoto record = null;
        // The JSON text is encoded as UTF-16LE bytes. DataContractJsonSerializer detects UTF-16
        // input, so non-ASCII characters survive the round trip.
        MemoryStream stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(strPhoto));
        try
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SavePhoto));
            // The "as" cast gives null instead of throwing. A null result then fails when Execute
            // reads photo.Record, which is caught there.
            record = (ser.ReadObject(stream) as SavePhoto);

        }
        finally
        {
            // The finally block disposes the stream even when the JSON is malformed and ReadObject
            // throws.
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        return record;
    }
    /// <summary>
    /// Saves a Photo on the image service and returns its URL.
    /// </summary>
    /// <param name="strCID"></param>
    /// <param name="strWebresource"></param>
    private string AddPhotoImageServer(string strCID, string strWebresource, ImageClient.ImageClient client, PhotoRecord photo, string strLicenseURL, ConfigParams Config)
    {
        string RetErrorMsg = string.Empty;

        ImageItem image = new ImageItem
        {
            Name = photo.FileName,
            Image = photo.Image,
            Type = ImageType.Full
        };

        // The service API takes an array, so the single image is wrapped in a one-element array
        // marked as a full image.
        ImageItem[] images = new ImageItem[]
        {
            image
        };

        // The returned URL is used only when RetErrorMsg comes back empty.
        string imageURL = client.Save(out RetErrorMsg, strLicenseURL, strCID, strWebresource, images);
        if (!string.IsNullOrEmpty(RetErrorMsg)) throw new Exception(RetErrorMsg);
        return imageURL;
    }

    private void DeletePhotoImageServer(string strCID, string strWebresource, string strImageID, ImageClient.ImageClient client, string strLicenseURL)
    {
        // The image is identified by name alone. Its type is UnKnown and it carries no image data.
        ImageItem image = new ImageItem
        {
            Name = strImageID,
            Type = ImageType.UnKnown
        };

        ImageItem[] images = new ImageItem[]
        {
            image
        };

        // Delete returns its error string directly instead of through an out parameter.
        string RetErrorMsg = client.Delete(strLicenseURL, strCID, strWebresource, images);
        if (!string.IsNullOrEmpty(RetErrorMsg)) throw new Exception(RetErrorMsg);
    }

    private string ExMsg(Exception ex, string strMethodName)
    {
        // For example, a plain exception "boom" becomes "Exception : Error returned from the
        // server.", a new line, "Details", a new line, and then "boom".
        string exMsg = "Exception : " + strMethodName + "." + Environment.NewLine + "Details" + Environment.NewLine;
        // The type check uses exact equality, so subclasses of these exception types fall through
        // to the general branch. Every branch includes only the first level of inner exception.
        if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
        {
            FaultException<OrganizationServiceFault> er = (FaultException<OrganizationServiceFault>)ex;
            exMsg = exMsg + "Exception details: " + er.Detail.Message;
            if (er.Detail.InnerFault != null)
                exMsg = exMsg + " --Inner Exception-- " + er.Detail.InnerFault.Message;
        }
        else if (ex.GetType().Equals(typeof(TimeoutException)))
        {
            TimeoutException er = (TimeoutException)ex;
            exMsg = exMsg + "Exception details: " + er.Message;
            if (er.InnerException != null)
                exMsg = exMsg + " --Inner Exception-- " + er.InnerException.Message;
        }
        else
        {
            Exception er = ex;
            exMsg += er.Message;
            if (er.InnerException != null)
                exMsg = exMsg + " --Inner Exception-- " + er.InnerException.Message;
        }
        return exMsg;
    }

    private string getLicense(IOrganizationService organizationService)
    {
            // The query has no filter or sort order, so when several license records exist, the
            // one used is whichever the server returns first.
            string lURL = @"<fetch mapping='logical'><entity name='bsp_license'><attribute name='bsp_url' /></entity></fetch>";

            EntityCollection licenses = organizationService.RetrieveMultiple(new FetchExpression(lURL));

            if (licenses.Entities.Count > 0)
            {
                Entity license = licenses.Entities[0];

                // A missing or null bsp_url becomes "", which Execute treats the same as having no
                // license record.
                return license.GetAttributeValue<string>("bsp_url") ?? "";
            }
            else
                return "";
    }
    #endregion Methods
    }

    /// <summary>
    /// Carries one image between the caller and the image service. It is read from the SAVE JSON
    /// and returned in the Photos list.
    /// </summary>
    [DataContract]
    public class PhotoRecord
    {
        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string MimeType { get; set; }

        [DataMember]
        public Boolean DefaultImage { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ImageURL { get; set; }
    }

    /// <summary>
    /// Matches the JSON in the third piece of a SAVE command: a Record object plus a Config object,
    /// keyed by these property names.
    /// </summary>
    [DataContract]
    public class SavePhoto
    {
        [DataMember]
        public PhotoRecord Record { get; set; }

        [DataMember]
        public ConfigParams Config { get; set; }
    }
}
