/*
 * Gathers gateway credentials, encryption inputs, an IOrganizationService, the target entity with
 * its pre- and post-images, and a log collection into one mutable object.
 */
namespace TelriNia.PowerCharge.EncryptCreditCard.Models
{
    using Microsoft.Xrm.Sdk;

    public class LocalSettings
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string logReference = string.Empty;

        public string accountNumber { get; set; }
        public string gatewayName { get; set; }

        public int gatewayValue { get; set; }
        
        public string password { get; set; }
        public string restrictKey { get; set; }
        public string AccountID { get; set; }
        public string GatewayToken { get; set; }
        public string apiPasskey { get; set; }
        public bool debug { get; set; }
        /// <summary>
        /// New instances start with abortPlugin false and updateWithGateway true, while the
        /// auto-properties start null, zero or false.
        /// </summary>
        public bool abortPlugin = false;
        public bool updateWithGateway = true;
        public string key { get; set; }
        public string rgb { get; set; }
        public string operation { get; set; }
        public bool isSuccessfulEncryption { get; set; }
        public IOrganizationService service { get; set; }
        public int test { get; set; }
        public Entity Entity { get; set; }
        public Entity PreImage { get; set; }
        public Entity PostImage { get; set; }
        public EntityCollection logList { get; set; }
    }
}
