using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    /// <summary>
    /// One bullet line, linked to its page by CrmLandingPageId.
    /// </summary>
    public class LandingPageBullet
    {
        public Guid Id { get; set; }
        public Guid CrmLandingPageId { get; set; }
        public string BulletText { get; set; }
    }
}
