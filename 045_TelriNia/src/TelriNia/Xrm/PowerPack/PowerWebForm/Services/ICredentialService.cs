/*
 * Exposes one WCF operation that takes an OrgInfo and returns a CRM username-and-password test
 * outcome as a Result<string>.
 */
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerWebForm.Models;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Services  {
    [ServiceContract]
    public interface ICredentialService  {
        [OperationContract]
        Result<string> TestCrmUsernameAndPassword(OrgInfo orgInfo);
    }
}
