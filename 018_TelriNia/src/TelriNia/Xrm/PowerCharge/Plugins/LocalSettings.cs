/*
 * A mutable container for one run's gateway credentials, order and return details, status values,
 * target entity, service and log collection. It has no behaviour of its own.
 */
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class LocalSettings
    {
        public string accountNumber { get; set; }

        public string gateway { get; set; }

        public string gatewayName { get; set; }
        public int gatewayValue { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, as do location and logReference.
        /// </summary>
        public string CRMOrderNumber = string.Empty;

        public string password { get; set; }

        public string restrictKey { get; set; }
        public string apiPasskey { get; set; }
        public string transactionUserName { get; set; }

        public string transactionPassword { get; set; }

        public string transactionNumber { get; set; }

        public string location = string.Empty;
        public string AccountID { get; set; }
        public string GatewayToken { get; set; }
        public string logReference = string.Empty;

        public bool debug { get; set; }
        public string key { get; set; }

        public string rgb { get; set; }

        public bool IsReturn { get; set; }
        public System.Guid returnOrderGuid { get; set; }
        public bool returnAction { get; set; }

        public string returnTotal { get; set; }
        public string returnOrderNum { get; set; }
        public string returnTransID { get; set; }

        /// <summary>
        /// Starts false.
        /// </summary>
        public bool abortPlugin = false;
        public string operation { get; set; }
        public int test { get; set; }
        /// <summary>
        /// Holds the entity the run works on, alongside the service used to reach it.
        /// </summary>
        public Entity Entity { get; set; }
        public IOrganizationService service { get; set; }
        /// <summary>
        /// Both option sets start at Value 0 until they are assigned.
        /// </summary>
        public OptionSetValue objStateCode = new OptionSetValue();
        public OptionSetValue objStatusCode = new OptionSetValue();

        /// <summary>
        /// Starts as an empty collection, so log entries can be added without a null check.
        /// </summary>
        public EntityCollection logList = new EntityCollection();
    }
}
