/*
 * Serializable name and value pair linked to a question by Guid. CreatedOn and ModifiedOn lack
 * DataMember, so DataContractSerializer leaves them out of serialized output.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class Option
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid Question { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
        
        public DateTime? CreatedOn { get; set; }

        public DateTime? ModifiedOn { get; set; }
    }
}
