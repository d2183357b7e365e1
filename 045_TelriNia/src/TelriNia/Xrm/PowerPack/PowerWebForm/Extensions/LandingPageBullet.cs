/*
 * Holds one bullet's text and two optional identifiers as plain auto-properties with no checks.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    using System;

    #region Entities

    #region LandingPageBullet

    public class LandingPageBullet
    {
        /// <summary>
        /// Nullable, so null rather than Guid.Empty marks an unset value, and both identifiers
        /// start out null.
        /// </summary>
        public System.Nullable<System.Guid> BulletId
        {
            get;
            set;
        }

        public string Bullet
        {
            get;
            set;
        }

        public System.Nullable<System.Guid> BulletLandingPageId
        {
            get;
            set;
        }
    }

    #endregion

    #endregion
}
