/*
 * Holds one survey question as a serializable data contract and converts between its text type
 * name and the platform's integer question type codes. The three static methods build FetchXML
 * queries against the rfq_powersurvey entity that select question records by survey, by question
 * id or by section. A caller can run one of those queries, then use setType to turn the stored
 * integer type into a name for Type. getType maps the other way, from Type back to an integer, for
 * writing records. The two mappings fall back to different defaults, so an unknown value does not
 * come back unchanged after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Only members marked DataMember take part in data contract serialization, and every property
    /// here is marked, so all of them are written and read.
    /// </summary>
    [DataContract]
    public class Question
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        /// <summary>
        /// Holds a section id, which matches the rfq_section lookup that the fetch methods filter
        /// and join on.
        /// </summary>
        [DataMember]
        public Guid Section { get; set; }
        [DataMember]
        public string SurveyQuestion { get; set; }
        /// <summary>
        /// Nullable, so a question with no stored order serializes as null rather than zero.
        /// </summary>
        [DataMember]
        public int? DisplayOrder { get; set; }
        [DataMember]
        public string DisplayChoice { get; set; }
        [DataMember]
        public string InputType { get; set; }
        [DataMember]
        public bool Template { get; set; }
        [DataMember]
        public string TagName { get; set; }
        [DataMember]
        public string Footnote { get; set; }
        [DataMember]
        public int? Rating { get; set; }
        [DataMember]
        public string ScoreOperator { get; set; }
        [DataMember]
        public string ScoreValue { get; set; }
        [DataMember]
        public int? Score { get; set; }
        [DataMember]
        public int? NumberRequiredCorrect { get; set; }
        [DataMember]
        public bool Required { get; set; }
        [DataMember]
        public string LinkToImage { get; set; }
        [DataMember]
        public bool Visible { get; set; }
        [DataMember]
        public bool IncludeNA { get; set; }
        [DataMember]
        public string HighDescription { get; set; }
        [DataMember]
        public string LowDescription { get; set; }
        [DataMember]
        public string RatingStyle { get; set; }
        [DataMember]
        public string CheckedValue { get; set; }
        [DataMember]
        public string UncheckedValue { get; set; }
        [DataMember]
        public string MinValue { get; set; }
        [DataMember]
        public string MaxValue { get; set; }
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public List<Answer> Answers { get; set; }
        [DataMember]
        public List<ActionExpression> ActionExpressions { get; set; }
        [DataMember]
        public bool isScored { get; set; }
        [DataMember]
        public ScoreExpression ScoreExpression { get; set; }
        [DataMember]
        public Array Ids { get; set; }
        [DataMember]
        public List<string> DeleteAnswers { get; set; }
        [DataMember]
        public List<string> DeleteActions { get; set; }

        /// <summary>
        /// Nullable, like ModifiedOn, so an object built before it is saved can leave both
        /// timestamps empty.
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }

        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Returns the FetchXML text and does not run it; the caller executes it and maps the rows.
        /// </summary>
        public static string GetAllQuestionsFetchString(Guid surveyID)
        {
            // The Guid is formatted with its default hyphenated form into the value attribute. The
            // link-entity has no link-type, so FetchXML treats it as an inner join and leaves out
            // questions with no matching section. The section order comes back under the a_section
            // alias, for example as a_section.rfq_sectionorder.
            string sFetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                            <entity name='rfq_powersurvey'>
                                                <filter type='and'>
                                                    <condition attribute='rfq_surveyid' operator='eq' value='{0}' />
                                                </filter>
                                                <link-entity name='rfq_surveysection' from='rfq_surveysectionid' to='rfq_section' visible='false' alias='a_section'>
                                                    <attribute name='rfq_sectionorder' />
                                                </link-entity>
                                            </entity>
                                            </fetch>", surveyID);
            return sFetch;
        }

        /// <summary>
        /// Uses the same query shape as GetAllQuestionsFetchString but filters on the question's
        /// primary key, so it matches at most one record.
        /// </summary>
        public static string GetQuestionFetchString(Guid questionID)
        {
            // Because of the inner join to the section, a question whose rfq_section is empty
            // returns no row here even when the id exists.
            string sFetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                            <entity name='rfq_powersurvey'>
                                                <filter type='and'>
                                                    <condition attribute='rfq_powersurveyid' operator='eq' value='{0}' />
                                                </filter>
                                                <link-entity name='rfq_surveysection' from='rfq_surveysectionid' to='rfq_section' visible='false' alias='a_section'>
                                                    <attribute name='rfq_sectionorder' />
                                                </link-entity>
                                            </entity>
                                            </fetch>", questionID);
            return sFetch;
        }

        /// <summary>
        /// Filters directly on the section lookup, so it needs no join and returns no section
        /// order.
        /// </summary>
        public static string GetQuestionsForSectionFetchString(Guid sectionID)
        {
            // The order element has no descending flag, so rows come back oldest createdon first.
            string sFetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                            <entity name='rfq_powersurvey'>
                                                <filter type='and'>
                                                    <condition attribute='rfq_section' operator='eq' value='{0}' />
                                                </filter>
                                                <order attribute='createdon' />
                                            </entity>
                                            </fetch>", sectionID);
            return sFetch;
        }

        /// <summary>
        /// Maps the Type text to the integer code of the matching QuestionType member and returns
        /// it. The match is case-sensitive: "yesno" does not match "YesNo".
        /// </summary>
        public int getType()
        {
            int type = 48;

            // Every branch assigns type, including default, so the starting value is never
            // returned.
            switch (Type)
            {
                case "YesNo":
                    type = (int)Provides.CRM.Models.Question.QuestionType.YesNo;
                    break;
                case "TextBox":
                    type = (int)Provides.CRM.Models.Question.QuestionType.TextBox;
                    break;
                case "DateTime":
                    type = (int)Provides.CRM.Models.Question.QuestionType.DateTime;
                    break;
                case "Rating":
                    type = (int)Provides.CRM.Models.Question.QuestionType.Rating;
                    break;
                case "RadioGroup":
                    type = (int)Provides.CRM.Models.Question.QuestionType.RadioGroup;
                    break;
                case "CheckBoxList":
                    type = (int)Provides.CRM.Models.Question.QuestionType.CheckBoxList;
                    break;
                case "DropDownList":
                    type = (int)Provides.CRM.Models.Question.QuestionType.DropDownList;
                    break;
                case "CheckBox":
                    type = (int)Provides.CRM.Models.Question.QuestionType.CheckBox;
                    break;
                case "Comments":
                    type = (int)Provides.CRM.Models.Question.QuestionType.Comments;
                    break;
                case "ListBox":
                    type = (int)Provides.CRM.Models.Question.QuestionType.ListBox;
                    break;
                case "Image":
                    type = (int)Provides.CRM.Models.Question.QuestionType.Image;
                    break;
                case "Label":
                    type = (int)Provides.CRM.Models.Question.QuestionType.Label;
                    break;
                case "Currency":
                    type = (int)Provides.CRM.Models.Question.QuestionType.Currency;
                    break;
                // Any unlisted name, including null or an empty string, maps to the Currency code,
                // the same result as the explicit "Currency" case.
                default:
                    type = (int)Provides.CRM.Models.Question.QuestionType.Currency;
                    break;
            }
            return type;
        }

        /// <summary>
        /// Returns the name for a QuestionType code and does not assign the Type property; the
        /// caller must store the result.
        /// </summary>
        public string setType(int CRMType)
        {
            string type = string.Empty;

            // Each case label is an enum member cast to int, so the integer must equal one of
            // those members' underlying values to match.
            switch (CRMType)
            {
                case (int)Provides.CRM.Models.Question.QuestionType.YesNo:
                    type = "YesNo";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.TextBox:
                    type = "TextBox";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.DateTime:
                    type = "DateTime";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.Rating:
                    type = "Rating";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.RadioGroup:
                    type = "RadioGroup";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.CheckBoxList:
                    type = "CheckBoxList";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.DropDownList:
                    type = "DropDownList";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.CheckBox:
                    type = "CheckBox";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.Comments:
                    type = "Comments";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.ListBox:
                    type = "ListBox";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.Image:
                    type = "Image";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.Label:
                    type = "Label";
                    break;
                case (int)Provides.CRM.Models.Question.QuestionType.Currency:
                    type = "Currency";
                    break;
                // Unknown codes become "YesNo", while getType sends unknown names to Currency. An
                // unrecognised code therefore becomes "YesNo" here and maps back to the YesNo
                // code, not to the value it started as.
                default:
                    type = "YesNo";
                    break;
            }
            return type;
        }

    }
}
