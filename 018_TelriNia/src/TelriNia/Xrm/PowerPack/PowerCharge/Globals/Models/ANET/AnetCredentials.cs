/*
 * Holds an Authorize.Net API login and transaction key, both empty by default.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.ANET
{
    public class AnetCredentials
    {
        public string ApiLogin = string.Empty;
        public string TransactionKey = string.Empty;
    }
}
