/*
 * Pushes answer and expression records from the organization service to a cloud endpoint chosen by
 * a server code, and parses '$'-delimited tags. ProcessAnswer and ProcessExpression each query
 * their table in creation order and keep only records linked to an ID in validQuestionIDs. Each
 * kept record goes through CommonMethods.PushData as a "Create" call when REAL_PUSH is set, and a
 * tab-separated report goes to the tracer. Both methods return the string IDs of every record they
 * selected, whether or not its push succeeded. The helpers pull question ID lists or single
 * positional values out of tags, and format timings and lists for tracing.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    public partial class CloudDBMigrationExtension : DrariVan
    {
        /// <summary>
        /// Pushes a 1-based window [Start, End] of the answers whose question is in
        /// validQuestionIDs, counted in CreatedOn order, and returns the IDs of the answers in that
        /// window. For example, Start=101 and End=200 skips the first 100 matching answers and
        /// handles the next 100, so a caller can split a large set across several calls.
        /// </summary>
        public static ArrayList ProcessAnswer(IOrganizationService _service, OrgInfo orgInfo, ArrayList validQuestionIDs, int Start, int End, string serverCode, ITracingService tracer)
        {
            // The URL holds a "{PLACEHOLDER}" token; only the traced copy has it replaced by
            // DecryptString, while PushData receives it as returned here.
            string PUSH_URL = GetPushURL(serverCode);
            int ResponseCounter = 0;
            ArrayList push_answerIDs = new ArrayList();

            //Call APIs
            var query_rsp_answer = new QueryExpression
            {
                EntityName = pow_answer.EntityLogicalName,
                ColumnSet = new ColumnSet(
                    pow_answer.Fields.pow_answerId,
                    pow_answer.Fields.pow_Question,
                    pow_answer.Fields.pow_Data,
                    pow_answer.Fields.pow_CorrectAnswer,
                    pow_answer.Fields.pow_Alignment,
                    pow_answer.Fields.pow_Display,
                    pow_answer.Fields.OptionOrder,
                    pow_answer.Fields.pow_DefaultFlag,
                    pow_answer.Fields.pow_NotApplicable,
                    pow_answer.Fields.CreatedOn,
                    pow_answer.Fields.ModifiedOn)
            };
            // Ascending CreatedOn order keeps the window numbering the same between calls, so
            // consecutive Start/End ranges neither overlap nor skip answers as long as no answers
            // are added in between.
            query_rsp_answer.Orders.Add(new OrderExpression(pow_answer.Fields.CreatedOn, OrderType.Ascending));

            // RetrieveAllPages is used so that the window can reach answers beyond the first page
            // of results.
            EntityCollection query_rsp_answer_result = RetrieveAllPages(_service, query_rsp_answer);

            //Build Answer model
            Answer push_answer = new Answer();
            StringBuilder _sb = new StringBuilder();
            _sb.Append(Environment.NewLine);
            _sb.Append("PUSH_URL: " + DecryptString(PUSH_URL, "PowerSurveyPlusPlus") + Environment.NewLine);
            _sb.Append(string.Format("Start: {0}, End: {1}", Start, End) + Environment.NewLine);
            _sb.AppendFormat("-----------------------------------------------------------" + Environment.NewLine);
            _sb.AppendFormat("pow_answerId\tpow_Question\tstring\tpow_CorrectAnswer\tCreatedOn\tModifiedOn\tDisplayOrder\tResult" + Environment.NewLine);
            _sb.AppendFormat("-----------------------------------------------------------" + Environment.NewLine);

            // Counts only answers that pass the question filter, so Start and End refer to
            // positions among matching answers, not among all answers.
            int counter = 1;

            foreach (Entity _entity in query_rsp_answer_result.Entities)
            {
                EntityReference push_answerQuestion = _entity.GetAttributeValue<EntityReference>(pow_answer.Fields.pow_Question);
                // Answers with no question, an empty question ID, or a question whose ID string is
                // not in validQuestionIDs are skipped and do not advance the counter.
                if (push_answerQuestion != null && push_answerQuestion.Id != Guid.Empty && validQuestionIDs.Contains(push_answerQuestion.Id.ToString()))
                {
                    if (counter >= Start && counter <= End)
                    {
                        // GetAttributeValue returns the type's default for a missing attribute, so
                        // an answer without OptionOrder gets DisplayOrder 0 and missing flags
                        // become false.
                        push_answer = new Answer
                        {
                            Id = _entity.GetAttributeValue<Guid>(pow_answer.Fields.pow_answerId),
                            Question = push_answerQuestion.Id,
                            Data = _entity.GetAttributeValue<string>(pow_answer.Fields.pow_Data),
                            CorrectAnswer = _entity.GetAttributeValue<bool>(pow_answer.Fields.pow_CorrectAnswer),
                            Alignment = _entity.GetAttributeValue<string>(pow_answer.Fields.pow_Alignment),
                            Display = _entity.GetAttributeValue<string>(pow_answer.Fields.pow_Display),
                            DisplayOrder = _entity.GetAttributeValue<int>(pow_answer.Fields.OptionOrder),
                            CreatedOn = _entity.GetAttributeValue<DateTime>(pow_answer.Fields.CreatedOn),
                            ModifiedOn = _entity.GetAttributeValue<DateTime>(pow_answer.Fields.ModifiedOn),
                            DefaultFlag = _entity.GetAttributeValue<bool>(pow_answer.Fields.pow_DefaultFlag),
                            NA = _entity.GetAttributeValue<bool>(pow_answer.Fields.pow_NotApplicable)
                        };

                        // The ID is recorded before the push, so a failed push still appears in
                        // the returned list and is only marked FAILURE in the trace.
                        push_answerIDs.Add(_entity.GetAttributeValue<Guid>(pow_answer.Fields.pow_answerId).ToString());
                        string Result = string.Empty;
                        try
                        {
                            // When REAL_PUSH is false nothing is sent, yet the row is still
                            // reported as "Success" and counted, which gives a dry run with the
                            // same report.
                            if (REAL_PUSH)
                            {
                                CommonMethods.PushData(PUSH_URL, "Create", push_answer, orgInfo);
                            }
                            Result = "Success";
                            ResponseCounter++;
                        }
                        catch (Exception ex)
                        {
                            // A failing push is traced and the loop carries on with the next
                            // answer instead of stopping the batch.
                            tracer.Trace(Environment.NewLine + ex.ToString());
                            Result = "FAILURE";
                        }

                        _sb.AppendFormat("{0}\t", push_answer.Id);
                        _sb.AppendFormat("{0}\t", push_answer.Question);
                        _sb.AppendFormat("{0}\t", TrimString(push_answer.Data, 29));
                        _sb.AppendFormat("{0}\t", push_answer.CorrectAnswer);
                        _sb.AppendFormat("{0}\t", push_answer.CreatedOn);
                        _sb.AppendFormat("{0}\t", push_answer.ModifiedOn);
                        _sb.AppendFormat("{0}\t", push_answer.DisplayOrder);
                        _sb.AppendFormat("{0}\t", Result);
                        _sb.Append(Environment.NewLine);
                    }

                    // Advances for every matching answer, including those outside the window, so
                    // positions stay absolute; the loop still walks every record after End.
                    counter++;
                }
            }

            _sb.Append("-----------------------------------------------------------" + Environment.NewLine);
            _sb.Append(string.Format("{0} item(s) successfully pushed to cloud.{1}", ResponseCounter, Environment.NewLine));

            // Tabs are replaced with "; " so the columns stay readable in the trace log.
            tracer.Trace(_sb.ToString().Replace("\t", "; "));

            return push_answerIDs;
        }

        /// <summary>
        /// Pushes every expression linked to a valid question, page or section, with no windowing,
        /// and returns the IDs of the expressions it selected.
        /// </summary>
        public static ArrayList ProcessExpression(IOrganizationService _service, OrgInfo orgInfo, ArrayList validQuestionIDs, string serverCode, ITracingService tracer)
        {
            string PUSH_URL = GetPushURL(serverCode);
            int ResponseCounter = 0;
            ArrayList push_expIDs = new ArrayList();

            //Call APIs
            var expreQueryBase = new QueryExpression
            {
                EntityName = pow_expression.EntityLogicalName,
                ColumnSet = new ColumnSet(
                    pow_expression.Fields.pow_expressionId,
                    pow_expression.Fields.pow_Section,
                    pow_expression.Fields.pow_Page,
                    pow_expression.Fields.pow_Question,
                    pow_expression.Fields.pow_Operator,
                    pow_expression.Fields.pow_ExpOperator,
                    pow_expression.Fields.pow_Tag,
                    pow_expression.Fields.pow_QuestionDataType,
                    pow_expression.Fields.pow_Value,
                    pow_expression.Fields.OptionOrder,
                    pow_expression.Fields.CreatedOn)
            };
            expreQueryBase.Orders.Add(new OrderExpression(pow_expression.Fields.CreatedOn, OrderType.Ascending));

            EntityCollection rsp_expre_rs = _service.RetrieveMultiple(expreQueryBase);

            //Build action model
            var push_exp = new ActionExpression();
            StringBuilder _sb = new StringBuilder();
            _sb.Append(Environment.NewLine);
            _sb.Append("PUSH_URL: " + DecryptString(PUSH_URL, "PowerSurveyPlusPlus") + Environment.NewLine);
            _sb.Append("-----------------------------------------------------------" + Environment.NewLine);
            _sb.Append("pow_expressionId\tpow_Question\tOptionOrder\tpow_Operator\tpow_QuestionDataType\tpow_Tag\tpow_Value\tCreatedOn\tResult" + Environment.NewLine);
            _sb.Append("-----------------------------------------------------------" + Environment.NewLine);
            foreach (Entity _entity in rsp_expre_rs.Entities)
            {
                // All three reference IDs start as Guid.Empty, and the checks below copy at most
                // one of them into the model.
                push_exp = new ActionExpression
                {
                    Section = Guid.Empty,
                    Page = Guid.Empty,
                    Question = Guid.Empty,

                    Id = _entity.Id,
                    Operator = _entity.GetAttributeValue<string>(pow_expression.Fields.pow_Operator),
                    ExpOperator = _entity.GetAttributeValue<string>(pow_expression.Fields.pow_ExpOperator),
                    Tag = _entity.GetAttributeValue<string>(pow_expression.Fields.pow_Tag),
                    RefQuestionType = _entity.GetAttributeValue<string>(pow_expression.Fields.pow_QuestionDataType),
                    Value = _entity.GetAttributeValue<string>(pow_expression.Fields.pow_Value),
                    DisplayOrder = _entity.GetAttributeValue<int>(pow_expression.Fields.OptionOrder),
                    CreatedOn = _entity.GetAttributeValue<DateTime>(pow_expression.Fields.CreatedOn)
                };

                // Stays false for an expression with no question, page or section reference, and
                // such an expression is never pushed.
                bool IsSentToPush = false;

                // The question reference takes precedence over page, and page over section; for an
                // expression with both a question and a page, only the question ID is copied and
                // compared.
                if (_entity.Contains(pow_expression.Fields.pow_Question) && _entity.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>(pow_expression.Fields.pow_Question) != null)
                {
                    push_exp.Question = _entity.GetAttributeValue<EntityReference>(pow_expression.Fields.pow_Question).Id;
                    IsSentToPush = true;
                }
                else if (_entity.Contains(pow_expression.Fields.pow_Page) && _entity.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>(pow_expression.Fields.pow_Page) != null)
                {
                    push_exp.Page = _entity.GetAttributeValue<EntityReference>(pow_expression.Fields.pow_Page).Id;
                    IsSentToPush = true;
                }
                else if (_entity.Contains(pow_expression.Fields.pow_Section) && _entity.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>(pow_expression.Fields.pow_Section) != null)
                {
                    push_exp.Section = _entity.GetAttributeValue<EntityReference>(pow_expression.Fields.pow_Section).Id;
                    IsSentToPush = true;
                }

                // An expression is sent only if it has at least one reference and the id string of
                // the reference copied (Question, Page or Section) is in validQuestionIDs.
                if (IsSentToPush == true && (validQuestionIDs.Contains(push_exp.Question.ToString()) || validQuestionIDs.Contains(push_exp.Page.ToString()) || validQuestionIDs.Contains(push_exp.Section.ToString())))
                {
                    // As with answers, the ID is added before the push attempt, so failed pushes
                    // are still returned.
                    push_expIDs.Add(_entity.Id.ToString());
                    string Result = string.Empty;
                    try
                    {
                        if (REAL_PUSH)
                        {
                            CommonMethods.PushData(PUSH_URL, "Create", push_exp, orgInfo);
                        }
                        Result = "Success";
                        ResponseCounter++;
                    }
                    catch (Exception ex)
                    {
                        tracer.Trace(Environment.NewLine + ex.ToString());
                        Result = "FAILURE";
                    }

                    // The Question column shows Guid.Empty for expressions matched through a page
                    // or section.
                    _sb.AppendFormat("{0}\t", push_exp.Id);
                    _sb.AppendFormat("{0}\t", push_exp.Question);
                    _sb.AppendFormat("{0}\t", push_exp.DisplayOrder);
                    _sb.AppendFormat("{0}\t", push_exp.Operator);
                    _sb.AppendFormat("{0}\t", push_exp.RefQuestionType);
                    _sb.AppendFormat("{0}\t", TrimString(push_exp.Tag, 21));
                    _sb.AppendFormat("{0}\t", TrimString(push_exp.Value, 25));
                    _sb.AppendFormat("{0}\t", push_exp.CreatedOn);
                    _sb.AppendFormat("{0}\t", Result);
                    _sb.Append(Environment.NewLine);
                }
            }
            _sb.Append("-----------------------------------------------------------" + Environment.NewLine);
            _sb.Append(string.Format("{0} item(s) successfully pushed to cloud.{1}", ResponseCounter, Environment.NewLine));

            // Holds one row per selected expression, then the success count, which excludes
            // failures but includes rows counted while REAL_PUSH is off.
            tracer.Trace(_sb.ToString().Replace("\t", "; "));


            return push_expIDs;
        }

        #region "Helper functions"
        /// <summary>
        /// Returns the comma-separated IDs held in the second '$' segment of a tag, but only for
        /// the field names that go with a matching segment count; any other tag yields an empty
        /// list.
        /// </summary>
        private static ArrayList GetQuestionIDFrom(string expTag)
        {
            bool isQID = false;
            // The tag must contain at least one '$', because segment [1] is read before any length
            // check and a tag without it throws IndexOutOfRangeException.
            string[] tagSplitter = expTag.Split('$');
            string fieldInTag = tagSplitter[0];
            // Brackets, percent signs and spaces are removed, so a segment "[a, b]" becomes "a,b".
            string idInTag = RemoveSpecialCharacters(tagSplitter[1], new char[] { '[', ']', '%', ' ' }, "");
            ArrayList qidArray = new ArrayList();

            // Each field name is accepted only with its own segment count: three, four, five or
            // seven parts.
            if (tagSplitter.Length == 3 && (fieldInTag.Equals(pow_response.Fields.pow_TagNameRespondent) || fieldInTag.Equals(pow_response.Fields.pow_TagName)))
            {
                isQID = true;
            }
            else if (tagSplitter.Length == 4 && (fieldInTag.Equals(pow_response.Fields.pow_QuestionAnswerDateTime) || fieldInTag.Equals(pow_response.Fields.pow_ScoreAsStringWPctRespondent) || fieldInTag.Equals(pow_response.Fields.pow_Score)))
            {
                isQID = true;
            }
            else if (tagSplitter.Length == 5 && fieldInTag.Equals(pow_response.Fields.pow_TagGroup))
            {
                isQID = true;
            }
            else if (tagSplitter.Length == 7 && (fieldInTag.Equals(pow_response.Fields.pow_QuestionCommentMC) || fieldInTag.Equals(pow_response.Fields.pow_QuestionCommentPR)))
            {
                isQID = true;
            }

            if (isQID)
            {
                // Continuing the example, "a,b" splits into "a" and "b"; a trailing comma would
                // add an empty entry, because StringSplitOptions.None keeps empty parts.
                string[] questionIdArray = idInTag.Split(new string[] { "," }, System.StringSplitOptions.None);
                qidArray.AddRange(questionIdArray);
            }

            return qidArray;
        }

        /// <summary>
        /// Returns one positional segment of a tag, stripped of brackets, percent signs and spaces,
        /// picked by field name and segment count; unknown combinations or unrequested values give
        /// string.Empty.
        /// </summary>
        private static string GetValueFrom(string expTag, GetWhat GetWhat)
        {
            string[] tagSplitter = expTag.Split('$');
            string fieldInTag = tagSplitter[0];
            string getValue = string.Empty;
            char[] spliter = new char[] { '[', ']', '%', ' ' };
            ArrayList qidArray = new ArrayList();

            // Seven-part comment tags carry Start, End, SurveyID and ServerCode in segments 2 to
            // 5.
            if (tagSplitter.Length == 7 && (fieldInTag.Equals(pow_response.Fields.pow_QuestionCommentMC) || fieldInTag.Equals(pow_response.Fields.pow_QuestionCommentPR)))
            {
                if (GetWhat == GetWhat.Start)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[2], spliter, "");
                }
                else if (GetWhat == GetWhat.End)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[3], spliter, "");
                }
                else if (GetWhat == GetWhat.SurveyID)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[4], spliter, "");
                }
                else if (GetWhat == GetWhat.ServerCode)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[5], spliter, "");
                }
            }
            else if (tagSplitter.Length == 5 && fieldInTag.Equals(pow_response.Fields.pow_TagGroup))
            {
                // Five-part group tags carry only SurveyID in segment 2 and ServerCode in segment
                // 3.
                if (GetWhat == GetWhat.SurveyID)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[2], spliter, "");
                }
                else if (GetWhat == GetWhat.ServerCode)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[3], spliter, "");
                }
            }
            else if (tagSplitter.Length == 4 && (fieldInTag.Equals(pow_response.Fields.pow_ScoreAsStringWPct) || fieldInTag.Equals(pow_response.Fields.pow_QuestionAnswerDateTime) || fieldInTag.Equals(pow_response.Fields.pow_ScoreAsStringWPctRespondent) || fieldInTag.Equals(pow_response.Fields.pow_Score)))
            {
                // Four-part score and date tags carry only a server code, in segment 2.
                if (GetWhat == GetWhat.ServerCode)
                {
                    getValue = RemoveSpecialCharacters(tagSplitter[2], spliter, "");
                }
            }

            return getValue;
        }

        /// <summary>
        /// Replaces every "{PLACEHOLDER}" token with replaceWith, or removes the tokens when no
        /// replacement is given; other text is left unchanged.
        /// </summary>
        private static string DecryptString(string value, string replaceWith = "")
        {
            return value.Replace("{PLACEHOLDER}", replaceWith);
        }

        /// <summary>
        /// Formats a duration for tracing, adding minutes only when the minutes component is above
        /// zero; for example, 1 minute 5 seconds 237 ms gives "1 minute, 5.23 seconds", and 5
        /// seconds 237 ms gives "5.23 seconds".
        /// </summary>
        private static string FormatTimeSpan(TimeSpan ts)
        {
            string formattxt = string.Empty;
            // Milliseconds / 10 uses integer division, so the fractional part shows hundredths of
            // a second and drops the last millisecond digit.
            if (ts.Minutes > 0) formattxt = string.Format("{0} minute, {1}.{2} seconds", ts.Minutes, ts.Seconds, ts.Milliseconds / 10); else formattxt = string.Format("{0}.{1} seconds", ts.Seconds, ts.Milliseconds / 10);
            return formattxt;
        }

        /// <summary>
        /// Traces each item of the list as its own line, in list order.
        /// </summary>
        private static void DisplayItems(ITracingService tracer, ArrayList _arrayItem)
        {
            // The foreach casts each item to string, so a list holding a non-string item throws
            // InvalidCastException when that item is reached.
            foreach (string strItem in _arrayItem)
            {
                tracer.Trace(strItem);
            }
        }
        #endregion
    }
}
