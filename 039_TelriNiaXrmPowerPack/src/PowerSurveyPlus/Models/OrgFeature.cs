using System;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Enitity to store various Organization Features like Email Activation
    /// </summary>
    public class OrgFeature
    {
        #region Properties

        /// <summary>
        /// This class has no DataContract, so any serialization falls back to the serializer's
        /// default handling of its public properties.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string FeatureCode { get; set; }

        #endregion Properties
    }
}
