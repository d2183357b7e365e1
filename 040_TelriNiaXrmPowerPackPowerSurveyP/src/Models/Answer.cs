/*
 * Models one answer choice for a question, with display text, stored data, flags and timestamps,
 * marked with DataContract so it can be serialized. CompareTo lets a list of answers be sorted by
 * DisplayOrder. The two static methods return FetchXML over the same answer entity with the same
 * column list, differing only in the filter. Because the columns match, rows from either query can
 * be mapped into this class in the same way.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class Answer : IComparable
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid Question { get; set; }

        [DataMember]
        public int DisplayOrder { get; set; }

        [DataMember]
        public string Display { get; set; }

        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// DefaultFlag, NA and CorrectAnswer are plain bools, so they read false until they are
        /// set.
        /// </summary>
        [DataMember]
        public bool DefaultFlag { get; set; }

        [DataMember]
        public bool NA { get; set; }

        [DataMember]
        public bool CorrectAnswer { get; set; }

        [DataMember]
        public string Alignment { get; set; }

        [DataMember]
        public DateTime? CreatedOn { get; set; }
        
        [DataMember]
        public DateTime? ModifiedOn { get; set; }
        
        /// <summary>
        /// Returns the DisplayOrder comparison, so sorting puts order 1 before order 2. Answers
        /// with the same order compare as 0. Any argument that is not an Answer, null included,
        /// throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Answer)
                return DisplayOrder.CompareTo((obj as Answer).DisplayOrder);
            else
                throw new ArgumentException("Object is not an answer.");
        }

        #region Fetch Strings

        /// <summary>
        /// Filters on the ucl_surveyquestion attribute and places the given Guid in its default
        /// hyphenated form. The verbatim string doubles each quote to emit literal XML quotes, and
        /// {0} is its only placeholder.
        /// </summary>
        public static string GetAllAnswersFetchString(Guid surveyID)
        {
            return string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                        <entity name=""ucl_surveypageanswer"">
                                        <attribute name=""ucl_surveypageanswerid"" />
                                        <attribute name=""ucl_questionid"" />
                                        <attribute name=""ucl_displayorder"" />
                                        <attribute name=""ucl_display"" />
                                        <attribute name=""ucl_data"" />
                                        <attribute name=""ucl_defaultflag"" />
                                        <attribute name=""ucl_na"" />
                                        <attribute name=""ucl_correctanswer"" />
                                        <attribute name=""ucl_alignment"" />
                                        <attribute name=""createdon"" />
                                        <attribute name=""modifiedon"" />
                                        <filter type=""and"">
                                          <condition attribute=""ucl_surveyquestion"" operator=""eq"" uitype=""ucl_surveypagequestion"" value=""{0}"" />
                                        </filter>
                                      </entity>
                                    </fetch>", surveyID);
        }

        /// <summary>
        /// Selects the same columns as the query above, but matches ucl_questionid, so the results
        /// hold only the answers linked to that one question.
        /// </summary>
        public static string GetAnswersForQuestionFetchString(Guid questionID)
        {
            return string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                        <entity name=""ucl_surveypageanswer"">
                                        <attribute name=""ucl_surveypageanswerid"" />
                                        <attribute name=""ucl_questionid"" />
                                        <attribute name=""ucl_displayorder"" />
                                        <attribute name=""ucl_display"" />
                                        <attribute name=""ucl_data"" />
                                        <attribute name=""ucl_defaultflag"" />
                                        <attribute name=""ucl_na"" />
                                        <attribute name=""ucl_correctanswer"" />
                                        <attribute name=""ucl_alignment"" />
                                        <attribute name=""createdon"" />
                                        <attribute name=""modifiedon"" />
                                        <filter type=""and"">
                                          <condition attribute=""ucl_questionid"" operator=""eq"" uitype=""ucl_surveypageanswer"" value=""{0}"" />
                                        </filter>
                                      </entity>
                                    </fetch>", questionID);
        }

        #endregion
    }
}
