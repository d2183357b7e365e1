/*
 * Serializable data contract for one survey section, holding its display fields, its question and
 * action-expression lists, and three static builders of FetchXML queries. All three builders
 * select the same pssd_section columns and differ only in their filter: by survey through an inner
 * join to pssd_surveypage, by a single section id, or by page id. Each builder only returns a
 * query string. The class holds no code that runs the query or maps its rows into a Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class Section
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid Page { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int? DisplayOrder { get; set; }
        [DataMember]
        public string Header { get; set; }
        [DataMember]
        public string Paragraph { get; set; }
        [DataMember]
        public string Footer { get; set; }
        [DataMember]
        public bool Template { get; set; }
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public bool Visible { get; set; }
        [DataMember]
        public string LinkToImage { get; set; }
        [DataMember]
        public bool Repeatable { get; set; }
        /// <summary>
        /// None of the fetch builders below select data for these lists or for Ids and
        /// DeleteActions; they return only the scalar section columns.
        /// </summary>
        [DataMember]
        public List<ActionExpression> ActionExpressions { get; set; }
        [DataMember]
        public List<Question> Questions { get; set; }
        [DataMember]
        public Array Ids { get; set; }
        [DataMember]
        public List<string> DeleteActions { get; set; }
        [DataMember]
        public DateTime? CreatedOn { get; set; }
        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Builds a query for every section on every page of the given survey. The inner link to
        /// pssd_surveypage keeps only sections whose page has a pssd_surveyid equal to surveyID.
        /// With distinct='true', the join cannot yield the same section row twice.
        /// </summary>
        public static string GetAllSectiosnFetchString(Guid surveyID)
        {
            string fetch = @"<fetch mapping='logical' distinct='true'>
								<entity name='pssd_section'>
									<attribute name ='pssd_sectionid'/>
									<attribute name ='pssd_surveypageid'/>
									<attribute name ='pssd_sectionname'/>
									<attribute name ='pssd_displayorder'/>
									<attribute name ='pssd_header'/>
									<attribute name = 'pssd_paragraph'/>
									<attribute name = 'pssd_footer'/>
									<attribute name = 'pssd_template'/>
									<attribute name = 'pssd_action'/>
									<attribute name = 'pssd_visible'/>
									<attribute name = 'pssd_linktolocalimage' />
									<attribute name = 'pssd_repeatable' />
									<attribute name ='createdon'/>
									<attribute name ='modifiedon'/>
									<link-entity name ='pssd_surveypage' from ='pssd_surveypageid' to ='pssd_surveypageid' link-type ='inner' alias ='ab'>
										<filter type='and'>
											<condition attribute='pssd_surveyid' operator='eq'  uitype='pssd_survey' value='{0}'/>
										</filter>
									</link-entity>
								</entity>
							</fetch>";
            // string.Format puts the Guid in {0} in its default 36-character hyphenated form,
            // without braces. This works only because the template holds no other braces; any
            // literal brace added to the XML would have to be doubled, or Format throws a
            // FormatException.
            return string.Format(fetch, surveyID);
        }
        /// <summary>
        /// Selects the section whose pssd_sectionid equals sectionID. It uses the same column set
        /// as the other two builders, so any mapping code can read all three results the same way.
        /// </summary>
        public static string GetSectionFetchString(Guid sectionID)
        {
            string fetch = @"<fetch mapping='logical' distinct='true'>
								<entity name='pssd_section'>
									<attribute name ='pssd_sectionid'/>
									<attribute name ='pssd_surveypageid'/>
									<attribute name ='pssd_sectionname'/>
									<attribute name ='pssd_displayorder'/>
									<attribute name ='pssd_header'/>
									<attribute name = 'pssd_paragraph'/>
									<attribute name = 'pssd_footer'/>
									<attribute name = 'pssd_template'/>
									<attribute name = 'pssd_action'/>
									<attribute name = 'pssd_visible'/>
									<attribute name = 'pssd_linktolocalimage' />
									<attribute name = 'pssd_repeatable' />
									<attribute name ='createdon'/>
									<attribute name ='modifiedon'/>
									<filter type='and'>
										<condition attribute='pssd_sectionid' operator='eq'  uitype='pssd_surveypage' value='{0}'/>
									</filter>
								</entity>
							</fetch>";
            return string.Format(fetch, sectionID);
        }

        /// <summary>
        /// Selects the sections on one page by matching the pssd_surveypageid lookup on
        /// pssd_section directly. No link-entity is needed here, unlike the survey-wide query.
        /// </summary>
        public static string GetSectionsForPageFetchString(Guid pageID)
        {
            string fetchString = @"<fetch mapping='logical' distinct='true'>
								<entity name='pssd_section'>
									<attribute name ='pssd_sectionid'/>
									<attribute name ='pssd_surveypageid'/>
									<attribute name ='pssd_sectionname'/>
									<attribute name ='pssd_displayorder'/>
									<attribute name ='pssd_header'/>
									<attribute name = 'pssd_paragraph'/>
									<attribute name = 'pssd_footer'/>
									<attribute name = 'pssd_template'/>
									<attribute name = 'pssd_action'/>
									<attribute name = 'pssd_visible'/>
									<attribute name = 'pssd_linktolocalimage' />
									<attribute name = 'pssd_repeatable' />
									<attribute name ='createdon'/>
									<attribute name ='modifiedon'/>
									<filter type='and'>
										<condition attribute='pssd_surveypageid' operator='eq'  uitype='pssd_surveypage' value='{0}'/>
									</filter>
								</entity>
							</fetch>";
            return string.Format(fetchString, pageID);
        }
    }
}
