/*
 * Plain data holder for an error record: text fields code, doc_url, message and type, plus a
 * nested StripePaymentMethod.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe
{
    public class StripeLastPaymentError
    {
        public string code { get; set; }
        public string doc_url { get; set; }
        public string message { get; set; }
        public StripePaymentMethod payment_method { get; set; }
        public string type { get; set; }
    }
}
