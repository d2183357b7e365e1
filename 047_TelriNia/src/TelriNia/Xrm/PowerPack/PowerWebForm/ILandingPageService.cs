/*
 * WCF contract for saving and deleting landing pages, their bullets and footer links, where every
 * operation takes an OperationId and answers with a Staging.Result<int>.
 */
using System;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerWebForm.Staging;


namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    [ServiceContract()]
    public interface ILandingPageService
    {

        [OperationContract]
        Staging.Result<int> SaveLandingPage(OperationId id, LandingPage landingPage);

        /// <summary>
        /// Each delete takes the item's own CRM id first, then a second Guid named for a related
        /// record: the web form here, the landing page for bullets and footer links.
        /// </summary>
        [OperationContract]
        Staging.Result<int> DeleteLandingPage(OperationId id, Guid CrmWebFormId, Guid CrmLandingPageId);

        [OperationContract]
        Staging.Result<int> SaveLandingPageBullet(OperationId id, LandingPageBullet landingPagebullet);

        [OperationContract]
        Staging.Result<int> DeleteLandingPageBullet(OperationId id, Guid CrmLandingPageBulletId, Guid CRMLandingPageId);

        [OperationContract]
        Staging.Result<int> SaveLandingPageFooter(OperationId id, LandingPageFooterLink landingPageFooterLink);

        [OperationContract]
        Staging.Result<int> DeleteLandingPageFooter(OperationId id, Guid CrmLandingPageFooterLinkId, Guid CRMLandingPageId);

    }
}
