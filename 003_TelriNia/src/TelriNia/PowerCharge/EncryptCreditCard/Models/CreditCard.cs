namespace TelriNia.PowerCharge.EncryptCreditCard.Models
{
    /// <summary>
    /// All members are mutable strings or flags with no validation, so any field may be null until
    /// a caller sets it; nothing here checks card number, expiry or token format.
    /// </summary>
    public class CreditCard
    {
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
        /// Defaults to false, so a card counts as having a valid token only after code sets this
        /// explicitly.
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
    }
}
