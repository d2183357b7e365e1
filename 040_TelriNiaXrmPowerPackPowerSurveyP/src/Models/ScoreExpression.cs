/*
 * Carries one scoring rule for a question, linked by its Guid, through data-contract
 * serialization: an operator string, a score, a required count and a comparison value.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class ScoreExpression
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid Question { get; set; }

        [DataMember]
        public string Operator { get; set; }

        [DataMember]
        public int score { get; set; }

        [DataMember]
        public int numRequired { get; set; }

        [DataMember]
        public string value { get; set; }

        /// <summary>
        /// These timestamps have no DataMember attribute, so data-contract serialization leaves
        /// them out.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}
