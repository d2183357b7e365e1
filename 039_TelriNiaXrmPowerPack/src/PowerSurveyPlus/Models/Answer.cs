/*
 * Models one answer choice of a survey question as a data contract and keeps attribute-name
 * constants for the answer entity. It also builds FetchXML that loads active answers, either for a
 * whole survey or for a single question. Both queries select the same columns under aliases
 * matching the property names. Both sort by display order ascending, the key CompareTo also uses.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Read Only Entity to send various Answers data in a single service call
    /// </summary>
    [DataContract]
    public class Answer: IComparable
    {
        /// <summary>The answer entity of GetAllAnswersFetchString, and the attributes CloudDBMigrationExtension reads.</summary>
        public const string EntityLogicalName = "new_answer";

        /// <summary>
        /// Attribute names kept as constants; the fetch strings below spell the same names
        /// literally, so renaming an attribute means changing both places.
        /// </summary>
        public static class Fields
        {
            public const string ID = "new_answerid";
            public const string Question = "new_question";
            public const string CreatedOn = "createdon";
        }
        #region Properties

        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid Question { get; set; }
        /// <summary>
        /// Sort key shared by CompareTo and by the order element of both fetches.
        /// </summary>
        [DataMember]
        public int DisplayOrder { get; set; }
        [DataMember]
        public string Display { get; set; }
        [DataMember]
        public string Data { get; set; }
        [DataMember]
        public bool DefaultFlag { get; set; }
        [DataMember]
        public bool NA { get; set; }
        [DataMember]
        public bool CorrectAnswer { get; set; }
        [DataMember]
        public string Alignment { get; set; }
        /// <summary>
        /// Nullable so a missing timestamp stays null instead of DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }
        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        #endregion Properties

        /// <summary>
        /// Orders answers by DisplayOrder alone: for example 2 against 2 gives 0. Any argument that
        /// is not an Answer, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Answer)
                return DisplayOrder.CompareTo((obj as Answer).DisplayOrder);
            else
                throw new ArgumentException("Object is not an Answer.");
        }

        #region Static Methods

        /// <summary>
        /// Loads the active answers of every question in the survey; the not-null condition on
        /// new_question drops answers that belong to no question.
        /// </summary>
        public static string GetAllAnswersFetchString(Guid surveyID)
        {
            // The survey Guid fills {0} in its default hyphenated form; a literal brace added
            // elsewhere in this text would have to be doubled for string.Format.
            var fetch = string.Format(@"
                        <fetch mapping='logical' version='1.0'>
                          <entity name='new_answer'>
                            <attribute name='new_answerid' alias='Id'/>
	                        <attribute name='new_question' alias='Question'/>
                            <attribute name='new_displayorder' alias='DisplayOrder'/>
                            <attribute name='new_display' alias='Display'/>
	                        <attribute name='new_data' alias='Data'/>
	                        <attribute name='new_defaultflag' alias='DefaultFlag'/>
	                        <attribute name='new_na' alias='NA'/>
                            <attribute name='new_correctanswer' alias='CorrectAnswer'/>
	                        <attribute name='new_alignment' alias='Alignment'/>
	                        <attribute name='createdon' alias='CreatedOn'/>
	                        <attribute name='modifiedon' alias='ModifiedOn'/>
                            <filter type='and'>
                              <condition attribute='statecode' operator='eq' value='0'/>
							  <condition attribute='new_question' operator='not-null'/>
                              <condition attribute='new_survey' operator='eq' uitype='new_survey' value='{0}'/>
                            </filter>
                            <order attribute='new_displayorder' descending='false'/>
                          </entity>
                        </fetch>", surveyID);

            return fetch;
        }

        /// <summary>
        /// Filters on the question alone, with no survey condition, so the result holds that
        /// question's active answers ordered by display order.
        /// </summary>
        public static string GetAnswersForQuestionFetchString(Guid questionID)
        {
            // questionID fills {0} in the new_question condition; the columns and aliases match
            // GetAllAnswersFetchString, so both queries return the same column set.
            var fetch = string.Format(@"
                        <fetch mapping='logical' version='1.0'>
                          <entity name='new_answer'>
                            <attribute name='new_answerid' alias='Id'/>
	                        <attribute name='new_question' alias='Question'/>
                            <attribute name='new_displayorder' alias='DisplayOrder'/>
                            <attribute name='new_display' alias='Display'/>
	                        <attribute name='new_data' alias='Data'/>
	                        <attribute name='new_defaultflag' alias='DefaultFlag'/>
	                        <attribute name='new_na' alias='NA'/>
                            <attribute name='new_correctanswer' alias='CorrectAnswer'/>
	                        <attribute name='new_alignment' alias='Alignment'/>
	                        <attribute name='createdon' alias='CreatedOn'/>
	                        <attribute name='modifiedon' alias='ModifiedOn'/>
                            <filter type='and'>
                              <condition attribute='statecode' operator='eq' value='0'/>
                              <condition attribute='new_question' operator='eq' uitype='new_question' value='{0}'/>
                            </filter>
                            <order attribute='new_displayorder' descending='false'/>
                          </entity>
                        </fetch>", questionID);

            return fetch;
        }

        #endregion Static Methods
    }
}
