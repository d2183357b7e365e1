/*
 * Builds Dataverse queries through IOrganizationService to find the live cloud endpoint and to
 * collect a survey's record tree. GetCurrentCloud and ProcessOrg both scan ccs_cloud_settings rows
 * for one whose ccs_name is "yes" in any letter case and take its ccs_url. ProcessOrg then appends
 * a service path, may swap in a server-code URL, and hands a CLOUD_DB_MIGRATION OrgFeature for the
 * organization to CommonMethods.PushData when REAL_PUSH is set, tracing an audit block either way.
 * GetPageSectionQuestionAnswerAndExpForGivenSurveyID walks pages, then sections, questions,
 * answers and action expressions, filtering each level by the ids gathered at the level before, so
 * those steps must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Principal;


using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;
using static TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.CommonMethods;



namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    public partial class CloudDBMigrationExtension : DrariVan
    {
        #region Static Functions
        /// <summary>
        /// Returns (1, url) when at least one settings row is marked "yes" and (0, "") when none
        /// is. Each marked row overwrites the result, so the last marked row in the ordered list
        /// wins. For example, rows A (ccs_name "No") and B (ccs_name "YES", ccs_url "x") give (1,
        /// "x"). A marked row with no ccs_url gives (1, null).
        /// </summary>
        public static Tuple<int, string> GetCurrentCloud(IOrganizationService _service, OrgInfo orgInfo, ITracingService tracer)
        {
            int retValue = 0;
            string cloudURL = string.Empty;
            QueryExpression query = new QueryExpression()
            {
                EntityName = "ccs_cloud_settings",
                ColumnSet = new ColumnSet(true)
            };
            // The ascending order on "createon" decides which marked row comes last and therefore
            // which URL is returned.
            OrderExpression orderBy = new OrderExpression("createon", OrderType.Ascending);
            query.Orders.Add(orderBy);
            EntityCollection collection = _service.RetrieveMultiple(query);
            foreach (var setting in collection.Entities)
            {
                string url = null;
                string liveMarker = setting.GetAttributeValue<string>("ccs_name");
                // The whitespace check runs first, so ToLower is never called on null; ToLower
                // makes "Yes" and "YES" match as well.
                if (!string.IsNullOrWhiteSpace(liveMarker) &&
                    liveMarker.ToLower() == "yes")
                {
                    url = setting.GetAttributeValue<string>("ccs_url");
                }
                if (!string.IsNullOrWhiteSpace(liveMarker) && liveMarker.ToLower() == "yes")
                {
                    retValue = 1;
                    cloudURL = url;
                }
            }
            return new Tuple<int, string>(retValue, cloudURL);
        }

        /// <summary>
        /// Returns true when the push completes, or is skipped because REAL_PUSH is false, and
        /// false when it throws. An empty serverCode, the default, keeps the URL read from the
        /// settings row.
        /// </summary>
        public static bool ProcessOrg(IOrganizationService _service, OrgInfo orgInfo, ITracingService tracer, string serverCode = "")
        {
            bool retValue = false;
            string uri = string.Empty;
            QueryExpression query = new QueryExpression()
            {
                EntityName = "ccs_cloud_settings",
                ColumnSet = new ColumnSet(true)
            };
            OrderExpression orderBy = new OrderExpression("createon", OrderType.Ascending);
            query.Orders.Add(orderBy);
            EntityCollection collection = _service.RetrieveMultiple(query);
            StringBuilder audit = new StringBuilder();
            audit.Append(Environment.NewLine);
            audit.AppendFormat("**************************** ProcessOrg Starts ****************************" + Environment.NewLine);
            audit.AppendFormat("************************************************************" + Environment.NewLine);
            audit.Append("List of clouds available at this point of time:" + Environment.NewLine);
            audit.AppendFormat("************************************************************" + Environment.NewLine);
            foreach (var setting in collection.Entities)
            {
                string url = null;
                string liveMarker = setting.GetAttributeValue<string>("ccs_name");
                if (!string.IsNullOrWhiteSpace(liveMarker) &&
                    liveMarker.ToLower() == "yes")
                {
                    url = setting.GetAttributeValue<string>("ccs_url");
                }

                if (!string.IsNullOrWhiteSpace(url))
                {
                    if (!url.EndsWith("/")) url += "/";
                    url += "Service/POCloudService.svc";
                }

                if (!string.IsNullOrWhiteSpace(liveMarker) && liveMarker.ToLower() == "yes")
                {
                    tracer.Trace("**** LIVE: " + mask(url), new object[0]);
                    // The settings URL is still traced, but a non-empty serverCode replaces it
                    // with the converted URL. If no row is marked "yes", this branch never runs
                    // and uri stays empty whatever serverCode holds.
                    if (serverCode == string.Empty)
                    {
                        uri = url;
                    }
                    else
                    {
                        uri = convertToNonCNAMEURLWithCode(serverCode);
                    }
                }
            }


            // The same feature code is sent for every organization; only orgInfo varies between
            // calls.
            OrgFeature feature = new OrgFeature()
            {
                FeatureCode = "CLOUD_DB_MIGRATION"
            };
            string msg = string.Empty;
            try
            {
                tracer.Trace("Final cloud URI (" + mask(uri), new object[] { });
                // When REAL_PUSH is false, nothing is sent, yet the result is still recorded as
                // "Success" with retValue true.
                if (REAL_PUSH)
                {
                    CommonMethods.PushData<OrgFeature>(uri, "Create", feature, orgInfo);
                }
                msg = "Success";
                retValue = true;
            }
            catch (System.Exception exp)
            {
                // Only the exception message is traced, and the exception is not rethrown, so the
                // caller learns of the failure only through the false return value.
                tracer.Trace(exp.Message, new object[0]);
                msg = "Failed";
            }

            audit.AppendFormat($"OrgID: {orgInfo.OrgId}");
            audit.AppendFormat($"OrgName: {orgInfo.OrgName}");
            audit.AppendFormat($"Message: {msg}");
            audit.Append(Environment.NewLine + "***************************************************************" + Environment.NewLine);
            // The status code is 1 after success and 0 after failure, matching the returned bool.
            int loggedStatus = (retValue) ? 1 : 0;
            audit.Append($"StatusCode ({loggedStatus}){Environment.NewLine}");
            // Trace treats its first argument as a format string, so opening braces in the audit
            // text are doubled to be printed literally.
            tracer.Trace(audit.ToString().Replace("{", "{{"), new object[0]);

            return retValue;
        }

        /// <summary>
        /// Returns the SID_PID strings of the matching pages, sections, questions, answers and
        /// actions joined in that order, with no separator added here. SurveyID is compared as a
        /// string with Guid.ToString(), which gives lowercase hyphenated text, so an id in upper
        /// case or wrapped in braces matches no page and every later level comes out empty.
        /// </summary>
        public static string GetPageSectionQuestionAnswerAndExpForGivenSurveyID(IOrganizationService _service, string SurveyID, ITracingService tracer)
        {
            List<MyPage> pages = new List<MyPage>();
            List<MySection> sections = new List<MySection>();
            List<MyQuestion> questions = new List<MyQuestion>();
            List<MyAnswer> answers = new List<MyAnswer>();
            List<MyActionExpression> actions = new List<MyActionExpression>();
            StringBuilder sb = new StringBuilder();
            StringBuilder extraReport = new StringBuilder();



            #region Pages

            QueryExpression pageQuery = new QueryExpression()
            {
                EntityName = "ccs_page",
                ColumnSet = new ColumnSet(new string[] { "ccs_pageid", "ccs_survey", "ccs_name", "createon" })
            };
            OrderExpression pageOrderExpression = new OrderExpression("createon", OrderType.Ascending);
            pageQuery.Orders.Add(pageOrderExpression);
            // Every page of every survey is fetched in this one call, and the survey filter is
            // applied in memory below.
            EntityCollection collectionPages = _service.RetrieveMultiple(pageQuery);

            foreach (var page in collectionPages.Entities)
            {
                EntityReference erSurvey = page.GetAttributeValue<EntityReference>("ccs_survey");
                if (erSurvey == null) continue;
                string pageSurveyId = erSurvey.Id.ToString();
                if (SurveyID.Equals(pageSurveyId))
                {
                    // Because SurveyID already equals this id, an all-zero survey id produces no
                    // pages.
                    if (erSurvey.Id != Guid.Empty)
                    {
                        MyPage p = new MyPage(page.GetAttributeValue<Guid>("ccs_pageid").ToString(), pageSurveyId);
                        pages.Add(p);
                    }
                }
            }
            // ArrayList.Contains compares with Equals, so later levels match only when the stored
            // ids equal the Guid strings built from the child records' references.
            ArrayList pageIds = new ArrayList();
            foreach (MyPage page in pages)
            {
                sb.Append(page.SID_PID());
                pageIds.Add(page.PageID);
            }
            // Counts only the pages kept for this survey, not every page retrieved.
            extraReport.AppendLine(string.Format("Pages pushed: {0} ", pageIds.Count));

            #endregion Pages





            #region Sections

            QueryExpression sectionQuery = new QueryExpression()
            {
                EntityName = "ccs_section",
                ColumnSet = new ColumnSet(new string[] { "ccs_sectionid", "ccs_page", "ccs_name", "createon" })
            };
            OrderExpression sectionOrderExpression = new OrderExpression("createon", OrderType.Ascending);
            sectionQuery.Orders.Add(sectionOrderExpression);
            EntityCollection collectionSection = _service.RetrieveMultiple(sectionQuery);

            foreach (var section in collectionSection.Entities)
            {
                EntityReference erPage = section.GetAttributeValue<EntityReference>("ccs_page");
                if (erPage == null) continue;
                string PageId = erPage.Id.ToString();
                if (erPage.Id != Guid.Empty)
                {
                    // A section is kept only when its parent page was kept, which drops sections
                    // that belong to other surveys.
                    if (pageIds.Contains(PageId))
                    {
                        MySection s = new MySection(section.GetAttributeValue<Guid>("ccs_sectionid").ToString(), PageId);
                        sections.Add(s);
                    }
                }
            }
            ArrayList sectionIds = new ArrayList();
            foreach (MySection section in sections)
            {
                sb.Append(section.SID_PID());
                int count = sectionIds.Add(section.SectionID);
            }
            extraReport.AppendLine(string.Format("Sections pushed: {0} ", sectionIds.Count));

            #endregion Sections






            #region Questions

            QueryExpression questionQuery = new QueryExpression()
            {
                EntityName = "ccs_question",
                ColumnSet = new ColumnSet(new string[] { "ccs_questionid", "ccs_section", "ccs_name", "createon" })
            };
            OrderExpression questionOrderExpression = new OrderExpression("createon", OrderType.Ascending);
            questionQuery.Orders.Add(questionOrderExpression);
            EntityCollection collectionQuestion = RetrieveAllPages(_service, questionQuery);

            foreach (var question in collectionQuestion.Entities)
            {
                EntityReference erSection = question.GetAttributeValue<EntityReference>("ccs_section");
                if (erSection == null) continue;
                string SectionId = erSection.Id.ToString();
                if (erSection.Id != Guid.Empty)
                {
                    // A question is kept only when its section was kept in the previous step, so
                    // it inherits the survey filter.
                    if (sectionIds.Contains(SectionId))
                    {
                        MyQuestion q = new MyQuestion(question.GetAttributeValue<Guid>("ccs_questionid").ToString(), SectionId);
                        questions.Add(q);
                    }
                }
            }
            ArrayList questionIds = new ArrayList();
            foreach (MyQuestion question in questions)
            {
                sb.Append(question.SID_PID());
                int count = questionIds.Add(question.QuestionID);
            }
            extraReport.AppendLine(string.Format("Questions pushed: {0} ", questionIds.Count));

            #endregion Questions




            #region Answers

            QueryExpression answerQuery = new QueryExpression()
            {
                EntityName = "ccs_answer",
                ColumnSet = new ColumnSet(new string[] { "ccs_answerid", "ccs_question", "createon" })
            };
            OrderExpression answerOrderExpression = new OrderExpression("createon", OrderType.Ascending);
            answerQuery.Orders.Add(answerOrderExpression);
            // Pages manually through the answers: each loop raises PageNumber, passes the last
            // cookie, appends the next batch to the first collection and copies MoreRecords and
            // PagingCookie over, so the loop ends when the server reports no more. With 12000
            // answers and the default page size of 5000, this makes the first call plus two loop
            // passes.
            answerQuery.PageInfo = new PagingInfo() { PageNumber = 1 };
            EntityCollection collectionAnswer = _service.RetrieveMultiple(answerQuery);
            while (collectionAnswer.MoreRecords)
            {
                answerQuery.PageInfo.PageNumber++;
                answerQuery.PageInfo.PagingCookie = collectionAnswer.PagingCookie;
                EntityCollection nextAnswers = _service.RetrieveMultiple(answerQuery);
                collectionAnswer.Entities.AddRange(nextAnswers.Entities);
                collectionAnswer.MoreRecords = nextAnswers.MoreRecords;
                collectionAnswer.PagingCookie = nextAnswers.PagingCookie;
            }

            foreach (var answer in collectionAnswer.Entities)
            {
                EntityReference erQ = answer.GetAttributeValue<EntityReference>("ccs_question");
                if (erQ == null) continue;
                string questionId = erQ.Id.ToString();
                if (erQ.Id != Guid.Empty)
                {
                    // An answer is kept only when its question was kept, so answers from other
                    // surveys are dropped.
                    if (questionIds.Contains(questionId))
                    {
                        MyAnswer myanswer = new MyAnswer(answer.GetAttributeValue<Guid>("ccs_answerid").ToString(), questionId);
                        answers.Add(myanswer);
                    }
                }
            }
            foreach (MyAnswer answer in answers)
            {
                sb.Append(answer.SID_PID());
            }
            extraReport.AppendLine(string.Format("Answers pushed: {0} ", answers.Count));

            #endregion Answers



            #region Actions


            QueryExpression actionQuery = new QueryExpression()
            {
                EntityName = "ccs_actionexpression",
                ColumnSet = new ColumnSet(new string[] { "ccs_actionexpressionid", "ccs_page", "ccs_section", "ccs_question", "createon" })
            };
            OrderExpression actionOrderExpression = new OrderExpression("createon", OrderType.Ascending);
            actionQuery.Orders.Add(actionOrderExpression);
            EntityCollection collectionActions = _service.RetrieveMultiple(actionQuery);

            // A question reference takes precedence. When an action has only a page or section
            // reference, doAction is set while questionId stays empty, and that empty string is
            // what the question-id check below tests.
            foreach (var action in collectionActions.Entities)
            {
                var questionId = string.Empty;
                var doAction = false;
                if (action.Contains("ccs_question") && action.GetAttributeValue<EntityReference>("ccs_question") != null)
                {
                    questionId = ((EntityReference)action["ccs_question"]).Id.ToString();
                    doAction = true;
                }
                else if (action.Contains("ccs_page") && action.GetAttributeValue<EntityReference>("ccs_page") != null)
                {
                    doAction = true;
                }
                else if (action.Contains("ccs_section") && action.GetAttributeValue<EntityReference>("ccs_section") != null)
                {
                    doAction = true;
                }

                if (doAction)
                {
                    // Only actions whose questionId appears among the kept questions are added.
                    if (questionIds.Contains(questionId))
                    {
                        MyActionExpression myAction = new MyActionExpression(action.GetAttributeValue<Guid>("ccs_actionexpressionid").ToString(), questionId);
                        actions.Add(myAction);
                    }
                }
            }
            foreach (MyActionExpression action in actions)
            {
                sb.Append(action.SID_PID());
            }
            extraReport.AppendLine(string.Format("Actions pushed: {0} ", actions.Count));

            #endregion Actions


            // The per-level counts go only to the trace; the caller receives just the concatenated
            // string.
            tracer.Trace(extraReport.ToString(), new object[0]);

            return sb.ToString();
        }

        #endregion Static Functions
    }
}
