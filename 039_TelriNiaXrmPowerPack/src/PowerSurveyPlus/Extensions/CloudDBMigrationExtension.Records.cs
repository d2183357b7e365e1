using System;
using System.Runtime.Serialization;

using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    /// <summary>
    ///     This class offers the ability for one on-premise CRM environment to grab
    /// survey data from another Azure-based CRM environment.
    /// It is designed to expose a number of methods to the customer by using a custom
    /// WCF service proxy with a bare-bones CRM Entity class embedded.
    /// Currently, the following operations are supported by the survey:
    /// Survey Start:
    ///     Gets the SurveyResponse ID for a targetted Survey.
    /// Survey End:
    ///     Ends the SurveyResponse specified by the SurveyResponseID passed in.
    /// SurveyID:
    ///     Obtains the SurveyID and SurveyResponse ID for a given survey pageID.
    /// ServerCode:
    ///     Gets the server identifier of the server that opened the survey that is now being asked for by external entities.
    /// </summary>
    public partial class CloudDBMigrationExtension : DrariVan
    {
        /// <summary>
        ///     Remove White Space from the input string by splitting the string by spaces and combining.
        /// </summary>
        /// <returns>Formatted string with no spaces in XML</returns>
        private static string RemoveWhiteSpace(string strInput, char[] splitChar, string appendString)
        {
            // Empty pieces are dropped, so runs of separators collapse and leading or trailing
            // separators vanish; "a  b " split on ' ' and joined with "" gives "ab". A null input
            // throws.
            var parts = strInput.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(appendString, parts);
        }

        /// <summary>
        /// This method decodes cookies from string
        /// </summary>
        /// <param name="cookie">String of encoded cookie</param>
        /// <returns>Raw string of cookie value</returns>
        private static string DecodeCookie(string cookie)
        {
            // Throws FormatException when the input is not valid Base64 and ArgumentNullException
            // on null; neither is caught here, so callers see the failure.
            var deCookie = Convert.FromBase64String(cookie);
            // The decoded bytes are read as UTF-8; bytes that are not valid UTF-8 become
            // replacement characters instead of throwing.
            return System.Text.Encoding.UTF8.GetString(deCookie);
        }

        /// <summary>
        ///     Check sever status.
        /// </summary>
        /// <returns>Value in enumeration determining if server should be green or red.</returns>
        private static string GetServerStatusMessage(string mcsserverstatus)
        {
            // Any status other than "1" to "4", including null, falls through the switch and
            // returns this empty string, so callers must treat empty as unknown.
            var statusColor = string.Empty;

            // The match is on exact strings, so " 1" or "01" does not match and yields the empty
            // result.
            switch (mcsserverstatus)
            {
                case "1":
                    statusColor = "GREEN";
                    break;
                case "2":

                    statusColor = "YELLOW";
                    break;
                case "3":

                    statusColor = "RED";
                    break;
                case "4":
                    statusColor = "BLUE";
                    break;
            }

            return statusColor;
        }

        /// <summary>
        /// Truncates long strings so that we don't overflow the fields we're sending them into.
        /// </summary>
        /// <param name="s">String you want to truncate</param>
        /// <param name="len">amount of characters you want to truncate on or left bound of string</param>
        /// <returns>A string that has a max length of len.</returns>
        private static string GetLeft(string s, int len)
        {
            // Null and empty both become the literal "N/A", so the result is never empty and a
            // caller cannot tell a missing value from one that read "N/A".
            if (string.IsNullOrEmpty(s)) return "N/A";
            // A string exactly len characters long is returned unchanged; only longer strings are
            // cut.
            if (s.Length <= len) return s;
            // The three-dot suffix is added after cutting, so the result is len + 3 characters
            // long; with len 10, a 15-character input returns 13 characters. A field limit must
            // allow for that, and a negative len throws here.
            return s.Substring(0, len) + "...";
        }

        /// <summary>
        ///     Splits the CloudDB migration query string so the cookies are easier to get to.  Pass in the first
        ///     item in the array to get the actual URI.
        /// </summary>
        /// <returns>Returns an array of MCS-specific querystring options.</returns>        
        private string SplitFormExtension(string queryString)
        {
            // Only the exact token " -E " with a space on each side splits the string; if it is
            // absent the whole string comes back as the single element, so index 0 always exists.
            var parts = queryString.Split(new[] { " -E " }, StringSplitOptions.None);

            // Clean up URI by trimming and lower case.
            return parts[0].ToLower().Trim();
        }


        /// <summary>
        /// Structure for the actual survey page items.
        /// </summary>
        [DataContract]
        internal partial class MyPage
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MyPage"/> class.
            /// </summary>
            /// <param name="pageGuid">The guid that uniquely identifies the page that we are sending around to 
            /// different environments.</param>
            /// <param name="surveyGuid">
            /// The guid that uniquely identifies the survey that we are trying to migrate to the Azure cloud.
            /// </param>
            public MyPage(string pageGuid, string surveyGuid)
            {
                // No validation is done; the values are kept as given and written verbatim into
                // the XML below.
                this.PageID = pageGuid;
                this.SurveyID = surveyGuid;
            }

            /// <summary>
            /// Gets or sets the actual GUID that actively identifies a unique page on a survey.
            /// </summary>
            [DataMember]
            public string PageID { get; set; }

            /// <summary>
            /// Gets or sets the GUID that identifies a survey that we are trying to move around for fun and games.
            /// </summary>
            [DataMember]
            public string SurveyID { get; set; }

            /// <summary>
            /// Formats the survey's actual data into a string.
            /// </summary>
            /// <returns>A string object that contains the settings of the specific set of SurveyPage data.</returns>
            public override string ToString()
            {
                // Null members concatenate as empty text, so a missing ID shows as "PageID = ,
                // ...".
                return "PageID = " + this.PageID + ", SurveyID = " + this.SurveyID;
            }

            /// <summary>
            /// The method that takes the SurveyPage class and builds the entity xml for it.
            /// </summary>
            /// <returns>
            /// An xml representation of the entity that is grabbed by the results of our Survey migration web service call
            /// on the source side.
            /// </returns>
            public string ToEntityXml()
            {
                // The IDs are concatenated without XML escaping, so they must not contain '<', '&'
                // or similar characters or the markup breaks. The spaces between elements are
                // literal text kept in the output.
                return "<pobase_surveypage> <pobase_surveypageid>" + this.PageID + "</pobase_surveypageid> <pobase_surveyid>" + this.SurveyID + "</pobase_surveyid></pobase_surveypage>";
            }
        }

        /// <summary>
        /// Structure for the section items that get sent down as part of the migration
        /// </summary>
        [DataContract]
        internal partial class MySection
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MySection"/> class.
            /// Instantiate method for the MySection class object. This object is used to pass section
            /// object information around different environments.
            /// </summary>
            /// <param name="sectionGuid">The GUID that uniquely identifies the section you are migrating.</param>
            /// <param name="pageGuid">The GUID that uniquely identifies the page you are migrating.</param>
            public MySection(string sectionGuid, string pageGuid)
            {
                // Values are stored as given; nothing checks that they parse as GUIDs.
                this.SectionID = sectionGuid;
                this.PageID = pageGuid;
            }

            /// <summary>
            /// Gets or sets the GUID that identifies this section.
            /// </summary>
            [DataMember]
            public string SectionID { get; set; }

            /// <summary>
            /// Gets or sets the GUID that identifies your CRM page.
            /// </summary>
            [DataMember]
            public string PageID { get; set; }

            /// <summary>
            /// Formats your entity classes data into an object string for logging purposes.
            /// </summary>
            /// <returns>The plain text string you end up logging to CRM.</returns>
            public override string ToString()
            {
                return "SectionID = " + this.SectionID + ", PageID = " + this.PageID;
            }

            /// <summary>
            /// The method that takes the SurveySection class and builds the entity xml for it.
            /// </summary>
            /// <returns>
            /// An xml representation of the entity that is grabbed by the results of our Survey migration web service call
            /// on the source side.
            /// </returns>
            public string ToEntityXml()
            {
                // Same rule as the page XML: the IDs go in unescaped and must already be XML-safe.
                return "<pobase_surveysection> <pobase_surveysectionid>" + this.SectionID + "</pobase_surveysectionid> <pobase_surveypageid>" + this.PageID + "</pobase_surveypageid></pobase_surveysection>";
            }
        }

        /// <summary>
        /// Structure for the question items that get sent down as part of the migration
        /// </summary>
        [DataContract]
        internal partial class MyQuestion
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MyQuestion"/> class.
            /// Instantiate method for the MyQuestion class object.
            /// </summary>
            /// <param name="questionGuid">The GUID that uniquely identifies your question.</param>
            /// <param name="sectionGuid">The GUID that uniquely identifies your section.</param>
            public MyQuestion(string questionGuid, string sectionGuid)
            {
                this.QuestionID = questionGuid;
                this.SectionID = sectionGuid;
            }

            /// <summary>
            /// Gets or sets the GUID that identifies this survey CRM question.
            /// </summary>
            [DataMember]
            public string QuestionID { get; set; }

            /// <summary>
            /// Gets or sets the GUID that identifies this survey section you are moving around.
            /// </summary>
            [DataMember]
            public string SectionID { get; set; }

            /// <summary>
            /// Formats your entity classes data into an object string.
            /// </summary>
            /// <returns>The plain text string you end up logging to CRM.</returns>
            public override string ToString()
            {
                // Unlike the page and section types, this log text uses the CRM attribute names as
                // labels.
                return "pobase_surveyquestionid = " + this.QuestionID + ", pobase_surveysectionid = " + this.SectionID;
            }

            /// <summary>
            /// The method that takes the SurveyQuestion class and builds the entity xml for it.
            /// </summary>
            /// <returns>
            /// An xml representation of the entity that is grabbed by the results of our Survey migration web service call
            /// on the source side.
            /// </returns>
            public string ToEntityXml()
            {
                // The question XML embeds the section ID as the parent link; both values must be
                // XML-safe because they are not escaped.
                return "<pobase_surveyquestion> <pobase_surveyquestionid>" + this.QuestionID + "</pobase_surveyquestionid> <pobase_surveysectionid>" + this.SectionID + "</pobase_surveysectionid></pobase_surveyquestion>";
            }
        }

        /// <summary>
        /// Structure for the answer items that get sent down as part of the migration
        /// </summary>
        [DataContract]
        internal partial class MyAnswer
        {
            /// <summary>
            ///     Instantiation method for your MyAnswer object.
            /// </summary>
            /// <param name="answerID">
            /// The GUID that uniquely identifies your answer entity in CRM.
            /// </param>
            /// <param name="questionID">
            /// The GUID that uniquely identifies the question the answer belongs to.
            /// </param>
            public MyAnswer(string answerID, string questionID)
            {
                this.AnswerID = answerID;
                this.QuestionID = questionID;
            }

            /// <summary>
            /// Gets or sets the GUID that governs your CRM answer.
            /// </summary>
            [DataMember]
            public string AnswerID { get; set; }

            /// <summary>
            /// Gets or sets the GUID that governs your question entity.
            /// </summary>
            [DataMember]
            public string QuestionID { get; set; }

            /// <summary>
            /// Merges your object data into a string for debug purposes.
            /// </summary>
            /// <returns>Formatted string for logging purposes.</returns>
            public override string ToString()
            {
                return "pobase_surveyanswerid = " + this.AnswerID + ", pobase_surveyquestionid = " + this.QuestionID;
            }

            /// <summary>
            /// The method that takes the SurveyAnswer class and builds the entity xml for it.
            /// </summary>
            /// <returns>
            /// An xml representation of the entity that is grabbed by the results of our Survey migration web service call
            /// on the source side.
            /// </returns>
            public string ToEntityXml()
            {
                // The answer XML embeds the question ID as the parent link, unescaped like the
                // others.
                return "<pobase_surveyanswer> <pobase_surveyanswerid>" + this.AnswerID + "</pobase_surveyanswerid> <pobase_surveyquestionid>" + this.QuestionID + "</pobase_surveyquestionid></pobase_surveyanswer>";
            }
        }

        /// <summary>
        /// Structure for the action expression items that get sent down as part of the migration
        /// </summary>
        [DataContract]
        internal partial class MyActionExpression
        {
            /// <summary>
            ///     Instantiation method for your Action Expression class objects.
            /// </summary>
            /// <param name="actionExpressionID">The CRM GUID for your action expression entity.</param>
            /// <param name="questionID">The GUID that links this action expression to a question.</param>
            public MyActionExpression(string actionExpressionID, string questionID)
            {
                this.ActionExpressionID = actionExpressionID;
                this.QuestionID = questionID;
            }

            /// <summary>
            /// Gets or sets the CRM GUID that identifies your action expression entity.
            /// </summary>
            [DataMember]
            public string ActionExpressionID { get; set; }

            /// <summary>
            /// Gets or sets the GUID that identifies a CRM question.
            /// </summary>
            [DataMember]
            public string QuestionID { get; set; }

            /// <summary>
            /// Converts this object to a readable string for logging purposes.
            /// </summary>
            /// <returns>Readable string for loggin purposes.</returns>
            public override string ToString()
            {
                return "pobase_surveyactionexpressionid = " + this.ActionExpressionID + ", pobase_surveyquestionid = " + this.QuestionID;
            }

            /// <summary>
            /// The method that takes the SurveyActionExpression class and builds the entity xml for it.
            /// </summary>
            /// <returns>
            /// An xml representation of the entity that is grabbed by the results of our Survey migration web service call
            /// on the source side.
            /// </returns>
            public string ToEntityXml()
            {
                // Action expressions hang off a question, like answers; the IDs are inserted
                // without escaping.
                return "<pobase_surveyactionexpression> <pobase_surveyactionexpressionid>" + this.ActionExpressionID + "</pobase_surveyactionexpressionid> <pobase_surveyquestionid>" + this.QuestionID + "</pobase_surveyquestionid></pobase_surveyactionexpression>";
            }
        }

        /// <summary>
        /// Enumeration for the operations that we allow in this object.
        /// </summary>
        public enum GetWhat
        {
            /// <summary>Indicates the start</summary>
            Start = 1,

            /// <summary>Ends the survey</summary>
            End = 2,

            /// <summary>Gets the surveyID</summary>
            SurveyID = 3,

            /// <summary>Gets the server code</summary>
            ServerCode = 4,
        }
    }
}
