/*
 * Carries the outcome of a transaction: a success flag, code and message, the transaction, order,
 * return order and message identifiers, an AVS response, and the transaction and end dates.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class TransactionResponse
    {
        public bool isSuccessful { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public string transactionID { get; set; }
        public DateTime transactionDate { get; set; }
        public string orderNumber { get; set; }
        public string returnOrderNumber { get; set; }
        public string avsResponse { get; set; }
        public DateTime actualEnd { get; set; }
        public string messageID { get; set; }
    }
}
