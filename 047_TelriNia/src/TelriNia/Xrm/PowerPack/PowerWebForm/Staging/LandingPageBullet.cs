/*
 * One bullet line of a landing page, tied to its page by CrmLandingPageId.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    public class LandingPageBullet
    {
        public const string EntityLogicalName = "spf_landingpagebullet";
        public const string EntityPluralName = "spf_landingpagebullets";
        public Guid Id { get; set; }
        public Guid CrmLandingPageId { get; set; }
        public string BulletText { get; set; }
    }
}
