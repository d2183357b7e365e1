/*
 * Carries four string values (client_id, secret, public_token and account_id) as a settable
 * property bag with no logic.
 */
using System;
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers.Stripe
{
    public class PlaidExchange
    {
        public String client_id { get; set; }
        public String secret { get; set; }
        public String public_token { get; set; }
        public String account_id { get; set; }
    }
}
