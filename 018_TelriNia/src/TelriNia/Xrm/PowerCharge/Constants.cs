namespace TelriNia.Xrm.PowerCharge
{
    /// <summary>
    /// Field and parameter names of the card payment record (powobj_processccacheddata) that
    /// AuthorizeNetPaymentProcessor writes, the same fields Functions writes and reads.
    /// </summary>
    public static class Constants
    {
        public const string PaymentProvider_MerchantId = "AuthorizeNet_ApiLogin";
        public const string PaymentProvider_TransactionKey = "AuthorizeNet_TransactionKey";
        public const string Order_Name = "powobj_name";
        public const string Order_paymentResponse = "powobj_result";
        public const string Order_ReturnNumber = "powobj_transactiontype";
        public const string Order_paymentTransactionID = "powobj_transactionid";
        public const string Order_paymentReferenceNumber = "powobj_crmordernumber";
        public const string Order_ActualStart = "powobj_transactiondateandtime";
        public const string Order_ActualEnd = "powobj_processingenddatetime";
    }
}

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Status reasons of a card payment record: the values Functions.fncAssignFailedStatus and
    /// TransactionStatusCode use for a completed and a failed transaction.
    /// </summary>
    public enum Order_StatusCode
    {
        Closed = 936710000,
        Cancelled = 936710001
    }
}
