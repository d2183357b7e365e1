/*
 * Processes one submitted web form activity: it loads the web form's settings, its field
 * definitions and the values submitted with the activity. It then tries to find an existing record
 * of the form's related entity that matches those values, and creates one when none matches.
 * Submitted rows are tied to field definitions by the id in their powr_fieldname lookup, and the
 * same loaded entity objects are edited in place and read again by every later step. Once the
 * regarding record is chosen, Execute updates the activity, marks detail rows, may create a
 * campaign response and an opt-in record, emails the notification addresses and sets the final
 * status. Every helper traces and rethrows except SendMessageEmail, whose catch also absorbs
 * failures while building the body, so any other failure ends the run with an
 * InvalidPluginExecutionException.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Metadata;
using TelriNia.Xrm.Common.SolutionCleanup;
using System.Text;
using System.Linq;
using AssemblyMetadata;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{

    /// <summary>
    /// Has no fields; each call to Execute builds its own service and working state from its
    /// arguments, so nothing is shared between calls on one instance.
    /// </summary>
    public class PowerWebformExtension
    {

        /// <summary>
        /// Runs the whole pipeline for one activity in a fixed order: load, rewrite submitted
        /// values, choose or create the regarding record, update the activity, mark detail rows,
        /// campaign response, opt-in, email, status. The order matters because the in-place edits
        /// made to the submitted rows in the matching region are read later by the attachment
        /// check, the field lists and the email body. webFormActivity must carry its Id and
        /// LogicalName, and it is written back twice: once in UpdateWebFormActivity and again at
        /// the end with the status.
        /// </summary>
        public void Execute(IOrganizationServiceFactory serviceFactory, ITracingService tracer, Entity webFormActivity, Guid UserId)
        {

            try
            {
                // Every query, create and update in this run goes through this service acting as
                // UserId, so that user's privileges decide what can be read and written.
                IOrganizationService service = serviceFactory.CreateOrganizationService(UserId);

                // This is a process-wide static setting, so it affects every connection opened in
                // the same process, not only the ones made during this run.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                WebForm webform = new WebForm();
                EntityCollection relatedEntityCollection = null;
                // Starts with Id Guid.Empty; later steps test that Id to decide whether a
                // regarding record was chosen.
                EntityReference updateRegarding = new EntityReference();
                // Ids of submitted detail rows to mark once a regarding record is set; filled
                // either by GetWebFormActivityDetails after a successful search or by
                // CreateRelatedEntityRecord through its ref parameter.
                List<Guid> webFormActivityDetailIds = new List<Guid>();
                bool foundMatch = false;
                // Set by FormFieldsMetadataConverter when the target entity has an ownerid
                // attribute, and then handed on to CreateRelatedEntityRecord.
                bool hasOwnerAttribute = false;
                DateTime? submittedOn = null;

                tracer.Trace("Starting Web Form Processor...");

                //Check if component deleted (solution cleanup)
                ComponentValidator deleteValidator = new ComponentValidator(("powr_webformprocessor"), 
                    ("powr_setting"),
                    ("powr_name"),
                    ("powr_value"),
                    ("2.0.19.3 Solution Cleanup - Core (managed)"));

                // When AnyExist reports that a listed component is present, the run stops before
                // any record is read or changed. The exception thrown here is caught by the outer
                // catch and wrapped again, so the caller sees its full text as the message.
                if (deleteValidator.AnyExist(service))
                {
                    //exit with error message if component found
                    tracer.Trace("Web Form Processor > Web Form Activity Id: {0} Exiting Plug-in.", webFormActivity.Id);
                    throw new InvalidPluginExecutionException(deleteValidator.GetErrorMessage("powr_webformprocessor"));
                }

                tracer.Trace("Getting target...");

                tracer.Trace("Checking if Web Form Activity  contains web form lookup...");
                if (webFormActivity.Attributes.Contains("powr_webform"))
                {
                    // Without this lookup webform.Id keeps the WebForm object's initial value, and
                    // the Retrieve below is made with that id.
                    webform.Id = webFormActivity.GetAttributeValue<EntityReference>("powr_webform").Id;
                }

                if (webFormActivity.Attributes.Contains("powr_submittedon"))
                {
                    // SpecifyKind only relabels the value as UTC; the clock time itself is not
                    // shifted. The value is later written as createdon when a new related record
                    // is created.
                    submittedOn = DateTime.SpecifyKind(webFormActivity.GetAttributeValue<DateTime>("powr_submittedon"), DateTimeKind.Utc);
                }

                // Only the listed columns are loaded, so an absent column means the form holds no
                // value for it; each block below copies a column only when present and otherwise
                // leaves the WebForm default.
                Entity retrievedWebform = service.Retrieve("powr_webform", webform.Id, new ColumnSet("powr_name", "powr_relatedentity", "powr_notifyemail", "powr_campaign", "ownerid", "powr_optinselection", StringResolver.GetString(900)));

                if (retrievedWebform.Attributes.Contains("powr_name"))
                {
                    webform.Name = retrievedWebform.GetAttributeValue<string>("powr_name");
                }

                if (retrievedWebform.Attributes.Contains("powr_relatedentity"))
                {
                    webform.RelatedEntityName = retrievedWebform.GetAttributeValue<string>("powr_relatedentity");
                }

                if (retrievedWebform.Attributes.Contains("powr_notifyemail"))
                {
                    webform.NotifyEmail = retrievedWebform.GetAttributeValue<string>("powr_notifyemail");
                }

                if (retrievedWebform.Attributes.Contains("powr_campaign"))
                {
                    webform.CampaignId = retrievedWebform.GetAttributeValue<EntityReference>("powr_campaign");
                }

                if (retrievedWebform.Attributes.Contains("ownerid"))
                {
                    webform.OwnerId = retrievedWebform.GetAttributeValue<EntityReference>("ownerid");
                }

                if (retrievedWebform.Attributes.Contains("powr_optinselection"))
                {
                    webform.OptinSelection = retrievedWebform.GetAttributeValue<bool>("powr_optinselection");
                }


                tracer.Trace("Retrieving FormFields for Web Form Activity: {0}", webform.Id);
                // Loads the form's field definitions. This one-condition RetrieveMultiple returns
                // null, not an empty collection, when nothing matches, which is why every later
                // use checks for null first.
                var webFormActivityDetails = RetrieveMultiple(service, new ColumnSet("powr_fieldname", "powr_webform", "powr_submitoptin", "powr_targetfield", "powr_matchcriteria", "powr_name", "powr_targetfieldtype"), StringResolver.GetString(1236),
                        new ConditionExpression("powr_webform", ConditionOperator.Equal, webform.Id),
                        tracer);

                // Only traced: the run continues with no definitions, and each later step that
                // needs them skips its work.
                if (webFormActivityDetails == null || webFormActivityDetails.Entities.Count == 0)
                {
                    tracer.Trace("No Web Form Activity Details found for Web Form Activity:", webform.Id);
                }

                tracer.Trace("Web Form Activity details for: {0}", webform.Id);
                // Loads rows linked to this form through powr_webformname; each one with a
                // nonblank powr_name later names an entity to search for an existing match. Null
                // when none exist.
                var matchedParents = RetrieveMultiple(service, new ColumnSet("powr_webformname", "powr_name", StringResolver.GetString(1569)), StringResolver.GetString(1612),
                        new ConditionExpression("powr_webformname", ConditionOperator.Equal, webform.Id),
                        tracer);

                tracer.Trace("Web Form activity details {0}", webFormActivity.Id);
                // Loads the values submitted with this activity, leaving out rows named
                // AttachtoRecord and rows with no powr_fieldname, so every row kept has a lookup
                // whose Id can be compared with a definition's Id.
                var forms = RetrieveMultiple(service, new ColumnSet(StringResolver.GetString(1807), "powr_name", "powr_fieldname", "powr_value"), "powr_webformactivitydetail",
                        new ConditionExpression(StringResolver.GetString(1807), ConditionOperator.Equal, webFormActivity.Id),
                        new ConditionExpression("powr_name", ConditionOperator.NotEqual, "AttachtoRecord"),
                        new ConditionExpression("powr_fieldname", ConditionOperator.NotNull),
                        tracer);

                #region Matching of Record

                //Perform matching of Forms to Entity Activity Details
                tracer.Trace("Checking for match target FieldName...");
                // Both the submitted rows and the definitions must be present for any rewrite to
                // happen.
                if (forms != null && forms.Entities.Count > 0 && webFormActivityDetails != null && webFormActivityDetails.Entities.Count > 0)
                {
                    // Read once before the loop and used for every token replacement; when no
                    // SurveyID setting exists this is an empty string and the tokens are simply
                    // removed from the text.
                    var surveyId = RetrieveSurveyId(service, tracer);

                    if (surveyId == string.Empty)
                    {
                        tracer.Trace("No survey ID found!");
                    }

                    foreach (var form in forms.Entities)
                    {
                        // formField is the same object as the row held in forms, so the edits
                        // below are seen by every later step that reads forms, including the email
                        // body.
                        var formField = form;

                        foreach (var webformActDetail in webFormActivityDetails.Entities)
                        {
                            // A submitted row belongs to a definition when its powr_fieldname
                            // lookup points at that definition's Id. The inner loop has no break,
                            // so every definition is checked for each row.
                            if (webformActDetail.Id == formField.GetAttributeValue<EntityReference>("powr_fieldname").Id)
                            {

                                if (webformActDetail.Attributes.Contains("powr_matchcriteria"))
                                {

                                    int webFormMatchCriteria = ((OptionSetValue)webformActDetail.Attributes["powr_matchcriteria"]).Value;

                                    // Rows under criteria 311060005 get survey tokens in their
                                    // submitted text replaced. Example: with survey id abc, the
                                    // value 'Go to ##Survey.Link##' becomes 'Go to abc' and is
                                    // saved back to the row.
                                    if (webFormMatchCriteria == 311060005)
                                    {

                                        var webFormFieldVal = formField.GetAttributeValue<string>("powr_value");


                                        if (!string.IsNullOrWhiteSpace(webFormFieldVal))
                                        {
                                            if (webFormFieldVal.IndexOf("##Survey.Link##") >= 0)
                                            {
                                                webFormFieldVal = webFormFieldVal.Replace("##Survey.Link##", surveyId);
                                            }
                                            if(webFormFieldVal.IndexOf("##powr_surveyid##") >= 0)
                                            {
                                                webFormFieldVal = webFormFieldVal.Replace("##powr_surveyid##", surveyId);
                                            }

                                            formField["powr_value"] = webFormFieldVal;

                                            // Update sends every attribute the row was loaded
                                            // with, together with the new value.
                                            service.Update(formField);
                                        }
                                    }

                                    // The label copy is skipped for criteria 311060011, so those
                                    // rows keep their own powr_name; that name is what the forms
                                    // query filters on. A row can be updated twice when it also
                                    // received the token rewrite above.
                                    if (webformActDetail.Attributes.Contains("powr_name"))
                                        if (webFormMatchCriteria != 311060011)
                                        {
                                            {
                                                formField["powr_name"] = webformActDetail.GetAttributeValue<string>("powr_name");

                                                service.Update(formField);
                                            }
                                        }
                                }
                                else if (webformActDetail.Attributes.Contains("powr_name"))
                                {
                                    // Definitions with no match criteria still push their label
                                    // onto the submitted row.
                                    formField["powr_name"] = webformActDetail.GetAttributeValue<string>("powr_name");

                                    service.Update(formField);
                                }
                            }
                        }
                    }
                }
                else
                {
                    tracer.Trace("Forms entities invalid or missing count");
                }

                #endregion

                tracer.Trace(StringResolver.GetString(2119));
                tracer.Trace("Validating Lookup Matches...");
                // True only when some submitted row under a criteria 311060011 definition holds
                // JSON whose PullAttachments flag is set; the result later decides whether detail
                // rows are marked and how CreateRelatedEntityRecord treats those fields.
                var lookupsValid = ValidateLookupMatches(forms, webFormActivityDetails, tracer);


                if (!lookupsValid)
                {
                    tracer.Trace("Lookup Not valid....");
                }

                tracer.Trace("Checking target Fields..");

                // Worked out now from the retrieved form but applied only in the final status
                // update.
                var matchStatusSet = retrievedWebform.Contains(StringResolver.GetString(900)) && !string.IsNullOrWhiteSpace(retrievedWebform.GetAttributeValue<string>(StringResolver.GetString(900)));

                // All searching and record creation is skipped when the form names no related
                // entity, which leaves the regarding reference empty.
                if (!string.IsNullOrWhiteSpace(webform.RelatedEntityName))
                {
                    tracer.Trace("Checking if web form has a related entity specified: {0}", webform.RelatedEntityName);
                    if (matchedParents != null)
                    {
                        if (matchedParents.Entities.Count > 0)
                        {
                            tracer.Trace("Checking if related entity is a target field");
                            // Tries each linked row in turn and stops at the first whose search
                            // returns at least one record.
                            foreach (var webformActDetail in matchedParents.Entities)
                            {
                                string targetValue = string.Empty;

                                if (webformActDetail.Attributes.Contains("powr_name"))
                                {
                                    // This powr_name is used as the logical name of the entity to
                                    // search.
                                    targetValue = webformActDetail.GetAttributeValue<string>("powr_name");
                                }

                                if (!string.IsNullOrWhiteSpace(targetValue))
                                {
                                    // Loads the field mappings that belong to this linked row; the
                                    // result can be null, which RetrieveMetadataFromEntity treats
                                    // as no mappings.
                                    var formFields = RetrieveMultiple(service, new ColumnSet(StringResolver.GetString(1612), StringResolver.GetString(2688), "powr_fieldname", "powr_targetfield"), StringResolver.GetString(2741),
                                    new ConditionExpression(StringResolver.GetString(1612), ConditionOperator.Equal, webformActDetail.Id), tracer);

                                    // Builds search fields from the mappings, every one marked
                                    // searchable, then gives them types and normalised values from
                                    // the target entity's metadata. PullRelatedEntityRecord picks
                                    // each condition's value type from FieldType, which only the
                                    // converter fills.
                                    var fieldValues = RetrieveMetadataFromEntity(forms, formFields, tracer);
                                    FormFieldsMetadataConverter(targetValue, ref fieldValues, ref hasOwnerAttribute, service, tracer);
                                    relatedEntityCollection = PullRelatedEntityRecord(fieldValues, targetValue, service, webform, tracer);

                                    if (relatedEntityCollection != null)
                                    {
                                        if (relatedEntityCollection.Entities.Count > 0)
                                        {
                                            foundMatch = true;
                                            tracer.Trace("Found match for related entity");
                                            // The ids come from fields whose FieldValueType is
                                            // 311060011; RetrieveMetadataFromEntity does not set
                                            // FieldValueType itself.
                                            webFormActivityDetailIds = GetWebFormActivityDetails(fieldValues, tracer);
                                            // Leaves the loop over linked rows, so later ones are
                                            // not searched.
                                            break;
                                        }
                                    }
                                }


                            }
                        }
                    }

                    if (foundMatch)
                    {
                        tracer.Trace("Match found {0}", relatedEntityCollection.Entities[0].LogicalName);
                        // When several records match, the first one the query returns becomes the
                        // regarding record; the query sets no ordering.
                        updateRegarding = SetRegardingObject(relatedEntityCollection.Entities[0].Id, relatedEntityCollection.Entities[0].LogicalName, tracer);
                    }
                    else
                    {
                        tracer.Trace("No match found, creating regarding record");
                        // Second attempt: the form's own definitions, where only definitions whose
                        // powr_submitoptin is true become search conditions.
                        var formFields = new List<FormField>();

                        if (webFormActivityDetails != null && webFormActivityDetails.Entities.Count > 0)
                        {
                            tracer.Trace("Creating field value list from custom web form fields");
                            formFields = GetFormFieldValues(forms, webFormActivityDetails, tracer);
                            tracer.Trace("Form field value list complete!");
                            // Gives each field its type from the related entity's metadata; this
                            // call also sets hasOwnerAttribute, which is later handed to
                            // CreateRelatedEntityRecord.
                            FormFieldsMetadataConverter(webform.RelatedEntityName, ref formFields, ref hasOwnerAttribute, service, tracer);

                            relatedEntityCollection = PullRelatedEntityRecord(formFields, webform.RelatedEntityName, service, webform, tracer);


                            if (relatedEntityCollection != null && relatedEntityCollection.Entities.Count > 0)
                            {
                                foundMatch = true;
                                updateRegarding = SetRegardingObject(relatedEntityCollection.Entities[0].Id, relatedEntityCollection.Entities[0].LogicalName, tracer);

                                tracer.Trace("Match found web form record");
                                tracer.Trace(string.Format("Web Form IDS: {0}", relatedEntityCollection.Entities[0].LogicalName));
                                webFormActivityDetailIds = GetWebFormActivityDetails(formFields, tracer);

                            }
                        }
                        else
                        {
                            tracer.Trace("Custom Web form fields count is {0}", webFormActivityDetails == null ? 0 : webFormActivityDetails.Entities.Count);
                        }

                        // Reached when neither search found a record, including when the form has
                        // no field definitions at all.
                        if (!foundMatch)
                        {
                            tracer.Trace("No match for related entity {0} found, creating regarding record",webform.RelatedEntityName);
                            // The field list is rebuilt and converted again here, so this branch
                            // also runs when the definitions were missing and the block above was
                            // skipped; with null definitions the list comes back empty.
                            formFields = GetFormFieldValues(forms, webFormActivityDetails, tracer);
                            FormFieldsMetadataConverter(webform.RelatedEntityName, ref formFields, ref hasOwnerAttribute, service, tracer);
                            if (formFields.Count > 0)
                            {
                                tracer.Trace("Creating field value list from custom web form fields, count is {0}", formFields.Count);
                            }
                            // Arguments bind by position. The value of hasOwnerAttribute fills
                            // submitOptIn, retrievedWebform fills webFormActivity, and
                            // lookupsValid fills hasAttachment.
                            var RecordId = CreateRelatedEntityRecord(webform.RelatedEntityName, formFields, webform, hasOwnerAttribute, service, retrievedWebform, lookupsValid, ref webFormActivityDetailIds, tracer, submittedOn);

                            // Null means a campaign response could not be made without a campaign,
                            // and the Guid.Empty text means nothing was created because the new
                            // record had no attributes; both leave the regarding reference empty.
                            if (!string.IsNullOrWhiteSpace(RecordId) && RecordId != Guid.Empty.ToString())
                            {
                                if (webform.RelatedEntityName == "campaignresponse" && webform.CampaignId != null)
                                {
                                    // The submission regards the form's campaign, logical name included.
                                    updateRegarding = SetRegardingObject(webform.CampaignId.Id, webform.CampaignId.LogicalName, tracer);
                                }
                                else
                                {
                                    // Otherwise the newly created record itself becomes the
                                    // regarding record.
                                    updateRegarding = SetRegardingObject(new Guid(RecordId), webform.RelatedEntityName, tracer);
                                }
                            }
                        }

                    }
                }


                tracer.Trace("Check regarding has been set");
                // Both branches write the activity's name, subject and timestamps; only a
                // non-empty reference is stored as regarding, and only then can detail rows be
                // marked.
                if (updateRegarding.Id == Guid.Empty)
                {
                    tracer.Trace("Updated Regarding is empty!", updateRegarding.Id);
                    UpdateWebFormActivity(webFormActivity, webform.Name, updateRegarding, service, tracer);
                }
                else 
                {
                    tracer.Trace("Updating Regarding no longer empty!", updateRegarding.Id);
                    UpdateWebFormActivity(webFormActivity, webform.Name, updateRegarding, service, tracer);
                    // Rows are marked only when the attachment check passed; ids gathered by the
                    // search paths stay unused when it did not.
                    if (lookupsValid)
                    {
                        tracer.Trace("Updating web form activity detail...");
                        if (webFormActivityDetailIds.Count > 0)
                        {
                            var multipleResponse = UpdateWebFormActivityDetail(webFormActivityDetailIds, service, tracer);

                            tracer.Trace("Multiple response received. Checking results....");

                            // ContinueOnError is false, so the batch halts at the first failed
                            // update; faults are only traced here and do not stop the run.
                            foreach (var response in multipleResponse.Responses)
                            {
                                if (response.Fault != null)
                                {
                                    tracer.Trace("Web form activity detail update index {0} has error {1}", response.RequestIndex, response.Fault);
                                }
                            }
                        }
                        else
                        {
                            tracer.Trace("Web Form Activity Details were not found");
                        }
                    }
                }

                #region Campaign response
                // A campaign response is made only for these three related entity names and only
                // when the form has a campaign with a non-empty id; it runs whether or not a
                // regarding record was found.
                if (webform.RelatedEntityName == StringResolver.GetString(4657) || webform.RelatedEntityName == "lead" || webform.RelatedEntityName == "account")
                {
                    if (webform.CampaignId != null)
                    {
                        if (webform.CampaignId.Id != Guid.Empty)
                        {
                            // The new campaign response regards the web form activity itself,
                            // while the record chosen above is placed in its party list.
                            EntityReference regarding = new EntityReference();
                            regarding.Id = webFormActivity.Id;
                            regarding.LogicalName = webFormActivity.LogicalName;
                            if (webFormActivity.Attributes.Contains("powr_name"))
                            {
                                regarding.Name = webFormActivity.Attributes["powr_name"].ToString();
                            }
                            tracer.Trace("Trying to update regarding : ");
                            // The returned id is only traced.
                            var webformProcessorId = CreateInitialCampaignResponse(updateRegarding, webform, regarding, service, tracer);
                            tracer.Trace("We have campaign webformprocessor id in next:", webformProcessorId);
                        }
                        else
                        {
                            tracer.Trace(StringResolver.GetString(4914));
                        }
                    }
                }

                #endregion


                #region Custom OptIn Handling

                tracer.Trace("Checking if this web form has OptIn handling...");

                // Only the first submitted row under a criteria 311060009 definition with a
                // nonblank value creates an opt-in record; both loops stop right after it.
                if (webform.OptinSelection)
                {
                    if (forms != null && forms.Entities.Count > 0 && webFormActivityDetails != null && webFormActivityDetails.Entities.Count > 0)
                    {

                        bool optInisSet = false;
                        foreach (var form in forms.Entities)
                        {
                            var formField = form;

                            foreach (var webFormActivityDetail in webFormActivityDetails.Entities)
                            {
                                if (webFormActivityDetail.Id == formField.GetAttributeValue<EntityReference>("powr_fieldname").Id)
                                {
                                    if (webFormActivityDetail.Attributes.Contains("powr_matchcriteria"))
                                    {
                                        if (((OptionSetValue)webFormActivityDetail.Attributes["powr_matchcriteria"]).Value.Equals(311060009))
                                        {
                                            if (!string.IsNullOrWhiteSpace(formField.GetAttributeValue<string>("powr_value")))
                                            {
                                                tracer.Trace("Found matching record with the OptIn criteria setting to optIsSet to true..");
                                                // The web form reference is read from the activity's
                                                // lookup, not from the loaded WebForm.
                                                PowerPack_OptInHandling(formField.Attributes["powr_value"].ToString(), webFormActivity.GetAttributeValue<EntityReference>("powr_webform"), service, tracer);

                                                optInisSet = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            if (optInisSet)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    tracer.Trace("Web Form has no OptIn handling");
                }

                #endregion

                tracer.Trace("Checking if notification email has been provided..");
                // NotifyEmail may hold several addresses; SendMessageEmail splits it and does not
                // throw, so a mail failure does not stop the status update below.
                if (forms != null && webform.NotifyEmail != null)
                {
                    tracer.Trace("Sending notification to: {0}", webform.NotifyEmail);
                    string notificationEmail = webform.NotifyEmail;
                    SendMessageEmail(notificationEmail, webFormActivity, forms, webform.Name, service, webform, tracer);
                }
                else
                {
                    tracer.Trace("No notification email provided for web form");
                }

                tracer.Trace("Setting web form activity to process status..");
                // The final status is set only after every earlier step succeeded; any exception
                // above jumps to the catch and leaves the status unchanged.
                webFormActivity["statuscode"] = new OptionSetValue(311060004);

                if (matchStatusSet)
                {
                    webFormActivity["powr_matchstatuscode"] = new OptionSetValue(311060001);
                }

                // This second Update also sends the name, subject, timestamps and regarding set
                // earlier on the same object.
                service.Update(webFormActivity);

                tracer.Trace("Web Form Processor Completed Successfully!");

            }
            catch (Exception e)
            {
                tracer.Trace(string.Format("{0}", e.ToString()));
                // Every failure, including the component check above, reaches the caller as an
                // InvalidPluginExecutionException whose message is the full exception text, with a
                // fixed-text inner exception.
                throw new InvalidPluginExecutionException(e.ToString(), new InvalidPluginExecutionException("Web Form Processor Completed"));
            }

        }

        
        /// <summary>
        /// Creates one campaign response for the form's campaign and returns its id as text.
        /// regardingActivity goes into the party list under the resolved column name,
        /// webFormActivityReference becomes regardingobjectid, receivedon is the current UTC time,
        /// and the owner is copied only when the form has one.
        /// </summary>
        private string CreateInitialCampaignResponse(EntityReference regardingActivity, WebForm webForm, EntityReference webFormActivityReference, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                Entity campaignResponse = new Entity();
                string campaignResponseid = string.Empty;

                campaignResponse.LogicalName = "campaignresponse";
                string name = string.Empty;
                // A null form name leaves the subject as the bare prefix.
                if (webForm.Name != null)
                {
                    name = webForm.Name;
                }

                campaignResponse["campaignid"] = webForm.CampaignId;
                campaignResponse["subject"] = "New Campaign Response Enquiry Created - " + name;
                if (regardingActivity != null)
                {
                    Entity activityParty = new Entity("activityparty");
                    activityParty["partyid"] = regardingActivity;
                    campaignResponse[StringResolver.GetString(5891)] = new EntityCollection() { Entities = { activityParty } };
                }

                campaignResponse["regardingobjectid"] = webFormActivityReference;
                campaignResponse["receivedon"] = DateTime.UtcNow;
                campaignResponse["responsecode"] = new OptionSetValue(6);
                if (webForm.OwnerId != null)
                {
                    campaignResponse["ownerid"] = webForm.OwnerId;
                }
                if (campaignResponse.Attributes.Count > 0)
                {
                    campaignResponseid = service.Create(campaignResponse).ToString();
                }

                return campaignResponseid;
            }
            catch (Exception e)
            {
                tracer.Trace("Error creating initial call response record!", new object[] { e.ToString() });
                // Passed on to Execute, whose catch wraps it.
                throw (e);
            }
        }
        /// <summary>
        /// Creates one record of the resolved entity type: the submitted value goes into two
        /// columns, the web form reference into a third and a fixed option value into a fourth. No
        /// existing record is looked up first, so each run that reaches this creates a new one.
        /// </summary>
        private void PowerPack_OptInHandling(string fieldValue, EntityReference relatedEntity, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                Entity optInRecord = new Entity(StringResolver.GetString(6064));

                optInRecord.Attributes[StringResolver.GetString(6097)] = fieldValue;
                optInRecord.Attributes[StringResolver.GetString(6128)] = fieldValue;
                optInRecord.Attributes[StringResolver.GetString(6153)] = relatedEntity;
                optInRecord.Attributes[StringResolver.GetString(6190)] = new OptionSetValue(311060000);

                service.Create(optInRecord);
            }
            catch (Exception ex)
            {
                tracer.Trace(StringResolver.GetString(6223), new object[] { ex.ToString() });
                throw;
            }
        }

        /// <summary>
        /// Builds HTML text listing each submitted row as field and value, followed by a link to
        /// the activity record. Text taken from the activity or the submission is passed through
        /// WebUtility.HtmlEncode before it is appended, so markup in submitted values appears as
        /// text.
        /// </summary>
        private string BuildEmailBody(Entity webFormActivity, EntityCollection webFormDetail, IOrganizationService service, ITracingService tracer)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(StringResolver.GetString(6286));
                sb.AppendLine("Thank you for completing our" + (webFormActivity.Contains("powr_name") ? System.Net.WebUtility.HtmlEncode(webFormActivity.Attributes["powr_name"].ToString()) : string.Empty) + "<br>");
                sb.AppendLine("Submitted By: " + (webFormActivity.Contains("subject") ? System.Net.WebUtility.HtmlEncode(webFormActivity.Attributes["subject"].ToString()) : string.Empty) + "<br>");

                sb.Append(@"------------------------");

                sb.Append(@"
                            <td><b>Field</td>
                            <td><b>Value</td>");

                sb.Append(StringResolver.GetString(7236));
                sb.Append(@"");

                string field = string.Empty;
                string value = string.Empty;

                //format message body
                if (webFormDetail.Entities != null)
                {
                    if (webFormDetail.Entities.Count > 0)
                    {
                        // field and value are reset in every branch for each row, so nothing
                        // carries over from the previous row.
                        foreach (var entity in webFormDetail.Entities)
                        {
                            if (entity.Attributes.Contains("powr_fieldname"))
                            {

                                var entityReference = entity.Attributes["powr_fieldname"] as EntityReference;
                                if (entityReference != null)
                                {
                                    // The label shown is the Name carried on the powr_fieldname
                                    // lookup of the submitted row.
                                    field = entityReference.Name;
                                }
                                else
                                {
                                    field = string.Empty;
                                }

                            }
                            else
                            {
                                field = string.Empty;
                            }

                            if (entity.Attributes.Contains("powr_value"))
                            {
                                value = entity.Attributes["powr_value"].ToString();
                            }
                            else
                            {
                                value = string.Empty;
                            }


                            sb.Append(@"
                                        - " + System.Net.WebUtility.HtmlEncode(field) + StringResolver.GetString(7534));

                            // Blank values are replaced by a fixed placeholder from the string
                            // table; other values are encoded first.
                            sb.Append(string.IsNullOrWhiteSpace(value) ? StringResolver.GetString(7728) : System.Net.WebUtility.HtmlEncode(value));

                            sb.Append(@"");

                        }
                    }
                }

                sb.Append(@"
                          ");

                tracer.Trace("Building response url...");
                // BuildRecordUrl returns a dictionary keyed by a flag; the true entry is used when
                // present, otherwise the false entry is read and a different closing text is
                // appended.
                var replacedUrl = new UrlBuilder(service, tracer).BuildRecordUrl(webFormActivity.Id.ToString(), "powr_webformactivity");

                if (replacedUrl.ContainsKey(true))
                {
                    sb.Append(@"<br/>You can view this response <span style=""text-align:center;""><a href=""" + replacedUrl[true] + @""">here</a></span>");
                }
                else
                {
                    sb.Append(@"<br />You can view this response <span style=""text-align:center;""><a href=""" + replacedUrl[false] + StringResolver.GetString(8124));
                }

                tracer.Trace("Completed building response url!");
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(8367), new object[] { e.ToString() });
                throw;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sends a separate email to each address found in notificationEmail, each from and owned
        /// by the form's owner, all sharing one body and subject. The body is built once, before
        /// the loop.
        /// </summary>
        private void SendMessageEmail(string notificationEmail, Entity webFormActivity, EntityCollection webFormDetail, string webFormName, IOrganizationService service, WebForm webForm, ITracingService tracer)
        {
            try {

                var body = BuildEmailBody(webFormActivity, webFormDetail, service, tracer);

                var subject = "Web Form Submitted";
                if (!string.IsNullOrWhiteSpace(webFormName))
                {
                    subject = webFormName;
                }

                // SplitString returns only the regex matches, so text between them is dropped, and
                // no match means no email at all.
                foreach (var item in SplitString(notificationEmail, tracer))
                {
                    Entity email = new Entity("email");

                    tracer.Trace("Filling email from information...");
                    // The sender is always built as a systemuser reference from the owner's id,
                    // whatever entity type the owner reference names.
                    EntityReference fromRef = new EntityReference("systemuser", webForm.OwnerId.Id);
                    Entity fromParty = new Entity("activityparty");
                    fromParty["partyid"] = fromRef;

                    tracer.Trace("Filling email from...");
                    EntityCollection fromCollection = new EntityCollection();
                    fromCollection.Entities.Add(fromParty);
                    email.Attributes["from"] = fromCollection;

                    tracer.Trace("to");
                    EntityCollection toCollection = new EntityCollection();
                    Entity toactivityparties = new Entity("activityparty");
                    toactivityparties[StringResolver.GetString(10627)] = item;
                    toCollection.Entities.Add(toactivityparties);
                    email.Attributes["to"] = toCollection;

                    tracer.Trace("Filling email subject with entered webform...");
                    email.Attributes[StringResolver.GetString(10713)] = body;
                    email.Attributes["subject"] = subject;

                    if (webForm.OwnerId.Id != Guid.Empty)
                    {
                        tracer.Trace("Filling email owner...");
                        email.Attributes["ownerid"] = webForm.OwnerId;
                    }

                    tracer.Trace("Creating email...");
                    Guid id = service.Create(email);

                    tracer.Trace("Sending email...");
                    // IssueSend true makes the platform actually send the created email rather
                    // than only mark it; the tracking token is empty.
                    SendEmailRequest sendreq = new SendEmailRequest { EmailId = id, TrackingToken = "", IssueSend = true };

                    service.Execute(sendreq);
                    tracer.Trace("Email sent");

                }
            }
            catch (Exception ex)
            {
                // The try covers the whole loop, so a failure on one address also skips the
                // remaining ones; the error is only traced and Execute carries on.
                tracer.Trace("Error sending email...", new object[] {ex.ToString()});
                tracer.Trace("Continuing...");
            }
        }

        /// <summary>
        /// Marks every given detail row by setting the resolved status column to option 311060000
        /// in a single ExecuteMultiple batch, and returns the batch response so Execute can trace
        /// faults by request index.
        /// </summary>
        private Microsoft.Xrm.Sdk.Messages.ExecuteMultipleResponse UpdateWebFormActivityDetail(List<Guid> listOfWebFormActivitysDetailIds, IOrganizationService service, ITracingService tracer)
        {
            // ReturnResponses is true so each request gets a response entry; with ContinueOnError
            // false the batch halts at the first failed update and the rows after it stay
            // unmarked.
            ExecuteMultipleResponse multipleResponse= new ExecuteMultipleResponse();
            try
            {

                //Updating web form activity in multiple at once..
                ExecuteMultipleRequest multipleRequest = new ExecuteMultipleRequest()
                {
                    Settings = new ExecuteMultipleSettings()
                    {
                        ContinueOnError = false,
                        ReturnResponses = true
                    },
                    Requests = new OrganizationRequestCollection()
                };

                tracer.Trace("Iterating guids collection to set to process status...");
                foreach (Guid guid in listOfWebFormActivitysDetailIds)
                {
                    tracer.Trace("Setting guid: {0} to processed..", guid);
                    // Only the id and the one column are sent, so no other column of the row
                    // changes.
                    Entity entity = new Entity("powr_webformactivitydetail");
                    entity.Id = guid;
                    entity[StringResolver.GetString(8657)] = new OptionSetValue(311060000);



                    UpdateRequest updateWebFormActivityDetailRequest = new UpdateRequest
                    {
                        Target = entity
                    };
                    multipleRequest.Requests.Add(updateWebFormActivityDetailRequest);
                }

                tracer.Trace("Total list of guids to set to processed is: {0}..", listOfWebFormActivitysDetailIds.Count);
               
                tracer.Trace("Executing multiple request to complete guid(s)...");
                multipleResponse = (ExecuteMultipleResponse)service.Execute(multipleRequest);
                tracer.Trace("Multiple request completed..");

                
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(8985), new object[] {e.ToString()});
                throw;
            }

            return multipleResponse;
        }

        /// <summary>
        /// Builds a new record of entityName from the converted fields, creates it and copies
        /// matched activities onto it. Returns the new id as text, the Guid.Empty text when no
        /// attribute was set and nothing was created, or null when a campaign response has no
        /// campaign. The ref list receives ids of attachment-type fields when hasAttachment is
        /// true.
        /// </summary>
        private string CreateRelatedEntityRecord(string entityName, List<FormField> resultCollection, WebForm webformRef, bool submitOptIn, IOrganizationService service, Entity webFormActivity, bool hasAttachment, ref List<Guid> webFormActivityDetailIds, ITracingService tracer, DateTime? submittedOn = null)
        {
            try
            {
                Entity entity = new Entity(entityName);
                Guid retVal = Guid.Empty;
                List<Entity> entityActivities = new List<Entity>();

                if (resultCollection != null)
                {
                    tracer.Trace("Iterating Formfields..");
                    foreach (var field in resultCollection)
                    {
                        // A field is written only when it has both a target column and a nonblank
                        // value; the converter may still skip it when the value does not parse for
                        // the column type.
                        if (!string.IsNullOrWhiteSpace(field.MapToField))
                        {
                            if (!string.IsNullOrWhiteSpace(field.FieldValue))
                            {
                                entity = ConvertValueToApropriateDataType(entity, field, entityName, service, tracer);
                                
                            }
                        }

                        // Fields with FieldValueType 311060011 either join the ref list to be
                        // marked later or, when hasAttachment is false and the field is flagged
                        // AttachtoRecord, have their first related activity looked up for copying.
                        if (field.FieldValueType == 311060011 && hasAttachment)
                        {
                            webFormActivityDetailIds.Add(field.ActivityDetailId);
                        }
                        else if (field.FieldValueType == 311060011)
                        {
                            if (field.AttachtoRecord)
                            {
                                var matchedEntityActivity = GetMatchedEnttyFromFormFields(field.ActivityDetailId, service, tracer);

                                if (matchedEntityActivity != null)
                                {
                                    entityActivities.Add(matchedEntityActivity);
                                }
                            }
                        }
                    }
                }

                // A campaign response cannot be made without a campaign; null is returned before
                // anything is created, and Execute then leaves the regarding empty.
                if (entityName == "campaignresponse")
                {
                    if (webformRef.CampaignId != null)
                    {
                        entity["campaignid"] = webformRef.CampaignId;
                    }
                    else
                    {
                        return null;
                    }
                    
                }

                // True when the target entity has an ownerid attribute; then the form's owner, if
                // its id is not empty, becomes the new record's owner.
                if (submitOptIn)
                {
                    if(webformRef.OwnerId.Id != Guid.Empty) {
                    entity["ownerid"] = webformRef.OwnerId;
                    }
                }

                // The submission time is written to createdon, so the new record carries the
                // activity's powr_submittedon value when one was given.
                if (submittedOn != null && submittedOn.HasValue)
                {
                    tracer.Trace("Submit On was added");
                     entity["createdon"] = submittedOn;
                     tracer.Trace("Submit On has been set on created entity");
                }
                else
                {
                    tracer.Trace("Submit On was not added to entity creation");
                }
                

                // With no attribute set nothing is created and retVal stays Guid.Empty. Example:
                // all fields blank on an entity other than campaignresponse, with no owner copied
                // and no submission time, gives an empty entity.
                if (entity.Attributes.Count > 0)
                {
                    retVal = service.Create(entity);

                    if (entityActivities.Count > 0)
                    {
                        var newEntityRef = new EntityReference { Id = retVal, LogicalName = entityName };

                        // Each matched activity is copied as a new record of the same logical name
                        // carrying only subject, description, content and notetext, linked through
                        // objectid to the new record; the source activity is left as it was.
                        foreach (var entityAct in entityActivities)
                        {
                            var entAct = entityAct;
                            var newActivity = new Entity();

                            newActivity.LogicalName = entAct.LogicalName;


                            if (entAct.Attributes.Contains("subject"))
                            {
                                if (entAct.Attributes["subject"] != null)
                                {
                                    newActivity.Attributes["subject"] = entAct["subject"];
                                }
                            }

                            if (entAct.Attributes.Contains("description"))
                            {
                                if (entAct.Attributes["description"] != null)
                                {
                                    newActivity.Attributes["description"] = entAct["description"];
                                }
                            }

                            if (entAct.Attributes.Contains("content"))
                            {
                                if (entAct.Attributes["content"] != null)
                                {
                                    newActivity.Attributes["content"] = entAct["content"];
                                }
                            }

                            if (entAct.Attributes.Contains("notetext"))
                            {
                                if (entAct.Attributes["notetext"] != null)
                                {
                                    newActivity.Attributes["notetext"] = entAct["notetext"];
                                }
                            }


                            newActivity["objectid"] = newEntityRef;
                            service.Create(newActivity);
                        }
                    }
                }

                return retVal.ToString();

            }
            catch (Exception e)
            {
                tracer.Trace("Unable to create record!", new object[] {e.ToString()});
                throw;
            }
        }

        /// <summary>
        /// Returns true as soon as one submitted row, under a definition with criteria 311060011,
        /// holds a nonempty value that Utility.TryParseJSON reads as a
        /// WebFormActivityDetailAttachment with PullAttachments set. Null or empty inputs, other
        /// criteria, or JSON that fails to parse all give false.
        /// </summary>
        private bool ValidateLookupMatches(EntityCollection attachtorecord, EntityCollection webFormActivityDetails, ITracingService tracer)
        {
            bool retVal = false;
            try
            {
                if (attachtorecord != null)
                {
                    if (webFormActivityDetails != null)
                    {
                        if (attachtorecord.Entities.Count > 0)
                        {
                            if (webFormActivityDetails.Entities.Count > 0)
                            {
                                foreach (var attachtorecordEntity in attachtorecord.Entities)
                                {
                                    var foundMatch = attachtorecordEntity;
                                    foreach (var entityActivityDetail in webFormActivityDetails.Entities)
                                    {
                                        var entityToFind = entityActivityDetail;

                                        if (entityActivityDetail.Id == attachtorecordEntity.GetAttributeValue<EntityReference>("powr_fieldname").Id)
                                        {
                                            if (entityToFind.Attributes.Contains("powr_matchcriteria"))
                                            {
                                                var fieldValue = ((OptionSetValue)entityToFind.Attributes["powr_matchcriteria"]).Value;
                                                if (fieldValue == 311060011)
                                                {
                                                    if(foundMatch.GetAttributeValue<string>("powr_value") != null)
                                                    {
                                                        if (foundMatch.GetAttributeValue<string>("powr_value") != string.Empty)
                                                        {
                                                            var jsonString = foundMatch.GetAttributeValue<string>("powr_value");
                                                            tracer.Trace("Attempting to deserialize attach to record matches.");
                                                            Result<WebFormActivityDetailAttachment> parseResult = Utility.TryParseJSON<WebFormActivityDetailAttachment>(jsonString, tracer);
                                                            if (parseResult.Success)
                                                            {
                                                                if (parseResult.Data.PullAttachments)
                                                                {
                                                                    retVal = true;
                                                                    // This break leaves only the inner loop; the retVal
                                                                    // check below then ends the outer loop.
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (retVal)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                tracer.Trace("Unable to validate lookup matches!", new object[] {e.ToString()});
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Searches entityName for records equal to every searchable field at once, joined with
        /// AND. Returns null when no field produced a condition, an empty collection when
        /// formFields is null or empty, and otherwise the query result with all columns loaded.
        /// </summary>
        private EntityCollection PullRelatedEntityRecord(List<FormField> formFields, string entityName, IOrganizationService service, WebForm webform, ITracingService tracer)
        {
            EntityCollection retVal = new EntityCollection();
            try
            {
                if (formFields != null)
                {
                    if (formFields.Count > 0)
                    {
                        FilterExpression filter = new FilterExpression();
                        filter.FilterOperator = LogicalOperator.And;

                        for (int i = 0; i < formFields.Count; i++)
                        {
                            var field = formFields[i];

                            // Only fields with search above zero take part: GetFormFieldValues
                            // sets 1 only for definitions whose powr_submitoptin is true, while
                            // RetrieveMetadataFromEntity sets 1 for every field.
                            if (field.search > 0 && !string.IsNullOrWhiteSpace(field.MapToField) && !string.IsNullOrWhiteSpace(field.FieldValue))
                            {
                                ConditionExpression condition = new ConditionExpression();
                                condition.Operator = ConditionOperator.Equal;

                                // Option and yes/no fields are compared through the target column
                                // name plus a fixed suffix from the string table, using the raw
                                // submitted text rather than OptionValue.
                                if (field.FieldType == AttributeTypeCode.Picklist || field.FieldType == AttributeTypeCode.Boolean)
                                {
                                    condition.AttributeName = field.MapToField + StringResolver.GetString(9678);
                                    condition.Values.Add(field.FieldValue);
                                    filter.Conditions.Add(condition);
                                }
                                else if (field.FieldType == AttributeTypeCode.DateTime)
                                {
                                    DateTime dateVal;
                                    // Values that fail to parse add no condition, so the search
                                    // narrows on fewer columns. Example: an Integer field holding
                                    // '12x' is dropped and the remaining conditions alone decide
                                    // the match.
                                    if (DateTime.TryParse(field.FieldValue, out dateVal))
                                    {
                                        condition.AttributeName = field.MapToField;
                                        condition.Values.Add(dateVal);
                                        filter.Conditions.Add(condition);
                                    }
                                }
                                else if (field.FieldType == AttributeTypeCode.Integer)
                                {
                                    int intVal = 0;
                                    if (int.TryParse(field.FieldValue, out intVal))
                                    {
                                        condition.AttributeName = field.MapToField;
                                        condition.Values.Add(intVal);
                                        filter.Conditions.Add(condition);
                                    }
                                }
                                else if (field.FieldType == AttributeTypeCode.Money)
                                {
                                    decimal moneyVal;
                                    if (decimal.TryParse(field.FieldValue, out moneyVal))
                                    {
                                        condition.AttributeName = field.MapToField;
                                        condition.Values.Add(moneyVal);
                                        filter.Conditions.Add(condition);
                                    }
                                }
                                else if (field.FieldType == AttributeTypeCode.Decimal)
                                {
                                    decimal decVal;
                                    if (decimal.TryParse(field.FieldValue, out decVal))
                                    {
                                        condition.AttributeName = field.MapToField;
                                        condition.Values.Add(decVal);
                                        filter.Conditions.Add(condition);
                                    }
                                }
                                else if (field.FieldType == AttributeTypeCode.Double)
                                {
                                    double dblVal = 0;
                                    if (double.TryParse(field.FieldValue, out dblVal))
                                    {
                                        condition.AttributeName = field.MapToField;
                                        condition.Values.Add(dblVal);
                                        filter.Conditions.Add(condition);
                                    }
                                }
                                else
                                {
                                    // Any other type, including text, memo, lookups and fields
                                    // whose type was never set, is compared as the raw string.
                                    condition.AttributeName = field.MapToField;
                                    condition.Values.Add(field.FieldValue);
                                    filter.Conditions.Add(condition);
                                }
                            }
                        }

                        // Returning null here keeps a query with no conditions from returning
                        // every record of the entity.
                        if (filter.Conditions == null || filter.Conditions.Count <= 0)
                        {
                            return null;
                        }

                        // The campaign condition is added only after at least one field condition
                        // exists, so it never drives a search on its own.
                        if (entityName == "campaignresponse")
                        {
                            if (webform.CampaignId != null)
                            {
                                ConditionExpression campaignCondition = new ConditionExpression();
                                campaignCondition.AttributeName = "campaignid";
                                campaignCondition.Operator = ConditionOperator.Equal;
                                campaignCondition.Values.Add(webform.CampaignId.Id);
                                filter.Conditions.Add(campaignCondition);
                            }
                        }

                        QueryExpression query = new QueryExpression(entityName);
                        query.ColumnSet = new ColumnSet();
                        query.ColumnSet.AllColumns = true;
                        query.Criteria.AddFilter(filter);

                        retVal = service.RetrieveMultiple(query);
                    }
                }
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(9687), new object[] { e.ToString() });
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Builds one AND filter holding the single condition. Returns null, not an empty
        /// collection, when nothing matches, so every caller tests for null.
        /// </summary>
        private EntityCollection RetrieveMultiple(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression conditionExpressions, ITracingService tracer)
        {
            EntityCollection retVal = new EntityCollection();
            try
            {
                var query = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = columnSet,
                    Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression()
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    conditionExpressions
                                }

                            }
                        }
                    }
                };

                retVal = service.RetrieveMultiple(query);

                if (retVal.Entities.Count <= 0)
                {
                    return null;
                }
            }
            catch(Exception e)
            {
                tracer.Trace("Unable to retrieve entityName: {0}",e.ToString());
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Same query shape with three AND conditions; the service's collection is handed back as
        /// it comes, so callers of this overload get an empty collection when no row matches.
        /// </summary>
        private EntityCollection RetrieveMultiple(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression matchesCondition, ConditionExpression valueIsNotNull, ConditionExpression formNameIsNotNull, ITracingService tracer)
        {
            EntityCollection retVal = new EntityCollection();
            try
            {
                var query = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = columnSet,
                    Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression()
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    matchesCondition, valueIsNotNull, formNameIsNotNull
                                }
                            }
                        }
                    }
                };

                retVal = service.RetrieveMultiple(query);

                if (retVal.Entities.Count < 0)
                {
                    return null;
                }
            }
            catch(Exception e)
            {
                tracer.Trace("Unable to retrieve entityName: {0}", e.ToString());
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Pairs submitted rows (primary) with mapping rows (secondary) that share the same
        /// powr_fieldname id, turning each pair into a searchable FormField with the mapping's
        /// target column and the submitted value. Each field id is used once, so when a field was
        /// submitted twice only the first submitted row counts. Returns an empty list when
        /// secondary is null or either side is empty.
        /// </summary>
        private List<FormField> RetrieveMetadataFromEntity(EntityCollection primary, EntityCollection secondary, ITracingService tracer)
        {
            var fieldDetailsResults = new List<FormField>();
            var firstInstanceFormField = new List<Guid>();
            try
            {
                if (secondary != null && !(primary.Entities.Count == 0 || secondary.Entities.Count == 0))
                {
                    foreach (var submittedRow in primary.Entities)
                    {
                        foreach (var formField in secondary.Entities)
                        {
                            if (submittedRow.GetAttributeValue<EntityReference>("powr_fieldname").Id == formField.GetAttributeValue<EntityReference>("powr_fieldname").Id)
                            {
                                if (!firstInstanceFormField.Contains(submittedRow.GetAttributeValue<EntityReference>("powr_fieldname").Id))
                                {
                                    var fieldDetails = new FormField();
                                    fieldDetails.search = 1;

                                    if (formField.Contains("powr_targetfield"))
                                    {
                                        fieldDetails.MapToField = formField.GetAttributeValue<string>("powr_targetfield");
                                    }

                                    if (submittedRow.Contains("powr_value"))
                                    {
                                        fieldDetails.FieldValue = submittedRow.GetAttributeValue<string>("powr_value");
                                    }

                                    
                                    firstInstanceFormField.Add(submittedRow.GetAttributeValue<EntityReference>("powr_fieldname").Id);
                                    fieldDetailsResults.Add(fieldDetails);

                                    // Stops scanning mappings for this row, so a field with two
                                    // mappings uses only the first.
                                    break;
                                }

                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                tracer.Trace("Unable to retrieve metadata from entity!", new object[] { e.ToString() });
                throw;
            }

            return fieldDetailsResults;
               
        }

        /// <summary>
        /// Pairs submitted rows with field definitions by the definition's Id and fills one
        /// FormField per definition with the submitted value, target column, criteria, label,
        /// attach flag and search flag. ActivityDetailId holds the submitted row's id, which later
        /// serves both for marking the row and for finding its related activity.
        /// </summary>
        private List<FormField> GetFormFieldValues(EntityCollection formFields, EntityCollection webFormActivityDetails, ITracingService tracer)
        {
            var retVal = new List<FormField>();
            var firstInstanceFormField = new List<Guid>();

            try
            {
                if (webFormActivityDetails != null && formFields.Entities.Count != 0 && webFormActivityDetails.Entities.Count != 0)
                {
                    foreach (var formField in formFields.Entities)
                    {
                        foreach (var activityDetails in webFormActivityDetails.Entities)
                        {
                            if (activityDetails.Id == formField.GetAttributeValue<EntityReference>("powr_fieldname").Id)
                            {
                                if (!firstInstanceFormField.Contains(activityDetails.Id))
                                {
                                    var fieldDetails = new FormField();
                                    fieldDetails.ActivityDetailId = formField.Id;
                                    // search is 1 when powr_submitoptin is true, 0 when false and
                                    // -1 when the column is absent; only 1 turns the field into a
                                    // search condition.
                                    if (activityDetails.Attributes.Contains("powr_submitoptin"))
                                    {
                                        if ((bool) activityDetails.Attributes["powr_submitoptin"] == true)
                                        {
                                            fieldDetails.search = 1;

                                        }
                                        else
                                        {
                                            fieldDetails.search = 0;
                                        }
                                    }
                                    else
                                    {
                                        fieldDetails.search = -1;
                                    }

                                    if (activityDetails.Attributes.Contains("powr_targetfield"))
                                    {
                                        fieldDetails.MapToField = activityDetails.Attributes["powr_targetfield"].ToString();
                                    }

                                    if (formField.Attributes.Contains("powr_value"))
                                    {
                                        fieldDetails.FieldValue = formField.Attributes["powr_value"].ToString();
                                    }

                                    if (activityDetails.Attributes.Contains("powr_matchcriteria"))
                                    {
                                        fieldDetails.FieldValueType = ((OptionSetValue)activityDetails.Attributes["powr_matchcriteria"]).Value;
                                    }
                                    else
                                    {
                                        // Without criteria, FieldValueType is -1, which matches
                                        // none of the option values compared elsewhere.
                                        fieldDetails.FieldValueType = -1;
                                    }

                                    if (activityDetails.Attributes.Contains("powr_name"))
                                    {
                                        fieldDetails.FieldLabel = activityDetails.Attributes["powr_name"].ToString();
                                    }

                                    if (activityDetails.Contains("powr_targetfieldtype"))
                                    {
                                        fieldDetails.AttachtoRecord = activityDetails.GetAttributeValue<bool>("powr_targetfieldtype");
                                    }

                                    // Keyed on the definition id, so a definition answered by two
                                    // submitted rows keeps only the first row's value.
                                    firstInstanceFormField.Add(activityDetails.Id);
                                    retVal.Add(fieldDetails);
                                    break;

                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                tracer.Trace("Unable to create field value list!", new object[] {e.ToString()});
                throw;
            }

            return retVal;
        }
        /// <summary>
        /// Collects the ActivityDetailId of every field whose FieldValueType is 311060011, in list
        /// order; these are the rows Execute may later mark.
        /// </summary>
        private List<Guid> GetWebFormActivityDetails(List<FormField> formFields, ITracingService tracer)
        {
                var retVal = new List<Guid>();
                try
                {
                    foreach (var formField in formFields)
                    {
                        if (formField.FieldValueType == 311060011)
                        {
                            {
                                retVal.Add(formField.ActivityDetailId);
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    tracer.Trace(string.Format("Unable to retrieve form activity detail Ids from form field(s)", e.ToString()));
                    throw;
                }

                return retVal;
            }

        /// <summary>
        /// Finds activities whose objectid is the given detail row id and returns the first, with
        /// only subject, description, content and notetext loaded, or null when none exist. The
        /// query sets no ordering, so with several matches the one returned is whichever the
        /// service lists first.
        /// </summary>
        private Entity GetMatchedEnttyFromFormFields(Guid webFormActivityDetail, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                string[] columns = new[] { "subject", "description", "content", "notetext" };
                string entityName = "activitypointer";
                var condition = new ConditionExpression();
                condition.AttributeName = "objectid";
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(webFormActivityDetail);

                var filter = new FilterExpression();
                filter.Conditions.Add(condition);

                var query = new QueryExpression(entityName);
                query.ColumnSet = new ColumnSet(columns);
                query.ColumnSet.AllColumns = false;
                query.Criteria.AddFilter(filter);

                EntityCollection fndActivity = service.RetrieveMultiple(query);
                if (fndActivity.Entities.Count > 0)
                {
                    return fndActivity.Entities[0];
                }

                return null;
            }
            catch (Exception e)
            {
                tracer.Trace("Unable to match entity from form fields!", new object[] { e.ToString() });
                throw;
            }
        }

        /// <summary>
        /// Reads powr_value from the first powr_setting row named SurveyID and returns it as text;
        /// an empty string means no such row or value, which the caller traces as no survey id.
        /// </summary>
        private string RetrieveSurveyId(IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("We are on Cleaner..");
            string retVal = string.Empty;
            try
            {

                EntityCollection ppSetting = RetrieveMultiple(service, new ColumnSet("powr_name", "powr_value"), "powr_setting",
                    new ConditionExpression("powr_name", ConditionOperator.Equal, ("SurveyID")), tracer);

                if (ppSetting != null)
                {
                    if (ppSetting.Entities.Count > 0)
                    {
                        if (ppSetting.Entities[0].Attributes.Contains("powr_value"))
                        {
                            if (ppSetting.Entities[0].Attributes["powr_value"] != null)
                            {
                                retVal = ppSetting.Entities[0].Attributes["powr_value"].ToString();
                            }
                        }
                    }
                }
                tracer.Trace("We are on Cleaner completed");
            }
            catch (Exception e)
            {
                tracer.Trace("Unable to retrieve ppcounter", new object[] { e.ToString() });
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// This sets FieldType on fields whose target matches an attribute, and normalises their
        /// values. Errors are traced and rethrown.
        /// </summary>
        private void FormFieldsMetadataConverter(string entityname, ref List<FormField> formFields, ref bool hasOwnerAttribute, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                // Asks for attribute metadata only; the first value in the response's results is
                // read as the EntityMetadata.
                RetrieveEntityRequest req = new RetrieveEntityRequest();
                req.EntityFilters = EntityFilters.Attributes;
                req.LogicalName = entityname;
                RetrieveEntityResponse res = (RetrieveEntityResponse)service.Execute(req);

                var retrievedAttributes = res.Results.Values;
                if (retrievedAttributes != null)
                {
                    if (retrievedAttributes.Count > 0)
                    {

                        foreach (var attribute in ((EntityMetadata)retrievedAttributes.ElementAt(0)).Attributes)
                        {
                            // Attributes of these types, or with no type, are not matched to
                            // fields, but the ownerid check below still runs for every attribute.
                            if (attribute.AttributeType != AttributeTypeCode.Virtual && attribute.AttributeType != AttributeTypeCode.ManagedProperty && attribute.AttributeType != AttributeTypeCode.CalendarRules)
                                if (attribute.AttributeType != null)
                                {
                                    for (int i = 0; i < formFields.Count; i++)
                                    {
                                        // Only the first field mapped to this attribute is
                                        // updated: every branch ends in break, so a second field
                                        // with the same target keeps no FieldType.
                                        if (attribute.LogicalName == formFields[i].MapToField)
                                        {
                                            formFields[i].FieldType = attribute.AttributeType;

                                            if (attribute.AttributeType == AttributeTypeCode.String)
                                            {

                                                //validate string length
                                                if (string.IsNullOrWhiteSpace(formFields[i].FieldValue))
                                                {
                                                    break;
                                                }

                                                // Over-long text is cut to the limit. With
                                                // MaxLength 100, a 150-character value becomes 100
                                                // characters.
                                                var maxLength = ((StringAttributeMetadata)attribute).MaxLength.Value;
                                                if (formFields[i].FieldValue.Length > maxLength)
                                                {
                                                    formFields[i].FieldValue = formFields[i].FieldValue.Substring(0, maxLength);
                                                }

                                                break;
                                            }
                                            else if (attribute.AttributeType == AttributeTypeCode.Memo)
                                            {
                                                //validate string length
                                                if (string.IsNullOrWhiteSpace(formFields[i].FieldValue))
                                                {
                                                    break;
                                                }

                                                var maxLength = ((MemoAttributeMetadata)attribute).MaxLength.Value;
                                                // Memo values are cut the same way, to the memo
                                                // column's MaxLength.
                                                if (formFields[i].FieldValue.Length > maxLength)
                                                {
                                                    formFields[i].FieldValue = formFields[i].FieldValue.Substring(0, maxLength);
                                                }

                                                break;
                                            }
                                            else if (attribute.AttributeType == AttributeTypeCode.Picklist)
                                            {
                                                var picklistMetadata = new PicklistAttributeMetadata();

                                                //retrieve picklist metadata
                                                picklistMetadata.OptionSet = ((EnumAttributeMetadata)attribute).OptionSet;

                                                //check the picklist option whose Label matches the incoming message content and assign it as option value..
                                                formFields[i].OptionValue = -99;
                                                // -99 is set before the blank check, so a blank or
                                                // unmatched label leaves -99, which
                                                // ConvertValueToApropriateDataType writes as null.
                                                if (string.IsNullOrWhiteSpace(formFields[i].FieldValue))
                                                {
                                                    break;
                                                }

                                                for (int j = 0; j < picklistMetadata.OptionSet.Options.Count; j++)
                                                {
                                                    // Labels are compared after trimming and
                                                    // lowercasing. Example: options Red = 1 and Blue = 2
                                                    // with submitted ' blue ' give OptionValue 2.
                                                    if (picklistMetadata.OptionSet.Options[j].Label.UserLocalizedLabel.Label.Trim().ToLower() == formFields[i].FieldValue.Trim().ToLower())
                                                    {
                                                        formFields[i].OptionValue = picklistMetadata.OptionSet.Options[j].Value.Value;
                                                        break;
                                                    }

                                                }
                                                break;
                                            }
                                            else if (attribute.AttributeType == AttributeTypeCode.Boolean)
                                            {
                                                //validate bool..
                                                if (string.IsNullOrWhiteSpace(formFields[i].FieldValue))
                                                {
                                                    break;
                                                }

                                                BooleanAttributeMetadata booleanAttribute = new BooleanAttributeMetadata();

                                                // Any nonblank text that is not the false label
                                                // becomes 1. Example: false label 'No' with value '
                                                // no ' gives 0, while 'Yes' or 'maybe' give 1. A
                                                // blank value returns before this line, and a
                                                // missing option set leaves 0.
                                                formFields[i].OptionValue = 0;
                                                if (((BooleanAttributeMetadata)attribute).OptionSet == null)
                                                {
                                                    break;
                                                }

                                                booleanAttribute.OptionSet = ((BooleanAttributeMetadata)attribute).OptionSet;

                                                // Only the first localized label of the false option
                                                // is compared.
                                                if (booleanAttribute.OptionSet.FalseOption.Label.LocalizedLabels[0].Label != null)
                                                {
                                                    if (formFields[i].FieldValue.Trim().ToLower() == booleanAttribute.OptionSet.FalseOption.Label.LocalizedLabels[0].Label.Trim().ToLower())
                                                    {
                                                        formFields[i].OptionValue = 0;
                                                        break;
                                                    }
                                                }

                                                formFields[i].OptionValue = 1;
                                                break;
                                            }

                                            break;
                                        }
                                    }

                                }

                            // Set for any target entity that has an ownerid attribute, whether or
                            // not a form field maps to it.
                            if (attribute.LogicalName == "ownerid")
                            {
                                hasOwnerAttribute = true;
                            }
                        }

                    }
                }

            }
            catch (Exception e)
            {
                tracer.Trace("Error converting metadata!", new object[] { e.ToString() });
                throw;
            }


            return;

        }

        /// <summary>
        /// Writes one field into entity under MapToField, converting the text to the column type
        /// set by FormFieldsMetadataConverter, and returns the same entity object. Values that do
        /// not parse, and types not handled here, leave the column unset.
        /// </summary>
        private Entity ConvertValueToApropriateDataType(Entity entity, FormField formField, string entityName, IOrganizationService service, ITracingService tracer)
        {
            try
            {
                if (formField != null)
                {
                    if (formField.FieldType == AttributeTypeCode.Memo || formField.FieldType == AttributeTypeCode.String)
                    {
                        // Text and memo values are written as they are, already cut to length by
                        // the converter.
                        entity.Attributes[formField.MapToField] = formField.FieldValue;};

                    if (formField.FieldType == AttributeTypeCode.Picklist)
                    {
                        // An unmatched option label is written as null, clearing the column on the
                        // new record.
                        if (formField.OptionValue != -99)
                        {
                            entity.Attributes[formField.MapToField] = new OptionSetValue(formField.OptionValue);
                        }
                        else
                        {
                            entity.Attributes[formField.MapToField] = null;
                        }
                    }
                    else if (formField.FieldType == AttributeTypeCode.Boolean)
                    {
                        // Convert.ToBoolean turns 0 into false and 1 into true; any other value
                        // writes nothing.
                        if (formField.OptionValue == 0 || formField.OptionValue == 1)
                        {
                            entity.Attributes[formField.MapToField] = Convert.ToBoolean(formField.OptionValue);
                        }
                    }
                    else if (formField.FieldType == AttributeTypeCode.DateTime)
                    {
                        DateTime parsedDate;
                        if(DateTime.TryParse(formField.FieldValue, out parsedDate))
                        {
                            // Only the date survives: the parsed value is printed as a short date
                            // in the current culture and 10:00 AM is appended before parsing
                            // again. Example: a submitted time of 17:45 gives the same day at
                            // 10:00.
                            DateTime modDateTime = Convert.ToDateTime(Convert.ToDateTime(formField.FieldValue).ToShortDateString() + " 10:00 AM");
                            entity.Attributes[formField.MapToField] = modDateTime;
                        }      
                    }
                    else if (formField.FieldType == AttributeTypeCode.Integer)
                    {
                        int intVal = 0;
                        if (int.TryParse(formField.FieldValue, out intVal))
                            entity.Attributes[formField.MapToField] = intVal;
                    }
                    else if (formField.FieldType == AttributeTypeCode.Money)
                    {
                        decimal moneyVal = 0;

                        if (decimal.TryParse(formField.FieldValue, out moneyVal))
                        {
                            entity.Attributes[formField.MapToField] = new Money(moneyVal);
                        }
                    }
                    else if (formField.FieldType == AttributeTypeCode.Decimal)
                    {
                        decimal decVal = 0;

                        if (decimal.TryParse(formField.FieldValue, out decVal))
                        {
                            entity.Attributes[formField.MapToField] = decVal;
                        }
                    }
                    else if (formField.FieldType == AttributeTypeCode.Double)
                    {
                        double dblVal = 0;

                        if (double.TryParse(formField.FieldValue, out dblVal))
                        {
                            entity.Attributes[formField.MapToField] = dblVal;
                        }
                    }
                    else if (formField.FieldType == AttributeTypeCode.Customer || formField.FieldType == AttributeTypeCode.Lookup)
                    {
                        // Lookups are set only for criteria 311060010 with a label and a value
                        // that parses as a Guid; the label names the target entity.
                        if (formField.FieldValueType == 311060010)
                        {
                            if (!string.IsNullOrWhiteSpace(formField.FieldLabel))
                            {
                                Guid tryGUID = Guid.Empty;

                                if (Guid.TryParse(formField.FieldValue, out tryGUID))
                                {

                                    if (!string.IsNullOrWhiteSpace(formField.FieldLabel))
                                    {

                                        var logicalValueOfLookupName = formField.FieldLabel;

                                        // A trailing 'id', in any case, is removed and the rest
                                        // lowercased. Example: 'ContactId' gives 'contact', while
                                        // 'Account' stays 'Account' because lowercasing happens
                                        // only with the suffix. A label of just 'id' gives an
                                        // empty name and no value is set.
                                        if (formField.FieldLabel.ToLower().EndsWith("id"))
                                        {
                                            logicalValueOfLookupName = formField.FieldLabel.Substring(0, formField.FieldLabel.Length - 2).ToLower();
                                        }



                                        if (!string.IsNullOrWhiteSpace(logicalValueOfLookupName))
                                        {
                                            var entityReference = new EntityReference();
                                            entityReference.Id = tryGUID;
                                            entityReference.LogicalName = logicalValueOfLookupName;
                                            entity.Attributes[formField.MapToField] = entityReference;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                tracer.Trace("Unable to convert to appropriate datatype! Field: {0}", e.ToString());
                throw;
            }

            return entity;
        }

        /// <summary>
        /// Returns each match of the resolved pattern in fieldReference as its own string, in
        /// order; no match gives an empty list.
        /// </summary>
        private List<string> SplitString(string fieldReference, ITracingService tracer)
        {
            var retVal = new List<string>();
            try
            {
                string regularExpressionPattern = StringResolver.GetString(11308);
                MatchCollection collection = Regex.Matches(fieldReference, regularExpressionPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
                if (collection.Count > 0)
                {
                    foreach (Match successfulMatch in collection)
                    {
                        retVal.Add(successfulMatch.Value);
                    }
                }
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(11321), new object[] { e.ToString() });
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Returns a reference with the given id and logical name, or a new empty reference with Id
        /// Guid.Empty when the name is blank. The id itself is not checked, so Guid.Empty with a
        /// name still reads as unset to Execute.
        /// </summary>
        public EntityReference SetRegardingObject(Guid Id, string logicalName, ITracingService tracer)
        {
            var getRegarding = new EntityReference();
            try
            {
                if (!string.IsNullOrWhiteSpace(logicalName))
                {
                    getRegarding = new EntityReference();
                    getRegarding.Id = Id;
                    getRegarding.LogicalName = logicalName;
                }
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(11255), new object[] { e.ToString() });
                throw;
            }
            return getRegarding;
        }

        /// <summary>
        /// The name and subject are overwritten with the form name, which is null when the form has
        /// none. The regarding reference is stored in regardingobjectid.
        /// </summary>
        public void UpdateWebFormActivity(Entity webFormActivity, string webFormName, EntityReference webFormActivityRegarding, IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("UpdateWebFormActivity");
            try
            {
                webFormActivity.Attributes["powr_name"] = webFormName;
                webFormActivity.Attributes["subject"] = webFormName;
                webFormActivity.Attributes["modifiedon"] = DateTime.UtcNow;
                webFormActivity.Attributes["scheduledstart"] = DateTime.UtcNow;
                // An empty reference leaves any regarding value already on the object as it was.
                if (webFormActivityRegarding.Id != Guid.Empty)
                {
                    webFormActivity.Attributes["regardingobjectid"] = webFormActivityRegarding;
                }
                // Update sends every attribute the object holds, including values loaded earlier,
                // so the activity is written as it stands in memory.
                service.Update(webFormActivity);
            }
            catch (Exception e)
            {
                tracer.Trace(StringResolver.GetString(11495), new object[] { e.ToString() });
                throw;
            }
        }
    }
 
}
