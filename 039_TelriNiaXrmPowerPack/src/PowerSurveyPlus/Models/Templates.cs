/*
 * Groups page, section and question templates into one serializable object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class Templates
    {
        /// <summary>
        /// The lists start null, not empty, so create them before adding items.
        /// </summary>
        public Templates()
        {
        }

        [DataMember]
        public List<Page> PageTemplates { get; set; }
        [DataMember]
        public List<Section> SectionTemplates { get; set; }
        [DataMember]
        public List<Question> QuestionTemplates { get; set; }
    }
}
