/*
 * Holds the reply values for a card token request: success flag, response code and message,
 * transaction and reference ids, the masked card values and the token strings. Each property is a
 * plain get/set pass-through to a private field, with nothing checked or computed.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;


public class EncryptionResponse
{
    private bool successful;
    private string responseCode;
    private string responseMessage;
    private string transactionId;
    private bool validToken;
    private string maskedCardNumber;
    private string referenceId;
    private string result;
    private string encryptedTokenValue;
    private string maskedCardDigits;
    private string customerTokenValue;

    /// <summary>
    /// The property names differ from the fields behind them, and outside code goes by the property
    /// names.
    /// </summary>
    public bool isSuccessful { get => successful; set => successful = value; }
    public string code { get => responseCode; set => responseCode = value; }
    public string message { get => responseMessage; set => responseMessage = value; }
    public string transactionID { get => transactionId; set => transactionId = value; }
    public bool isValidToken { get => validToken; set => validToken = value; }
    /// <summary>
    /// cardNumber reads the field maskedCardNumber, while MaskedCardDigits below has its own field.
    /// Setting one leaves the other unchanged.
    /// </summary>
    public string cardNumber { get => maskedCardNumber; set => maskedCardNumber = value; }
    public string refId { get => referenceId; set => referenceId = value; }
    public string resultCode { get => result; set => result = value; }
    public string encryptedToken { get => encryptedTokenValue; set => encryptedTokenValue = value; }
    public string MaskedCardDigits { get => maskedCardDigits; set => maskedCardDigits = value; }
    public string customerToken { get => customerTokenValue; set => customerTokenValue = value; }
}
