/*
 * Holds one logic expression for a survey, tied to a page and, when present, a section and
 * question, and marked with DataContract so it can be serialized. Implementing IComparable lets a
 * list of expressions be sorted by DisplayOrder alone. The three static methods return FetchXML
 * queries that differ in entity and columns but share the same shape: each selects every
 * expression record whose ucl_surveyid equals the given Guid. No query selects a column for
 * ResponseOptions, so that list stays null unless the caller fills it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class ActionExpression : IComparable
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid Page { get; set; }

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
                
        [DataMember]
        public string RefQuestionType { get; set; }
                
        /// <summary>
        /// Declared without an initializer, so it is null on a new instance and after any load that
        /// does not set it.
        /// </summary>
        [DataMember]
        public List<string> ResponseOptions { get; set; }
        
        [DataMember]
        public DateTime? CreatedOn { get; set; }
        
        [DataMember]
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Orders by DisplayOrder only, so List.Sort places lower numbers first; for example, 3
        /// against 5 returns a negative value. Equal orders return 0, and an unstable sort may then
        /// leave those items in any order. Any other argument, including null, throws
        /// ArgumentException instead of returning a value.
        /// </summary>
        public int CompareTo(object obj)
        {
            // The type test runs before the as-cast, so the cast cannot yield null here.
            if (obj is ActionExpression)
                return DisplayOrder.CompareTo((obj as ActionExpression).DisplayOrder);
            else
                throw new ArgumentException("Object is not a expression.");
        }

        #region Fetch Strings

        /// <summary>
        /// The verbatim string doubles each quote to emit literal XML quotes, and {0} is the only
        /// placeholder, so string.Format changes nothing else. The Guid is written in its default
        /// hyphenated form, for example 0f8fad5b-d9cb-469f-a165-70867728950e. This is the only
        /// query of the three that selects ucl_questionid and ucl_refquestiontype.
        /// </summary>
        public static string GetAllQuestionExpressionsFetchString(Guid surveyID)
        {
            return string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                    <entity name=""ucl_surveyquestionexpression"">
                                      <attribute name=""ucl_surveyquestionexpressionid"" />
                                      <attribute name=""ucl_surveypageid"" />
                                      <attribute name=""ucl_displayorder"" />
                                      <attribute name=""ucl_sectionid"" />
                                      <attribute name=""ucl_questionid"" />
                                      <attribute name=""ucl_operator"" />
                                      <attribute name=""ucl_expressionoperator"" />
                                      <attribute name=""ucl_tag"" />
                                      <attribute name=""ucl_value"" />
                                      <attribute name=""ucl_refquestiontype"" />
                                      <attribute name=""createdon"" />
                                      <attribute name=""modifiedon"" />
                                      <filter type=""and"">
                                        <condition attribute=""ucl_surveyid"" operator=""eq"" uitype=""ucl_surveyquestion"" value=""{0}"" />
                                      </filter>
                                    </entity>
                                  </fetch>", surveyID);
        }

        /// <summary>
        /// Compared with the question query, this one drops ucl_questionid and ucl_refquestiontype
        /// and adds ucl_hidden, which has no matching property in this class. Question and
        /// RefQuestionType are therefore left at Guid.Empty and null for section expressions.
        /// </summary>
        public static string GetAllSectionExpressionsFetchString(Guid surveyID)
        {
            return string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                        <entity name=""ucl_surveysectionexpression"">
                                        <attribute name=""ucl_surveysectionexpressionid"" />
                                        <attribute name=""ucl_surveypageid"" />
                                        <attribute name=""ucl_displayorder"" />
                                        <attribute name=""ucl_sectionid"" />
                                        <attribute name=""ucl_operator"" />
                                        <attribute name=""ucl_expressionoperator"" />
                                        <attribute name=""ucl_tag"" send=""False"" />
                                        <attribute name=""ucl_hidden"" />
                                        <attribute name=""ucl_value"" send=""False"" />
                                        <attribute name=""createdon"" send=""False"" />
                                        <attribute name=""modifiedon"" send=""False"" />
                                        <filter type=""and"">
                                            <condition attribute=""ucl_surveyid"" operator=""eq"" uitype=""ucl_surveysection"" value=""{0}"" />
                                        </filter>
                                        </entity>
                                    </fetch>", surveyID);
        }

        /// <summary>
        /// Selects neither ucl_sectionid nor ucl_questionid, so a page expression built from these
        /// rows keeps Section and Question at Guid.Empty unless set some other way.
        /// </summary>
        public static string GetAllPageExpressionsFetchString(Guid surveyID)
        {
            return string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                        <entity name=""ucl_surveypageexpression"">
                                        <attribute name=""ucl_surveypageexpressionid"" />
                                        <attribute name=""ucl_surveypageid"" />
                                        <attribute name=""ucl_displayorder"" />
                                        <attribute name=""ucl_operator"" />
                                        <attribute name=""ucl_expressionoperator"" />
                                        <attribute name=""ucl_tag"" send=""False"" />
                                        <attribute name=""ucl_hidden"" />
                                        <attribute name=""ucl_value"" send=""False"" />
                                        <attribute name=""createdon"" send=""False"" />
                                        <attribute name=""modifiedon"" send=""False"" />
                                        <filter type=""and"">
                                            <condition attribute=""ucl_surveyid"" operator=""eq"" uitype=""ucl_surveypages"" value=""{0}"" />
                                        </filter>
                                        </entity>
                                    </fetch>", surveyID);
        }

        #endregion
    }
}
