// The Stripe API replies that StripeAchHelper reads (JSON, snake_case as Stripe sends them): read members only.
namespace Stripe
{
    public class StripeToken
    {
        public string id { get; set; }
        public StripeBankAccount bank_account { get; set; }
    }

    public class StripeBankAccount
    {
        public string id { get; set; }
        public string status { get; set; }
    }

    public class StripeCustomer
    {
        public string id { get; set; }
        public string default_source { get; set; }
    }

    public class StripeCharge
    {
        public string id { get; set; }
        public string status { get; set; }
        public string failure_code { get; set; }
        public string failure_message { get; set; }
    }
}
