using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack
{
    public partial class PowerPackRegistration
    {
        /// <summary>
        /// The add-ons' ribbons show their registration: after a save has changed it, the server publishes the
        /// customizations (PublishAllXml), which drops the ribbons it has cached.
        /// </summary>
        private void RemoveServerRibbonCache()
        {
            IOrganizationService service = ServiceUtility.GetSoapService();
            service.BeginExecute(new OrganizationRequest { RequestName = "PublishAllXml" }, ar => ((IOrganizationService)ar.AsyncState).EndExecute(ar), service);
        }
    }
}
