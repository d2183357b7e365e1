/*
 * Holds the text, display flags, identifiers and child lists of a landing page as settable
 * properties with no validation or logic, so callers fill it in and read it directly.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    using System;
    using System.Collections.Generic;

    #region Entities

    #region LandingPage

    public class LandingPage
    {
        public System.Guid Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string Subtitle
        {
            get;
            set;
        }

        public string Paragraph
        {
            get;
            set;
        }

        public string Theme
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a page with no timer value keeps null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? ClockTimer
        {
            get;
            set;
        }

        public string CallToAction
        {
            get;
            set;
        }

        public string FormTitle
        {
            get;
            set;
        }

        public string FormSubtitle
        {
            get;
            set;
        }

        public string ButtonText
        {
            get;
            set;
        }

        public bool ActionDisplay
        {
            get;
            set;
        }

        public bool WebTraffic
        {
            get;
            set;
        }

        public string LogoImage
        {
            get;
            set;
        }

        /// <summary>
        /// A new instance leaves this at Guid.Empty until a caller assigns it, and the same holds
        /// for Id.
        /// </summary>
        public System.Guid WebFormId
        {
            get;
            set;
        }

        /// <summary>
        /// The empty constructor creates neither list, so BulletList and FooterList stay null until
        /// assigned, and callers must check before iterating or adding.
        /// </summary>
        public List<LandingPageBullet> BulletList
        {
            get;
            set;
        }

        public List<LandingPageFooter> FooterList
        {
            get;
            set;
        }

        /// Constructor for the entity.
        public LandingPage()
        {
        }
    }

    #endregion

    #endregion
}
