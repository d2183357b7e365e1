/*
 * Holds the outcome of one transaction as plain get/set properties: success flag, code and
 * message, transaction id, order and return order numbers, the avs response text, a message id and
 * two timestamps. Nothing here is validated or computed.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;

using System;

public class TransactionResponse
{
    private bool successful;
    private string responseCode;
    private string responseMessage;
    private string transactionId;
    private DateTime date;
    private string order;
    private string returnOrder;
    private string avs;
    private DateTime end;
    private string messageId;

    public bool isSuccessful { get => successful; set => successful = value; }
    public string code { get => responseCode; set => responseCode = value; }
    public string message { get => responseMessage; set => responseMessage = value; }
    public string transactionID { get => transactionId; set => transactionId = value; }
    /// <summary>
    /// DateTime is a value type, so either date reads as DateTime.MinValue when it was never set,
    /// not null. A caller cannot tell an unset date from that value.
    /// </summary>
    public DateTime transactionDate { get => date; set => date = value; }
    public string orderNumber { get => order; set => order = value; }
    public string returnOrderNumber { get => returnOrder; set => returnOrder = value; }
    public string avsResponse { get => avs; set => avs = value; }
    public DateTime actualEnd { get => end; set => end = value; }
    public string messageID { get => messageId; set => messageId = value; }
}
