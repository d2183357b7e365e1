/*
 * Scores a submitted survey inside a Dataverse plugin. It loads the answer records linked to the
 * triggering record, then the question pairs of the scoring profile and their correct options, and
 * grades each answer. It writes a per-question score onto each answer record and stores the total
 * and a scored flag on the target. Values from the post image and the Target feed three FetchXML
 * queries, whose rows become in-memory lists shared by every later grading and write-back loop.
 * Single-answer questions are graded through a switch on the scoring operator; multi-answer
 * questions are graded as a set once all their selected options are gathered. If either of the
 * first two queries returns nothing, the target is only flagged as scored.
 */
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Holds no fields, so all state lives in locals of Execute and nothing is kept between
    /// executions.
    /// </summary>
    public class Score : IPlugin
    {
        /// <summary>
        /// Needs a post-entity image named "response" and an Entity in the "Target" input
        /// parameter. Answer records are updated one at a time during the write-back loops, and the
        /// target receives its total only after all of them. Without the image it throws
        /// InvalidPluginExecutionException, without an Entity target it throws "Not Entity", and
        /// the catch at the end rewraps both.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Combined with the ": " added in the catch, a target that is not an Entity surfaces
            // as "PowerSurveyPlus.Scoring Error: : Not Entity", with the separator appearing
            // twice.
            string errorMessage = "PowerSurveyPlus.Scoring Error: ";
            // The try covers every step, including the early returns, so any exception from a
            // cast, a missing attribute indexer, a decimal conversion or a service call ends up in
            // the catch below.
            try
            {
                // The execution context supplies the post images, the input parameters and the
                // user id used to build the organization service.
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // ServicePointManager.SecurityProtocol is a static setting, so assigning TLS 1.2
                // here affects the whole process, not only this execution.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Every RetrieveMultiple and Update below runs as the user whose id is in
                // context.UserId.
                var service = serviceFactory.CreateOrganizationService(context.UserId);
                // The tracing service is written to only for a non-account image and at the
                // successful end of the method.
                var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // Both the key check and the null check must pass before anything is read;
                // otherwise control falls to the InvalidPluginExecutionException at the bottom of
                // the try.
                if (context.PostEntityImages.Contains("response") && context.PostEntityImages["response"] != null)
                {
                    // The post image is used only as the source of pps_autonumberid; the grading
                    // itself reads nothing else from it.
                    Entity postImage = context.PostEntityImages["response"];

                    // A logical name other than "account" is only traced; execution continues and
                    // the image is still used.
                    if (postImage.LogicalName != "account")
                    {
                        tracingService.Trace("Not full image; image was of type: " + postImage.LogicalName);
                    }

                    // Target must be an Entity because it is both read for the questionnaire id
                    // and passed back to Update at every exit path below.
                    if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                    {

                        // Keeps its default of Guid.Empty when the image has no pps_autonumberid,
                        // and that value is then what the pair query filters on.
                        Guid autonumberId = Guid.Empty;

                        // This same Entity object is updated at each exit, so attributes set on it
                        // here go back with whatever the Target already carried.
                        Entity inputParameter = (Entity)context.InputParameters["Target"];

                        // GetAttributeValue returns default(Guid) when the attribute is absent.
                        // The answer query then matches this value against pps_autonumberid on
                        // pps_userresponse records.
                        Guid scoringProfileId = inputParameter.GetAttributeValue<Guid>("pps_publishedquestionnaireid");

                        // The cast below requires the image value to be an EntityReference; only
                        // its Id is kept.
                        if (postImage.Attributes.Contains("pps_autonumberid"))
                        {
                            // The Id read here goes into the pair query; it is not used to filter
                            // answer records.
                            autonumberId = ((EntityReference)postImage.Attributes["pps_autonumberid"]).Id;
                        }

                        // The Guid is formatted with its default hyphenated form. The entity
                        // element lists no attributes, so each returned record carries all of its
                        // columns, which the loop below and the later updates rely on.
                        string userResponseQuery = string.Format(@"<fetch>
                                <entity name='pps_userresponse'>
                                <filter>
                                <condition attribute='pps_autonumberid' operator='eq' value='{0}'/>
                                </filter>
                                </entity>
                                </fetch>", scoringProfileId);

                        // Answer records come back in an unspecified order; the grading loops
                        // below do not depend on that order.
                        EntityCollection userResponseResult = service.RetrieveMultiple(new FetchExpression(userResponseQuery));

                        // With no answers there is nothing to grade, so only pps_scored is set and
                        // pps_questionscore on the target is left untouched.
                        if (userResponseResult.Entities.Count == 0)
                        {
                            inputParameter["pps_scored"] = true;
                            // Update sends the Target entity as received plus the flag, then the
                            // method returns before any further query.
                            service.Update(inputParameter);
                            return;
                        }

                        #region User Response Set Up

                        // Receives one UserQuestionResponse per fetched record, in fetch order.
                        // Later loops set Score on these objects, and the write-back reads it from
                        // them.
                        List<UserQuestionResponse> userResponses = new List<UserQuestionResponse>();
                        // Distinct ids of questions answered as "Multiple Choice: Multiple
                        // Answers"; each id gets exactly one aggregate in the scoring section.
                        List<Guid> multiCheckboxes = new List<Guid>();

                        // pps_questionid, pps_questionname, pps_questiontype and pps_sectionindex
                        // must be present on every record, because the attribute indexer throws
                        // for a missing key. Only pps_responsespacetext is optional and becomes
                        // null when absent.
                        for (int i =0; i< userResponseResult.Entities.Count; i++)
                        {
                            EntityReference question = (EntityReference)userResponseResult.Entities[i].Attributes["pps_questionid"];
                            // Type is the ToString of the raw pps_questiontype value, unlike the
                            // scored question type, which is read from FormattedValues. Score
                            // starts at 0, and that is what stays when no rule below assigns it.
                            UserQuestionResponse userResponse = new UserQuestionResponse
                            {
                                QuestionId = question.Id,
                                UserResponseText = userResponseResult.Entities[i].Contains("pps_responsespacetext") ? (string)userResponseResult.Entities[i].Attributes["pps_responsespacetext"] : null,
                                QuestionText = userResponseResult.Entities[i].Attributes["pps_questionname"].ToString(),
                                Type = userResponseResult.Entities[i].Attributes["pps_questiontype"].ToString(),
                                SectionIndex = (int)userResponseResult.Entities[i].Attributes["pps_sectionindex"],
                                Score = 0
                            };
                            // Multi-answer questions store one record per selected option, so the
                            // same QuestionId can appear here several times.
                            userResponses.Add(userResponse);

                            // The type is matched by exact, case-sensitive string equality; any
                            // other spelling is treated as a single-answer question.
                            if (userResponse.Type == "Multiple Choice: Multiple Answers")
                            {
                                // The Contains check keeps the list distinct, so three records for
                                // one multi-answer question add its id only once.
                                if (!multiCheckboxes.Contains(question.Id))
                                {
                                    multiCheckboxes.Add(question.Id);
                                }
                            }
                        }
                        #endregion

                        #region Grab Scoring Profile Responses
                        // Looks up the question pairs whose
                        // pps_compositesurveycompositepublishedquestionnaire lookup equals the id
                        // taken from the post image; the uitype names the lookup's target table.
                        string scoredQuery = string.Format(
                           @"<fetch>
                                    <entity name='pps_surveyquestionpair'>
                                    <filter>
                                        <condition attribute='pps_compositesurveycompositepublishedquestionnaire' operator='eq' value='{0}' uitype='pps_surveycompositepublishedquestionnaire'/>
                                    </filter>
                                    </entity>
                                </fetch>", autonumberId);

                        // Each returned pair describes one scored question: its configured score,
                        // operator, expected value and required number of correct picks.
                        EntityCollection scoredResult = service.RetrieveMultiple(new FetchExpression(scoredQuery));

                        // grab scoring questionnaire and set configured score for questions
                        if (scoredResult.Entities.Count == 0)
                        {
                            // As with no answers, a profile without pairs ends with only
                            // pps_scored set to true on the target.
                            inputParameter["pps_scored"] = true;
                            service.Update(inputParameter);
                            return;
                        }

                        // Kept in fetch order and parallel to scoredIds; two pairs pointing at the
                        // same question yield two entries with the same Id.
                        List<ScoredQuestion> scoredResponses = new List<ScoredQuestion>();
                        // Serves both as the value list of the option query and as the test of
                        // whether an answer's question is scored during write-back.
                        List<Guid> scoredIds = new List<Guid>();
                        // pps_questionid is read as an EntityReference, as on answer and option
                        // records.
                        for (int i = 0; i < scoredResult.Entities.Count; i++)
                        {
                            // Data and CorrectAnswer start empty and are filled only by the option
                            // loop, which appends to both together so they stay index-aligned.
                            ScoredQuestion sq = new ScoredQuestion
                            {
                                Data = new List<string>(),
                                CorrectAnswer = new List<bool>(),
                                Id = ((EntityReference)scoredResult.Entities[i].Attributes["pps_questionid"]).Id,
                            };
                            // The id is added before the remaining attribute reads, but a missing
                            // attribute below throws anyway, so a partially built question is
                            // never graded.
                            scoredIds.Add(sq.Id);
                            // The direct casts require pps_variablename to be a string and
                            // pps_questionscore and pps_requiredcorrect to be integers; a
                            // different type throws InvalidCastException.
                            sq.Name = (string)scoredResult.Entities[i].Attributes["pps_variablename"];
                            sq.ConfiguredScore = (int)scoredResult.Entities[i].Attributes["pps_questionscore"];
                            // FormattedValues holds the display label of the choice, so the three
                            // type checks below compare against labels. A missing label throws
                            // KeyNotFoundException.
                            sq.Type = scoredResult.Entities[i].FormattedValues["pps_questiontype"].ToString();
                            // Used only by the multi-answer grading, as the minimum number of
                            // selected options a user must pick.
                            sq.RequiredCorrect = (int)scoredResult.Entities[i].Attributes["pps_requiredcorrect"];
                            // Vanity Input Field, Image and multi-answer questions skip reading
                            // the operator and value, so their ScoreOperator stays null unless the
                            // option loop sets it.
                            if (sq.Type != "Vanity Input Field")
                            {
                                if (sq.Type != "Image")
                                {
                                    if (sq.Type != "Multiple Choice: Multiple Answers")
                                    {
                                        // For the remaining types both attributes must exist,
                                        // since the indexer throws when a key is absent.
                                        sq.ScoreOperator = (string)scoredResult.Entities[i].Attributes["pps_scoreoperator"];
                                        sq.ScoreValue = (string)scoredResult.Entities[i].Attributes["pps_scorevalue"];
                                    }
                                }
                            }
                            // Added even when operator and value were skipped; such a question is
                            // graded only if it later receives a correct option.
                            scoredResponses.Add(sq);
                        }

                        // Grab final scoring profile choices
                        string finalScoredQuery = string.Format(
                            @"<fetch>
                                    <entity name='pps_questionoption'>
                                    <filter type='and'>
                                        <condition attribute='pps_questionid' operator='in' >
                                            <value>{0}</value>
                                        </condition>
                                    </filter>
                                    </entity>
                                </fetch>", string.Join("</value><value>", scoredIds));

                        // The option query's "in" condition on pps_questionid lists the scored
                        // question ids.
                        EntityCollection finalScoredResponse = service.RetrieveMultiple(new FetchExpression(finalScoredQuery));

                        // The query above joins scoredIds with "</value><value>" inside one value
                        // element, so ids a and b become <value>a</value><value>b</value>.
                        // scoredIds cannot be empty here because of the earlier early return.
                        for (int i = 0; i < finalScoredResponse.Entities.Count; i++)
                        {
                            // Every option record must carry pps_questionid, pps_iscorrectanswer
                            // and pps_data, because these are read through the throwing indexer
                            // with direct casts.
                            Guid id = ((EntityReference)finalScoredResponse.Entities[i].Attributes["pps_questionid"]).Id;

                            // Every scored question with a matching Id receives the option, so
                            // duplicate pairs for one question each collect the same correct
                            // answers.
                            foreach (var sq in scoredResponses)
                            {
                                
                                if (id == sq.Id)
                                {
                                    // Only correct options are recorded, so every entry in
                                    // CorrectAnswer is true and Data holds just the accepted
                                    // answer texts.
                                    if ((bool)finalScoredResponse.Entities[i].Attributes["pps_iscorrectanswer"])
                                    {
                                        sq.Data.Add((string)finalScoredResponse.Entities[i].Attributes["pps_data"]);
                                        sq.CorrectAnswer.Add((bool)finalScoredResponse.Entities[i].Attributes["pps_iscorrectanswer"]);
                                        // Overrides whatever pps_scoreoperator held. A Number
                                        // question configured as "is greater than" 5 with one
                                        // correct option is therefore graded under "equals"
                                        // against its ScoreValue.
                                        sq.ScoreOperator = "equals";
                                    }
                                }
                            }
                        }
                        #endregion

                        #region Calculate Score

                        // Holds one MultiCheckboxResponse per distinct multi-answer question,
                        // carrying the user's selected texts and, after grading, the score for the
                        // whole question.
                        List<MultiCheckboxResponse> multiResponseQuestionAggregates = new List<MultiCheckboxResponse>();
                        // Marks aggregates whose responses have been collected, so each aggregate
                        // is filled only once even though the inner loop revisits all earlier
                        // ones.
                        List<Guid> resolved = new List<Guid>();

                        // Each pass adds a new aggregate and then loops over all aggregates;
                        // earlier ones are already resolved, so only the new one collects. With
                        // ids X then Y, pass one fills X and pass two skips X and fills Y.
                        foreach (var multiQuestionId in multiCheckboxes)
                        {
                            MultiCheckboxResponse m = new MultiCheckboxResponse
                            {
                                QuestionId = multiQuestionId,
                                Responses = new List<string>(),
                                Score = 0
                            };

                            multiResponseQuestionAggregates.Add(m);

                            foreach (var response in multiResponseQuestionAggregates)
                            {
                                if (!resolved.Contains(response.QuestionId))
                                {
                                    foreach (var answer in userResponses)
                                    {
                                        // Only answers to multi-answer questions are considered,
                                        // and of these only the ones matching the current
                                        // aggregate are added.
                                        if (multiCheckboxes.Contains(answer.QuestionId))
                                        {
                                            // Answers outside section 0 are never collected,
                                            // graded or written back anywhere in this method.
                                            if (answer.SectionIndex == 0)
                                            {
                                                if (response.QuestionId == answer.QuestionId)
                                                {
                                                    // Texts are added as stored, without trimming, and a
                                                    // null text is added as null; both affect the exact
                                                    // matching in multi-select grading.
                                                    response.Responses.Add(answer.UserResponseText);
                                                }
                                            }
                                        }
                                    }

                                    // Marked even when no answer matched, which leaves Responses
                                    // empty for that aggregate.
                                    resolved.Add(response.QuestionId);
                                }
                            }
                        }

                        // Grade user responses
                        foreach (var userResponse in userResponses)
                        {
                            // The same section 0 restriction as for multi-answer collection; other
                            // sections keep their initial score of 0.
                            if (userResponse.SectionIndex == 0)
                            {
                                // Every pair with a matching Id is applied in turn, so with
                                // duplicate pairs a later pair can overwrite the score an earlier
                                // one set.
                                foreach (var scoredResponse in scoredResponses)
                                {
                                    if (userResponse.QuestionId == scoredResponse.Id)
                                    {
                                        // A null answer text skips grading entirely, so the answer
                                        // keeps its current score, which is 0 unless an earlier
                                        // pair set it.
                                        if (userResponse.UserResponseText != null)
                                        {
                                            // A null ScoreOperator matches no case, and a type
                                            // with no block in the chosen case matches nothing
                                            // either; in both situations the score is left as it
                                            // was. Multi-answer types never match a block here and
                                            // are graded further down.
                                            switch (scoredResponse.ScoreOperator)
                                            {
                                                // The type blocks below are separate ifs rather than
                                                // else-ifs, but the type strings they test are
                                                // mutually exclusive, so at most one block runs per
                                                // answer.
                                                case "equals":
                                                    if (userResponse.Type == "Choice" || userResponse.Type == "Sorting")
                                                    {
                                                        // string.Compare with ignoreCase false is
                                                        // case-sensitive, so "Yes " against "yes" scores 0
                                                        // even after trimming, while " Yes" against "Yes"
                                                        // scores.
                                                        if (string.Compare(scoredResponse.ScoreValue.Trim(), userResponse.UserResponseText.Trim(), false) == 0)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Currency and Decimal Number share this block; both
                                                    // sides are converted to decimals after the currency
                                                    // symbol is removed.
                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        // A list of one symbol; each entry is removed from
                                                        // both the answer and the expected value before
                                                        // conversion.
                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        // Convert.ToDecimal parses with the current culture
                                                        // and throws FormatException for text that is not a
                                                        // number, which the catch rewraps. "$12.50" becomes
                                                        // "12.50" and converts to 12.50.
                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        // Decimal equality ignores trailing zeros, so an
                                                        // answer of "$12.50" matches an expected value of
                                                        // "12.5".
                                                        if (response_decimal == scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Percent values have "%" removed from both sides,
                                                    // so "15%" and "15" both become 15 and compare
                                                    // equal.
                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        // The same current-culture conversion as for
                                                        // currency; a non-numeric percent throws and is
                                                        // rewrapped by the catch.
                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal == scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // && binds tighter than ||, so the "Step Points"
                                                    // exclusion applies only to Number; a Text Box or
                                                    // Date answer reading "Step Points" is still
                                                    // compared.
                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number" && userResponse.UserResponseText != "Step Points")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        // "Text Box" and "Date" answers are compared as
                                                        // decimals when both sides are numbers, else as
                                                        // trimmed text, as for "Choice".
                                                        decimal response_decimal, scorevalue_decimal;

                                                        // decimal.TryParse short-circuits, so if the answer
                                                        // fails to parse the expected value is not parsed
                                                        // and text comparison is used. "10" against "10.00"
                                                        // scores as equal decimals, and "abc " against "abc"
                                                        // scores after trimming.
                                                        if (decimal.TryParse(response, out response_decimal) && decimal.TryParse(scorevalue, out scorevalue_decimal) ? response_decimal == scorevalue_decimal : string.Compare(scorevalue.Trim(), response.Trim(), false) == 0)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // These types have no ScoreValue and are graded only
                                                    // against the texts of their correct options,
                                                    // collected during the option query.
                                                    if (userResponse.Type == "Vanity Input Field" || userResponse.Type == "Image")
                                                    {
                                                        List<string> answers = new List<string>();

                                                        // The index runs over CorrectAnswer and reads Data
                                                        // at the same index, which relies on the two lists
                                                        // having been filled together.
                                                        for (int i = 0; i < scoredResponse.CorrectAnswer.Count; i++)
                                                        {
                                                            if (scoredResponse.CorrectAnswer[i] == true)
                                                            {
                                                                answers.Add(scoredResponse.Data[i]);
                                                            }
                                                        }

                                                        // List.Contains uses exact string equality with no
                                                        // trimming, so "Blue" against an option stored as
                                                        // "blue" scores 0.
                                                        if (answers.Contains(userResponse.UserResponseText))
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                            // This break leaves the switch itself, so nothing
                                                            // else in the "equals" case runs for this answer.
                                                            break;
                                                        }

                                                        // Reached only when no correct option matched the
                                                        // answer text, including when the question has no
                                                        // correct options at all.
                                                        userResponse.Score = 0;
                                                        break;
                                                    }

                                                    // Ends the "equals" case for every type other than
                                                    // Vanity Input Field and Image, which already left
                                                    // through their own breaks.
                                                    break;

                                                // Choice, Sorting, Vanity Input Field and Image have
                                                // no block in this case, so their score is left
                                                // unchanged.
                                                case "does not equal":
                                                    // Unlike the "equals" case, there is no "Step
                                                    // Points" exclusion here, so every Number answer is
                                                    // compared.
                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        decimal response_decimal, scorevalue_decimal;

                                                        // This is the inverse of the equals test: "7"
                                                        // against "7.0" parses equal and scores 0, while
                                                        // "abc" against "abd" falls back to text, differs
                                                        // and scores.
                                                        if (decimal.TryParse(response, out response_decimal) && decimal.TryParse(scorevalue, out scorevalue_decimal) ? response_decimal != scorevalue_decimal : string.Compare(scorevalue.Trim(), response.Trim(), false) != 0)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Percent is stripped of "%" on both sides and then
                                                    // converted, so "20%" against "25" differs and earns
                                                    // the configured score.
                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal != scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Currency and Decimal Number drop "$" before
                                                    // converting, so "$5" against "5.00" counts as equal
                                                    // and scores 0.
                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal != scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Ends the "does not equal" case; types without a
                                                    // block here keep their earlier score.
                                                    break;

                                                // This case and the three ordered cases after it
                                                // cover the same three type groups as "does not
                                                // equal", but parse every answer as a decimal.
                                                case "is greater than":

                                                    // Text Box, Date and Number answers are converted
                                                    // directly, with no symbol removal or text fallback,
                                                    // so a non-numeric answer throws FormatException and
                                                    // the catch rewraps it.
                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        // Strict comparison: an answer of 5 against an
                                                        // expected 5 scores 0 here but scores under "is
                                                        // greater than or equal to".
                                                        if (response_decimal > scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // Percent answers compare their numeric parts, so
                                                    // "30%" against "25%" is 30 > 25 and earns the
                                                    // configured score.
                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal > scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    // After removing "$", "$100" against "99.99"
                                                    // compares 100 > 99.99 and scores.
                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal > scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    break;

                                                // Inclusive bound: the same groups as "is greater
                                                // than", but an answer equal to the expected value
                                                // also earns the configured score.
                                                case "is greater than or equal to":
                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        // An answer of 5 against an expected 5 satisfies 5
                                                        // >= 5 and scores; 4 gets 0.
                                                        if (response_decimal >= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal >= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal >= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    break;

                                                // Mirror of "is greater than" for the three type
                                                // groups, using a strict lower-than test.
                                                case "is less than":

                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        // An answer of 3 against an expected 5 scores; an
                                                        // answer of 5 does not, because the test is strict.
                                                        if (response_decimal < scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal < scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal < scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    break;

                                                // Inclusive version of "is less than"; an answer
                                                // equal to the expected value also scores.
                                                case "is less than or equal to":

                                                    if (userResponse.Type == "Text Box" || userResponse.Type == "Date" || userResponse.Type == "Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        // An answer of 5 against an expected 5 satisfies 5
                                                        // <= 5 and scores; 6 gets 0.
                                                        if (response_decimal <= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Percent")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "%"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        var response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal <= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    if (userResponse.Type == "Currency" || userResponse.Type == "Decimal Number")
                                                    {
                                                        string response = userResponse.UserResponseText;
                                                        string scorevalue = scoredResponse.ScoreValue;

                                                        string[] symbols = new string[1]
                                                        {
                                                            "$"
                                                        };

                                                        foreach (var s in symbols)
                                                        {
                                                            response = response.Replace(s, string.Empty);
                                                            scorevalue = scorevalue.Replace(s, string.Empty);
                                                        }

                                                        decimal response_decimal = Convert.ToDecimal(response);

                                                        var scorevalue_decimal = Convert.ToDecimal(scorevalue);

                                                        if (response_decimal <= scorevalue_decimal)
                                                        {
                                                            userResponse.Score = scoredResponse.ConfiguredScore;
                                                        }
                                                        else
                                                        {
                                                            userResponse.Score = 0;
                                                        }
                                                    }

                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Grade multi-select questions
                        List<bool> response_flags = new List<bool>();

                        // Multi-answer questions are graded here as a whole, using each
                        // aggregate's selected texts and the correct options of the matching
                        // scored question.
                        foreach (MultiCheckboxResponse m in multiResponseQuestionAggregates)
                        {
                            // If no scored question matches an aggregate, its Score stays 0 and
                            // the flags list is not touched.
                            foreach (ScoredQuestion sq in scoredResponses)
                            {
                                if (m.QuestionId == sq.Id)
                                {
                                    // list of correct answers
                                    List<string> scored_responses = new List<string>();
                                    // Collects Data at the indexes where CorrectAnswer is true;
                                    // since only correct options were stored, this is every entry
                                    // of Data.
                                    for (int i = 0; i < sq.CorrectAnswer.Count; i++)
                                    {
                                        if (sq.CorrectAnswer[i] == true)
                                        {
                                            scored_responses.Add(sq.Data[i]);
                                        }
                                    }

                                    // loop responses for a given user, check if in list of correct answers
                                    for (int i = 0; i < m.Responses.Count; i++)
                                    {
                                        // The else-if is the exact opposite of this test, so every
                                        // selected text adds exactly one flag.
                                        if (scored_responses.Contains(m.Responses[i]))
                                        {
                                            response_flags.Add(true);
                                        }
                                        else if (!scored_responses.Contains(m.Responses[i]))
                                        {
                                            response_flags.Add(false);
                                        }
                                    }

                                    // Every selection must be correct and at least RequiredCorrect
                                    // selections are needed. With correct {A,B,C} and
                                    // RequiredCorrect 2, picking A and B scores; A alone or A and
                                    // D gets 0. With no selections and RequiredCorrect 0, the
                                    // question scores.
                                    if (response_flags.Contains(false) || response_flags.Count < sq.RequiredCorrect)
                                    {
                                        m.Score = 0;
                                        // Clearing here and in the other branch empties the shared
                                        // flags list before the next aggregate is graded; the two
                                        // conditions together cover every case.
                                        response_flags.Clear();
                                    }
                                    else if (response_flags.Count >= sq.RequiredCorrect)
                                    {
                                        // Awards the full configured score; there is no partial
                                        // credit for a subset of correct picks.
                                        m.Score = sq.ConfiguredScore;
                                        response_flags.Clear();
                                    }
                                }
                            }
                        }

                        // collect user scores and assign to fetched user responses
                        List<int> scores = new List<int>();

                        // Writes single-answer scores back onto their records; multi-answer
                        // questions are written in the next loop, where their score is kept on one
                        // record only.
                        foreach (UserQuestionResponse answer in userResponses)
                        {
                            // Multi-answer answers are skipped here because their score lives on
                            // the aggregate, not on the individual UserQuestionResponse.
                            if (answer.Type != "Multiple Choice: Multiple Answers")
                            {
                                if (answer.SectionIndex == 0)
                                {
                                    // Scans every fetched record again to find those for this
                                    // answer's question, so the work grows with the square of the
                                    // number of answers.
                                    foreach (var scored in userResponseResult.Entities)
                                    {
                                        EntityReference question = (EntityReference)scored.Attributes["pps_questionid"];

                                        // A temporary object that only holds the record's section
                                        // and question id for the comparisons below; it is never
                                        // stored.
                                        UserQuestionResponse userResponse = new UserQuestionResponse
                                        {
                                            SectionIndex = (int)scored.Attributes["pps_sectionindex"]
                                        };

                                        if (userResponse.SectionIndex == 0)
                                        {
                                            userResponse.QuestionId = question.Id;

                                            if (answer.QuestionId == userResponse.QuestionId)
                                            {
                                                // Questions outside the scoring profile are neither
                                                // summed nor written, so their records keep their
                                                // existing pps_questionscore.
                                                if (scoredIds.Contains(answer.QuestionId))
                                                {
                                                    scores.Add(answer.Score);
                                                    // If two section 0 records share a question id, each
                                                    // of the two answers matches both records, so the
                                                    // sum gains four entries and each record keeps the
                                                    // score of the last answer processed.
                                                    scored["pps_questionscore"] = answer.Score;
                                                    // The record is the one returned by the fetch, so
                                                    // the update sends its columns along with the new
                                                    // pps_questionscore.
                                                    service.Update(scored);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Tracks multi-answer questions whose score has already been written to
                        // one record, so later records of the same question receive 0.
                        List<Guid> resolvedQuestion = new List<Guid>();

                        // A question with three selected options stored as three records ends with
                        // the full score on the first matching record, 0 on the other two, and the
                        // score counted once in the sum.
                        foreach (var multiResponseQuestionAggregate in multiResponseQuestionAggregates)
                        {
                            foreach (var scored in userResponseResult.Entities)
                            {
                                EntityReference question = (EntityReference)scored.Attributes["pps_questionid"];

                                UserQuestionResponse userResponse = new UserQuestionResponse
                                {
                                    SectionIndex = (int)scored.Attributes["pps_sectionindex"]
                                };

                                if (userResponse.SectionIndex == 0)
                                {
                                    userResponse.QuestionId = question.Id;

                                    if (multiResponseQuestionAggregate.QuestionId == userResponse.QuestionId)
                                    {
                                        // Only the first record of each question reaches this
                                        // branch; later records fall through to the zeroing block
                                        // below.
                                        if (!resolvedQuestion.Contains(multiResponseQuestionAggregate.QuestionId))
                                        {
                                            if (scoredIds.Contains(multiResponseQuestionAggregate.QuestionId))
                                            {
                                                // The aggregate score is added to the total exactly
                                                // once per multi-answer question that is part of the
                                                // profile.
                                                scores.Add(multiResponseQuestionAggregate.Score);
                                                scored["pps_questionscore"] = multiResponseQuestionAggregate.Score;
                                                service.Update(scored);
                                            }

                                            // Marked resolved even when the question is not
                                            // scored, so an unscored question never gets records
                                            // written at all.
                                            resolvedQuestion.Add(multiResponseQuestionAggregate.QuestionId);
                                            // Skips the zeroing block, which would otherwise write
                                            // 0 over the score just stored on this same record.
                                            continue;
                                        }
                                    }
                                    // Reached by the second and later records of an
                                    // already-resolved question.
                                    if (multiResponseQuestionAggregate.QuestionId == userResponse.QuestionId)
                                    {
                                        if (resolvedQuestion.Contains(multiResponseQuestionAggregate.QuestionId))
                                        {
                                            if (scoredIds.Contains(multiResponseQuestionAggregate.QuestionId))
                                            {
                                                // Zeroing the extra records keeps the question's
                                                // score on one record only.
                                                scored["pps_questionscore"] = 0;
                                                service.Update(scored);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Enumerable.Sum over ints uses checked arithmetic, so a total beyond
                        // int.MaxValue throws OverflowException and is rewrapped by the catch.
                        inputParameter["pps_questionscore"] = scores.Sum();
                        // The flag is set together with the total so both reach the target in a
                        // single update.
                        inputParameter["pps_scored"] = true;

                        // This is the last write; by now every per-answer record update has
                        // already been issued.
                        service.Update(inputParameter);

                        // Traced only on this path, not on the two early returns.
                        tracingService.Trace("Score Survey Execute Ended!");

                        // Returns from inside the region so the "Not Entity" throw below is
                        // reached only when Target is missing or not an Entity.
                        return;
                        #endregion
                    }

                    // Raised when the post image exists but Target is missing or not an Entity;
                    // the catch below rewraps it.
                    throw new Exception("Not Entity");
                }

                // This is also caught by the surrounding catch, so callers receive a plain
                // Exception rather than InvalidPluginExecutionException.
                throw new InvalidPluginExecutionException("Post image 'response' was not found.");
            }
            catch (Exception ex)
            {
                // Only the message is carried over: the new Exception has no inner exception, and
                // the original exception type and stack trace are not kept.
                throw new Exception(errorMessage + ": " + ex.Message.ToString());
            }
        }
    }
}
