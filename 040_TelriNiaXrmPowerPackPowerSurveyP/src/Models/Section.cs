/*
 * Holds one survey section in data-contract form: its display text, flags, child action
 * expressions and questions, and timestamps. Its static helpers build FetchXML strings that select
 * the same section columns, filtered by survey, by section Guid or by page. Each helper fills in
 * the entity and field names from the entity constants and inserts the Guid as text. The page and
 * survey lookups appear only in the filters and are not requested as columns. None of the queries
 * reads the child lists or Repeatable, so those values must come from somewhere other than these
 * fetches.
 */
using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Nullable, so a section with no order set stays null rather than being treated as 0.
        /// </summary>
        [DataMember]
        public int? DisplayOrder { get; set; }

        [DataMember]
        public string Header { get; set; }

        [DataMember]
        public string Paragraph { get; set; }

        [DataMember]
        public string Footer { get; set; }

        /// <summary>
        /// Plain bools default to false, so Template and Visible read as false until they are
        /// assigned.
        /// </summary>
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
        /// Null until assigned, because no query in this class fills the child lists.
        /// </summary>
        [DataMember]
        public List<ActionExpression> ActionExpressions { get; set; }

        [DataMember]
        public List<Question> Questions { get; set; }

        /// <summary>
        /// Declared as System.Array, so the element type is not fixed here.
        /// </summary>
        [DataMember]
        public Array Ids { get; set; }

        [DataMember]
        public List<string> DeleteActions { get; set; }

        /// <summary>
        /// Unlike in ScoreExpression, these timestamps are data members and are serialized.
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }

        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Builds a query for every section whose survey ID equals surveyID. The Guid uses its
        /// default hyphenated form, for example value='xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx'. The
        /// query has no order element, so rows come back in no guaranteed sequence, and callers
        /// that need display order must sort them.
        /// </summary>
        public static string GetAllSectiosnFetchString(Guid surveyID)
        {
            // mapping='logical' tells the server to read entity and attribute names as logical
            // names, which is why the names come from the entity's constants and not from
            // literals.
            return $@"<fetch mapping='logical'>
                      <entity name='{PowerPack_PowerSurveyPlus_Section.EntityLogicalName}'>
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.Id}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Name}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_LinkToImage}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Visible}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Action}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Template}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Footer}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Paragraph}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Header}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Index}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.CreatedOn}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.ModifiedOn}' />
                        <filter>
                          <condition attribute='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_SurveyID}' operator='eq' value='{surveyID}' />
                        </filter>
                      </entity>
                    </fetch>";
        }

        /// <summary>
        /// Looks up one section by its primary key, so it matches at most one row. It requests the
        /// same columns as the other two helpers in a different order, and column order does not
        /// change the result.
        /// </summary>
        public static string GetSectionFetchString(Guid sectionID)
        {
            // Only the Id condition differs from the all-sections query; an unknown Guid gives an
            // empty result, not an error from this method.
            return $@"<fetch mapping='logical'>
                      <entity name='{PowerPack_PowerSurveyPlus_Section.EntityLogicalName}'>
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.Id}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Name}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_LinkToImage}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Action}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Footer}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Paragraph}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Template}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Header}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Visible}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Index}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.CreatedOn}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.ModifiedOn}' />
                        <filter>
                          <condition attribute='{PowerPack_PowerSurveyPlus_Section.Fields.Id}' operator='eq' value='{sectionID}' />
                        </filter>
                      </entity>
                    </fetch>";
        }

        /// <summary>
        /// Selects the sections of one page by matching the page ID lookup. It returns the same
        /// columns as the survey query, so both results can go through the same mapping.
        /// </summary>
        public static string GetSectionsForPageFetchString(Guid pageID)
        {

            // This query also has no order element, so the order of sections within the page is
            // not guaranteed.
            return $@"<fetch mapping='logical'>
                      <entity name='{PowerPack_PowerSurveyPlus_Section.EntityLogicalName}'>
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.Id}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Name}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_LinkToImage}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Visible}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Action}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Template}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Footer}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Paragraph}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Header}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_Index}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.CreatedOn}' />
                        <attribute name='{PowerPack_PowerSurveyPlus_Section.Fields.ModifiedOn}' />
                        <filter>
                          <condition attribute='{PowerPack_PowerSurveyPlus_Section.Fields.PowerPack_PageID}' operator='eq' value='{pageID}' />
                        </filter>
                      </entity>
                    </fetch>";
        }
    }
}
