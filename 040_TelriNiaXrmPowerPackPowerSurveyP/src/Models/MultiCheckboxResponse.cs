/*
 * Serializable record for one question's responses, holding the question's Guid and text, a
 * section index, a type, an integer score and a list of response strings, which is null until
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class MultiCheckboxResponse
    {
        [DataMember]
        public Guid QuestionId { get; set; }

        [DataMember]
        public int SectionIndex { get; set; }

        [DataMember]
        public string QuestionText { get; set; }
        
        [DataMember]
        public List<string> Responses { get; set; }
        
        [DataMember]
        public string Type { get; set; }
        
        [DataMember]
        public int Score { get; set; }
    }
}
