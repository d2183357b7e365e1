/*
 * Declares a WCF service contract whose single operation takes an OrgInfo and returns a Result
 * wrapping a string.
 */
using TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web;
using TelriNia.Xrm.PowerPack.PowerWebForm.Models;

namespace PowerAttachemntWCF
{
    [System.ServiceModel.ServiceContractAttribute()]
    public interface ICredentialService
    {
        [System.ServiceModel.OperationContractAttribute()]
        Result<string> TestCrmUsernameAndPassword(OrgInfo orgInfo);
    }
}
