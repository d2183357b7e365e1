/*
 * Names the status codes an ACH transaction can carry.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums
{
    public enum TransactionStatusCode
    {
        Open = 1,
        Canceled = 3,
        Scheduled = 4,
        /// <summary>
        /// The three completed outcomes use consecutive values in a high range, apart from the
        /// low-numbered states.
        /// </summary>
        CompletedTransactionOK = 936710000,
        CompletedTransactionFailed = 936710001,
        CompletedOtherFailure = 936710002
    }
}
