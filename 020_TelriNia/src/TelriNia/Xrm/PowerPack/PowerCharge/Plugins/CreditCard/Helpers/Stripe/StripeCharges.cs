/*
 * Plain data holder for a list of StripeCharge items with the paging fields has_more, total_count
 * and url; it has no logic.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe
{
    using System.Collections.Generic;

    public class StripeCharges
    {
        public string Object { get; set; }
        public List<StripeCharge> data { get; set; }
        public bool has_more { get; set; }
        public int total_count { get; set; }
        public string url { get; set; }
    }
}
