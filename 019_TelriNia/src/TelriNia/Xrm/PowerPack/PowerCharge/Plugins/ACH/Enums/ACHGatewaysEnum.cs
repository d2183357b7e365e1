/*
 * Lists ACH gateway choices with explicit, non-sequential numbers, and no two members share a
 * value.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums
{
    public enum ACHGatewaysEnum
    {
        Unknown = 100000004,
        SelectGateway = 100000003,
        Default = 936710001,
        AuthorizeNet = 936710000,
        Bambora = 100000001,
        Helcim = 936710011,
        BrainTree = 100000002,
        ePN = 936710003,
        Stripe = 936710002
    }
}
