/*
 * Models one action expression record as a data contract and builds the FetchXML queries that load
 * such records for a survey. The three static builders share one attribute list and aliases and
 * differ only in their filter conditions. A record goes to the question, section or page query
 * according to which of its lookups are set. Each query sorts by display order ascending, the same
 * key CompareTo uses, so merged results can be re-sorted consistently.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Read Only Entity to send various Action Expressions data in a single service call
    /// </summary>
    [DataContract]
    public class ActionExpression : IComparable
    {
        #region Properties

        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid Page { get; set; }
        /// <summary>
        /// Sort key for CompareTo and for the order element of every fetch in this class; equal
        /// values compare as 0, so their relative order after an unstable sort such as List.Sort is
        /// not fixed by this class.
        /// </summary>
        [DataMember]
        public int DisplayOrder { get; set; }
        [DataMember]
        public Guid Section { get; set; }
        [DataMember]
        public Guid Question { get; set; }
        [DataMember]
        public string Operator { get; set; }
        [DataMember]
        public string ExpOperator { get; set; }
        [DataMember]
        public string Tag { get; set; }
        [DataMember]
        public string Value { get; set; }
        /// <summary>
        /// None of the fetches in this class selects a column aliased RefQuestionType or
        /// ResponseOptions.
        /// </summary>
        [DataMember]
        public string RefQuestionType { get; set; }
        [DataMember]
        public List<string> ResponseOptions { get; set; }
        /// <summary>
        /// Nullable so a missing timestamp stays null rather than defaulting to DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? CreatedOn { get; set; }
        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        #endregion Properties

        /// <summary>
        /// Non-generic IComparable used by sorts such as List.Sort, comparing DisplayOrder only:
        /// for example 3 against 5 gives a negative result, so the 3 sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            // The is-test is also false for null, so a null argument throws ArgumentException like
            // any other non-ActionExpression.
            if (obj is ActionExpression)
                return DisplayOrder.CompareTo((obj as ActionExpression).DisplayOrder);
            else
                throw new ArgumentException("Object is not an ActionExpression.");
        }

        #region Static Methods

        /// <summary>
        /// Question-level query: every active (statecode 0) expression of the survey that has a
        /// question, whatever its page or section.
        /// </summary>
        public static string GetAllQuestionExpressionsFetchString(Guid surveyID)
        {
            // string.Format puts the Guid into {0} in its default hyphenated form; any literal
            // brace added to this XML must be doubled, or Format throws FormatException.
            var fetch = string.Format(@"
                        <fetch mapping='logical' version='1.0'>
                          <entity name='new_action_expression'>
	                        <attribute name='new_questionexpressionid' alias='Id'/>
	                        <attribute name='new_page' alias='Page'/>
	                        <attribute name='new_displayorder' alias='DisplayOrder'/>
	                        <attribute name='new_section' alias='Section'/>
	                        <attribute name='new_question' alias='Question'/>
	                        <attribute name='new_operator' alias='Operator'/>
	                        <attribute name='new_expoperator' alias='ExpOperator'/>
	                        <attribute name='new_tag' alias='Tag'/>
	                        <attribute name='new_value' alias='Value'/>
	                        <attribute name='createdon' alias='CreatedOn'/>
	                        <attribute name='modifiedon' alias='ModifiedOn'/>
                            <attribute name='new_name' alias='Name'/>
                            <filter type='and'>
                              <condition attribute='statecode' operator='eq' value='0'/>
                              <condition attribute='new_survey' operator='eq' uitype='new_survey' value='{0}'/>
							  <condition attribute='new_question' operator='not-null'/>
                            </filter>
                            <order attribute='new_displayorder' descending='false'/>
                          </entity>
                        </fetch>", surveyID);

            return fetch;
        }

        /// <summary>
        /// Section-level query: section set and question empty, so no row returned here is also
        /// returned by the question query.
        /// </summary>
        public static string GetAllSectionExpressionsFetchString(Guid surveyID)
        {
            // Same columns and aliases as the question query; only the filter differs, so any
            // change to the attribute list should be made in all three builders.
            var fetch = string.Format(@"
                        <fetch mapping='logical' version='1.0'>
                          <entity name='new_action_expression'>
	                        <attribute name='new_questionexpressionid' alias='Id'/>
	                        <attribute name='new_page' alias='Page'/>
	                        <attribute name='new_displayorder' alias='DisplayOrder'/>
	                        <attribute name='new_section' alias='Section'/>
	                        <attribute name='new_question' alias='Question'/>
	                        <attribute name='new_operator' alias='Operator'/>
	                        <attribute name='new_expoperator' alias='ExpOperator'/>
	                        <attribute name='new_tag' alias='Tag'/>
	                        <attribute name='new_value' alias='Value'/>
	                        <attribute name='createdon' alias='CreatedOn'/>
	                        <attribute name='modifiedon' alias='ModifiedOn'/>
                            <attribute name='new_name' alias='Name'/>
                            <filter type='and'>
                              <condition attribute='statecode' operator='eq' value='0'/>
                              <condition attribute='new_survey' operator='eq' uitype='new_survey' value='{0}'/>
							  <condition attribute='new_section' operator='not-null'/>
                              <condition attribute='new_question' operator='null' />
                            </filter>
                            <order attribute='new_displayorder' descending='false'/>
                          </entity>
                        </fetch>", surveyID);

            return fetch;
        }

        /// <summary>
        /// Page-level query: only the page set, with section and question both empty, which keeps
        /// its rows apart from the section and question queries.
        /// </summary>
        public static string GetAllPageExpressionsFetchString(Guid surveyID)
        {
            // The survey Guid fills the single {0} placeholder, and the ordering on
            // new_displayorder matches the other two builders.
            var fetch = string.Format(@"
                        <fetch mapping='logical' version='1.0'>
                          <entity name='new_action_expression'>
	                        <attribute name='new_questionexpressionid' alias='Id'/>
	                        <attribute name='new_page' alias='Page'/>
	                        <attribute name='new_displayorder' alias='DisplayOrder'/>
	                        <attribute name='new_section' alias='Section'/>
	                        <attribute name='new_question' alias='Question'/>
	                        <attribute name='new_operator' alias='Operator'/>
	                        <attribute name='new_expoperator' alias='ExpOperator'/>
	                        <attribute name='new_tag' alias='Tag'/>
	                        <attribute name='new_value' alias='Value'/>
	                        <attribute name='createdon' alias='CreatedOn'/>
	                        <attribute name='modifiedon' alias='ModifiedOn'/>
                            <attribute name='new_name' alias='Name'/>
                            <filter type='and'>
                              <condition attribute='statecode' operator='eq' value='0'/>
                              <condition attribute='new_survey' operator='eq' uitype='new_survey' value='{0}'/>
							  <condition attribute='new_page' operator='not-null'/>
                              <condition attribute='new_section' operator='null'/>
                              <condition attribute='new_question' operator='null' />
                            </filter>
                            <order attribute='new_displayorder' descending='false'/>
                          </entity>
                        </fetch>", surveyID);

            return fetch;
        }

        #endregion Static Methods
    }
}
