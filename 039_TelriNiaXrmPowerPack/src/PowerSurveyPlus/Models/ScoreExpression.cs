/*
 * Data contract for one scoring rule tied to a question, carrying an operator string, a comparison
 * value, a score and a required count for DataContract serialization.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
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
        /// Without DataMember, these two timestamps are left out when the contract is serialized.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}
