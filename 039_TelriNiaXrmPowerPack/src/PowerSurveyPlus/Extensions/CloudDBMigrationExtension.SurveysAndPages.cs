/*
 * Copies survey and page records from the connected organization to a remote service chosen by a
 * server code, tracing a text report of each record and whether it was sent. GetAllSurveys lists
 * every survey as "id @@ number" strings, and GetSurveyName looks up one survey's name by id.
 * ProcessSurvey and ProcessPage each read all records of their entity and keep those tied to the
 * requested survey id. They push each kept record with CommonMethods.PushData when REAL_PUSH is
 * true, then write one trace block. The push calls share only the static REAL_PUSH flag and the
 * URL returned by GetCorrectURL.
 */
namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    using Common;
    using System;
    using System.Collections;
    using Operations;
    using Microsoft.Crm.Sdk.Messages;
    using Models;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Client;
    using System.Text;

    public partial class CloudDBMigrationExtension : DrariVan
    {
        /// <summary>
        /// Returns one string per survey, in ascending survey-number order, built as the Guid text,
        /// " @@ ", then the survey number. The same lines are written to the tracer as a single
        /// message. The Guid text before " @@ " has the same format that ProcessSurvey compares
        /// against.
        /// </summary>
        public static ArrayList GetAllSurveys(IOrganizationService _service, OrgInfo orgInfo, ITracingService tracer)
        {
            ArrayList surveyIDs = new ArrayList();
            QueryExpression query = new QueryExpression
            {
                EntityName = Survey.EntityLogicalName,
                ColumnSet = new ColumnSet("pps4crm_surveyid", "pps4crm_survey_number", "pps4crm_name")
            };
            // Sorting on the server fixes the order of the returned list, so callers that walk it
            // process surveys by ascending number.
            query.Orders.Add(new OrderExpression("pps4crm_survey_number", OrderType.Ascending));

            EntityCollection entities = _service.RetrieveMultiple(query);

            Survey survey = new Survey();

            StringBuilder mensaje = new StringBuilder();

            foreach (Entity entity in entities.Entities)
            {
                string surveyID = entity.GetAttributeValue<Guid>("pps4crm_surveyid").ToString();
                if (surveyID != string.Empty)
                {
                    // The number comes from GetAttributeValue<string>, so an unset number gives
                    // null, and the entry becomes the Guid text followed by " @@ " and nothing
                    // else.
                    string mySurvey = surveyID + " @@ " + entity.GetAttributeValue<string>("pps4crm_survey_number");
                    surveyIDs.Add(mySurvey);
                    mensaje.Append(mySurvey + Environment.NewLine);
                }

            }

            tracer.Trace(mensaje.ToString());
            return surveyIDs;
        }


        /// <summary>
        /// Sends the one survey whose id text equals surveyID and returns how many surveys were
        /// counted as sent: 1 when the match succeeds, 0 when nothing matches or the push throws.
        /// The id is compared as exact, case-sensitive text against Guid.ToString(), so surveyID
        /// must be in that lowercase hyphenated form. All surveys are read and filtered in memory
        /// rather than by a query condition.
        /// </summary>
        public static int ProcessSurvey(IOrganizationService _service, OrgInfo orgInfo, string surveyID, string serverCode, ITracingService tracer)
        {
            string serviceUrl = string.Empty;
            int numeroSurveys = 0;

            QueryExpression query = new QueryExpression
            {
                EntityName = Survey.EntityLogicalName,
                ColumnSet = new ColumnSet(new[]
                { 
                    "pps4crm_surveyid",
                    "pps4crm_survey_number",
                    "pps4crm_banner_image",
                    "pps4crm_css_text",
                    "pps4crm_email_submitted_survey",
                    "pps4crm_expiration_date",
                    "pps4crm_expired_survey_message",
                    "pps4crm_greeting",
                    "pps4crm_link_to_text",
                    "pps4crm_link_to_url",
                    "pps4crm_next_text",
                    "pps4crm_prior_text",
                    "pps4crm_style",
                    "pps4crm_submit_text",
                    "pps4crm_survey_completed_text",
                    "pps4crm_survey_link_text",
                    "pps4crm_survey_take_text",
                    "pps4crm_name"
                })
            };

            query.Orders.Add(new OrderExpression("pps4crm_name", OrderType.Ascending));

            EntityCollection entities = _service.RetrieveMultiple(query);

            Survey survey = new Survey();
            StringBuilder mensaje = new StringBuilder();
            mensaje.Append(Environment.NewLine);
            mensaje.Append(@"Survey data migration" + Environment.NewLine);
            mensaje.Append(@"=========================================================================================================" + Environment.NewLine);
            mensaje.Append(@"SURVEY" + Environment.NewLine);
            mensaje.Append(@"=========================================================================================================" + Environment.NewLine);

            foreach (Entity entity in entities.Entities)
            {
                string mySurveyID = entity.GetAttributeValue<Guid>("pps4crm_surveyid").ToString();
                // Only a match builds a Survey and adds a report block. Any other row is skipped
                // without output.
                if (surveyID.Equals(mySurveyID))
                {
                    survey = new Survey()
                    {
                        CRMSurveyId = entity.GetAttributeValue<Guid>("pps4crm_surveyid"),
                        Name = entity.GetAttributeValue<string>("pps4crm_name"),
                        BannerImage = entity.GetAttributeValue<string>("pps4crm_banner_image"),
                        CssText = entity.GetAttributeValue<string>("pps4crm_css_text"),
                        EmailSubmittedSurvey = entity.GetAttributeValue<string>("pps4crm_email_submitted_survey"),
                        ExpirationDate = entity.Contains("pps4crm_expiration_date") == false ? (DateTime?)null : entity.GetAttributeValue<DateTime>("pps4crm_expiration_date"),
                        ExpiredSurveyMessage = entity.GetAttributeValue<string>("pps4crm_expired_survey_message"),
                        Greeting = entity.GetAttributeValue<string>("pps4crm_greeting"),
                        LinkToText = entity.GetAttributeValue<string>("pps4crm_link_to_text"),
                        LinkToUrl = entity.GetAttributeValue<string>("pps4crm_link_to_url"),
                        NextText = entity.GetAttributeValue<string>("pps4crm_next_text"),
                        PriorText = entity.GetAttributeValue<string>("pps4crm_prior_text"),
                        Style = entity.GetAttributeValue<string>("pps4crm_style"),
                        SubmitText = entity.GetAttributeValue<string>("pps4crm_submit_text"),
                        SurveyCompletedText = entity.GetAttributeValue<string>("pps4crm_survey_completed_text"),
                        SurveyLinkText = entity.GetAttributeValue<string>("pps4crm_survey_link_text"),
                        SurveyTakeText = entity.GetAttributeValue<string>("pps4crm_survey_take_text"),
                    };

                    string resultado;

                    try
                    {
                        //--------------------------------
                        // PushData
                        serviceUrl = GetCorrectURL(serverCode);
                        // The URL is passed through EncryptDecrypt with the mode string shown
                        // before it is traced. The value sent to PushData is the one GetCorrectURL
                        // returned.
                        tracer.Trace("URL: " + EncryptDecrypt(serviceUrl, "desencriptar"));
                        // When REAL_PUSH is false nothing is sent, yet the survey is still
                        // reported as OK and counted.
                        if (CloudDBMigrationExtension.REAL_PUSH == true)
                        {
                            CommonMethods.PushData<Survey>(serviceUrl, "Create", survey, orgInfo);
                        }
                        //--------------------------------
                        resultado = @"OK";
                        // Only reached when GetCorrectURL and, if enabled, PushData did not throw.
                        // A failure jumps to the catch, so the count is not increased.
                        numeroSurveys++;
                    }
                    catch (Exception ex)
                    {
                        // The exception is traced on its own and not rethrown, so one failing
                        // survey does not stop the method. Its block is still written, with
                        // "Falla" as the response.
                        tracer.Trace(Environment.NewLine + ex.ToString());
                        resultado = @"Falla";
                    }

                    // The text is formatted once by string.Format and appended as it is, so a
                    // brace in a name, link or text is written unchanged.
                    mensaje.Append(string.Format("Survey:   {0}" + Environment.NewLine, survey.CRMSurveyId));

                    // The second argument of FormatString differs per line: 35 for Name, 31 and 33
                    // for the two Link lines.
                    mensaje.Append(string.Format("Name:     {0}" + Environment.NewLine, FormatString(survey.Name, 35)));
                    mensaje.Append(string.Format("Link:     {0}" + Environment.NewLine, FormatString(survey.LinkToText, 31)));
                    mensaje.Append(string.Format("Link:     {0}" + Environment.NewLine, FormatString(survey.LinkToUrl, 33)));

                    mensaje.Append(string.Format("Next:     {0}" + Environment.NewLine, survey.NextText));
                    mensaje.Append(string.Format("Submit:   {0}" + Environment.NewLine, survey.SubmitText));

                    mensaje.Append(string.Format("Expires:  {0}" + Environment.NewLine, survey.ExpirationDate));

                    mensaje.Append(string.Format("-->  Response: {0}" + Environment.NewLine, resultado));
                    mensaje.Append(Environment.NewLine);
                }
            }

            mensaje.Append(@"~~~~~~~~~~~~~~~~~~~" + Environment.NewLine);
            // The label reads "Paginas", but the number is the survey count from this method.
            mensaje.Append(@"%% Total Paginas: " + numeroSurveys + Environment.NewLine);


            // "&nbsp;" entities from the HTML fields are turned into spaces so the trace reads as
            // plain text.
            tracer.Trace(mensaje.ToString().Replace("&nbsp;", " "));
            // The return value is the same count as the trace total, i.e. 0 or 1 for a single
            // matching survey.
            return numeroSurveys;
        }



        /// <summary>
        /// Returns the pps4crm_name of the survey with the given id, or null if the record exists
        /// but has no name. The Guid parse is inside the try, so a null or malformed surveyID, a
        /// missing record or any failed Retrieve all return the fixed text "Survey not found." and
        /// no exception reaches the caller.
        /// </summary>
        public static string GetSurveyName(IOrganizationService _service, string surveyID)
        {
            string surveyName = string.Empty;
            
            // The entity is created only to supply the logical name for Retrieve. Retrieve then
            // replaces it with the record it returns.
            Entity entity = new Entity("pps4crm_survey");

            ColumnSet cols = new ColumnSet(new[]
                {
                    "pps4crm_surveyid",
                    "pps4crm_name"
                });

            try
            {
                entity = _service.Retrieve(entity.LogicalName, new Guid(surveyID), cols);
                surveyName = entity.GetAttributeValue<string>("pps4crm_name");
            }
            catch (Exception)
            {
                surveyName = "Survey not found.";
            }

            return surveyName;
        }


        /// <summary>
        /// Sends every page whose survey lookup points at SurveyID and returns those pages' ids as
        /// strings, in ascending page-name order rather than display order. An id is added before
        /// its push is tried, so a page whose push fails is still in the returned list, though it
        /// is left out of the traced total.
        /// </summary>
        public static ArrayList ProcessPage(IOrganizationService _service, OrgInfo orgInfo, string SurveyID, string serverCode, ITracingService tracer)
        {
            // GetCorrectURL is called outside any try here, unlike in ProcessSurvey. If it throws,
            // the exception reaches the caller before anything is read or traced.
            string serviceUrl = GetCorrectURL(serverCode);

            int numeroPaginas = 0;
            ArrayList paginas = new ArrayList();

            QueryExpression query = new QueryExpression
            {
                EntityName = Page.EntityLogicalName,
                ColumnSet = new ColumnSet(new[]
                {
                    "pps4crm_pageid",
                    "pps4crm_survey",
                    "pps4crm_name",
                    "pps4crm_display_order",
                    "pps4crm_subtitle",
                    "pps4crm_header",
                    "pps4crm_action",
                    "pps4crm_subheader",
                    "pps4crm_paragraph",
                    "pps4crm_footer",
                    "pps4crm_template",
                    "pps4crm_visible",
                    "pps4crm_link_to_image",
                    "pps4crm_name"
                })
            };

            query.Orders.Add(new OrderExpression("pps4crm_name", OrderType.Ascending));


            EntityCollection entities = _service.RetrieveMultiple(query);
            Page page = new Page();
            StringBuilder mensaje = new StringBuilder();
            mensaje.Append(Environment.NewLine);
            mensaje.Append(@"--URL: " + EncryptDecrypt(serviceUrl, "desencriptar") + Environment.NewLine);
            mensaje.Append(@"Page data migration" + Environment.NewLine);
            mensaje.Append(@"=========================================================================================================" + Environment.NewLine);


            mensaje.Append(@"PAGE" + Environment.NewLine);
            mensaje.Append(@"=========================================================================================================" + Environment.NewLine);

            foreach (Entity entity in entities.Entities)
            {
                EntityReference surveyEntityReferece = entity.GetAttributeValue<EntityReference>("pps4crm_survey");
                // A page with no survey lookup gets an empty string, which cannot equal a Guid's
                // text. Such pages are skipped, and the null reference is never dereferenced
                // below.
                string surveyEntityReferenceID = surveyEntityReferece != null ? surveyEntityReferece.Id.ToString() : string.Empty;
                // As in ProcessSurvey, this is an exact, case-sensitive text comparison, so
                // SurveyID must match Guid.ToString() output.
                if (SurveyID.Equals(surveyEntityReferenceID))
                {
                    if (surveyEntityReferece.Id != Guid.Empty)
                    {
                        page = new Page()
                        {
                            Id = entity.GetAttributeValue<Guid>("pps4crm_pageid"),
                            Survey = surveyEntityReferece.Id,
                            Name = entity.GetAttributeValue<string>("pps4crm_name"),
                            DisplayOrder = entity.GetAttributeValue<int>("pps4crm_display_order"),
                            Subtitle = entity.GetAttributeValue<string>("pps4crm_subtitle"),
                            Header = entity.GetAttributeValue<string>("pps4crm_header"),
                            Action = entity.GetAttributeValue<string>("pps4crm_action"),
                            Subheader = entity.GetAttributeValue<string>("pps4crm_subheader"),
                            Paragraph = entity.GetAttributeValue<string>("pps4crm_paragraph"),
                            Footer = entity.GetAttributeValue<string>("pps4crm_footer"),
                            Template = entity.GetAttributeValue<bool>("pps4crm_template"),
                            Visible = entity.GetAttributeValue<bool>("pps4crm_visible"),
                            LinkToImage = entity.GetAttributeValue<string>("pps4crm_link_to_image")
                        };

                        paginas.Add(entity.GetAttributeValue<Guid>("pps4crm_pageid").ToString());

                        //----------------
                        string resultado;

                        try
                        {
                            //--------------------------------
                            // PushData
                            if (CloudDBMigrationExtension.REAL_PUSH == true)
                            {
                                // When REAL_PUSH is false the page is not sent but still reports
                                // OK and is counted.
                                CommonMethods.PushData<Page>(serviceUrl, "Create", page, orgInfo);
                            }
                            //--------------------------------
                            resultado = @"OK";
                            // For example, three matching pages where the second push throws give
                            // a traced total of 2, while all three ids are returned.
                            numeroPaginas++;
                        }
                        catch (Exception ex)
                        {
                            // The error is traced and swallowed, so the loop moves on to the next
                            // page with the same serviceUrl.
                            tracer.Trace(Environment.NewLine + ex.ToString());
                            resultado = @"Falla";
                        }
                        //----------------

                        mensaje.Append(string.Format("Page:     {0}" + Environment.NewLine, page.Id));
                        mensaje.Append(string.Format("Survey:   {0}" + Environment.NewLine, page.Survey));
                        // FormatString gets a different second argument for each field: 31, 31, 32
                        // and 34.
                        mensaje.Append(string.Format("Name:     {0}" + Environment.NewLine, FormatString(page.Name, 31)));
                        mensaje.Append(string.Format("Header:   {0}" + Environment.NewLine, FormatString(page.Header, 31)));
                        mensaje.Append(string.Format("Subheader:{0}" + Environment.NewLine, FormatString(page.Subheader,32)));
                        mensaje.Append(string.Format("Paragraph:{0}" + Environment.NewLine, FormatString(page.Paragraph, 34)));
                        mensaje.Append(string.Format("-->  Response: {0}" + Environment.NewLine, resultado));
                        mensaje.Append(Environment.NewLine);

                    }
                }
            }
                        
            mensaje.Append(@"~~~~~~~~~~~~~~~~~~~" + Environment.NewLine);
            mensaje.Append(@"%% Total Paginas: " + numeroPaginas + Environment.NewLine);

            // Trace text is emitted only after the whole loop. An exception escaping earlier, such
            // as from RetrieveMultiple, means none of this block is traced.
            tracer.Trace(mensaje.ToString().Replace("&nbsp;", " "));
            return paginas;
        }
    }
}
