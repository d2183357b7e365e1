namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums
{
    /// <summary>
    /// A card transaction's status, the option values Utility.writeToTransaction sets for success and failure.
    /// </summary>
    public enum TransactionStatusEnum
    {
        Responded = 936710000,
        Rejected = 936710001
    }
}
