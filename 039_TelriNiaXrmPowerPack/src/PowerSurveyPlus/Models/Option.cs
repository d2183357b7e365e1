using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Read Only Entity to send various Options data in a single service call
    /// </summary>
    [DataContract]
    public class Option
    {
        #region Properties

        /// <summary>
        /// Read-only option data for a question, sent to callers in one service call.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid Question { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }
        /// <summary>
        /// These timestamps have no DataMember, so the data contract serializer leaves them out and
        /// they are always null on the receiving side.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }

        #endregion Properties
    }
}
