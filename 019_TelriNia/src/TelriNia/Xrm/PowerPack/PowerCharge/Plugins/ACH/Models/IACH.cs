/*
 * Defines ACH account types, charge or refund actions, and the contract for managing an ACH
 * record's token and moving money against it. The alias points at this same ACH namespace.
 */
using XGatewayACH = TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public enum ACHType
    {
        /// <summary>
        /// Invalid is negative, outside the range the real account types use.
        /// </summary>
        Invalid = -100,
        BusinessChecking = 936710000,
        Checking = 936710001,
        Savings = 936710002
    }

    public enum ACHAction
    {
        Charge = 936710000,
        Refund = 936710001
    }

    public interface IACHHelper
    {
        /// <summary>
        /// Create, update and delete each take the record and a log and return an
        /// EncryptionResponse.
        /// </summary>
        XGatewayACH.Models.EncryptionResponse CreateToken(ACHRecordItem card, Logs log);

        XGatewayACH.Models.EncryptionResponse UpdateTokenDetails(ACHRecordItem card, Logs log);

        XGatewayACH.Models.EncryptionResponse DeleteTokenProfile(ACHRecordItem card, Logs log);

        TransactionResponse Sale(ACHRecordItem card, decimal total, Logs log);

        /// <summary>
        /// Refund also takes a previous order number and transaction id.
        /// </summary>
        TransactionResponse Refund(ACHRecordItem card, decimal total, string previousOrderNumber,
            string previousTransactionId, Logs log);
    }
}
