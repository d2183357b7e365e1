/*
 * Numbers the supported payment gateways, with zero for unknown.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Enums
{
    public enum SupportedGatewaysEnum
    {
        Unknown = 0,
        AuthorizeNet = 1,
        BeanStream = 2,
        BrainTree = 3,
        ePN = 4
    }
}
