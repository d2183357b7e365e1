/*
 * Plain class holding a feature code string and two nullable timestamps, with no serialization
 * attributes.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    public class OrgFeature
    {
        public DateTime? CreatedOn { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public string FeatureCode { get; set; }
    }
}
