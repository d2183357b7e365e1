namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models
{
    /// <summary>
    /// What every card gateway helper (ePN, Helcim, Authorize.Net, Stripe) does.
    /// </summary>
    public interface ICreditCardHelper
    {
        EncryptionResponse CreateToken(CreditCardRecordItem card, Logs log);

        EncryptionResponse UpdateTokenDetails(CreditCardRecordItem card, Logs log);

        TransactionResponse Sale(CreditCardRecordItem card, decimal total, Logs log);

        TransactionResponse Refund(CreditCardRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log);
    }
}
