/*
 * Holds one footer link's display text and URL along with two optional identifiers; the URL string
 * is stored as given, without validation.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    using System;

    #region Entities

    #region LandingPageFooter

    public class LandingPageFooter
    {
        public System.Nullable<System.Guid> FooterId
        {
            get;
            set;
        }

        public string FooterLinkText
        {
            get;
            set;
        }

        public string FooterLinkUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Both identifiers default to null on a new instance, so readers must handle a missing
        /// value.
        /// </summary>
        public System.Nullable<System.Guid> FooterLandingPageId
        {
            get;
            set;
        }
    }

    #endregion

    #endregion
}
