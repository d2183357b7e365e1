namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums
{
    /// <summary>
    /// The card gateways by the option values CreditCardHelper.DefineGateway and GetPaymentGateway give them.
    /// Bluepay has no option value in the part: no card is given it.
    /// </summary>
    public enum CreditCardGatewaysEnum
    {
        SelectGateway = 100000003,
        ePN = 936710000,
        AuthorizeNet = 936710001,
        Stripe = 936710002,
        Helcim = 936710011,
        Bambora = 100000001,
        BrainTree = 100000002,
        Bluepay = 100000004
    }
}
