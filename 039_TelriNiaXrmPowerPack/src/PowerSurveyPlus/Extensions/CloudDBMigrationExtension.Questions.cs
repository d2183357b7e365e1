/*
 * Collects survey questions and their answers from the organization service for a migration to a
 * remote database. ProcessQuestion reads every question page by page in creation order and keeps
 * those whose section ID is in the given list. It numbers the kept questions from 1 and pushes
 * only those numbered Start through End to the URL picked from the server code, writing one debug
 * report to the tracer. It returns those questions' IDs as strings, and GetTotalAnswer takes such
 * a list to pick, from every answer, the IDs of answers that point at one of those questions. Both
 * methods match IDs as strings, so callers must pass GUIDs in Guid.ToString() default form.
 */
using System;
using System.Collections;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    public partial class CloudDBMigrationExtension : DrariVan
    {
        /// <summary>
        /// Gets the question's data to send and insert on the PowerFunctions database to be used by a migration
        /// </summary>
        /// <param name="_service">Organization service</param>
        /// <returns></returns>
        public static ArrayList ProcessQuestion(IOrganizationService _service, OrgInfo orgInfo, ArrayList validSectionIDs, int Start, int End, string serverCode, ITracingService tracer)
        {
            //URL to push 
            //Based on server code, we will pick different URL to use
            string serviceURL = GetServerUrl(serverCode);

            //To track how many questions are pushed over to cloud db
            int pushCount = 0;

            // Gets the ID of every question in the Start to End window, added before the push is
            // tried, so questions whose push failed are still returned.
            ArrayList questionList = new ArrayList();

            #region Query the question
            var effQuery = new QueryExpression
            {
                EntityName = Question.EntityLogicalName,
                ColumnSet = new ColumnSet(
                                Question.Fields.ID
                                , Question.Fields.Section
                                , Question.Fields.PatternName
                                , Question.Fields.PatternType
                                , Question.Fields.PatternSurveyQuestion
                                , Question.Fields.DisplayOrder
                                , Question.Fields.PatternDisplayChoice
                                , Question.Fields.InputType
                                , Question.Fields.HighDescription
                                , Question.Fields.LowDescription
                                , Question.Fields.RatingStyle
                                , Question.Fields.PatternRequired
                                , Question.Fields.TagName
                                , Question.Fields.CheckedValue
                                , Question.Fields.UncheckedValue
                                , Question.Fields.Footnote
                                , Question.Fields.Rating
                                , Question.Fields.PatternAction
                                , Question.Fields.PatternVisible
                                , Question.Fields.CreatedOn
                                , Question.Fields.ModifiedOn
                                , Question.Fields.MinValue
                                , Question.Fields.MaxValue
                                , Question.Fields.PatternIncludeNA
                                , Question.Fields.LinkToImage
                                , Question.Fields.Score
                                , Question.Fields.IsScored
                                , Question.Fields.Template
                                , Question.Fields.ScoreValue
                                , Question.Fields.ScoreOperator
                                , Question.Fields.NumberRequiredCorrect
                                )
            };

            // Ascending creation date fixes the order in which questions are numbered by counter
            // below, which is what gives Start and End their meaning.
            effQuery.Orders.Add(new OrderExpression(Question.Fields.CreatedOn, OrderType.Ascending));
            // Results are retrieved page by page so that every question is counted and pushed.
            EntityCollection questionColl = RetrieveAllPages(_service, effQuery);
            #endregion Query the question

            // The initial empty Question is replaced for every question in range, and it is only
            // read by the debug lines right after each replacement.
            Question pushQuestion = new Question();
            #region Initialize the constant opening and closing strings for debug
            // The whole debug report is built here and sent to the tracer in one call at the end,
            // so an exception that escapes the loop leaves nothing of it traced.
            StringBuilder constValue = new StringBuilder();
            constValue.Append(Environment.NewLine);
            constValue.Append(
                "----------------------------------------Instance info------------------------------------\n" +
                "                                 URL    : " + TrimUrl(serviceURL, "") +
                Environment.NewLine);
            constValue.Append(string.Format("                         Range   : {0} to {1}", Start, End) +
                              Environment.NewLine);
            constValue.Append(
                "-----------------------------------------------------------------------------------------" +
                        Environment.NewLine);
            constValue.Append(
                "--                                Question Data                                        --" +
                Environment.NewLine);
            constValue.Append(
                "-----------------------------------------------------------------------------------------" +
                        Environment.NewLine);
            #endregion Initialize the constant opening and closing strings for debug

            // counter is 1-based and advances only for questions in a valid section, so Start and
            // End are inclusive positions in that filtered list. For example, with Start=3, End=5
            // and eight valid questions, the third, fourth and fifth are pushed. Questions with no
            // section or an unlisted section never take a number.
            int counter = 1;
            foreach (var question in questionColl.Entities)
            {
                #region Check valid sections
                //Check whether the question is valid in every aspect
                var sectionReference = question.GetAttributeValue<EntityReference>(Question.Fields.Section);
                // A question with no section or an empty section GUID is skipped without being
                // counted.
                if (sectionReference != null && sectionReference.Id != Guid.Empty)
                {
                    // ArrayList.Contains compares with Equals, so validSectionIDs must hold
                    // strings in Guid.ToString() default form; Guid values or differently
                    // formatted strings never match.
                    if (validSectionIDs.Contains(sectionReference.Id.ToString()))
                    {
                        // In range, PatternType is read through the FormattedValues indexer
                        // outside the try block, so the record must carry that formatted value or
                        // the exception leaves the whole method. The other fields fall back to
                        // null, 0, false or DateTime.MinValue when absent. The loop never stops
                        // early: counter keeps increasing past End.
                        if (counter >= Start && counter <= End)
                        {
                            //Stuff is true only now
                            pushQuestion = new Question
                            {
                                Id = question.GetAttributeValue<Guid>(Models.Question.Fields.ID),
                                Section = sectionReference.Id,
                                Name = question.GetAttributeValue<string>(Question.Fields.PatternName),
                                Type = question.FormattedValues[Question.Fields.PatternType],
                                SurveyQuestion = question.GetAttributeValue<string>(Question.Fields.PatternSurveyQuestion),
                                DisplayOrder = question.GetAttributeValue<int>(Question.Fields.DisplayOrder),
                                DisplayChoice = question.GetAttributeValue<string>(Question.Fields.PatternDisplayChoice),
                                InputType = question.GetAttributeValue<string>(Question.Fields.InputType),
                                HighDescription = question.GetAttributeValue<string>(Question.Fields.HighDescription),
                                LowDescription = question.GetAttributeValue<string>(Question.Fields.LowDescription),
                                RatingStyle = question.GetAttributeValue<string>(Question.Fields.RatingStyle),
                                Required = question.GetAttributeValue<bool>(Question.Fields.PatternRequired),
                                TagName = question.GetAttributeValue<string>(Question.Fields.TagName),
                                CheckedValue = question.GetAttributeValue<string>(Question.Fields.CheckedValue),
                                UncheckedValue = question.GetAttributeValue<string>(Question.Fields.UncheckedValue),
                                Footnote = question.GetAttributeValue<string>(Question.Fields.Footnote),
                                Rating = question.GetAttributeValue<int>(Question.Fields.Rating),
                                Action = question.GetAttributeValue<string>(Question.Fields.PatternAction),
                                Visible = question.GetAttributeValue<bool>(Question.Fields.PatternVisible),
                                CreatedOn = question.GetAttributeValue<DateTime>(Question.Fields.CreatedOn),
                                ModifiedOn = question.GetAttributeValue<DateTime>(Question.Fields.ModifiedOn),
                                MinValue = question.GetAttributeValue<string>(Question.Fields.MinValue),
                                MaxValue = question.GetAttributeValue<string>(Question.Fields.MaxValue),
                                IncludeNA = question.GetAttributeValue<bool>(Question.Fields.PatternIncludeNA),
                                LinkToImage = question.GetAttributeValue<string>(Question.Fields.LinkToImage),
                                Score = question.GetAttributeValue<int>(Question.Fields.Score),
                                isScored = question.GetAttributeValue<bool>(Question.Fields.IsScored),
                                Template = question.GetAttributeValue<bool>(Question.Fields.Template),
                                ScoreValue = question.GetAttributeValue<string>(Question.Fields.ScoreValue),
                                ScoreOperator = question.GetAttributeValue<string>(Question.Fields.ScoreOperator),
                                NumberRequiredCorrect = question.GetAttributeValue<int>(Question.Fields.NumberRequiredCorrect)
                            };

                            //question id inserted so that we can get valid answer later
                            questionList.Add(question.GetAttributeValue<Guid>(Question.Fields.ID).ToString());

                            // Holds the outcome shown on the Status line of this question's debug
                            // entry.
                            string message = string.Empty;
                            try
                            {
                                // When REAL_PUSH is false the push call is skipped, but the
                                // question is still reported as Success and counted in pushCount.
                                if (REAL_PUSH)
                                {
                                    Operations.CommonMethods.PushData(serviceURL, Operations.CommonMethods.ArtifactType_Question, pushQuestion, orgInfo);
                                }
                                message = "Success";
                                pushCount++;
                            }
                            catch (Exception ex)
                            {
                                // A failed push is traced at once, marked Error and left out of
                                // pushCount. The loop goes on with the next question, and this
                                // question's ID stays in the returned list.
                                tracer.Trace(Environment.NewLine + ex.ToString());
                                message = "Error";
                            }

                            //Debug log generation
                            constValue.AppendFormat("        QuestionID      : {0}\n", pushQuestion.Id);
                            constValue.AppendFormat("        SectionID       : {0}\n", pushQuestion.Section);
                            constValue.AppendFormat("        SurveyQuestion  : {0}\n", LimitString(pushQuestion.SurveyQuestion, 33));
                            constValue.AppendFormat("        Type            : {0}\n", pushQuestion.Type);
                            constValue.AppendFormat("        TagName         : {0}\n", LimitString(pushQuestion.TagName, 16));
                            constValue.AppendFormat("        Footnote        : {0}\n", LimitString(pushQuestion.Footnote, 33));
                            constValue.AppendFormat("        ChangedOn       : {0}\n", pushQuestion.ModifiedOn);
                            constValue.AppendFormat("        Order           : {0}\n", pushQuestion.DisplayOrder);
                            constValue.AppendFormat("        Status          : {0}\n", message);

                            // A blank line separates one question's debug entry from the next.
                            constValue.Append(Environment.NewLine);
                        }
                        // Increments for every valid-section question, in range or not, so
                        // positions keep counting past End and numbering stays the same whatever
                        // window is asked for.
                        counter++;
                    }
                }
                #endregion Check valid sections
            }

            #region Complete final debug to string
            // The closing separator is followed by the total, even when no question fell in the
            // range.
            constValue.Append(
                "-----------------------------------------------------------------------------------------" +
                        Environment.NewLine);

            // pushCount counts successful or simulated pushes only. It is lower than End - Start +
            // 1 when pushes fail or when fewer valid questions exist than End.
            constValue.Append(string.Format("                  Questions Pushed    : {0}{1}", pushCount, Environment.NewLine));


            #endregion Complete final debug to string

            // The entries and the header use "\n", and Replace turns each into Environment.NewLine
            // before the report is traced as one message.
            tracer.Trace(constValue.ToString().Replace("\n", System.Environment.NewLine));

            // The list is empty when no valid-section question falls between Start and End.
            return questionList;
        }

        /// <summary>
        /// Gets the IDs of the answers that belong to the questions passed in
        /// </summary>
        /// <param name="_service">Organization service</param>
        /// <returns></returns>
        public static ArrayList GetTotalAnswer(IOrganizationService _service, OrgInfo orgInfo, ArrayList QuestionIDs)
        {
            // Gets answer IDs as strings, in the creation order of the answers.
            ArrayList usefulAnswerList = new ArrayList();

            #region Query the answer
            // Only the ID, the question lookup and the creation date are fetched, which is all the
            // matching below needs.
            var effQuery = new QueryExpression
            {
                EntityName = Answer.EntityLogicalName,
                ColumnSet = new ColumnSet(
                                Answer.Fields.ID
                                , Answer.Fields.Question
                                , Answer.Fields.CreatedOn
                                )
            };            

            // Sorting by creation date makes the returned IDs follow answer creation order.
            effQuery.Orders.Add(new OrderExpression(Answer.Fields.CreatedOn, OrderType.Ascending));
            // Every answer is retrieved page by page, with no filter, and then matched in memory.
            // The cost grows with the total number of answers, not with the number of questions
            // passed in.
            EntityCollection answerColl = RetrieveAllPages(_service, effQuery);
            #endregion Query the answer

            foreach (var answer in answerColl.Entities)
            {
                // The question lookup is the only link used to tie an answer to the questions
                // passed in.
                var questionReference = answer.GetAttributeValue<EntityReference>(Answer.Fields.Question);
                // Answers with no question, or an empty question GUID, are skipped.
                if (questionReference != null && questionReference.Id != Guid.Empty)
                {
                    // QuestionIDs.Contains scans the ArrayList linearly, so the work is the number
                    // of answers times the number of IDs passed in. IDs must be strings in
                    // Guid.ToString() default form, as ProcessQuestion returns them. An empty
                    // QuestionIDs gives an empty result.
                    if (QuestionIDs.Contains(questionReference.Id.ToString()))
                    {
                        // Each answer is looked at once, so duplicate entries in QuestionIDs never
                        // add the same answer twice.
                        usefulAnswerList.Add(answer.GetAttributeValue<Guid>(Answer.Fields.ID).ToString());
                    }
                }
            
            }
                    
            // Only the IDs are returned, so a caller needing other answer fields must read them
            // again.
            return usefulAnswerList;
        }
    }
}
