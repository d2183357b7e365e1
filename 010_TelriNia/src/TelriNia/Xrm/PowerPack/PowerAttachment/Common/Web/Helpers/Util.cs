/*
 * Lets the client reach the PowerPack cloud service over WCF: GetOperationId builds a signed
 * OperationId, CreatePowerPackChannelFactory builds an HTTPS channel factory, and each wrapper
 * method ties these together. Every wrapper turns the cloud URL into a packservice.svc address,
 * opens a channel and makes one IPowerAttachmentService call with a freshly signed OperationId. It
 * throws if the reply's Success is false; otherwise it returns the reply's Data, except the void
 * SaveOrgHeader wrapper. The channel and its factory are closed in a finally block whether or not
 * the call succeeds, so no state is shared between calls. GetExceptionMessage is a separate helper
 * that flattens an exception into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.Contracts;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.Helpers
{
    public class Util
    {
        #region Constructors

        public Util()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This method generate OperationId record.
        /// </summary>
        /// <param name="orgId">Org Unique Id</param>
        /// <param name="orgName">Organization Name</param>
        /// <returns>OperationId record.</returns>
        public static OperationId GetOperationId(Guid orgId, string orgName)
        {
            // FeatureCode and TokenVersion are fixed values, while OrgId, OrgName and the current
            // local time come from the call; all of them are part of the signed data.
            OperationId operationId = new TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.OperationId()
            {
                OrgId = orgId.ToString(),
                OrgName = orgName,
                FeatureCode = "FEATURE_CODE_PLACEHOLDER",
                Timestamp = DateTime.Now,
                TokenVersion = 20171213
            };
            // Token is computed last because Signature.Sign hashes OrgId, OrgName, FeatureCode,
            // TokenVersion and Timestamp; changing any of those after this line would leave a
            // token that no longer matches the fields.
            operationId.Token = Signature.Sign(operationId);
            return operationId;
        }

        /// <summary>
        /// This method creates the channel factory for the PowerPack cloud service over HTTPS.
        /// </summary>
        /// <returns>ChannelFactory object</returns>
        public static ChannelFactory<T> CreatePowerPackChannelFactory<T>(string powerPackServiceUri)
        {
            // The binding holds only an HTTPS transport element, so the service URI passed in must
            // use the https scheme.
            var httpsTransportBindingElement = new HttpsTransportBindingElement();
            // Keep-alive is off, so each request opens its own connection instead of reusing a
            // pooled one.
            httpsTransportBindingElement.KeepAliveEnabled = false;
            // Both limits are raised to int.MaxValue so that large replies, such as the file bytes
            // returned by DownLoadFileFromSharePoint, are not rejected for size.
            httpsTransportBindingElement.MaxReceivedMessageSize = int.MaxValue;
            httpsTransportBindingElement.MaxBufferPoolSize = int.MaxValue;

            // SendTimeout caps each outgoing call at 30 seconds; a slower reply surfaces as a
            // timeout exception in the calling wrapper.
            var binding = new CustomBinding(httpsTransportBindingElement) { SendTimeout = TimeSpan.FromSeconds(30)};
            var endpoint = new EndpointAddress(powerPackServiceUri);
            // The factory is owned by the caller, which must close it; the wrappers below do so in
            // their finally blocks.
            var channelFactory = new ChannelFactory<T>(binding, endpoint);
            return channelFactory;
        }

        /// <summary>
        /// Builds a text dump of the exception: its message, its stack trace and, if present, the
        /// message of the immediate inner exception after a separator line; deeper inner exceptions
        /// are not included.
        /// </summary>
        public static string GetExceptionMessage(Exception exception)
        {
            var innerExceptionSeparator = string.Empty;
            var exceptionBuilder = new StringBuilder();
            // When the outer message is null, empty or whitespace, nothing is appended and the
            // result is an empty string, even if an inner exception exists.
            if (!string.IsNullOrWhiteSpace(exception.Message))
            {
                exceptionBuilder.AppendLine(exception.Message);
                exceptionBuilder.AppendLine(exception.StackTrace);
                innerExceptionSeparator = "\n//--Inner exception---//\n";
                if (exception.InnerException != null)
                {
                    exceptionBuilder.Append(innerExceptionSeparator);
                    exceptionBuilder.Append(exception.InnerException.Message);
                }
            }
            return exceptionBuilder.ToString();
        }

        /// <summary>
        /// This method only call SaveOrgHeaderService of our cloud to add entry in our 
        /// installs log.
        /// </summary>
        /// <param name="cloudUrl">cloud url</param>
        /// <param name="processOrg">True for install, false for uninstall.</param>
        /// <param name="OrganizationId">organization Id</param>
        /// <param name="OrganizationName">organization Name</param>
        public static void CallSaveOrgHeaderService(string cloudUrl, bool processOrg, Guid OrganizationId, string OrganizationName)
        {
            try
            {
                String powerPackServiceUri = "";
                if (cloudUrl.EndsWith("/"))
                    powerPackServiceUri = cloudUrl + "Services/packservice.svc";
                else
                    powerPackServiceUri = cloudUrl + "/Services/packservice.svc";
                ChannelFactory<IPowerAttachmentService> channelFactory = CreatePowerPackChannelFactory<IPowerAttachmentService>(powerPackServiceUri);
                IPowerAttachmentService powerAttachmentService = channelFactory.CreateChannel();
                // A new OperationId is signed for each call, so its Timestamp reflects the moment
                // of this request.
                var operationId = GetOperationId(OrganizationId, OrganizationName);
                try
                {
                    // processOrg is sent as the service's isEnabled flag: true for install, false
                    // for uninstall.
                    Result<string> result = powerAttachmentService.SaveOrgHeader(operationId, processOrg);
                    // result.Message is appended straight after the period, with no space.
                    if (!result.Success)
                        throw new Exception("PowerAttachment instance in the cloud did not work correctly." + result.Message);
                }
                finally
                {
                    ((IClientChannel)powerAttachmentService).Close();
                    channelFactory.Close();
                }
            }
            catch (Exception cex)
            {
                // Prefers the inner exception's message when there is one; the caught exception is
                // kept as InnerException of the new one.
                string customExceptionMessage = cex.InnerException != null ? cex.InnerException.Message : cex.Message;
                throw new Exception(customExceptionMessage, cex);
            }
        }

        /// <summary>
        /// This method only call TestSharepointConnectionService of our cloud to TestSharepointConnection.
        /// </summary>
        /// <param name="url">SharePoint Site Url for testing connection</param>
        /// <param name="userId">User name to access the SharePoint site. User name should be in [userName@domain] format.</param>
        /// <param name="pwd">Encrypted password for given username</param>
        /// <param name="library">Library Name</param>
        /// <param name="domain">Domain</param>
        /// <param name="cloudUrl">cloud url</param>
        /// <param name="OrgId">organization Id</param>
        /// <param name="OrgName">organization Name</param>
        /// <returns>Returns true/false based on the SharePoint connection status</returns>
        public static bool CallTestSharePointConnectionService(string url, string userId, string pwd, string library, string domain, string cloudUrl, string passwordEncrypted, string OrgId, string OrgName, string version)
        {
            try
            {
                String powerPackServiceUri = "";
                if (cloudUrl.EndsWith("/"))
                    powerPackServiceUri = cloudUrl + "Services/packservice.svc";
                else
                    powerPackServiceUri = cloudUrl + "/Services/packservice.svc";
                ChannelFactory<IPowerAttachmentService> channelFactory = CreatePowerPackChannelFactory<IPowerAttachmentService>(powerPackServiceUri);
                IPowerAttachmentService powerAttachmentService = channelFactory.CreateChannel();
                // new Guid throws FormatException when OrgId is not a GUID string; the outer catch
                // catches and rewraps that exception.
                var operationId = GetOperationId(new Guid(OrgId), OrgName);
                try
                {
                    Result<bool> result = powerAttachmentService.TestSharepointConnectionService(operationId, url, userId, pwd, library, domain, version);
                    if (!result.Success)
                        throw new Exception("PowerAttachment instance in the cloud did not work correctly." + result.Message);

                    return result.Data;
                }
                finally
                {
                    ((IClientChannel)powerAttachmentService).Close();
                    channelFactory.Close();
                }
            }
            catch (Exception cex)
            {
                string customExceptionMessage = cex.InnerException != null ? cex.InnerException.Message : cex.Message;
                // Unlike CallSaveOrgHeaderService, only the chosen message is kept; the caught
                // exception is not attached as InnerException.
                throw new Exception(customExceptionMessage);
            }
        }

        /// <summary>
        /// This method only call TestSharepointConnectionServiceNew of our cloud to TestSharepointConnection.
        /// </summary>
        /// <param name="cloudUrl">cloud url</param>
        /// <param name="OrgId">organization Id</param>
        /// <param name="OrgName">organization Name</param>
        /// <returns>Returns true/false based on the SharePoint connection status</returns>
        public static bool CallTestSharePointConnectionService(string url, string userId, string pwd, string library, string domain, string cloudUrl, string passwordEncrypted, string OrgId, string OrgName, string version, bool isSPOnline)
        {
            // This overload calls TestSharepointConnectionServiceNew and also passes isSPOnline;
            // otherwise it follows the same flow as the overload above.
            try
            {
                String powerPackServiceUri = "";
                if (cloudUrl.EndsWith("/"))
                    powerPackServiceUri = cloudUrl + "Services/packservice.svc";
                else
                    powerPackServiceUri = cloudUrl + "/Services/packservice.svc";
                ChannelFactory<IPowerAttachmentService> channelFactory = CreatePowerPackChannelFactory<IPowerAttachmentService>(powerPackServiceUri);
                IPowerAttachmentService powerAttachmentService = channelFactory.CreateChannel();
                var operationId = GetOperationId(new Guid(OrgId), OrgName);
                try
                {
                    Result<bool> result;
                    try
                    {
                        result = powerAttachmentService.TestSharepointConnectionServiceNew(operationId, url, userId, pwd, library, domain, version, isSPOnline);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }

                    if (!result.Success)
                        throw new Exception("PowerAttachment instance in the cloud did not work correctly." + result.Message);

                    return result.Data;
                }
                finally
                {
                    ((IClientChannel)powerAttachmentService).Close();
                    channelFactory.Close();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a false Success above, becomes one exception whose
                // message joins "Test Connection Failed.", the caught message, its stack trace and
                // the inner exception's ToString text; the caught exception is not attached as
                // InnerException.
                throw new Exception("Test Connection Failed." + ex.Message + ". Stack Trace : " + ex.StackTrace + "   (Exception : " + ex.InnerException);
            }
        }

        /// <summary>
        /// This method only call DownLoadFileFromSharePoint of our cloud to Download file from SharePoint.
        /// </summary>
        /// <param name="cloudUrl">cloud url</param>
        /// <returns>Content of the file</returns>
        public static byte[] DownLoadFileFromSharePoint(string SPSiteURL, string fileURL, string userId, string encryptedPWD, string domain, string cloudUrl,  string OrgId, string OrgName,string version, bool isSPOnline)
        {
            // Follows the same flow as the test wrappers but returns the file content bytes from
            // the reply's Data; the raised message-size limits from CreatePowerPackChannelFactory
            // apply to this payload.
            try
            {
                String powerPackServiceUri = "";
                if (cloudUrl.EndsWith("/"))
                    powerPackServiceUri = cloudUrl + "Services/packservice.svc";
                else
                    powerPackServiceUri = cloudUrl + "/Services/packservice.svc";
                ChannelFactory<IPowerAttachmentService> channelFactory = CreatePowerPackChannelFactory<IPowerAttachmentService>(powerPackServiceUri);
                IPowerAttachmentService powerAttachmentService = channelFactory.CreateChannel();
                var operationId = GetOperationId(new Guid(OrgId), OrgName);
                try
                {
                    Result<byte[]> result;
                    try
                    {
                        result = powerAttachmentService.DownLoadFileFromSharePoint(operationId, SPSiteURL, fileURL, userId, encryptedPWD, domain, version, isSPOnline);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }

                    if (!result.Success)
                        throw new Exception("PowerAttachment instance in the cloud did not work correctly." + result.Message);

                    return result.Data;
                }
                finally
                {
                    ((IClientChannel)powerAttachmentService).Close();
                    channelFactory.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown as the same exception object, without wrapping.
                throw ex;
            }
        }
        #endregion Public Methods
    }
}
