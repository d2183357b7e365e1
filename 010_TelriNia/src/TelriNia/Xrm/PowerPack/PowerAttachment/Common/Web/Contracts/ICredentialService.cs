using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web.Contracts
{
    /// <summary>
    /// This interface serves as the interface of our service.
    /// </summary>
    [ServiceContract]
    public interface ICredentialService
    {
        #region Operation Contracts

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
