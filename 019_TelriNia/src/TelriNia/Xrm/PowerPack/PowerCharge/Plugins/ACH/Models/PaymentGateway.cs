/*
 * Pairs a payment gateway's name with its integer value.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class PaymentGateway
    {
        public string gatewayName { get; set; }
        public int gatewayValue { get; set; }
    }
}
