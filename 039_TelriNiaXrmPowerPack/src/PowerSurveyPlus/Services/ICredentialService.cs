/*
 * WCF contract whose one operation checks the credentials in an OrgInfo and reports the outcome as
 * a Result.
 */
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services
{
    [ServiceContract]
    public interface ICredentialService
    {
        [OperationContract]
        Result<string> TestCrmUsernameAndPassword(
            OrgInfo orgInfo
            );
    }
}
