/*
 * Describes a survey question in two shapes: a data contract whose members are serialized under
 * their property names, and the Dataverse sqs_question record it is stored as. Fields holds the
 * attribute logical names of that record. Three static builders return FetchXML queries that
 * select questions by survey, by question id or by section, each placing one Guid into a single
 * filter condition. getType and setType convert between the text type name held in Type and the
 * integer option code kept on the record. The two switches must be edited together, since each
 * falls back to its own default for a value it does not list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// With DataContract, only members marked DataMember are serialized, so a property added
    /// without that attribute is left out of the serialized form.
    /// </summary>
    [DataContract]
    public class Question
    {
        /// <summary>
        /// The question entity of the fetch strings below, and the attributes that 039's
        /// CloudDBMigrationExtension reads by these names.
        /// </summary>
        public const string EntityLogicalName = "sqs_question";

        /// <summary>
        /// Attribute logical names of the question record. The fetch strings below spell the same
        /// names out literally rather than using these constants, so renaming an attribute means
        /// changing it in both places.
        /// </summary>
        public static class Fields
        {
            public const string ID = "sqs_questionid";
            public const string Section = "sqs_questionsection";
            public const string PatternName = "sqs_name";
            public const string PatternType = "sqs_questiontype";
            public const string PatternSurveyQuestion = "sqs_surveytext";
            public const string DisplayOrder = "sqs_displayorder";
            public const string PatternDisplayChoice = "sqs_display";
            public const string InputType = "sqs_inputtype";
            public const string HighDescription = "sqs_highlabel";
            public const string LowDescription = "sqs_lowlabel";
            public const string RatingStyle = "sqs_ratingstyle";
            public const string PatternRequired = "sqs_required";
            public const string TagName = "sqs_tagname";
            public const string CheckedValue = "sqs_checkedvalue";
            public const string UncheckedValue = "sqs_uncheckedvalue";
            public const string Footnote = "sqs_footnote";
            public const string Rating = "sqs_ratingcount";
            public const string PatternAction = "sqs_onclickevent";
            public const string PatternVisible = "sqs_visible";
            /// <summary>
            /// createdon and modifiedon carry no sqs_ prefix because they are the platform's
            /// standard audit columns, not custom ones.
            /// </summary>
            public const string CreatedOn = "createdon";
            public const string ModifiedOn = "modifiedon";
            public const string MinValue = "sqs_minvalue";
            public const string MaxValue = "sqs_maxvalue";
            public const string PatternIncludeNA = "sqs_includena";
            public const string LinkToImage = "sqs_linktoimage";
            public const string Score = "sqs_score";
            public const string IsScored = "sqs_includeinscomputation";
            public const string Template = "sqs_template";
            public const string ScoreValue = "sqs_scorevalue";
            public const string ScoreOperator = "sqs_scoreoperator";
            public const string NumberRequiredCorrect = "sqs_numberrequiredcorrect";
        }
        /// <summary>
        /// Guid is a value type, so an unset Id reads as Guid.Empty, not null.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// A Guid rather than Guid?, so a question with no section assigned reads as Guid.Empty
        /// instead of null.
        /// </summary>
        [DataMember]
        public Guid Section { get; set; }

        [DataMember]
        public string SurveyQuestion { get; set; }

        /// <summary>
        /// Nullable, so null means no order was given and is kept apart from an explicit 0.
        /// </summary>
        [DataMember]
        public int? DisplayOrder { get; set; }

        [DataMember]
        public string DisplayChoice { get; set; }

        [DataMember]
        public string InputType { get; set; }

        /// <summary>
        /// Like Required, Visible, IncludeNA and isScored, this bool defaults to false when a
        /// payload omits it or nothing assigns it.
        /// </summary>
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

        /// <summary>
        /// Held as text next to the string ScoreOperator; anything that compares it numerically has
        /// to parse it first.
        /// </summary>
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
		
		/// <summary>
		/// Kept as text like MaxValue, so a range check needs both parsed by the reader.
		/// </summary>
		[DataMember]
        public string MinValue { get; set; }

        [DataMember]
        public string MaxValue { get; set; }

        [DataMember]
        public string Action { get; set; }

        /// <summary>
        /// No constructor creates this list, so it stays null unless assigned; callers should check
        /// for null before iterating.
        /// </summary>
        [DataMember]
        public List<Answer> Answers { get; set; }

        /// <summary>
        /// Also null unless assigned, for the same reason as Answers.
        /// </summary>
        [DataMember]
        public List<ActionExpression> ActionExpressions { get; set; }

        /// <summary>
        /// Serialized under this exact lowercase name, which data exchanged with this contract has
        /// to match.
        /// </summary>
        [DataMember]
        public bool isScored { get; set; }

        [DataMember]
        public ScoreExpression ScoreExpression { get; set; }

        /// <summary>
        /// Typed as System.Array, so this declaration does not fix the element type.
        /// </summary>
        [DataMember]
        public Array Ids { get; set; }

        /// <summary>
        /// Nullable, with null meaning no timestamp was set.
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }

        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Holds strings rather than Guids, unlike Id, and is null unless assigned.
        /// </summary>
        [DataMember]
        public List<string> DeleteAnswers { get; set; }

        [DataMember]
        public List<string> DeleteActions { get; set; }

        /// <summary>
        /// Builds a FetchXML query for every question whose sqs_questionsurveymap equals surveyID.
        /// string.Format writes the Guid in its default hyphenated form, such as
        /// 0f8fad5b-d9cb-469f-a165-70867728950e, in place of {0}. Because the whole template passes
        /// through string.Format, any literal brace added to the XML has to be doubled. The or
        /// filter holds one condition, so it matches the same rows as a plain filter would.
        /// </summary>
        public static string GetAllQuestionsFetchString(Guid surveyID)
        {
            return string.Format(@"<fetch>
                                    <entity name=""sqs_question"">
                                    <attribute name=""sqs_name"" />
                                    <attribute name=""sqs_questiontype"" />
                                    <attribute name=""sqs_displayorder"" />
                                    <attribute name=""sqs_display"" />
                                    <attribute name=""sqs_questionsection"" />
                                    <attribute name=""sqs_template"" />
                                    <attribute name=""sqs_tagname"" />
                                    <attribute name=""sqs_footnote"" />
                                    <attribute name=""sqs_ratingcount"" />
                                    <attribute name=""sqs_scoreoperator"" />
                                    <attribute name=""sqs_scorevalue"" />
                                    <attribute name=""sqs_includeinscomputation"" />
                                    <attribute name=""sqs_score"" />
                                    <attribute name=""sqs_numberrequiredcorrect"" />
                                    <attribute name=""sqs_required"" />
                                    <attribute name=""sqs_linktoimage"" />
                                    <attribute name=""sqs_visible"" />
                                    <attribute name=""sqs_includena"" />
                                    <attribute name=""sqs_highlabel"" />
                                    <attribute name=""sqs_lowlabel"" />
                                    <attribute name=""sqs_ratingstyle"" />
                                    <attribute name=""sqs_checkedvalue"" />
                                    <attribute name=""sqs_uncheckedvalue"" />
                                    <attribute name=""sqs_minvalue"" />
                                    <attribute name=""sqs_maxvalue"" />
                                    <attribute name=""sqs_onclickevent"" />
                                    <attribute name=""sqs_question_sqs_answer"" />
                                    <attribute name=""sqs_question_sqs_actionexpression"" />
                                    <attribute name=""sqs_question_sqs_scoreexpression"" />
                                    <attribute name=""createdon"" />
                                    <attribute name=""modifiedon"" />
                                    <attribute name=""sqs_questionid"" />
                                    <attribute name=""sqs_surveytext"" />
                                    <filter type=""or"">
                                      <condition attribute=""sqs_questionsurveymap"" operator=""eq"" value=""{0}"" uiname=""BulkSurveyTemplate Default Survey V20"" uitype=""sqs_survey"" />
                                    </filter>
                                  </entity>
                                </fetch>", surveyID);
        }

        /// <summary>
        /// Selects the question whose sqs_questionid equals questionID, so at most one record comes
        /// back. Unlike the other two builders, its attribute list leaves out sqs_questionid and
        /// the three sqs_question_sqs_ names, so code reading the result must not expect those to
        /// be requested here.
        /// </summary>
        public static string GetQuestionFetchString(Guid questionID)
        {
            return string.Format(@"<fetch>
                                <entity name=""sqs_question"">
                                <attribute name=""sqs_name"" />
                                <attribute name=""sqs_questiontype"" />
                                <attribute name=""sqs_displayorder"" />
                                <attribute name=""sqs_display"" />
                                <attribute name=""sqs_questionsection"" />
                                <attribute name=""sqs_template"" />
                                <attribute name=""sqs_tagname"" />
                                <attribute name=""sqs_footnote"" />
                                <attribute name=""sqs_ratingcount"" />
                                <attribute name=""sqs_scoreoperator"" />
                                <attribute name=""sqs_scorevalue"" />
                                <attribute name=""sqs_includeinscomputation"" />
                                <attribute name=""sqs_score"" />
                                <attribute name=""sqs_numberrequiredcorrect"" />
                                <attribute name=""sqs_required"" />
                                <attribute name=""sqs_linktoimage"" />
                                <attribute name=""sqs_visible"" />
                                <attribute name=""sqs_includena"" />
                                <attribute name=""sqs_highlabel"" />
                                <attribute name=""sqs_lowlabel"" />
                                <attribute name=""sqs_ratingstyle"" />
                                <attribute name=""sqs_checkedvalue"" />
                                <attribute name=""sqs_uncheckedvalue"" />
                                <attribute name=""sqs_minvalue"" />
                                <attribute name=""sqs_maxvalue"" />
                                <attribute name=""sqs_onclickevent"" />
                                <attribute name=""sqs_surveytext"" />
                                <attribute name=""createdon"" />
                                <attribute name=""modifiedon"" />
                                <filter>
                                    <condition attribute=""sqs_questionid"" operator=""eq"" value=""{0}"" />
                                </filter>
                              </entity>
                            </fetch>", questionID);
        }

        /// <summary>
        /// Uses the same attribute list as GetAllQuestionsFetchString but filters on
        /// sqs_questionsection instead of the survey map, returning the questions of one section
        /// rather than of a whole survey.
        /// </summary>
        public static string GetQuestionsForSectionFetchString(Guid sectionID)
        {
            // The blank line and indentation inside the verbatim string reach the XML only as
            // whitespace between elements, which does not change the query.
            return string.Format(@"<fetch>
                                      <entity name=""sqs_question"">
                                        <attribute name=""sqs_name"" />
                                        <attribute name=""sqs_questiontype"" />
                                        <attribute name=""sqs_displayorder"" />
                                        <attribute name=""sqs_display"" />
                                        <attribute name=""sqs_questionsection"" />
                                        <attribute name=""sqs_template"" />
                                        <attribute name=""sqs_tagname"" />
                                        <attribute name=""sqs_footnote"" />
                                        <attribute name=""sqs_ratingcount"" />
                                        <attribute name=""sqs_scoreoperator"" />
                                        <attribute name=""sqs_scorevalue"" />
                                        <attribute name=""sqs_includeinscomputation"" />
                                        <attribute name=""sqs_score"" />
                                        <attribute name=""sqs_numberrequiredcorrect"" />
                                        <attribute name=""sqs_required"" />
                                        <attribute name=""sqs_linktoimage"" />
                                        <attribute name=""sqs_visible"" />
                                        <attribute name=""sqs_includena"" />
                                        <attribute name=""sqs_highlabel"" />
                                        <attribute name=""sqs_lowlabel"" />
                                        <attribute name=""sqs_ratingstyle"" />
                                        <attribute name=""sqs_checkedvalue"" />
                                        <attribute name=""sqs_uncheckedvalue"" />
                                        <attribute name=""sqs_minvalue"" />
                                        <attribute name=""sqs_maxvalue"" />
                                        <attribute name=""sqs_onclickevent"" />
                                        <attribute name=""sqs_question_sqs_answer"" />
                                        <attribute name=""sqs_question_sqs_actionexpression"" />
                                        <attribute name=""sqs_question_sqs_scoreexpression"" />
                                        <attribute name=""createdon"" />
                                        <attribute name=""modifiedon"" />
                                        <attribute name=""sqs_questionid"" />
                                        <attribute name=""sqs_surveytext"" />

                                          <filter type=""or"">
                                            <condition attribute=""sqs_questionsection"" operator=""eq"" value=""{0}"" />
                                          </filter>
                                      </entity>
                                    </fetch>",
                          sectionID);
        }

        /// <summary>
        /// Maps the text Type to its integer option code through a switch. A null or unlisted Type
        /// matches no case and keeps the starting value 524080012, the same code mltlCheckbox
        /// gives. For example, text yields 524080011 and an unknown name such as slider yields
        /// 524080012.
        /// </summary>
        public int getType()
        {
            // The switch has no default branch, so this starting value is what an unmatched Type
            // returns.
            int CRMType = 524080012;
            switch (Type)
            {
                // String cases match exactly and are case-sensitive, so Text or OneChoiceDropdown
                // would fall through to the starting value.
                case "oneChoiceDropdown":
                    CRMType = 524080000;
                    break;
                case "oneChoiceRadio":
                    CRMType = 524080001;
                    break;
                case "oneChoiceSlider":
                    CRMType = 524080002;
                    break;
                case "oneChoiceSmileys":
                    CRMType = 524080003;
                    break;
                case "multipleChoice":
                    CRMType = 524080004;
                    break;
                case "image":
                    CRMType = 524080005;
                    break;
                case "picture":
                    CRMType = 524080006;
                    break;
                case "page":
                    CRMType = 524080007;
                    break;
                case "mltlRadio":
                    CRMType = 524080008;
                    break;
                case "mltlTextArea":
                    CRMType = 524080009;
                    break;
                case "mltlTextBox":
                    CRMType = 524080010;
                    break;
                case "text":
                    CRMType = 524080011;
                    break;
                case "mltlCheckbox":
                    CRMType = 524080012;
                    break;
            }
            return CRMType;
        }

        /// <summary>
        /// Inverse of getType: returns the type name for an option code and leaves Type unchanged,
        /// so the caller must assign the result. The two defaults differ, so an unknown value does
        /// not survive a round trip. An unlisted Type becomes 524080012 and comes back as
        /// mltlCheckbox, while an unlisted code such as 0 becomes oneChoiceDropdown and then
        /// 524080000.
        /// </summary>
        public string setType(int CRMType)
        {
            // Every path through the switch assigns typeName, including the default branch, so
            // string.Empty is never returned.
            string typeName = string.Empty;
            switch (CRMType)
            {
                case 524080000:
                    typeName = "oneChoiceDropdown";
                    break;
                case 524080001:
                    typeName = "oneChoiceRadio";
                    break;
                case 524080002:
                    typeName = "oneChoiceSlider";
                    break;
                case 524080003:
                    typeName = "oneChoiceSmileys";
                    break;
                case 524080004:
                    typeName = "multipleChoice";
                    break;
                case 524080005:
                    typeName = "image";
                    break;
                case 524080006:
                    typeName = "picture";
                    break;
                case 524080007:
                    typeName = "page";
                    break;
                case 524080008:
                    typeName = "mltlRadio";
                    break;
                case 524080009:
                    typeName = "mltlTextArea";
                    break;
                case 524080010:
                    typeName = "mltlTextBox";
                    break;
                case 524080011:
                    typeName = "text";
                    break;
                case 524080012:
                    typeName = "mltlCheckbox";
                    break;
                // Also reached for 0, the value of an unset int, which turns it into
                // oneChoiceDropdown.
                default:
                    typeName = "oneChoiceDropdown";
                    break;
            }
            return typeName;
        }
    }
}
