using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    /// <summary>
    /// One footer link, linked to its page by CrmLandingPageId.
    /// </summary>
    public class LandingPageFooterLink
    {
        public Guid Id { get; set; }
        public Guid CrmLandingPageId { get; set; }
        public string FooterLinkText { get; set; }
        public string FooterLinkURL { get; set; }
    }
}
