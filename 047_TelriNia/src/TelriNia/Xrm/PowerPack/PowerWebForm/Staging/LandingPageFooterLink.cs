/*
 * One footer link of a landing page, with its text and URL, tied to its page by CrmLandingPageId.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    public class LandingPageFooterLink
    {
        public const string EntityLogicalName = "spf_landingpagefooterlink";
        public const string EntityPluralName = "spf_landingpagefooterlinks";
        public Guid Id { get; set; }
        public Guid CrmLandingPageId { get; set; }
        public string FooterLinkText { get; set; }
        public string FooterLinkURL { get; set; }
    }
}
