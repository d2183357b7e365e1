/*
 * Configures a cleanup extension by handing two fixed lists of entity names to
 * CleanupExtensionBase. The first lists three queue, package and metadata entities, and the second
 * lists seven case, contract, account, site configuration and incident type entities.
 */
using TelriNia.Xrm.PowerPack.Configuration;

namespace TelriNia.Xrm.PowerPack.WebForm.RegistrationExtension
{
    //This goes in TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
    [System.Runtime.Serialization.DataContract]
    public class WebFormCleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// Static fields are initialized before any instance is constructed, so the base receives
        /// filled arrays even though they are declared below.
        /// </summary>
        public WebFormCleanupExtension() : base(deleteEntitiesLogicalNames, cleanupEntities)
        {
        }

        static readonly string[] deleteEntitiesLogicalNames = new string[] 
        {
            PWFQueue.ENTITY_NAME ,
            PWFPackage.ENTITY_NAME ,
            PWFMetaData.ENTITY_NAME
        };
        static readonly string[] cleanupEntities = new string[] 
        { 
            CSCaseCustomerReference.ENTITY_NAME,
            CSContractContactLine.Schema.EntityName,
            CSContract.Schema.EntityName,
            CSCase.Schema.EntityName,
            Account.ENTITY_NAME,
            WebSiteConfig.ENTITY_NAME,
            CSIncidentType.Schema.EntityName,
        };
    }
}
