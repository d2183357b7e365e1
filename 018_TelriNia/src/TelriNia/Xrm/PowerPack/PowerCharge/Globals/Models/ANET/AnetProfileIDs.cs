/*
 * Groups three Authorize.Net ID strings (customer, payment profile and shipping address), each
 * starting empty.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.ANET
{
    public class AnetProfileIDs
    {   
        public string CustomerID = string.Empty;
        public string PaymentProfileID = string.Empty;
        public string ShippingAddressID = string.Empty;
    }
}
