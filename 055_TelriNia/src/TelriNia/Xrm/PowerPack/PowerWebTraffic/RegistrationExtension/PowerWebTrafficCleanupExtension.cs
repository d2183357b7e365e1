/*
 * Passes two domain entity names and two traffic-tracking entity names to the base constructor;
 * this class has no other members, so all behavior comes from CleanupExtensionBase.
 */
using TelriNia.Xrm.PowerPack.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension
{ 
    public class PowerWebTrafficCleanupExtension : CleanupExtensionBase
    {
        private static readonly string[] DomainEntities = { "powerpack_domain", "powerpack_domaincustomization" };
        private static readonly string[] TrafficEntities = { "powerpack_traffictrackingdomainsplit", "powerpack_traffictrackingtrackingscope" };

        public PowerWebTrafficCleanupExtension() : base(DomainEntities, TrafficEntities)
        {
        }
    }
}
