/*
 * Holds one survey's identifiers, display texts, styling and dates as a plain property bag with no
 * behavior or validation.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    public class Survey
    {
        /// <summary>The survey entity that CloudDBMigrationExtension reads (pps4crm_surveyid, pps4crm_name ...).</summary>
        public const string EntityLogicalName = "pps4crm_survey";
        /// <summary>
        /// The empty constructor leaves every string and nullable date null and every Guid as
        /// Guid.Empty, so callers must check for unset fields.
        /// </summary>
        public Survey()
        {
        }
        public Guid Id { get; set; }
        public Guid OrgID { get; set; }
        public Guid CRMSurveyId { get; set; }
        public string BannerImage { get; set; }
        public string CssText { get; set; }
        public string EmailSubmittedSurvey { get; set; }
        /// <summary>
        /// Nullable, so a survey may have no expiration date; nothing in this class compares it to
        /// the current time.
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
