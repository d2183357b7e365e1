namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe
{
    // The Stripe API replies that StripeCardProcessor and ConfirmStripeAuthentication read (JSON keys as Stripe
    // sends them): read members only.

    public class StripeToken
    {
        public string id { get; set; }
    }

    public class StripeCharge
    {
        public string id { get; set; }
        public string status { get; set; }
        public string failure_code { get; set; }
        public string failure_message { get; set; }
    }

    public class StripePaymentIntent
    {
        public string id { get; set; }
        public string status { get; set; }
        public int created { get; set; }
        public StripeCharges charges { get; set; }
        public StripeLastPaymentError last_payment_error { get; set; }
    }

    public class StripePaymentMethod
    {
        public string id { get; set; }
        public string type { get; set; }
    }
}
