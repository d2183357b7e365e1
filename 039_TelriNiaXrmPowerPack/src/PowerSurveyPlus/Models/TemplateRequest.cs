/*
 * Serializable request carrying an Id, a ParentId, a Type string and a set of Ids.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class TemplateRequest
    {
        public TemplateRequest()
        {
        }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid ParentId { get; set; }
        [DataMember]
        public string Type { get; set; }
        /// <summary>
        /// Typed as a plain Array, so the element type is not fixed here.
        /// </summary>
        [DataMember]
        public Array Ids { get; set; }
    }
}
