namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe
{
    /// <summary>
    /// Stripe's reply to deleting an object; lower-case property names match the reply's JSON keys.
    /// </summary>
    public class StripeDelete
    {
        public string id { get; set; }
        public bool deleted { get; set; }
    }
}
