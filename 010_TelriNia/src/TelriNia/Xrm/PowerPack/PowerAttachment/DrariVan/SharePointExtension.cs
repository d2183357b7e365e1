/*
 * Runs as an extension inside a CRM plugin. Execute parses JSON parameters into
 * PassedSharePointData, posts SharePoint connection details to a cloud service and reports the
 * outcome by serializing itself back to JSON. When flagged, upload first sends the password
 * through ServiceHelper.SendDataRequest and uses the reply in its place, then posts a SharePoint
 * object and parses the reply as a boolean. The _success and _errMsg fields carry the outcome into
 * the serialized Success and ErrorMessage values.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack;
using System.Net;
using Helpers;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.DrariVan
{
    [DataContract]
    public class SharePointExtension : TelriNia.Xrm.Common.DrariVan
    {
        bool _success = false;
        string _errMsg = "";

        public SharePointExtension() { }
        [DataMember]
        public bool Success { get { return _success; } set { } }
        [DataMember]
        public string ErrorMessage { get { return _errMsg; } set { } }


        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory)); IOrganizationService service = factory.CreateOrganizationService(null);
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            // Any failure inside the try, such as bad JSON, a failed web call or an unparsable
            // reply, is recorded as text with _success false, so Execute still returns JSON.
            try { 
                PassedSharePointData shareData = ServiceHelper.DeserializeJson<PassedSharePointData>(strParams);
                _success = upload(shareData.url, shareData.userId, shareData.pwd, shareData.library, shareData.domain, shareData.cloud, shareData.passwordEncrypted, context.OrganizationId.ToString(), context.OrganizationName);
            }
            catch(Exception exc)
            {
                this._errMsg = ServiceHelper.BuildExceptionText(exc);
                this._success = false;
            }
            return this.ToJSONString();
        }

        bool upload(string url, string userId, string password, string library, string domain, string cloudUrl, string passwordIsEncrypted, string orgId, string orgName)
        {
            bool success = false;
            WebClient client = new WebClient();
            client.Headers = new WebHeaderCollection();
            client.Headers.Add("Content-Type", "application/json; charset=utf-8");
            client.Headers.Add("X-Requested-With", "application/json; charset=utf-8");
            client.Encoding = Encoding.UTF8;
            // Both the password call and the upload URL append paths directly to cloudUrl, so a
            // trailing slash is needed; a null cloudUrl throws here and is caught by Execute.
            if (!cloudUrl.EndsWith("/")) cloudUrl += "/";
            // Only the exact, case-sensitive string YES triggers the swap; an empty reply from
            // that call replaces the password with an empty string.
            if (passwordIsEncrypted == "YES") password = ServiceHelper.SendDataRequest(password, cloudUrl);
            string json_url = cloudUrl + "_vti_bin/PowerAttachmentFiles.svc/UploadFile";
            SharePoint sharePoint = new SharePoint();
            sharePoint.Url = url;
            sharePoint.UserId = userId;
            sharePoint.Pwd = password;
            sharePoint.Library = library;
            sharePoint.Domain = domain;

            string sendJson = ServiceHelper.SerializeJson<SharePoint>(sharePoint);

            //send
            string jsonstr = client.UploadString(json_url, "POST", sendJson);
            // bool.Parse accepts only true or false text, ignoring case and surrounding
            // whitespace; any other reply throws and Execute records a failure. An empty reply
            // leaves success false.
            if (!string.IsNullOrWhiteSpace(jsonstr)) {
                success = bool.Parse(jsonstr);
            }
            return success;
        }
    }
}
