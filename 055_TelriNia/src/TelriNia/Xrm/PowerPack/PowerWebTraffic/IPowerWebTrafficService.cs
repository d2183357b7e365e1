/*
 * WCF contract whose one operation checks CRM credentials for an organization.
 */
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic
{
    [ServiceContract]
    public interface IPowerWebTrafficService
    {
        [OperationContract]
        Result<string> TestCrmUsernameAndPassword(OrgInfo orgInfo);

    }
}
