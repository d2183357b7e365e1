/*
 * Builds an HTML summary of one completed survey response for a workflow and returns it through
 * the returnHTML output argument. Execute first checks a license. It finds the configuration
 * record through GetConfigurationEntity, which queries only after IsEntityMetaData confirms that
 * the configuration entity exists, and it throws if the license check fails. It then loads the
 * triggering powerpack_answercompleted record and its recipient-completed record and hands both to
 * BuildSurveyCompletedHTML. That method runs two FetchXML queries, GetAnsweredQuestions and
 * RetrieveSurveySectionsByCompleted, and matches their rows to write question and answer markup.
 * The output stays unset when the workflow runs on another entity, when no recipient lookup is
 * present, or when the recipient record is not returned.
 */
using System;
using System.Activities;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.Collections.Generic;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;
using System.Text;
using System.Net;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies
{
    /// <summary>
    /// Workflow code activity with one output, returnHTML; any early return in Execute leaves that
    /// output unassigned.
    /// </summary>
    public class GetSurveyActivityCompletedHTML : CodeActivity
    {
        // List of arguments
        [Output("returnHTML")]
        public OutArgument<string> returnHTML { get; set; }

        /// <summary>
        /// The license check runs before the entity-name check, so an invalid license fails the
        /// step even when the primary entity is not powerpack_answercompleted.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            // Retrieve tracing service from the context
            string returnMessageInternal = "";
            var trace = context.GetExtension<ITracingService>();
            IWorkflowContext executionContext = context.GetExtension<IWorkflowContext>();
            if (executionContext != null)
                trace.Trace("Workflow context obtained");

            IOrganizationServiceFactory serviceFactory = context.GetExtension<IOrganizationServiceFactory>();
            // The service acts as the user in the workflow context, so every later Retrieve and
            // RetrieveMultiple is limited to what that user may read.
            IOrganizationService service = serviceFactory.CreateOrganizationService(executionContext.UserId);
            if (service != null)
                trace.Trace("Organization service obtained");

            returnMessageInternal = returnMessageInternal + "Organization and service connected. ";

            // Describes where the license key is stored: the query below looks in
            // powerpack_configuration for records whose powerpack_name equals "PowerSurveyPlus",
            // and powerpack_key is the field that must be present.
            ConfigEntityInfo configInfo = new ConfigEntityInfo()
            {
                EntityName = "powerpack_configuration",
                NameField = "powerpack_name",
                ValueField = "powerpack_key",
                NameFieldValue = "PowerSurveyPlus"
            };
            // Becomes true only when the first configuration record holds the key field and
            // LicenseKeyStatus reports CurrentRegistrationConfirmed as true; every other path
            // keeps it false.
            bool licenseIsValid = false;

            // Check License
            trace.Trace("Checking License");

            //Get value from powerpack_configuration, powerpack_key - license key - for pspro
            EntityCollection ansfolCollection = this.GetConfigurationEntity(configInfo, service);

            // An empty collection lands here too when the configuration entity is absent, because
            // GetConfigurationEntity then returns a new, empty collection instead of querying.
            trace.Trace("Collecting Powerpack configuration obtained");

            // Check whether there is any configuration record
            if (ansfolCollection.Entities.Count > 0)
            {
                trace.Trace("Collection Entity count is :" + ansfolCollection.Entities.Count);
                // Only the first returned record is inspected; if several configuration records
                // share the name, the others are ignored.
                if (ansfolCollection[0].Contains(configInfo.ValueField.ToString())) //powerpack_key
                {
                    // Validate PowerSurvey Plus Key: PowerSurvey Plus Key Info.
                    trace.Trace("Collecting Licensekey status");
                    // The configuration info, product name, organization id and name, and the
                    // service are passed in; only Status (for tracing) and
                    // CurrentRegistrationConfirmed are read afterwards.
                    LicenseKeyStatus licenseKey = new LicenseKeyStatus(configInfo, "PowerSurveyPlus",
                        executionContext.OrganizationId, executionContext.OrganizationName, service);

                    trace.Trace("Collecting Licensekey status" + licenseKey.Status);
                    if (licenseKey.CurrentRegistrationConfirmed == true)
                        licenseIsValid = true;
                }
            }

            // Abort if not valid
            if (!licenseIsValid)
            {
                // Throwing ends the workflow step with this message, and no HTML is produced.
                throw new Exception("Your license key for PowerSurvey Plus is invalid.");
            }
            // ends licnese check. 
        
            if(executionContext.PrimaryEntityName.ToLower() != "powerpack_answercompleted")
            {
                // This workflow will not work for other entities.
                return;
            }

            // Defaults to 0 when the record has no powerpack_displayfield, and in that case no
            // "Respondent:" line is written.
            int displayField = 0;
            // Loads every column of the triggering record, since the title, description,
            // regarding, recipient and display field are all read from it.
            Entity entAnswerCompleted = service.Retrieve(executionContext.PrimaryEntityName, executionContext.PrimaryEntityId, new ColumnSet(true));
            // The value is cast straight to int, so an attribute of any other type raises an
            // InvalidCastException.
            if(entAnswerCompleted.Contains("powerpack_displayfield"))
                displayField = (int)entAnswerCompleted.Attributes["powerpack_displayfield"];
            if (entAnswerCompleted != null)
            {
                // The recipient-completed lookup is required, because its id drives the section
                // query and its record supplies the name shown in the header.
                EntityReference erRecipientCompleted = entAnswerCompleted.Contains("powerpack_recipientcompleted") ? (EntityReference)entAnswerCompleted.Attributes["powerpack_recipientcompleted"] : null;
                if (erRecipientCompleted == null) // no recipient found. Don't process.
                    return;

                // Missing title or description attributes become empty strings, so the encoded
                // description paragraph is still written, just empty.
                string surveyTitle = entAnswerCompleted.Contains("powerpack_surveytitle") ? entAnswerCompleted.Attributes["powerpack_surveytitle"].ToString() : "";
                string surveyDescription = entAnswerCompleted.Contains("powerpack_surveydescription") ? entAnswerCompleted.Attributes["powerpack_surveydescription"].ToString() : "";
                // A missing regarding lookup stays null; the builder then writes an empty
                // regarding paragraph and skips the contact or lead name lookup.
                EntityReference erRegardingID = entAnswerCompleted.Contains("powerpack_regarding") ? (EntityReference)entAnswerCompleted.Attributes["powerpack_regarding"] : null;
                // A second full-column retrieve, of the recipient-completed record, whose
                // powerpack_name appears in the header circle.
                Entity entRecipientCompleted = service.Retrieve("powerpack_recipientcompleted", erRecipientCompleted.Id, new ColumnSet(true));
                if (entRecipientCompleted != null)
                {
                    // The answer-completed record supplies the answer query id, and the recipient
                    // record supplies the section query id.
                    string returnHTML = BuildSurveyCompletedHTML(entAnswerCompleted, entRecipientCompleted, erRegardingID, surveyDescription, surveyTitle, displayField, service);
                    this.returnHTML.Set(context, returnHTML);
                }
            }
        }

        /// <summary>
        /// Returns records of info.EntityName whose info.NameField equals info.NameFieldValue, or
        /// an empty collection when the entity is not in the metadata, so the caller sees zero
        /// records instead of a query failure.
        /// </summary>
        private EntityCollection GetConfigurationEntity(ConfigEntityInfo info, IOrganizationService service)
        {
            EntityCollection retCollection = new EntityCollection();
            // Querying an entity that does not exist would throw, so the metadata probe guards the
            // RetrieveMultiple.
            if (IsEntityMetaData(info, service))
            {
                // Single equality condition, for example powerpack_name = "PowerSurveyPlus" for
                // the configuration used by Execute.
                ConditionExpression ceAnnotation = new ConditionExpression();
                ceAnnotation.AttributeName = info.NameField;
                ceAnnotation.Operator = ConditionOperator.Equal;
                ceAnnotation.Values.Add(info.NameFieldValue);

                FilterExpression filterAnnotation = new FilterExpression();
                filterAnnotation.Conditions.Add(ceAnnotation);

                // All columns are requested so the caller can test for the key field on the
                // returned record.
                QueryExpression annotationQuery = new QueryExpression(info.EntityName);
                annotationQuery.ColumnSet = new ColumnSet(true);
                annotationQuery.ColumnSet.AllColumns = true;
                annotationQuery.Criteria.AddFilter(filterAnnotation);

                retCollection = service.RetrieveMultiple(annotationQuery);

            }
            return retCollection;
        }

        /// <summary>
        /// Reports whether the entity's metadata can be retrieved: any exception, for a missing
        /// entity or any other reason, yields false, and a successful call yields true.
        /// </summary>
        private bool IsEntityMetaData(ConfigEntityInfo info, IOrganizationService service)
        {
            bool retBit = false;
            try
            {
                RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.All,
                    LogicalName = info.EntityName
                };
                // The response is never read; only whether Execute throws decides the result.
                RetrieveEntityResponse retrieveEntityResponse = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
            }
            catch (Exception ex)
            {
                return retBit;
            }
            return true;
        }

        /// <summary>
        /// Writes a panel with a header circle holding the recipient's name, the regarding name, an
        /// optional contact or lead name, the description and an optional respondent number, then
        /// one block per answer row. Every record-derived text goes through WebUtility.HtmlEncode
        /// before it is inserted.
        /// </summary>
        private string BuildSurveyCompletedHTML(Entity entAnswerCompleted, Entity entRecipientCompleted, EntityReference erRegardingID, string surveyDescription, string surveyTitle, int displayField, IOrganizationService service)
        {
            string html = string.Empty;

            string regardingName = string.Empty;
            
            
            // Returns the empty string for a null recipient, before any query is made.
            if(entRecipientCompleted == null) // If there is no recipient then return.
                return html;

            // Only contact and lead references trigger an extra retrieve; a regarding of any other
            // entity type leaves regardingName empty, and its paragraph is skipped.
            if (erRegardingID != null)
            {
                // To get the name if the Regarding object is a contact or a Lead we have to join to those tables since they store the name as a child attribute
                if (erRegardingID.LogicalName == "contact" || erRegardingID.LogicalName == "lead")
                {
                    Entity regardingEnt = service.Retrieve(erRegardingID.LogicalName, erRegardingID.Id, new ColumnSet(true));
                    if (regardingEnt != null)
                    {                        
                        if (regardingEnt.LogicalName == "contact")
                        {
                            // For this entity the name is stored in a different attribute
                            regardingName = regardingEnt.Contains("fullname") ? regardingEnt.GetAttributeValue<string>("fullname") : "";

                        }
                        else if (regardingEnt.LogicalName == "lead")
                        {
                            // For this entity the name is stored in a different attribute
                            regardingName = regardingEnt.Contains("subject") ? regardingEnt.GetAttributeValue<string>("subject") : "";
                        }
                    }
                }
            }
            // The markup is assembled in one builder; Append adds no line break, while AppendLine
            // adds one after each fragment.
            StringBuilder htmlBuilder = new StringBuilder();

            htmlBuilder.Append("<div class=\"container\" ");
            htmlBuilder.Append(" <div class=\"panel panel - primary\"> ");
            htmlBuilder.Append("  <div class=\"panel-heading\"> ");
            htmlBuilder.Append("      <h3 class=\"panel-title\">Survey Results</h3> ");
            htmlBuilder.Append("    </div> ");
            htmlBuilder.Append("    <div class=\"panel - body\"> ");

            // A missing or empty reference Name gives an empty description paragraph.
            string regarding = erRegardingID != null ? string.IsNullOrEmpty(erRegardingID.Name) ? "" : erRegardingID.Name : "";
            htmlBuilder.AppendLine("<div class=\"circle\">");
            htmlBuilder.AppendLine("  <div class=\"circleSVG\">");
            htmlBuilder.AppendLine("<img src=\"\" alt=\"Logo\" style=\"width:30px;height:30px\"></img></div>");
            // The recipient's powerpack_name, or an empty paragraph when the attribute is missing.
            htmlBuilder.AppendLine("  <h1></h1><p>" + WebUtility.HtmlEncode(entRecipientCompleted.Contains("powerpack_name") ? entRecipientCompleted.Attributes["powerpack_name"].ToString() : "") + "</p></div>");
                // Shows the Name carried on the regarding reference itself, which is separate from
                // the contact fullname or lead subject fetched above.
                htmlBuilder.AppendLine(" <div class=\"survey-description\"><p>" + WebUtility.HtmlEncode(regarding) + "</p></div>");
                // Written only when the contact or lead lookup produced a non-empty name.
                if (!string.IsNullOrEmpty(regardingName))
                {
                    htmlBuilder.AppendLine(" <div class=\"survey-regarding\"><p>" + WebUtility.HtmlEncode(regardingName) + "</p></div>");
                }
                    htmlBuilder.AppendLine(" <div class=\"survey-description\"><p>" + WebUtility.HtmlEncode(surveyDescription) + "</p></div>");

                // For example, a displayField of 3 writes "Respondent: 3", while 0 or a negative
                // value writes nothing.
                if (displayField > 0)
                {
                    htmlBuilder.AppendLine("  <div><p>Respondent: " + displayField.ToString() + "</p></div>");
                }

                // This container is closed after the loop, and it is also closed and the heading
                // restarted each time the loop starts a new block.
                htmlBuilder.AppendLine("  <div class=\"survey-container\">"); 

                    // The following Fetch query is to get the answered questions and their answers
                    EntityCollection answerCompletedCollection = this.GetAnsweredQuestions(entAnswerCompleted.Id, service);

                    // The recipient-completed record id is passed in, and the fetch compares it
                    // with powerpack_recipientcompleted.
                    EntityCollection surveySectionCollection = this.RetrieveSurveySectionsByCompleted(entRecipientCompleted.Id.ToString(), service);

                    // Both trackers start at Guid.Empty, so the first row opens a heading and a
                    // question block without closing any earlier div.
                    var guidCurrentSurveySectionCompleted = Guid.Empty;
                    var guidCurrentSurveyQuestion = Guid.Empty;
                    // Reads the aliased link-entity values named in GetAnsweredQuestions. The
                    // projection is lazy and runs during the foreach, and a row lacking any of
                    // these keys throws KeyNotFoundException there.
                    var collAnswerCompleted = answerCompletedCollection.Entities.Select(e => new
                    {
                        AnswerCompletedId = (Guid)((AliasedValue)e.Attributes["answerId"]).Value,
                        SurveySectionCompletedId = ((AliasedValue)e.Attributes["surveysectioncompleted.powerpack_surveysectioncompletedid"]).Value.ToString(),
                        SurveyQuestionID = (Guid)((AliasedValue)e.Attributes["surveyquestion.powerpack_surveyquestionid"]).Value,
                        SurveyQuestionText = ((AliasedValue)e.Attributes["surveyquestion.powerpack_questiontext"]).Value.ToString(),
                        SurveySectionID = (Guid)((AliasedValue)e.Attributes["surveysection.powerpack_surveysectionid"]).Value,
                        SurveySectionTitle = ((AliasedValue)e.Attributes["surveysection.powerpack_name"]).Value.ToString(),
                        questionType = ((OptionSetValue)((AliasedValue)e.Attributes["surveyquestion.powerpack_answertype"]).Value).Value

                    });

                // Headings and question blocks open only when an id differs from the previous
                // row's, so rows sharing an id must arrive together to share one block.
                foreach (var question in collAnswerCompleted) //collAnswerCompleted
                {
                    StringBuilder answerList = new StringBuilder();
                    // Keeps the section-completed records whose powerpack_surveysection lookup id
                    // equals this row's section id; records without that lookup are dropped first,
                    // so the cast cannot see a missing key.
                    var surveySectionFound = surveySectionCollection.Entities.Where(r => r.Contains("powerpack_surveysection")).Where(r => ((EntityReference)r.Attributes["powerpack_surveysection"]).Id == question.SurveySectionID);

                    // The sort is on the string form of powerpack_value, so records without a
                    // value come first and "10" sorts before "9".
                    var surveySections = surveySectionFound.OrderBy(r => r.Contains("powerpack_value") ? r.Attributes["powerpack_value"].ToString() : "").ToList();

                    // Set when a block was just closed here, so the question check below does not
                    // close the same question div a second time.
                    bool isNewSection = false;
                    // A new heading block starts whenever this row's answer id differs from the
                    // last one seen, and its label shows the encoded section-completed id.
                    if (guidCurrentSurveySectionCompleted != question.AnswerCompletedId) // Change section if staements.
                    {
                        // Closes the previous question div and the survey-container div; nothing
                        // is closed on the very first row.
                        if (guidCurrentSurveySectionCompleted != Guid.Empty)
                        {
                            isNewSection = true;
                            htmlBuilder.AppendLine(" </div>"); // end div of the last question
                            htmlBuilder.AppendLine(" </div>"); // Close survey-container div. 
                        }
                        guidCurrentSurveySectionCompleted = question.AnswerCompletedId;
                        htmlBuilder.AppendLine("<h5><hr/><label>" + WebUtility.HtmlEncode(question.SurveySectionCompletedId) + "</label></h5><hr/>");
                    }

                    // A change of question id opens a new child div with the bold question text,
                    // and the previous question div is closed first unless the block above already
                    // closed it.
                    if (guidCurrentSurveyQuestion != question.SurveyQuestionID) // Change question
                    {
                        if (guidCurrentSurveyQuestion != Guid.Empty && !isNewSection)
                        {
                            htmlBuilder.AppendLine(" </div>"); // end div of the last question
                        }
                        guidCurrentSurveyQuestion = question.SurveyQuestionID;
                        htmlBuilder.AppendLine(" <div class=\"survey-container-child\"><label><b>" + WebUtility.HtmlEncode(question.SurveyQuestionText) + "</b></label>");
                        htmlBuilder.AppendLine("  <br/>");
                    }

                    // The title comes from the first matched record's
                    // powerpack_surveysectiontitle, falling back to the section name from the
                    // answer row; with no matched record the row's section name is used directly.
                    if (surveySections.Count > 0)
                    {
                        Entity firstSection = surveySections[0];
                        htmlBuilder.AppendLine("  <label class=\"survey-section-title\"><b>" + WebUtility.HtmlEncode(firstSection.Contains("powerpack_surveysectiontitle") ? firstSection.Attributes["powerpack_surveysectiontitle"].ToString() : question.SurveySectionTitle) + "</b></label>");
                    }
                    else
                    {
                        htmlBuilder.AppendLine("  <label class=\"survey-section-title\"><b>" + WebUtility.HtmlEncode(question.SurveySectionTitle) + "</b></label>");
                    }

                    // With no matched section-completed records, no answer markup is written for
                    // this row, only the break below.
                    if (surveySections.Count > 0)
                    {
                        // For this type, every matched record writes its value in bold followed by
                        // its name, in the order sorted above.
                        if (question.questionType == 524080008) // dropdown question
                        {
                            htmlBuilder.AppendLine("<div class=\"survey-container-child\">");
                            foreach (var answer in surveySections)
                            {
                                var answerName = answer.Contains("powerpack_name") ? answer.Attributes["powerpack_name"].ToString() : "";
                                var answerValue = answer.Contains("powerpack_value") ? answer.Attributes["powerpack_value"].ToString() : "";
                                htmlBuilder.AppendLine("  <label><b>" + WebUtility.HtmlEncode(answerValue) + "</b></label>");
                                htmlBuilder.AppendLine("<label>" + WebUtility.HtmlEncode(answerName) + "</label>");
                            }
                            htmlBuilder.AppendLine("</div>");
                        } else if (question.questionType == 524080006) // numeric rating
                        {
                            htmlBuilder.AppendLine("<div class=\"survey-container-child answerControl\">");

                            answerList.Append("<ul>");
                            foreach (var answer in surveySections)
                            {
                                var answerName = answer.Contains("powerpack_name") ? answer.Attributes["powerpack_name"].ToString() : "";
                                htmlBuilder.AppendLine("  <label><b>" + WebUtility.HtmlEncode(answerName) + "</label>");
                            }
                            htmlBuilder.AppendLine("</div>");
                        }
                        else
                        {
                            // Any other answer type shows only the name of the first record in the
                            // sorted list.
                            var firstAnswer = surveySections[0];
                            if (firstAnswer != null)
                            {
                                var answerName = firstAnswer.Contains("powerpack_name") ? firstAnswer.Attributes["powerpack_name"].ToString() : "";
                                htmlBuilder.Append("<label>" + WebUtility.HtmlEncode(answerName) + "</b></label>");
                            }
                        }
                    }
                    // Each row ends with a break, whichever branch ran.
                    htmlBuilder.AppendLine("<br/>");
                }
                // These closing tags are written even when there were no rows, and they close the
                // last question and its container.
                htmlBuilder.AppendLine(" </div>"); // last question
                htmlBuilder.AppendLine(" </div>"); // survey-container
            // Close off the answers from last Section
            htmlBuilder.Append(" </div></div>");

            // Returns the finished markup; Execute stores it in returnHTML.
            html = htmlBuilder.ToString();
            return html;
        }

        /// <summary>
        /// Fetches powerpack_answer rows for one answer-completed id, inner-joined to their
        /// question, section and section-completed records. The aliases surveyquestion,
        /// surveysection and surveysectioncompleted, plus answerId, are the keys the builder reads.
        /// </summary>
        private EntityCollection GetAnsweredQuestions(Guid answerCompletedId, IOrganizationService service)
        {
            // The id is a Guid, so its ToString form is inserted into the condition value.
            string asnwerCompleteFetchXML = @"
            <fetch>
              <entity name=""powerpack_answer"">
                <attribute name=""powerpack_surveysectioncompleted"" />
                <attribute name=""powerpack_name"" />
                <attribute name=""powerpack_value"" />
                <attribute name=""powerpack_surveyquestion"" />
                <attribute name=""powerpack_answerid"" alias=""answerId"" />
                <attribute name=""powerpack_surveysection"" />
                <attribute name=""powerpack_surveyquestiontext"" />
                <attribute name=""powerpack_surveysectiontitle"" />
                <attribute name=""powerpack_answertype"" />
                <attribute name=""powerpack_sortnumber"" />
                <link-entity name=""powerpack_surveyquestion"" to=""powerpack_surveyquestion"" alias=""surveyquestion"">
                  <attribute name=""powerpack_questiontext"" />
                  <attribute name=""powerpack_surveyquestionid"" />
                  <attribute name=""powerpack_answertype"" />
                </link-entity>
                <link-entity name=""powerpack_surveysection"" to=""powerpack_surveysection"" alias=""surveysection"">
                  <attribute name=""powerpack_surveysectionid"" />
                  <attribute name=""powerpack_name"" />
                </link-entity>
                <link-entity name=""powerpack_surveysectioncompleted"" to=""powerpack_surveysectioncompleted"" alias=""surveysectioncompleted"">
                  <attribute name=""powerpack_surveysectioncompletedid"" />
                </link-entity>
                <filter type=""and"">
                  <condition attribute=""powerpack_answercompleted"" operator=""eq"" value=""" + answerCompletedId.ToString() + @""" />";
                // The second filter sits beside the first under the entity, and sibling filters
                // combine with AND, so only answers that have a question lookup are returned.
                asnwerCompleteFetchXML = asnwerCompleteFetchXML +
                @"</filter>" +
                @"     <filter type=""or"" isquickfindfields=""1"">" +
                @"    <condition attribute=""powerpack_surveyquestion"" operator=""not-null"" />" +
                @"  </filter>" +
                @"  </entity>" +
                 @"</fetch>";
            
            FetchExpression fetchAnswerCompleted = new FetchExpression(asnwerCompleteFetchXML);
            return service.RetrieveMultiple(fetchAnswerCompleted);
        }

        /// <summary>
        /// Fetches the distinct section-completed records for one recipient-completed id, ordered
        /// by name and then by sort order, and joined to their survey section.
        /// </summary>
        private EntityCollection RetrieveSurveySectionsByCompleted(string recipientCompletedID, IOrganizationService service)
        {
            // The id is passed through SecurityElement.Escape before it is placed inside the XML
            // attribute value.
            string surveySectionFetchXML = @"
            <fetch output-format=""xml-platform"" mapping=""logical"" distinct=""true"" version=""1.0"">
            <entity name=""powerpack_surveysectioncompleted"">
                <attribute name=""powerpack_surveysection"" />
                <attribute name=""powerpack_surveysectioncompletedid"" />
                <attribute name=""powerpack_surveysectiontitle"" />
                <attribute name=""powerpack_surveysectiondescription"" />
                <attribute name=""powerpack_name"" />
                <order descending=""false"" attribute=""powerpack_name"" /> 
                <order descending=""false"" attribute=""powerpack_sortorder"" />
                <filter type=""and"">
                  <condition attribute=""powerpack_recipientcompleted"" operator=""eq"" value=""" + System.Security.SecurityElement.Escape(recipientCompletedID) + @""" />
     </filter>
               <link-entity name=""powerpack_surveysection"" to=""powerpack_surveysection"" from=""powerpack_surveysectionid"">
                    <attribute name=""powerpack_surveytitle"" />
                    <attribute name=""powerpack_surveydescription"" />
                </link-entity>
            </entity>
            </fetch>  ";

            FetchExpression fetchSurveySectionCompleted = new FetchExpression(surveySectionFetchXML);

            // The builder matches these records to answer rows by their powerpack_surveysection
            // lookup.
            return service.RetrieveMultiple(fetchSurveySectionCompleted);
        }
    }
}
