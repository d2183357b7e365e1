/*
 * Holds a landing page's content and display settings, linked to its web form by WebFormId,
 * together with its bullets and footer links. The constants give the record's logical and plural
 * names.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    public class LandingPage
    {
        public const string EntityLogicalName = "spf_landingpage";
        public const string EntityPluralName = "spf_landingpages";
        public Guid Id { get; set; }
        public Guid WebFormId { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Paragraph { get; set; }
        /// <summary>
        /// Nullable, so a page can have no timer value.
        /// </summary>
        public DateTime? ClockTimer { get; set; }
        public bool ActionDisplay { get; set; }
        public string FormTitle { get; set; }
        public string FormSubTitle { get; set; }
        public string ButtonText { get; set; }
        public string CallToAction { get; set; }
        public string LogoImage { get; set; }
        public string Theme { get; set; }
        /// <summary>
        /// Bullets and FooterLinks are public fields, not properties, and start as empty lists, so
        /// a new page can be added to without a null check.
        /// </summary>
        public List<LandingPageBullet> Bullets = new List<LandingPageBullet>();
        public List<LandingPageFooterLink> FooterLinks = new List<LandingPageFooterLink>();
        public string WebTrafficToken { get; set; }
        public bool WebTraffic { get; set; }
    }
}
