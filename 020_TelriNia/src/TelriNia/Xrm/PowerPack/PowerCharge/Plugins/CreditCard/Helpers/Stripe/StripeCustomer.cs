/*
 * Plain property bag for a Stripe customer record, using snake_case property names and no logic of
 * its own.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe
{
    using System.Collections.Generic;

    public class StripeCustomer
    {
        public string id { get; set; }
        /// <summary>
        /// object is a C# keyword, so a lowercase property with that name would need the @ prefix.
        /// </summary>
        public string Object { get; set; }
        public int account_balance { get; set; }
        public string customer_bank_accounts { get; set; }
        public int created { get; set; }
        public string currency { get; set; }
        public string default_source { get; set; }
        public bool delinquent { get; set; }
        public string description { get; set; }
        public string discount { get; set; }
        public string email { get; set; }
        public string invoice_prefix { get; set; }
        public bool livemode { get; set; }
        public Dictionary<string, string> metadata { get; set; }
        public string shipping { get; set; }
        /// <summary>
        /// sources and subscriptions are typed as object, so callers must cast or inspect whatever
        /// value they receive.
        /// </summary>
        public object sources { get; set; }
        public object subscriptions { get; set; }
    }
}
