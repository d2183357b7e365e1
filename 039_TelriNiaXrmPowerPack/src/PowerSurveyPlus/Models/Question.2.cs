using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Wraps any reply with a flag and message; Data may be left at its default when Success is
    /// false.
    /// </summary>
    [DataContract]
    public class Result<T>
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public T Data { get; set; }
    }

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
        /// These two lack DataMember, so data contract serialization leaves them out of the
        /// payload.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }

}
