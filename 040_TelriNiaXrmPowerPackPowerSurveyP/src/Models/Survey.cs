/*
 * A plain settings holder for one survey's banner, styling, greeting, button labels, link text,
 * expiry handling and completion text, with no serialization attributes. It keeps three separate
 * Guid identifiers, so code that matches surveys must use the right one.
 */
using System;
namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    public class Survey
    {
        public System.Guid Id { get; set; }
        public System.Guid OrgID { get; set; }
        public System.Guid CRMSurveyId { get; set; }
        public string BannerImage { get; set; }
        public string CssText { get; set; }
        public string EmailSubmittedSurvey { get; set; }
        /// <summary>
        /// Nullable, so a survey can have no expiry at all; null is a separate case from any real
        /// date.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        public string ExpiredSurveyMessage { get; set; }
        public string Greeting { get; set; }
        public string LinkToText { get; set; }
        public string LinkToUrl { get; set; }
        public string Name { get; set; }
        public string NextText { get; set; }
        public string PriorText { get; set; }
        public string Style { get; set; }
        public string SubmitText { get; set; }
        public string SurveyCompletedText { get; set; }
        public string SurveyLinkText { get; set; }
        public string SurveyTakeText { get; set; }

        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}
