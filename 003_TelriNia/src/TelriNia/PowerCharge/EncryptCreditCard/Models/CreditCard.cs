/*
 * Holds one payment card together with the cardholder, billing and transaction details as plain
 * settable properties with no validation. It also defines constant field names for the
 * po_creditcard record and the display mask. Every property is a string except isValidToken, so
 * amounts, expiry parts and identifiers pass through in whatever text form callers supply.
 */
namespace TelriNia.PowerCharge.EncryptCreditCard.Models
{
    public class CreditCard
    {
        // The po_creditcard fields the plug-ins write, and the mask shown before a card's last four digits.
        public const string card_number_schema_name = "po_cardnumber";
        public const string card_security_code_schema_name = "po_cardcvv";
        public const string modal_gateway_schema_name = "po_gateway";
        public const string gateway_token_schema_name = "po_gatewaytoken";
        /// <summary>
        /// Twelve characters, so prefixing a last four such as 1234 yields the sixteen-character
        /// display XXXXXXXXXXXX1234.
        /// </summary>
        public const string card_display_mask = "XXXXXXXXXXXX";
        /// <summary>
        /// A single lowercase character, separate from the uppercase card_display_mask above.
        /// </summary>
        public const string card_display_mask_alpha = "x";
        public const string LastFourOfCardNumber = card_display_mask;

        public string cardNum { get; set; }
        public string Last4 { get; set; }
        public string cardType { get; set; }
        public string ccv { get; set; }
        public string expMonth { get; set; }
        public string expYear { get; set; }
        public string nameOnCard { get; set; }
        public string token { get; set; }
        public string tokenEncrypted { get; set; }
        public string cardStatus { get; set; }
        /// <summary>
        /// Starts false on a new instance until a caller sets it.
        /// </summary>
        public bool isValidToken { get; set; }
        public string firstname { get; set; }
        public string lastName { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string phoneNumber { get; set; }
        public string email { get; set; }
        public string postString { get; set; }
        public string resultString { get; set; }
        public string total { get; set; }
        public string transactionType { get; set; }
        public string transactionID { get; set; }
        // The payment method's passkey and the company charged, which 005's po_ProcessCC reads for its gateways.
        public string f4l4 { get; set; }
        public string companyName { get; set; }
    }
}
