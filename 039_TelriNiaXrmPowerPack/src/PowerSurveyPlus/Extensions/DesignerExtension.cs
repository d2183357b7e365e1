/*
 * Serves a survey designer's requests against the organization service. It loads a survey's pages,
 * sections, questions, answers, action expressions and reusable templates, saves or updates single
 * items, copies a template with everything beneath it, deletes records and renumbers display
 * order. Execute splits the request string into an operation, an object type and a JSON body,
 * resets the result lists, then dispatches to the helpers. The helpers share instance fields
 * rather than returning results: success, errorMessage and itemId are overwritten by each step, so
 * the last write is what Execute's closing ToJSONString call sees. A parent must be saved before
 * its children, because children and expressions link to itemId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using Microsoft.Xrm.Sdk.Messages;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    /// <summary>
    /// Holds the outcome of one Execute call in private fields and exposes them through DataMember
    /// properties whose setters discard any assigned value, so the values change only through the
    /// methods below. Every helper writes into these same fields, which makes the instance's state
    /// the running result of the last request it handled.
    /// </summary>
    [DataContract]
    public class DesignerExtension : DrariVan
    {

        /// <summary>
        /// Result lists for the current request. Execute replaces all five with new empty lists
        /// before dispatching, so a getAll against a survey with no pages answers with empty lists
        /// rather than null.
        /// </summary>
        List<Page> pages;
        List<Section> sections;
        List<Question> questions;
        List<Answer> answers;
        List<ActionExpression> actionExpressions;
        /// <summary>
        /// Id of the record the last step touched: a created or updated page, section or question,
        /// or a deleted record. Execute sets it to Guid.Empty at the start. SaveQuestion and
        /// SaveExpressions read it as the parent id for answers and expressions, so it must hold
        /// the saved item before they run.
        /// </summary>
        Guid itemId;
        /// <summary>
        /// Not reset by Execute. ReorderViewItems sets it to the request index of a faulted update,
        /// and the page, section and question entity builders copy it into DisplayOrder for some
        /// operations. With no faulted reorder on this instance it keeps its default of 0.
        /// </summary>
        int newItemSeq;      
        /// <summary>
        /// Assigned only in the getAll branch; other operations leave it as it was.
        /// </summary>
        Templates templates;
        /// <summary>
        /// Not reset at the start of Execute, so an operation that never writes it, such as an
        /// update whose object type matches no case, keeps the value from an earlier call on the
        /// same instance.
        /// </summary>
        bool success = false;
        /// <summary>
        /// Carries progress and success text as well as errors, for example "Page created" or the
        /// copy counts. Execute first sets it to "&lt;operation&gt;/&lt;object type&gt;", which
        /// stays when nothing later overwrites it.
        /// </summary>
        string errorMessage = "";
        [DataMember]

        public bool Success
        {
         get { return success; }
         set { }
        }
        [DataMember]

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { }
        }

        [DataMember]
        public List<Page> Pages
        {
            get
            {
                return pages;
            }
            set { }
        }
        [DataMember]

        public List<Section> Sections
        {
            get
            {
                return sections;
            }
            set { }
        }
        [DataMember]

        public List<Question> Questions
        {
            get
            {
            return questions;
            }
            set { }
        }
        [DataMember]

        public List<Answer> Answers
        {
            get
            {
                return answers;
            }
            set { }
        }

            [DataMember]

        public List<ActionExpression> ActionExpressions
        {
            get
            {
                return actionExpressions;
            }
            set { }
        }
        /// <summary>
        /// Holds the created, updated or deleted record's id after create, delete2 and delete; it
        /// is Guid.Empty after getAll, after update copies and after a failed create.
        /// </summary>
        [DataMember]

        public Guid ItemId
        {
            get
            {
                return itemId;
            }
            set { }
        }

                        /// <summary>
                        /// Exposes the faulted reorder index kept in newItemSeq; 0 when no reorder
                        /// update has failed on this instance.
                        /// </summary>
                        [DataMember]


        public int NewItemSeq
        {
            get
            {
                return newItemSeq;
            }
            set { }
        }
        /// <summary>
        /// Null unless a getAll has run on this instance.
        /// </summary>
        [DataMember]


        public Templates Templates
        {
            get
            {
                return templates;
            }
            set { }
        }


        /// <summary>
        /// Parses strParams of the form "&lt;operation&gt;/&lt;object type&gt;/%%set
        /// clause&lt;json&gt;" and runs one operation. Example: "create/pps_section/%%set
        /// clause{...}" gives operation "create", object text "pps_section" and json "{...}". Any
        /// exception raised in the dispatch is caught at the end and turned into success false plus
        /// its message, and the method returns ToJSONString() instead of throwing.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Sets the protocol through the static ServicePointManager, so it applies to the whole
            // process and not only to this call, before any service request is made.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                //%%PARAMETERS = PowerSurveyDesigner%/%%Object type%/%%set clause
                // Set operation and params first
                string strOperation = strParams.Substring(0, strParams.IndexOf("/"));
                // Takes the text between the first "/" and the "/%%set clause" marker. If either
                // is missing, IndexOf returns -1 and Substring throws ArgumentOutOfRangeException,
                // which ends in the general catch with success false.
                string strEntity = strParams.Substring(strParams.IndexOf("/") + 1, strParams.IndexOf("/%%set clause") - (strParams.IndexOf("/") + 1));
                // GetObjectType reduces the text to one of three known names or "not found". For
                // getAll the text is a survey id, so it becomes "not found" and is not used.
                strEntity = GetObjectType(strEntity);

                // The JSON payload follows the "/%%set clause" marker.
                string json = strParams.Substring(strParams.IndexOf("/%%set clause") + "/%%set clause".Length);
                // Default reply text. It survives only when no later step writes errorMessage, for
                // example an update whose template id finds no page.
                errorMessage = strOperation + "/" + strEntity;
                itemId = Guid.Empty;
                questions = new List<Question>();
                sections = new List<Section>();
                pages = new List<Page>();
                answers = new List<Answer>();
                actionExpressions = new List<ActionExpression>();


                // Operation names are matched exactly and case-sensitively; anything unknown falls
                // to default with success false.
                switch (strOperation)
                {
                    case "getAll":
                        // The survey id stands where the object type does: "getAll/<survey id>/%%set clause".
                        Guid surveyId = new Guid(strParams.Substring(7, 36));
                        templates = new Templates();

                        // Each template kind is fetched in its own try block, so a failure in one
                        // kind leaves the other kinds and the survey load below unaffected; only
                        // errorMessage keeps the last template error.
                        try
                        {
                            string pagetemplatefetch = string.Format(FetchResource.PageTemplates);
                            DataCollection<Entity> pels = svc.RetrieveMultiple((new FetchExpression(pagetemplatefetch))).Entities;
                            // The template list is created only when records exist; with none,
                            // templates.PageTemplates is not assigned here. The section and
                            // question templates follow the same rule.
                            if (pels.Count > 0)
                            {
                                templates.PageTemplates = new List<Page>();

                                foreach (Entity el in pels)
                                {
                                    try
                                    {
                                        Page page = DeserializePage(el, surveyId);
                                        templates.PageTemplates.Add(page);
                                        // Written per template, but the getAll branch ends by
                                        // setting success to true, so template failures show only
                                        // through errorMessage.
                                        success = true;
                                    }
                                    catch (Exception error)
                                    {
                                        errorMessage = "exception retrieving page templates " + error.Message;
                                        success = false;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Exception processing Page templates: " + ex.Message;
                        }

                        try
                        {
                            string sectiontemplatefetch = string.Format(FetchResource.SectionTemplates);
                            DataCollection<Entity> seels = svc.RetrieveMultiple((new FetchExpression(sectiontemplatefetch))).Entities;
                            if (seels.Count > 0)
                            {
                                templates.SectionTemplates = new List<Section>();

                                foreach (Entity el in seels)
                                {
                                    try
                                    {
                                        Section section = DeserializeSection(el);
                                        templates.SectionTemplates.Add(section);
                                        success = true;
                                    }
                                    catch (Exception error)
                                    {
                                        errorMessage = "exception retrieving page templates " + error.Message;
                                        success = false;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Exception processing Section templates: " + ex.Message;
                        }
                        try
                        {
                            string questiontemplatefetch = string.Format(FetchResource.QuestionTemplates);
                            DataCollection<Entity> qels = svc.RetrieveMultiple((new FetchExpression(questiontemplatefetch))).Entities;
                            if (qels.Count > 0)
                            {
                                templates.QuestionTemplates = new List<Question>();

                                foreach (Entity el in qels)
                                {
                                    try
                                    {
                                        Question question = DeserializeQuestion(el);
                                        templates.QuestionTemplates.Add(question);
                                        success = true;
                                    }
                                    catch (Exception error)
                                    {
                                        errorMessage = "exception retrieving page templates " + error.Message;
                                        success = false;
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Exception processing Questioin templates: " + ex.Message;
                        }

                        // Unlike the template fetches, the survey's own records are read without a
                        // local try. Any retrieve or conversion failure here goes to the outer
                        // catch and fails the whole getAll.
                        string fetch = Page.GetAllPagesFetchString(surveyId);
                        DataCollection<Entity> pagesel = svc.RetrieveMultiple((new FetchExpression(fetch))).Entities;
                        // Sections, questions, answers and expressions are fetched only when the
                        // survey has at least one page; otherwise their lists stay the empty ones
                        // Execute created.
                        if (pagesel.Count > 0)
                        {
                            pages = new List<Page>();
                            foreach (Entity element in pagesel)
                            {
                                Page page = DeserializePage(element, surveyId);
                                pages.Add(page);
                            }

                            // Sections are fetched by the survey id rather than per page, so the
                            // lists come back flat and are tied together only through the Page,
                            // Section and Question ids on each item.
                            string sectionfetch = Section.GetAllSectiosnFetchString(surveyId);
                            DataCollection<Entity> sectionsel = svc.RetrieveMultiple((new FetchExpression(sectionfetch))).Entities;
                            if (sectionsel.Count > 0)
                            {
                                sections = new List<Section>();
                                foreach (Entity element in sectionsel)
                                {
                                    Section section = DeserializeSection(element);
                                    sections.Add(section);
                                }
                            }
                            string questionfetch = Question.GetAllQuestionsFetchString(surveyId);
                            DataCollection<Entity> questionsel = svc.RetrieveMultiple((new FetchExpression(questionfetch))).Entities;
                            if (questionsel.Count > 0)
                            {
                                questions = new List<Question>();
                                foreach (Entity element in questionsel)
                                {
                                    Question question = DeserializeQuestion(element);
                                    questions.Add(question);
                                }
                            }
                            string answerfetch = Answer.GetAllAnswersFetchString(surveyId);
                            DataCollection<Entity> answersel = svc.RetrieveMultiple((new FetchExpression(answerfetch))).Entities;
                            if (answersel.Count > 0)
                            {
                                answers = new List<Answer>();
                                foreach (Entity element in answersel)
                                {
                                    Answer answer = DeserializeAnswer(element);
                                    answers.Add(answer);
                                }
                            }

                            //GET ACTION EXPRESSIONS
                            string actionfetch = Models.ActionExpression.GetAllQuestionExpressionsFetchString(surveyId);
                            // Reset here because DeserializeExpressions appends to this field. The
                            // three fetches below then collect question, section and page
                            // expressions into one list, in that order.
                            actionExpressions = new List<Models.ActionExpression>();
                            DataCollection<Entity> actionels = svc.RetrieveMultiple((new FetchExpression(actionfetch))).Entities;
                            if (actionels.Count > 0)
                            {
                                actionExpressions = DeserializeExpressions(actionExpressions, actionels);
                            }

                            //GET SECTION ACTION EXPRESSIONS
                            actionfetch = Models.ActionExpression.GetAllSectionExpressionsFetchString(surveyId);
                            actionels = svc.RetrieveMultiple((new FetchExpression(actionfetch))).Entities;
                            if (actionels.Count > 0)
                            {
                                actionExpressions = DeserializeExpressions(actionExpressions, actionels);
                            }

                            //GET PAGE ACTION EXPRESSIONS
                            actionfetch = Models.ActionExpression.GetAllPageExpressionsFetchString(surveyId);
                            actionels = svc.RetrieveMultiple((new FetchExpression(actionfetch))).Entities;
                            if (actionels.Count > 0)
                            {
                                actionExpressions = DeserializeExpressions(actionExpressions, actionels);
                            }
                        }
                        // Reached even when the survey has no pages, so an empty survey is a
                        // successful load.
                        success = true;
                        break;
                    case "update":
                        // Copies a template (page, section or question) with everything below it
                        int[] counts = new int[4];
                        // The object type picks the template level. The copy keeps "update" as the
                        // operation, so the entity builders take their update path and give
                        // newItemSeq as DisplayOrder only to an item whose type matches the object
                        // type. Children copied under a page or section keep their source display
                        // order.
                        switch (strEntity)
                        {
                            case "powersurvey_page":
                                CopyPageTemplate(svc, json, strOperation, strEntity, counts);
                                break;
                            case "pps_section":
                                // Exceptions from a section copy are discarded here, so success
                                // and errorMessage keep whatever the copy last wrote. Page and
                                // question copy exceptions instead reach the outer catch.
                                try
                                {
                                    CopySectionTemplate(svc, json, strOperation, strEntity, counts);
                                }
                                catch
                                {
                                }
                                break;
                            case "pps_dt":
                                CopyQuestionTemplate(svc, json, strOperation, strEntity, counts);
                                break;
                            default:
                                break;
                        }
                        break;
                    // "delete2" goes through the same save methods as "create". Any operation
                    // other than "create" takes their update path, and the entity builders first
                    // delete the listed action expressions and set the record's id for that
                    // update.
                    case "create":
                    case "delete2":
                        switch (strEntity)
                        {
                            case "powersurvey_page":
                                SavePage(svc, json, strOperation, strEntity);
                                break;
                            case "pps_section":
                                SaveSection(svc, json, strOperation, strEntity);
                                break;
                            case "pps_dt":
                                SaveQuestion(svc, json, strOperation, strEntity);
                                break;
                            default:
                                break;
                        }
                        break;
                    case "reorder":
                        // Starts from an empty request so that a body which fails to read still
                        // reaches the lines below. errorMessage then explains the failure, though
                        // later steps may overwrite it.
                        ReorderRequest reorderRequest = new ReorderRequest();
                        try
                        {
                            reorderRequest = Deserialize<ReorderRequest>(json);
                        }
                        catch
                        {
                            errorMessage = "Could not read reorder request for " + strOperation;
                        }
                        if (reorderRequest.DeleteActions != null && reorderRequest.DeleteActions.Count > 0)
                        {
                            // Listed action expressions are deleted before renumbering; the
                            // reorder result then replaces this success value.
                            success = BatchDeleteEntity(svc, reorderRequest.DeleteActions, ref errorMessage, strOperation);
                        }
                        // The body names the type in short form ("page", "section", "question",
                        // "answers", "expression"). SetEntity maps it to the table name, and an
                        // unknown name becomes an empty string.
                        reorderRequest.EntityName = SetEntity(reorderRequest.EntityName);
                        success = ReorderViewItems(svc, reorderRequest, ref errorMessage);
                        break;
                    case "delete":
                        // Not wrapped locally, so an unreadable body goes to the outer catch.
                        // Expression deletions run first, then the record itself, and itemId
                        // becomes the deleted record's id when that delete succeeds.
                        DeletionRequest deletionRequest = Deserialize<DeletionRequest>(json);
                        if (deletionRequest.DeleteActions != null && deletionRequest.DeleteActions.Count > 0)
                        {
                            success = BatchDeleteEntity(svc, deletionRequest.DeleteActions, ref errorMessage, strOperation);
                        }
                        deletionRequest.EntityName = SetEntity(deletionRequest.EntityName);
                        itemId = DeleteEntity(deletionRequest, ref success, ref errorMessage, svc);
                        break;
                    default:
                        success = false;
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex) 
            {
                errorMessage = ex.Message;
                success = false;

                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                errorMessage = errorMessage + Environment.NewLine + ex.Detail.Message;

                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                success = false;
            }
            return ToJSONString();

        } 

        /// <summary>
        /// Copies one template page into the survey given by request.ParentId, then every section
        /// under the source page, each with its questions and answers. When no source page is found
        /// it returns without writing success or errorMessage. The first section that fails to
        /// create stops the section loop; sections created before it stay.
        /// </summary>
        private void CopyPageTemplate(IOrganizationService svc, string json, string opr, string entity, int[] counts)
        {
            TemplateRequest request = Deserialize<TemplateRequest>(json);
            string pagefetch = Page.GetPageFetchString(request.Id);
            DataCollection<Entity> pagesel = svc.RetrieveMultiple(new FetchExpression(pagefetch)).Entities;
            if (pagesel.Count == 0)
            {
                return;
            }
            // Counted before the create, so the progress text counts attempts, including one that
            // then fails.
            counts[0]++;
            Entity source = pagesel[0];
            Guid sourcePageId = source.Id;
            // Cleared on the retrieved record before conversion, so the copy is saved as an
            // ordinary page rather than as another template.
            source["powersurvey_template"] = false;
            // The survey argument becomes the page's Survey, so the copy links to the target
            // survey and not to the template's.
            Page page = DeserializePage(source, request.ParentId);
            // Passing the request's Ids makes GetPageEntity renumber those pages before it builds
            // the entity.
            page.Ids = request.Ids;
            // For "update" the builder sets no primary id, so Create assigns a new one and the
            // template record itself is not changed.
            Entity ent = GetPageEntity(svc, ref errorMessage, page, opr, entity);
            Guid newPageId = Guid.Empty;
            try
            {
                newPageId = svc.Create(ent);
                success = true;
                errorMessage = CopyProgress("Page copied.", counts);
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = "Exception creating page from template: " + ex.Message;
                return;
            }
            page.Id = newPageId;
            pages.Add(page);

            // Sections are read using the template page's id, saved before page.Id was replaced,
            // and each one is pointed at the new page.
            string sectionfetch = Section.GetSectionsForPageFetchString(sourcePageId);
            DataCollection<Entity> sectionsel = svc.RetrieveMultiple(new FetchExpression(sectionfetch)).Entities;
            foreach (Entity element in sectionsel)
            {
                counts[1]++;
                Section section = DeserializeSection(element);
                section.Page = newPageId;
                if (!CopySection(svc, section, element.Id, opr, entity, counts))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the section with request.Id under the page request.ParentId, renumbering
        /// request.Ids first, and goes on into its questions and answers through CopySection. With
        /// no matching section nothing is written.
        /// </summary>
        private void CopySectionTemplate(IOrganizationService svc, string json, string opr, string entity, int[] counts)
        {
            TemplateRequest request = Deserialize<TemplateRequest>(json);
            string sectionfetch = Section.GetSectionFetchString(request.Id);
            DataCollection<Entity> sectionsel = svc.RetrieveMultiple(new FetchExpression(sectionfetch)).Entities;
            foreach (Entity element in sectionsel)
            {
                counts[1]++;
                Section section = DeserializeSection(element);
                section.Page = request.ParentId;
                section.Ids = request.Ids;
                if (!CopySection(svc, section, element.Id, opr, entity, counts))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Same pattern one level lower: the question with request.Id is copied into section
        /// request.ParentId together with its answers.
        /// </summary>
        private void CopyQuestionTemplate(IOrganizationService svc, string json, string opr, string entity, int[] counts)
        {
            TemplateRequest request = Deserialize<TemplateRequest>(json);
            string questionfetch = Question.GetQuestionFetchString(request.Id);
            DataCollection<Entity> questionsel = svc.RetrieveMultiple(new FetchExpression(questionfetch)).Entities;
            foreach (Entity element in questionsel)
            {
                counts[2]++;
                Question question = DeserializeQuestion(element);
                question.Section = request.ParentId;
                question.Ids = request.Ids;
                if (!CopyQuestion(svc, question, element.Id, opr, entity, counts))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Creates a copy of one section and then of each question under the source section.
        /// Returns false only when the section's own create fails. A failing question ends the
        /// question loop but still returns true, so a page copy goes on to its next section.
        /// </summary>
        private bool CopySection(IOrganizationService svc, Section section, Guid sourceSectionId, string opr, string entity, int[] counts)
        {
            section.Template = false;
            // Replaces the source id in the model. GetSectionEntity writes the id attribute only
            // for "delete2", so this Guid is not sent, and the id returned by Create replaces it
            // below.
            section.Id = Guid.NewGuid();
            Entity ent = GetSectionEntity(svc, ref errorMessage, section, opr, entity);
            Guid newSectionId = Guid.Empty;
            try
            {
                newSectionId = svc.Create(ent);
                success = true;
                errorMessage = CopyProgress("Section copied.", counts);
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = "Exception creating section: " + ex.Message;
                return false;
            }
            section.Id = newSectionId;
            // Added to the result lists so that after the copy they hold each created record with
            // its new id.
            sections.Add(section);

            string questionfetch = Question.GetQuestionsForSectionFetchString(sourceSectionId);
            DataCollection<Entity> questionsel = svc.RetrieveMultiple(new FetchExpression(questionfetch)).Entities;
            foreach (Entity element in questionsel)
            {
                counts[2]++;
                Question question = DeserializeQuestion(element);
                question.Section = newSectionId;
                if (!CopyQuestion(svc, question, element.Id, opr, entity, counts))
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears TagName and the template flag on the copy, creates it, then copies the source
        /// question's answers to it. Answer failures do not change the true return value.
        /// </summary>
        private bool CopyQuestion(IOrganizationService svc, Question question, Guid sourceQuestionId, string opr, string entity, int[] counts)
        {
            question.Id = Guid.NewGuid();
            question.TagName = null;
            question.Template = false;
            Entity ent = GetQuestionEntity(svc, ref errorMessage, question, opr, entity);
            Guid newQuestionId = Guid.Empty;
            try
            {
                newQuestionId = svc.Create(ent);
                success = true;
                errorMessage = CopyProgress("Question copied.", counts);
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = "Exception creating question from template: " + ex.Message;
                return false;
            }
            question.Id = newQuestionId;
            questions.Add(question);
            CopyAnswers(svc, sourceQuestionId, newQuestionId, counts);
            return true;
        }

        /// <summary>
        /// Each answer is given a fresh id and pointed at the new question. The first failed create
        /// stops the loop, so later answers are not copied, and the failure stays in errorMessage
        /// unless a later step overwrites it.
        /// </summary>
        private void CopyAnswers(IOrganizationService svc, Guid sourceQuestionId, Guid newQuestionId, int[] counts)
        {
            string answerfetch = Answer.GetAnswersForQuestionFetchString(sourceQuestionId);
            DataCollection<Entity> answersel = svc.RetrieveMultiple(new FetchExpression(answerfetch)).Entities;
            foreach (Entity element in answersel)
            {
                counts[3]++;
                Answer answer = DeserializeAnswer(element);
                answer.Id = Guid.NewGuid();
                answer.Question = newQuestionId;
                Entity ent = GetAnswerEntity(svc, answer, newQuestionId);
                Guid newAnswerId = Guid.Empty;
                try
                {
                    newAnswerId = svc.Create(ent);
                    success = true;
                    errorMessage = CopyProgress("Answer copied.", counts);
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = "Exception creating answer from template: " + ex.Message;
                    break;
                }
                answer.Id = newAnswerId;
                answers.Add(answer);
            }
        }

        /// <summary>
        /// Example: with counts {1, 2, 5, 12} and step "Section copied." the result is "Section
        /// copied. Pages: 1 Sections: 2 Questions: 5 Answers: 12".
        /// </summary>
        private static string CopyProgress(string step, int[] counts)
        {
            return step + " Pages: " + counts[0].ToString() + " Sections: " + counts[1].ToString() + " Questions: " + counts[2].ToString() + " Answers: " + counts[3].ToString();
        }

        /// <summary>
        /// Creates the page when opr is "create" and updates it otherwise, that is for "delete2".
        /// Expressions are saved after the page so that SaveExpressions can link them to itemId; if
        /// the create fails, itemId stays Guid.Empty from Execute's reset.
        /// </summary>
        private void SavePage(IOrganizationService svc, string json, string opr, string entity)
        {
            Page page = Deserialize<Page>(json);
            // Built before the save, so any reorder and, for "delete2", any expression deletions
            // inside GetPageEntity run even when the save then fails.
            Entity ent = GetPageEntity(svc, ref errorMessage, page, opr, entity);
            if (opr == "create")
            {
                try
                {
                    itemId = svc.Create(ent);
                    success = true;
                    errorMessage = "Page created";
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = "Exception creating page: " + ex.Message;
                }
            }
            else
            {
                try
                {
                    svc.Update(ent);
                    success = true;
                    itemId = page.Id;
                    errorMessage = "Page updated";
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    success = false;
                    errorMessage = "Exception updating page: " + ex.Message;
                    if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                    {
                        errorMessage = errorMessage + Environment.NewLine + ex.Detail.Message;
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = "Exception updating page: " + ex.Message;
                }
            }
            if (page.ActionExpressions != null && page.ActionExpressions.Count > 0)
            {
                actionExpressions = SaveExpressions(page.ActionExpressions, svc, ref success, ref errorMessage, entity);
            }
        }

        /// <summary>
        /// Same flow as SavePage for sections. A successful create or update sets no message of its
        /// own, so errorMessage keeps what earlier steps wrote; a failure resets itemId to
        /// Guid.Empty.
        /// </summary>
        private void SaveSection(IOrganizationService svc, string json, string opr, string entity)
        {
            Section section = Deserialize<Section>(json);
            Entity ent = GetSectionEntity(svc, ref errorMessage, section, opr, entity);
            if (opr == "create")
            {
                try
                {
                    itemId = svc.Create(ent);
                    success = true;
                }
                catch (Exception ex)
                {
                    success = false;
                    itemId = Guid.Empty;
                    errorMessage = "Exception creating section: " + ex.Message;
                }
            }
            else
            {
                try
                {
                    svc.Update(ent);
                    itemId = section.Id;
                    success = true;
                }
                catch (Exception ex)
                {
                    success = false;
                    itemId = Guid.Empty;
                    errorMessage = "Exception updating section: " + ex.Message;
                }
            }
            if (section.ActionExpressions != null && section.ActionExpressions.Count > 0)
            {
                actionExpressions = SaveExpressions(section.ActionExpressions, svc, ref success, ref errorMessage, entity);
            }
        }

        /// <summary>
        /// Saves the question, then its answers, then deletes the answers listed in DeleteAnswers,
        /// then saves its expressions. Answers and expressions link to itemId, so they depend on
        /// the question being saved first.
        /// </summary>
        private void SaveQuestion(IOrganizationService svc, string json, string opr, string entity)
        {
            Question question = Deserialize<Question>(json);
            Entity ent = GetQuestionEntity(svc, ref errorMessage, question, opr, entity);
            if (opr == "create")
            {
                try
                {
                    itemId = svc.Create(ent);
                    success = true;
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMessage = "Exception creating question: " + ex.Message;
                }
            }
            else
            {
                try
                {
                    svc.Update(ent);
                    success = true;
                    itemId = question.Id;
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    errorMessage = ex.Message;
                    success = false;
                    if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                    {
                        errorMessage = errorMessage + Environment.NewLine + ex.Detail.Message;
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = "Exception updating question: " + ex.Message;
                    success = false;
                }
            }
            if (question.Answers != null && question.Answers.Count > 0)
            {
                try
                {
                    Answer[] toSave = question.Answers.ToArray();
                    // The answers list is replaced by this question's answers that saved. One that
                    // fails is left out while the loop goes on, and success ends as the result of
                    // the last answer.
                    answers = new List<Answer>();
                    foreach (Answer answer in toSave)
                    {
                        Entity answerEnt = GetAnswerEntity(svc, answer, itemId);
                        // An empty id marks a new answer; any other id is written into
                        // pps_answerid so that Update targets that record.
                        if (answer.Id == Guid.Empty)
                        {
                            // Create
                            try
                            {
                                answer.Id = svc.Create(answerEnt);
                                answers.Add(answer);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                errorMessage = "Exception creating answer: " + ex.Message;
                            }
                        }
                        else
                        {
                            // Update
                            try
                            {
                                answerEnt["pps_answerid"] = answer.Id;
                                svc.Update(answerEnt);
                                answers.Add(answer);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                errorMessage = "Exception updating answer: " + ex.Message;
                            }
                        }
                    }
                    // Sorts with Answer's default comparer; if that throws, the catch below
                    // records the message.
                    answers.Sort();
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
            }
            if (question.DeleteAnswers != null && question.DeleteAnswers.Count > 0)
            {
                // Deletions run after saves, so errorMessage and success end up reflecting the
                // last delete. DeleteEntity sets itemId to the deleted answer, so the question's id
                // is put back for the reply and the expressions below.
                Guid questionId = itemId;
                List<DeletionRequest> deletions = GetBatchDelete("pps_answer", question.DeleteAnswers);
                foreach (DeletionRequest deletion in deletions)
                {
                    DeleteEntity(deletion, ref success, ref errorMessage, svc);
                }
                itemId = questionId;
            }
            if (question.ActionExpressions != null && question.ActionExpressions.Count > 0)
            {
                actionExpressions = SaveExpressions(question.ActionExpressions, svc, ref success, ref errorMessage, entity);
            }
        }

        /// <summary>
        /// Builds the page record to send and first runs side steps: renumbering the pages in
        /// cur.Ids and, for "delete2", deleting the listed action expressions. Every caller passes
        /// the errorMessage field by reference, while success is written to the field directly, so
        /// both are overwritten by these steps.
        /// </summary>
        private Entity GetPageEntity(IOrganizationService svc, ref string errorMessage, Page cur, string opr, string entity)
        {
            Entity ent = new Entity("powersurvey_page");
            if (cur.Ids != null)
            {
                ReorderRequest rOrder = GetReorderRequest(ent.LogicalName, cur.Ids);
                success = ReorderViewItems(svc, rOrder, ref errorMessage);
            }
            if (opr == "delete2")
            {
                if (cur.DeleteActions != null && cur.DeleteActions.Count > 0)
                {
                    success = BatchDeleteEntity(svc, cur.DeleteActions, ref errorMessage, opr);
                }
                // Only "delete2" sets the primary id, which Update needs to find the record; for
                // "create" and for template copies it stays unset, so Create assigns a new id.
                ent["powersurvey_pageid"] = cur.Id;
            }

            else if (opr == "update" && entity == "powersurvey_page")
            {
                // Unlike sections and questions, a created page keeps the DisplayOrder from its
                // JSON; only a page template copy takes newItemSeq.
                cur.DisplayOrder = newItemSeq;
            }
            ent["powersurvey_name"] = cur.Name;
            ent["powersurvey_header"] = cur.Header;
            ent["powersurvey_action"] = cur.Action;
            ent["powersurvey_footer"] = cur.Footer;
            ent["powersurvey_visible"] = cur.Visible;
            ent["powersurvey_subtitle"] = cur.Subtitle;
            ent["powersurvey_paragraph"] = cur.Paragraph;
            ent["powersurvey_subheader"] = cur.Subheader;
            ent["powersurvey_footer"] = cur.Footer;
            ent["powersurvey_template"] = cur.Template;
            ent["powersurvey_displayorder"] = cur.DisplayOrder;
            ent["powersurvey_linktoimage"] = cur.LinkToImage;
            // Lookup to the owning survey. cur.Survey comes from the JSON for saves and from
            // request.ParentId for copies.
            ent["pps_survey"] = new EntityReference() { Id = cur.Survey, LogicalName = "pps_survey" };
            return ent;
        }



        private Entity GetSectionEntity(IOrganizationService svc, ref string errorMessage, Section cur, string opr, string entity)
        {
            Entity ent = new Entity("pps_section");
            if (cur.Ids != null)
            {
                ReorderRequest rOrder = GetReorderRequest(ent.LogicalName, cur.Ids);
                success = ReorderViewItems(svc, rOrder, ref errorMessage);
            }
            if (opr == "delete2")
            {
                if (cur.DeleteActions != null && cur.DeleteActions.Count > 0)
                {
                    success = BatchDeleteEntity(svc, cur.DeleteActions, ref errorMessage, opr);
                }
                ent["pps_sectionid"] = cur.Id;
            }
            else if (opr == "create" || opr == "update" && entity == "pps_section")
            {
                cur.DisplayOrder = newItemSeq;
            }
            ent["powersurvey_name"] = cur.Name;
            ent["powersurvey_header"] = cur.Header;
            ent["powersurvey_action"] = cur.Action;
            ent["powersurvey_footer"] = cur.Footer;
            ent["powersurvey_visible"] = cur.Visible;
            ent["powersurvey_repeatable"] = cur.Repeatable;
            ent["powersurvey_paragraph"] = cur.Paragraph;
            ent["powersurvey_displayorder"] = cur.DisplayOrder;
            ent["powersurvey_template"] = cur.Template;
            ent["powersurvey_linktoimage"] = cur.LinkToImage;
            ent["powersurvey_page"] = new EntityReference() { Id = cur.Page, LogicalName = "powersurvey_page" };
            return ent;
        }


        /// <summary>
        /// Runs the same side steps as the page and section builders, then maps every question
        /// field. The question text fills both powersurvey_surveyquestion and powersurvey_name.
        /// </summary>
        private Entity GetQuestionEntity(IOrganizationService svc, ref string errorMessage, Question cur, string opr, string entity)
        {
           
            Entity ent = new Entity("pps_question");
            if (cur.Ids != null)
            {
                ReorderRequest rOrder = GetReorderRequest(ent.LogicalName, cur.Ids);
                success = ReorderViewItems(svc, rOrder, ref errorMessage);
            }
            if (opr == "delete2")
            {
                if (cur.DeleteActions != null && cur.DeleteActions.Count > 0)
                {
                    success = BatchDeleteEntity(svc, cur.DeleteActions, ref errorMessage, opr);
                }
                ent["pps_questionid"] = cur.Id;
            }
            else if (opr == "create" || opr == "update" && entity == "pps_dt")
            {
                cur.DisplayOrder = newItemSeq;
            }
            ent["powersurvey_surveyquestion"] = cur.SurveyQuestion;
            // The type is sent as an option-set value from cur.getType(), while
            // DeserializeQuestion reads it back as its formatted label.
            ent["powersurvey_questiontype"] = new OptionSetValue(cur.getType());
            ent["powersurvey_name"] = cur.SurveyQuestion;
            ent["powersurvey_tagname"] = cur.TagName;
            ent["powersurvey_visible"] = cur.Visible;
            ent["powersurvey_action"] = cur.Action;
            ent["powersurvey_displayorder"] = cur.DisplayOrder;
            ent["powersurvey_displaychoice"] = cur.DisplayChoice;
            ent["powersurvey_inputtype"] = cur.InputType;
            ent["powersurvey_required"] = cur.Required;
            ent["powersurvey_template"] = cur.Template;
            ent["powersurvey_checkedvalue"] = cur.CheckedValue;
            ent["powersurvey_uncheckedvalue"] = cur.UncheckedValue;
            ent["powersurvey_minvalue"] = cur.MinValue;
            ent["powersurvey_maxvalue"] = cur.MaxValue;
            ent["powersurvey_highdescription"] = cur.HighDescription;
            ent["powersurvey_lowdescription"] = cur.LowDescription;
            ent["powersurvey_numberrequiredcorrect"] = cur.NumberRequiredCorrect;
            ent["powersurvey_includena"] = cur.IncludeNA;
            ent["powersurvey_ratingstyle"] = cur.RatingStyle;
            ent["powersurvey_rating"] = cur.Rating;
            ent["powersurvey_footnote"] = cur.Footnote;
            ent["powersurvey_isscored"] = cur.isScored;
            ent["powersurvey_linktoimage"] = cur.LinkToImage;
            // When a ScoreExpression is present, its numRequired replaces the
            // NumberRequiredCorrect written above. DeserializeQuestion always builds one, so
            // copied questions take their score settings from it.
            if (cur.ScoreExpression != null)
            {
                ent["powersurvey_score"] = cur.ScoreExpression.score;
                ent["powersurvey_scoreoperator"] = cur.ScoreExpression.Operator;
                ent["powersurvey_scorevalue"] = cur.ScoreExpression.value;
                ent["powersurvey_numberrequiredcorrect"] = cur.ScoreExpression.numRequired;
            }
            ent["powersurvey_footnote"] = cur.Footnote;
            ent["pps_section"] = new EntityReference { Id = cur.Section, LogicalName = "pps_section" };
            return ent;
        }

        /// <summary>
        /// Maps an answer to a record linked to question pId; Data fills both powersurvey_name and
        /// powersurvey_data. No primary id is set here, so SaveQuestion adds it for updates and
        /// Create assigns one otherwise.
        /// </summary>
        private Entity GetAnswerEntity(IOrganizationService svc, Answer cur, Guid pId)
        {
          
            Entity ent = new Entity("pps_answer");
            ent["powersurvey_name"] = cur.Data;
            ent["powersurvey_data"] = cur.Data;
            ent["powersurvey_na"] = cur.NA;
            ent["powersurvey_correctanswer"] = cur.CorrectAnswer;
            ent["powersurvey_defaultflag"] = cur.DefaultFlag;
            ent["powersurvey_alignment"] = cur.Alignment;
            ent["powersurvey_display"] = cur.Display;
            ent["powersurvey_displayorder"] = cur.DisplayOrder;
            ent["powersurvey_surveyquestion"] = new EntityReference() { Id = pId, LogicalName = "pps_question" };
            return ent;
        }

        /// <summary>
        /// Converts a retrieved page record into the model. GetAttributeValue returns the type's
        /// default for an absent attribute, so a missing flag reads as false and a missing order as
        /// 0. Survey comes from the argument rather than the record, both timestamps are the
        /// current local time, and Sections starts empty.
        /// </summary>
        private Page DeserializePage(Entity ent, Guid surveyId)
        {
            Page page = new Page()
            {
                Id = ent.GetAttributeValue<Guid>("powersurvey_pageid"),
                Name = ent.GetAttributeValue<string>("powersurvey_name"),
                Action = ent.GetAttributeValue<string>("powersurvey_action"),
                Header = ent.GetAttributeValue<string>("powersurvey_header"),
                Subheader = ent.GetAttributeValue<string>("powersurvey_subheader"),
                Paragraph = ent.GetAttributeValue<string>("powersurvey_paragraph"),
                Footer = ent.GetAttributeValue<string>("powersurvey_footer"),
                Template = ent.GetAttributeValue<bool>("powersurvey_template"),
                Visible = ent.GetAttributeValue<bool>("powersurvey_visible"),
                DisplayOrder = ent.GetAttributeValue<int>("powersurvey_displayorder"),
                LinkToImage = ent.GetAttributeValue<string>("powersurvey_linktoimage"),
                CreatedOn = DateTime.Now,
                ModifiedOn = DateTime.Now,
                Survey = surveyId,
                Sections = new List<Section>()
            };
            return page;
        }

        /// <summary>
        /// The record must carry its powersurvey_page lookup: GetAttributeValue returns null for an
        /// absent reference, and reading its Id then throws NullReferenceException, which fails the
        /// calling operation.
        /// </summary>
        private Section DeserializeSection(Entity ent)
        {
            EntityReference pageRef = ent.GetAttributeValue<EntityReference>("powersurvey_page");
            Section section = new Section()
            {
                Id = ent.GetAttributeValue<Guid>("pps_sectionid"),
                Page = pageRef.Id,
                DisplayOrder = ent.GetAttributeValue<int>("powersurvey_displayorder"),
                Name = ent.GetAttributeValue<string>("powersurvey_name"),
                Header = ent.GetAttributeValue<string>("powersurvey_header"),
                Action = ent.GetAttributeValue<string>("powersurvey_action"),
                Paragraph = ent.GetAttributeValue<string>("powersurvey_paragraph"),
                Footer = ent.GetAttributeValue<string>("powersurvey_footer"),
                Template = ent.GetAttributeValue<bool>("powersurvey_template"),
                Repeatable = ent.GetAttributeValue<bool>("powersurvey_repeatable"),
                Visible = ent.GetAttributeValue<bool>("powersurvey_visible"),
                LinkToImage = ent.GetAttributeValue<string>("powersurvey_linktoimage"),
                Questions = new List<Question>()
            };
            return section;
        }

        /// <summary>
        /// Requires the pps_section lookup and a formatted value for powersurvey_questiontype,
        /// because the FormattedValues indexer throws when the key is absent. powersurvey_score is
        /// read both into Score and into the ScoreExpression built below.
        /// </summary>
        private Question DeserializeQuestion(Entity ent)
        {
            EntityReference sectionRef = ent.GetAttributeValue<EntityReference>("pps_section");
            Question question = new Question()
            {
                Id = ent.GetAttributeValue<Guid>("pps_questionid"),
                Name = ent.GetAttributeValue<string>("powersurvey_name"),
                Type = ent.FormattedValues["powersurvey_questiontype"],
                Section = sectionRef.Id,
                DisplayOrder = ent.GetAttributeValue<int>("powersurvey_displayorder"),
                SurveyQuestion = ent.GetAttributeValue<string>("powersurvey_surveyquestion"),
                TagName = ent.GetAttributeValue<string>("powersurvey_tagname"),
                Score = ent.GetAttributeValue<int>("powersurvey_score"),
                Template = ent.GetAttributeValue<bool>("powersurvey_template"),
                Required = ent.GetAttributeValue<bool>("powersurvey_required"),
                Visible = ent.GetAttributeValue<bool>("powersurvey_visible"),
                IncludeNA = ent.GetAttributeValue<bool>("powersurvey_includena"),
                Action = ent.GetAttributeValue<string>("powersurvey_action"),
                CheckedValue = ent.GetAttributeValue<string>("powersurvey_checkedvalue"),
                UncheckedValue = ent.GetAttributeValue<string>("powersurvey_uncheckedvalue"),
                MinValue = ent.GetAttributeValue<string>("powersurvey_minvalue"),
                MaxValue = ent.GetAttributeValue<string>("powersurvey_maxvalue"),
                RatingStyle = ent.GetAttributeValue<string>("powersurvey_ratingstyle"),
                HighDescription = ent.GetAttributeValue<string>("powersurvey_highdescription"),
                LowDescription = ent.GetAttributeValue<string>("powersurvey_lowdescription"),
                DisplayChoice = ent.GetAttributeValue<string>("powersurvey_displaychoice"),
                InputType = ent.GetAttributeValue<string>("powersurvey_inputtype"),
                Footnote = ent.GetAttributeValue<string>("powersurvey_footnote"),
                Rating = ent.GetAttributeValue<int>("powersurvey_rating"),
                isScored = ent.GetAttributeValue<bool>("powersurvey_isscored"),
                NumberRequiredCorrect = ent.GetAttributeValue<int>("powersurvey_numberrequiredcorrect"),
                LinkToImage = ent.GetAttributeValue<string>("powersurvey_linktoimage")
            };
            question.ScoreExpression = new ScoreExpression()
            {
                score = ent.GetAttributeValue<int>("powersurvey_score"),
                value = ent.GetAttributeValue<string>("powersurvey_scorevalue"),
                Operator = ent.GetAttributeValue<string>("powersurvey_scoreoperator"),
                numRequired = ent.GetAttributeValue<int>("powersurvey_numberrequiredcorrect")
            };
            return question;
        }

        /// <summary>
        /// Requires the powersurvey_surveyquestion lookup, whose Id becomes the answer's Question;
        /// an absent lookup throws NullReferenceException.
        /// </summary>
        private Answer DeserializeAnswer(Entity ent)
        {
            EntityReference questionRef = ent.GetAttributeValue<EntityReference>("powersurvey_surveyquestion");
            Answer answer = new Answer()
            {
                Id = ent.GetAttributeValue<Guid>("pps_answerid"),
                CorrectAnswer = ent.GetAttributeValue<bool>("powersurvey_correctanswer"),
                DefaultFlag = ent.GetAttributeValue<bool>("powersurvey_defaultflag"),
                Display = ent.GetAttributeValue<string>("powersurvey_display"),
                Alignment = ent.GetAttributeValue<string>("powersurvey_alignment"),
                NA = ent.GetAttributeValue<bool>("powersurvey_na"),
                Data = ent.GetAttributeValue<string>("powersurvey_data"),
                DisplayOrder = ent.GetAttributeValue<int>("powersurvey_displayorder"),
                Question = questionRef.Id
            };
            return answer;
        }

        /// <summary>
        /// Converts expression records into models. An expression is attached to a question, a
        /// section or a page through whichever lookups its record has, and each absent lookup
        /// leaves that id as Guid.Empty. The foreach is the if's only statement, so with no records
        /// the field is returned unchanged.
        /// </summary>
        private List<Models.ActionExpression> DeserializeExpressions(List<Models.ActionExpression> expressions, DataCollection<Entity> ec)
        {
            if (ec.Count > 0)

                foreach (Entity ae in ec)
                {
                    EntityReference pageRef = new EntityReference() { Id = Guid.Empty, LogicalName = "powersurvey_page" };
                    EntityReference sectionRef = new EntityReference() { Id = Guid.Empty, LogicalName = "pps_section" };
                    EntityReference questionRef = new EntityReference() { Id = Guid.Empty, LogicalName = "pps_question" };
                    // Both checks are needed because GetAttributeValue returns null for an absent
                    // lookup, and the Guid.Empty reference set above is wanted in that case.
                    if (ae.Contains("powersurvey_surveyquestion") && ae.GetAttributeValue<EntityReference>("powersurvey_surveyquestion") != null)
                            questionRef = ae.GetAttributeValue<EntityReference>("powersurvey_surveyquestion");
                    if (ae.Contains("powersurvey_page") && ae.GetAttributeValue<EntityReference>("powersurvey_page") != null)
                        pageRef = ae.GetAttributeValue<EntityReference>("powersurvey_page");
                    if (ae.Contains("pps_section") && ae.GetAttributeValue<EntityReference>("pps_section") != null)
                        sectionRef = ae.GetAttributeValue<EntityReference>("pps_section");
                    Models.ActionExpression expr = new Models.ActionExpression()
                    {
                        Id = ae.GetAttributeValue<Guid>("pps_actionexpressionid"),
                        Value = ae.GetAttributeValue<string>("powersurvey_value"),
                        Operator = ae.GetAttributeValue<string>("powersurvey_operator"),
                        ExpOperator = ae.GetAttributeValue<string>("powersurvey_expoperator"),
                        Tag = ae.GetAttributeValue<string>("powersurvey_tag"),
                        RefQuestionType = ae.GetAttributeValue<string>("powersurvey_refquestiontype"),
                        DisplayOrder = ae.GetAttributeValue<int>("powersurvey_displayorder"),
                        Question = questionRef.Id,
                        Section = sectionRef.Id,
                        Page = pageRef.Id
                    };
                    // This adds to the actionExpressions field, not to the parameter expressions, and
                    // returns the field. Callers that pass the field and assign the result back
                    // rely on this to accumulate question, section and page expressions into one
                    // list.
                    actionExpressions.Add(expr);
                }
            return actionExpressions;
        }
        /// <summary>
        /// Creates or updates each expression in list order, links it to itemId according to the
        /// object type, and rebuilds the actionExpressions field from those that saved. Every
        /// caller passes the success and errorMessage fields by reference, so these writes reach
        /// the reply; success ends as the result of the last expression.
        /// </summary>
        private List<Models.ActionExpression> SaveExpressions(List<Models.ActionExpression> expressions, IOrganizationService svc, ref bool success, ref string errorMessage, string entity)
        {
            if (expressions != null && expressions.Count > 0)
            {
                try
                {
                    // Rebuilt here, so after a save the list holds only the expressions of the
                    // item just saved.
                    actionExpressions = new List<Models.ActionExpression>();
                    foreach (Models.ActionExpression expr in expressions)
                    {

                        Entity exprEnt = new Entity("pps_actionexpression");
                        exprEnt["powersurvey_name"] = expr.Operator;
                        exprEnt["powersurvey_value"] = expr.Value;
                        exprEnt["powersurvey_operator"] = expr.Operator;
                        exprEnt["powersurvey_expoperator"] = expr.ExpOperator;
                        exprEnt["powersurvey_tag"] = expr.Tag;
                        exprEnt["powersurvey_refquestiontype"] = expr.RefQuestionType;
                        // The position in the incoming list becomes the display order: three
                        // expressions get 0, 1 and 2. IndexOf returns the first match, so the same
                        // object listed twice gets the same order both times.
                        exprEnt["powersurvey_displayorder"] = expressions.IndexOf(expr);
                        // Sets the display order. Then updates the cache with the new order
                        expr.DisplayOrder = expressions.IndexOf(expr);

                        // The cases are the object-type names from Execute, not table names:
                        // "pps_dt" attaches the expression to a question. Any other value, such as
                        // "not found", attaches it to nothing.
                        switch (entity)
                        {
                            case "pps_dt":
                                    exprEnt["powersurvey_surveyquestion"] = new EntityReference() { Id = itemId, LogicalName = "pps_question" };
                                    expr.Question = itemId;
                                break;
                            case "pps_section":
                                    exprEnt["pps_section"] = new EntityReference() { Id = itemId, LogicalName = "pps_section" };
                                    expr.Section = itemId;
                                    break;
                            case "powersurvey_page":
                                    exprEnt["powersurvey_page"] = new EntityReference() { Id = itemId, LogicalName = "powersurvey_page" };
                                    expr.Page = itemId;
                                    break;
                            default:
                                break;
                        }
                        // An empty id marks a new expression. A failed create or update is left
                        // out of the rebuilt list while the loop goes on.
                        if (expr.Id == Guid.Empty)
                        {
                            // Create
                            try
                            {
                                expr.Id = svc.Create(exprEnt);

                                actionExpressions.Add(expr);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                errorMessage = "Create action expr: " + ex.Message;
                            }
                        }
                        else
                        {
                            // Update
                            try
                            {
                                exprEnt["pps_actionexpressionid"] = expr.Id;
                                svc.Update(exprEnt);
                                actionExpressions.Add(expr);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                errorMessage = ex.Message;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                }
            }
            // Runs even when no expressions were passed, then sorting the field as it stood; the
            // sort uses ActionExpression's default comparer.
            actionExpressions.Sort();
            return actionExpressions;

        }

        /// <summary>
        /// Deletes one record by table name and string id. The id is parsed before the try, so a
        /// malformed id throws FormatException to the caller. On success itemId becomes the deleted
        /// id; on failure itemId is left as it was and returned.
        /// </summary>
        private Guid DeleteEntity(Models.DeletionRequest dr, ref bool success, ref string errorMessage, IOrganizationService svc)
        {
            dr.Value = new Guid(dr.Id);

            try
            {
                svc.Delete(dr.EntityName, dr.Value);
                success = true;
                itemId = dr.Value;
                errorMessage = "deleted answer";
            }
            catch (Exception ex)
            {
                success = false;
                errorMessage = "Exception deleting answers:  " + ex.Message;
            }

            return itemId;
        }

        /// <summary>
        /// Writes each id's position in reorderRequest.Ids into its powersurvey_displayorder, all
        /// in one ExecuteMultipleRequest. Example: Ids [A, B, C] gives A 0, B 1 and C 2, and a
        /// repeated id gets its first position both times. success starts false, so a list that
        /// yields no responses returns false.
        /// </summary>
        private bool ReorderViewItems(IOrganizationService svc, ReorderRequest reorderRequest, ref string errorMessage)
        {

            success = false;
            EntityCollection ec = new EntityCollection();

            try
            {
                foreach (Guid gId in reorderRequest.Ids)
                {
                    Entity reOrder = new Entity(reorderRequest.EntityName) { Id = gId };
                    reOrder["powersurvey_displayorder"] = reorderRequest.Ids.IndexOf(gId);
                    ec.Entities.Add(reOrder);
                }
            }
            catch
            {
                errorMessage = "Could not get Id index for " + reorderRequest.Ids[1].ToString();
                success = false;
            }
            try
            {

                // ContinueOnError lets every update run even after one fails, and ReturnResponses
                // makes the service answer for successful requests as well, which the counting
                // below relies on.
                ExecuteMultipleRequest multipleRequest = new ExecuteMultipleRequest()
                {

                    Settings = new ExecuteMultipleSettings()
                    {
                        ContinueOnError = true,
                        ReturnResponses = true
                    },
                    Requests = new OrganizationRequestCollection()

                };
                for (int i = 1; i <= ec.Entities.Count; i++)
                {
                    UpdateRequest up = new UpdateRequest() { Target = ec[i - 1] };
                    // RequestId records the entity id so that a faulted response, which carries
                    // its RequestIndex, can be traced back to the record.
                    up.RequestId = ec[i - 1].Id;
                    multipleRequest.Requests.Add(up);
                }
                var responses = (ExecuteMultipleResponse)svc.Execute(multipleRequest);
                var failedAttempts = new List<Guid>();
                int passedCount = 0, faultedCount = 0;
                foreach (var resp in responses.Responses)
                {
                    // Raised for every response and lowered again for a faulted one, so after the
                    // loop it counts the successful updates.
                    passedCount = passedCount + 1;
                    if (resp.Fault != null)
                    {
                        faultedCount = faultedCount + 1;
                        passedCount = passedCount - 1;
                        // Keeps the index of the latest faulted update; the entity builders later
                        // copy it into DisplayOrder.
                        newItemSeq = resp.RequestIndex;
                        Guid failedId = multipleRequest.Requests[newItemSeq].RequestId ?? Guid.Empty;
                        if (failedId != Guid.Empty)
                        {
                            failedAttempts.Add(failedId);
                            errorMessage = "Request " + failedId.ToString() + " passed " + faultedCount.ToString() + " times and failed " + passedCount.ToString() + errorMessage;

                            success = false;
                        }
                    }
                    // This runs for every response, so after at least one response the method
                    // returns true only when no update failed.
                    success = faultedCount == 0;

                }

            }
            catch (Exception e)
            {
                errorMessage = "Reorder failed with: " + e.Message;
                success = false;
            }
           
            return success;
        }

        /// <summary>
        /// Turns the model's Ids array into Guids. Each element must be a string the Guid
        /// constructor accepts: another element type throws InvalidCastException in the foreach,
        /// and a malformed string throws FormatException.
        /// </summary>
        private ReorderRequest GetReorderRequest(string EntityName, Array ids)
        {
            ReorderRequest rOrder = new ReorderRequest() { EntityName = EntityName, Ids = new List<Guid>() };
            foreach (String spk in ids)
            {
                Guid gId = new Guid(spk);
                rOrder.Ids.Add(gId);
            }
            return rOrder;

        }

        /// <summary>
        /// Pairs each id string with the table name. The ids stay strings and are parsed only in
        /// DeleteEntity.
        /// </summary>
        private List<DeletionRequest> GetBatchDelete(string entityName, List<string> ids)
        {
            List<DeletionRequest> drQ = new List<DeletionRequest>();
            foreach (string id in ids)
            {
               DeletionRequest drItems = new DeletionRequest() { EntityName = entityName, Id = id };
                drQ.Add(drItems);
            }
            return drQ;
        }

        /// <summary>
        /// Deletes action expression records by id, whatever opr is. Each DeleteEntity message is
        /// replaced by "batch delete: &lt;opr&gt;", and the returned success and itemId describe
        /// only the last delete. An empty list leaves success unchanged, so callers check the count
        /// first.
        /// </summary>
        private bool BatchDeleteEntity(IOrganizationService svc, List<string> deleteActions, ref string errorMessage, string opr)
        {
            errorMessage = "Beginning batchDelete from " + opr;
            List<DeletionRequest> dr = GetBatchDelete("pps_actionexpression", deleteActions);
            foreach (DeletionRequest drr in dr)
            {
                itemId = DeleteEntity(drr, ref success, ref errorMessage, svc);
                errorMessage = "batch delete: " + opr;
            }
            return success;
        }

        /// <summary>
        /// Maps the short names used in reorder and delete bodies to table names; anything else,
        /// null included, matches no case and gives an empty string.
        /// </summary>
        public string SetEntity(string input)
        {
            string inputSub = string.Empty;
            switch (input)
            {
                case "page":
                    inputSub = "powersurvey_page";
                    break;
                case "section":
                    inputSub = "pps_section";
                    break;
                case "question":
                    inputSub = "pps_question";
                    break;
                case "answers":
                    inputSub = "pps_answer";
                    break;
                case "expression":
                    inputSub = "pps_actionexpression";
                    break;
                default:
                    break;
            }
           
            return inputSub;
        }
        /// <summary>
        /// Encodes the text as UTF-16 and has DataContractJsonSerializer read it into T. A null
        /// string throws from GetBytes, and malformed JSON throws from ReadObject, so callers
        /// either catch or let the exception reach Execute's catch.
        /// </summary>
        public static T Deserialize<T>(string jsonReturn)
        {
            T result = default(T);
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonReturn)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));

                result = (T)ser.ReadObject(stream);
            }
            return result;
        }

    


        /// <summary>
        /// Returns the first known type name found in the text, tested in the order pps_dt,
        /// pps_section, powersurvey_page. Text containing none gives "not found", which matches no
        /// case in Execute's inner switches.
        /// </summary>
        public string GetObjectType(string entstring)
        {
            if (entstring.Contains("pps_dt"))
            {
                return "pps_dt";
            }
            else if (entstring.Contains("pps_section"))
            {
                return "pps_section";
            }
            else if (entstring.Contains("powersurvey_page"))
            {
                return "powersurvey_page";
            }
            else {
                return "not found"; }
        }


    }
}
