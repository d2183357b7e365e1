/*
 * Plain settings holder that executeLogic loads through getConfig and passes to every gateway
 * helper it builds.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models
{
    public class Configuration
    {
        public string Rgb { get; set; }
        public string Key { get; set; }
        public bool debug { get; set; }
        public string accountNumber { get; set; }
    }
}
