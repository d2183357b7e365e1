namespace TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models
{
    /// <summary>
    /// A card's gateway: its name and its option value.
    /// </summary>
    public class PaymentGateway
    {
        public string gatewayName { get; set; }
        public int gatewayValue { get; set; }
    }
}
