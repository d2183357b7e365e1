using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.Contracts
{
    /// <summary>
    /// This interface serves as the interface of our service.
    /// </summary>
    [ServiceContract]
    public interface IPowerAttachmentService
    {
        #region Operation Contracts

        /// <summary>
        /// This method add org entry to our installs table 
        /// </summary>
        /// <param name="id">OperationId</param>
        /// <returns>The operation result</returns>
        [OperationContract]
        Result<string> SaveOrgHeader(OperationId id, bool isEnabled);

        /// <summary>
        /// This operation retrieves the encryption public key used to encode AD passwords
        /// </summary>
        /// <param name="id">Operation Id</param>
        /// <returns>The retrieved public key name, modulus, and exponent</returns>
        [OperationContract]
        Result<EncryptionKey> GetKeyFromKeyVault(OperationId id);

        /// <summary>
        /// This operation allows to test Sharepoint credentiales.
        /// </summary>
        /// <param name="id">OperationId</param>
        /// <returns>The connection test result</returns>
        [OperationContract]
        Result<bool> TestSharepointConnectionService(OperationId id, string url, string userId, string pwd, string library, string domain, string version);

        /// <summary>
        /// This operation allows to test Sharepoint credentiales.
        /// </summary>
        /// <param name="id">OperationId</param>
        /// <returns>The connection test result</returns>
        [OperationContract]
        Result<bool> TestSharepointConnectionServiceNew(OperationId id, string SPSiteUrl, string userId, string encryptedPwd, string library, string domain, string version, bool isSPOnline);

        /// <summary>
        /// This operation allows to Download the SP file.
        /// </summary>
        /// <param name="id">OperationId</param>
        /// <returns>Returns the SharePoint File as byteCode</returns>
        [OperationContract]
        Result<byte[]> DownLoadFileFromSharePoint(OperationId id, string SPSiteUrl, string fileURL, string userName, string encryptedPwd, string domain, string version, bool IsSPOnline);

        /// <summary>
        /// This operation verify the org is registered to PowerAttachment or not
        /// </summary>
        /// <param name="id">OperationId</param>
        [OperationContract]
        Result<bool> VerifyOrgRegistered(OperationId id);

        /// <summary>
        /// This operation tests the CRM user name and password.
        /// </summary>
        /// <param name="id">OperationId</param>
        /// <returns>The operation result</returns>
        [OperationContract]
        Result<string> TestCrmUsernameAndPassword(OperationId id);
        #endregion Operation Contracts
    }
}
