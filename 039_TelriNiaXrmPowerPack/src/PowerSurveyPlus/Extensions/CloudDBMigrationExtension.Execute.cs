/*
 * Runs one cloud-migration action for survey data and returns the result of ToJSONString. Before
 * anything is dispatched, the method requires non-blank parameters, a plugin context with an
 * organization ID and name, and a passing registration check. Without registration the parameters
 * are never parsed and a fixed error is returned. The normalized parameter string supplies the
 * action code, the server code, ID lists, Start/End bounds and the survey ID. Each case calls
 * helpers of this partial class and records its outcome in CloudResponseSuccess,
 * CloudResponseMessage and CloudResponseStatus, usually returning comma-joined IDs in the status.
 * Most cases catch their own exceptions and report them in those members instead of throwing.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System.Net;
using TelriNia.Xrm.PowerPack.Registration;
using System.Collections;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    public partial class CloudDBMigrationExtension : DrariVan
    {
        /// <summary>
        /// Override entry point: it takes the raw parameter string, runs at most one case and
        /// returns ToJSONString's result. The exceptions are the validation throws below and any
        /// exception raised outside the per-case try blocks.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            // The tracer and the execution context both come from the service provider; the tracer
            // is used for every diagnostic line below.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Blank or whitespace-only parameters stop the call here, before the context is read
            // or registration is checked, so no response string is produced.
            if (string.IsNullOrWhiteSpace(strParams)) throw new DrariVanException("No parameters supplied by the caller.");

            // The context supplies the organization ID and name that every action passes on
            // through entOrgInfo.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            //TLS protocol set to tls12, as .Net Framework 4.6 and below does not enable it by default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // entOrgInfo carries the caller's organization into GetCurrentCloud, ProcessOrg and
            // the survey, page, section, question, answer and expression helpers.
            OrgInfo entOrgInfo = new OrgInfo();

            // An empty GUID means there is no organization. This raises a plugin exception, unlike
            // the DrariVanException used above for missing parameters.
            if (context.OrganizationId == Guid.Empty)
                throw new InvalidPluginExecutionException("There is no organization ID for the current organization of the user invoking the action.");
            // Null and empty names are rejected; a whitespace-only name passes this check.
            if (context.OrganizationName == null || context.OrganizationName == "")
                throw new InvalidPluginExecutionException("There is no organization Name for the current organization of the user invoking the action.");

            // Both values are copied only after validation, so when any case runs OrgId is never
            // Guid.Empty and OrgName is never null or empty.
            entOrgInfo.OrgId = context.OrganizationId;
            entOrgInfo.OrgName= context.OrganizationName;

            // Registration is checked once up front. Any exception is swallowed and turned into
            // false, which skips parsing and dispatch and leads to the un-registered response at
            // the end.
            bool confirmRegistrationStatus = false;
            try
            {
                // The second argument names this extension for the check. The flag becomes true
                // only when this call returns without throwing.
                LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), "CloudDBMigrationExtension", serviceProvider);

                confirmRegistrationStatus = true;
            }
            catch (Exception)
            {
                confirmRegistrationStatus = false;
            }

            // All three stay empty unless registration is confirmed. When it failed, the tracing
            // block below still writes an entry, with an empty action and empty parameters.
            string clouldAction = string.Empty;
            string strParamsTrimed = string.Empty;
            string serverCode = string.Empty;
            
            if (confirmRegistrationStatus)
            {
                // The action code is taken from the trimmed, normalized parameters. The same
                // normalized string is kept in strParamsTrimed, and every later lookup of IDs,
                // ranges, survey ID and server code reads from it.
                clouldAction = Action(NormalizeParams(strParams.Trim()));
                strParamsTrimed = NormalizeParams(strParams.Trim());
                // The server code is read once here and passed to ProcessOrg, ProcessOrgStr and
                // the Process helpers in the cases below.
                serverCode = GetParamValue(strParamsTrimed, GetWhat.ServerCode);
            }

            // Parameter tracing is skipped for the registration and current-cloud queries. For qg
            // and hg, only the batch with Start = 1 logs the full parameter string, and later
            // batches log just the action, which keeps repeated calls short in the trace.
            if (clouldAction != "ccpa" && clouldAction != "GetCurrentCloud")
            {
                if (clouldAction == "qg" || clouldAction == "hg")
                {
                    // Start is parsed here, outside any try block, so for qg and hg a missing or
                    // non-numeric Start value throws out of Execute before the switch runs.
                    int startValue = int.Parse(GetParamValue(strParamsTrimed, GetWhat.Start));
                    if (startValue == 1)
                    {
                        tracer.Trace("strParams " + clouldAction + ", " + strParamsTrimed);
                    }
                    else
                    {
                        tracer.Trace("strParams " + clouldAction + ", next batch");
                    }
                }
                else
                {
                    tracer.Trace("strParams " + clouldAction + ", " + strParamsTrimed);
                }
            }

            // Working lists and counters for the cases. A counter is set from its list's Count
            // only when that list is non-empty. A counter of zero therefore means nothing was
            // processed, and the case then leaves the response members as they were.
            int surveyCounter = 0;
            ArrayList surveyIDList = new ArrayList();
            int pageCounter = 0;
            ArrayList pageIDList = new ArrayList();
            int sectionCounter = 0;
            ArrayList sectionIDList = new ArrayList();
            int questionCounter = 0;
            ArrayList questionIDList = new ArrayList();
            ArrayList totalQuestionIDs = new ArrayList();
            ArrayList answerIDList = new ArrayList();
            int answerCounter = 0;
            ArrayList totalAnswerIDs = new ArrayList();
            int expressionCounter = 0;
            ArrayList expressionIDList = new ArrayList();
            // startCount and endCount hold the Start and End parameters for qg and hg. Both must
            // be greater than zero for processing to run.
            int startCount = 0;
            int endCount = 0;
            if (confirmRegistrationStatus)
            {
                // There is no default branch. An action that matches no case sets none of the
                // response members, and the returned string reflects whatever they already held.
                switch (clouldAction)
                {
                    // Runs the registration check a second time and reports its outcome
                    // explicitly, so the caller can confirm registration through a success
                    // response instead of only the generic error.
                    case "ccpa":
                        try
                        {
                            LicenseKeyStatus.ConfirmRegistration(CommonMethods.GetConfigInfo(), "CloudDBMigrationExtension", serviceProvider);
                            CloudResponseSuccess = true;
                            CloudResponseMessage = "SUCCESS";
                            CloudResponseStatus = "Registration confirmed";
                            confirmRegistrationStatus = true;
                        }
                        catch (Exception ex)
                        {
                            // On failure the exception text goes into the message and a fixed
                            // un-registered text into the status. The trace marks which check
                            // failed.
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = "Error updating license key: Un-registered Account";
                            confirmRegistrationStatus = false;
                            tracer.Trace("ConfirmRegistration failed inside case ccpa");
                        }
                        break;
   
                    case "GetCurrentCloud":
                        try
                        {
                            // GetCurrentCloud returns a code and a text. Only code 1 counts as
                            // success, and its text becomes the status. Any other code, for
                            // example 0, gives the fixed config-URL error with an empty status.
                            Tuple<int, string> results = GetCurrentCloud(service, entOrgInfo, tracer);
                            if (results.Item1 == 1)
                            {
                                CloudResponseSuccess = true;
                                CloudResponseMessage = "SUCCESS";
                                CloudResponseStatus = results.Item2.ToString();
                            }
                            else
                            {
                                CloudResponseSuccess = false;
                                CloudResponseMessage = "Error Retrieving CSS website, please check the url exists in the config";
                                CloudResponseStatus = string.Empty;
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            // Organization service faults keep the fault's own message. When the
                            // fault detail has a non-blank message, it is appended after the "
                            // ::*|*:: " separator, giving for example "A ::*|*:: B". Most later
                            // cases repeat this pattern.
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception reports its message with an empty status. The
                            // fault handler has to come first, because C# rejects a general catch
                            // placed before a more specific one.
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "cosmosdb":
                        tracer.Trace("Inside case cosmosdb");
                        // Only the first ID from the parameters is used. The lookup and the index
                        // run before the try block, so an empty ID list throws out of Execute
                        // instead of being reported.
                        ArrayList exportIDList = GetExportID(strParamsTrimed);
                        string exportID = exportIDList[0].ToString();
                        try
                        {
                            // An empty export ID skips the work and leaves the response members
                            // unset.
                            if (!exportID.Equals(string.Empty))
                            {
                                // ProcessOrgStr turns the export ID into a URL. Only its
                                // non-emptiness matters here: the URL is traced but not returned,
                                // because the status is empty on success.
                                string strCloudDbURL = ProcessOrgStr(exportID);
                                tracer.Trace("strCloudDbURL -> " + ValueOrDefault(strCloudDbURL, ""));
                                tracer.Trace("CloudDBAccessingurl checked");
                                if (strCloudDbURL != string.Empty)
                                {
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESS";
                                    CloudResponseStatus = "";
                                }
                                else
                                {
                                    CloudResponseSuccess = false;
                                    CloudResponseMessage = "Error Retrieving CSS website, please check the url exists in the config";
                                    CloudResponseStatus = string.Empty;
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "ccp":
                        tracer.Trace("Inside case ccp");
                        string processOrgServerCode = string.Empty;
                        // If the parameters contain "ref=cc.d", ProcessOrg receives an empty
                        // server code. Otherwise it receives the code parsed earlier.
                        if (strParamsTrimed.Contains("ref=cc.d"))
                        {
                            tracer.Trace("ref=cc.d found, no URL passed to ProcessOrg");
                            processOrgServerCode = string.Empty;
                        }
                        else
                        {
                            tracer.Trace("ref=cc.d not found, server code passed to ProcessOrg");
                            processOrgServerCode = serverCode;
                        }
                        try
                        {
                            bool processOrgStatus = ProcessOrg(service, entOrgInfo, tracer, processOrgServerCode);
                            tracer.Trace("process_org -> ");
                            // On success the status reports the organization as "ID :: Name". A
                            // false result clears both message and status and gives no error text.
                            if (processOrgStatus)
                            {
                                CloudResponseSuccess = true;
                                CloudResponseMessage = "SUCCESS";
                                CloudResponseStatus = entOrgInfo.OrgId + " :: " + entOrgInfo.OrgName;
                            }
                            else
                            {
                                CloudResponseSuccess = false;
                                CloudResponseMessage = "";
                                CloudResponseStatus = "";
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;

                    case "ccpl":
                        // Rewrites the po_value of the po_appsetting record named
                        // cloudDBAccessingurl with the URL derived from the server code.
                        tracer.Trace("Inside case ccpl");
                        try
                        {
                            string strReadConfigValue = string.Empty;
                            // The fetch returns po_value and the record ID of settings whose
                            // po_name equals cloudDBAccessingurl, sorted ascending by name. If
                            // there are duplicates, only the first returned record is used.
                            string strFetch = "<fetch>" +
                                              "<entity name='po_appsetting'>" +
                                              "<attribute name='po_value' />" +
                                              "<attribute name='po_appsettingid' />" +
                                              "<order attribute='po_name' descending='false' />" +
                                              "<filter>" +
                                              "<condition attribute='po_name' operator='eq' value='cloudDBAccessingurl' />" +
                                              "</filter>" +
                                              "</entity>" +
                                              "</fetch>";
                            
                            EntityCollection results = service.RetrieveMultiple(new FetchExpression(strFetch));
                            // With no matching setting, nothing is updated and the response
                            // members stay unset. The trace after this block runs in either case.
                            if (results != null && results.Entities.Count > 0)
                            {
                                strReadConfigValue = results.Entities[0].GetAttributeValue<string>("po_value");

                                tracer.Trace("strReadConfigValue -> " + ValueOrDefault(strReadConfigValue, "Nothing Found"));

                                // ProcessOrgStr maps the server code to the URL to store. The
                                // trace includes the server code so that an empty result can be
                                // matched to its input.
                                string strParseUrl = ProcessOrgStr(serverCode);
                                tracer.Trace("strParseUrl -> " + ValueOrDefault(strParseUrl, "Nothing Found") + " (server code: " + serverCode + ")");
                                // A server code that gives no URL aborts the update. The thrown
                                // exception is caught by the general catch below, which overwrites
                                // the message with that exception's text.
                                if (string.IsNullOrWhiteSpace(strParseUrl))
                                {
                                    CloudResponseSuccess = false;
                                    CloudResponseMessage = "";
                                    CloudResponseStatus = string.Empty;
                                    throw new InvalidPluginExecutionException();
                                }
                                                 
                                Entity ent = new Entity("po_appsetting");

                                // The update reuses the retrieved entity, so its logical name and
                                // ID address the existing record; only po_value gets a new value.
                                ent = results.Entities[0];
                                ent["po_value"] = ValueOrDefault(strParseUrl, "");
                                // A failing update lands in the fault handler below, which reports
                                // a fixed message.
                                service.Update(ent);

                                CloudResponseSuccess = true;
                                CloudResponseMessage = "SUCCESS";
                                CloudResponseStatus = "";
                            }
                            tracer.Trace("if ()");
                        } catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                                // Unlike the other cases, a fault here reports a fixed message,
                                // though the fault detail is still appended after the separator.
                                CloudResponseSuccess = false;
                                CloudResponseMessage = "Error updating the cloudDBAccessingurl setting";
                                CloudResponseStatus = string.Empty;
                                if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                                {
                                    CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                                }
                         }
                         catch (Exception ex)
                         {
                                CloudResponseSuccess = false;
                                CloudResponseMessage = ex.Message;
                                CloudResponseStatus = string.Empty;
                         }

                        break;

                    case "ss":
                        // Collects survey IDs through GetAllSurveys and returns them comma-joined
                        // in the status. An empty list sets nothing.
                        tracer.Trace("Inside case survey");
                        try
                        {
                            surveyIDList = new ArrayList();
                            surveyIDList = GetAllSurveys(service, entOrgInfo, tracer);

                            if (surveyIDList.Count > 0)
                            {
                                tracer.Trace("Inside if (surveyIDList.Count > 0)");
                                CloudResponseSuccess = true;
                                CloudResponseMessage = "SUCCESS";
                                CloudResponseStatus = string.Join(",", surveyIDList.ToArray());
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "ps":
                        // The first ID in the parameters is the survey to process. Here the index
                        // runs inside the try, so an empty list is reported through the general
                        // catch instead of escaping.
                        surveyIDList = GetExportID(strParamsTrimed);
                        try
                        {
                            string surveyID = surveyIDList[0].ToString();

                            tracer.Trace("curr start ID -> " + surveyID);
                            tracer.Trace("START PROCESSING 10");
                            if (!surveyID.Equals(string.Empty))
                            {
                                // ProcessSurvey returns a count, and any count above zero is
                                // success. Both outcomes return the survey ID as the status, so
                                // the caller learns which survey was tried.
                                surveyCounter = ProcessSurvey(service, entOrgInfo, surveyID, serverCode, tracer);
                                if (surveyCounter > 0)
                                {
                                    tracer.Trace("Inside if after calling SurveyFn()");
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESS -> Processed Survey count : ";
                                    CloudResponseStatus = surveyID;
                                }
                                else
                                {
                                    CloudResponseSuccess = false;
                                    CloudResponseMessage = "No new Survey processed -> Processed Survey count : ";
                                    CloudResponseStatus = surveyID;
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "rs":
                        // Calls GetPageSectionQuestionAnswerAndExpForGivenSurveyID for one survey
                        // and, if the result passes the check below, returns that text as the
                        // status.
                        surveyIDList = GetExportID(strParamsTrimed);
                        try
                        {
                            string surveyID = surveyIDList[0].ToString();

                            tracer.Trace("curr start ID -> " + surveyID);
                            // GetSurveyName is called only for the trace, and it runs before the
                            // empty-ID check, so it is also called for an empty survey ID.
                            tracer.Trace("surveyname -> " + GetSurveyName(service, surveyID) + "***OnPremToCloud()***");
                            tracer.Trace("START p PROCESSING, time -> " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ***");
                            if (!surveyID.Equals(string.Empty))
                            {
                                string readSurveyResults = string.Empty;
                                readSurveyResults = GetPageSectionQuestionAnswerAndExpForGivenSurveyID(service, surveyID, tracer);
                                // Success needs more than 41 characters and a leading "Read". The
                                // length test comes first, which also guarantees that Substring(0,
                                // 4) has enough characters. For example, a 42-character result
                                // starting with "Read" passes. "Read" alone, or a 100-character
                                // result starting with "Skip", fails and returns an empty status.
                                if ((readSurveyResults.Length > 41) && readSurveyResults.Substring(0, 4).Equals("Read"))
                                {
                                    tracer.Trace("Inside if (readSurveyResults.Contains(Read))");
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "Ready to Read with SurveyID : " + surveyID + " -> readPageExpValues[41] = false";
                                    CloudResponseStatus = readSurveyResults;
                                }
                                else
                                {
                                    CloudResponseSuccess = false;
                                    CloudResponseMessage = "NOTRead with SurveyID : " + surveyID + " -> readPageExpValues[41]  = true";
                                    CloudResponseStatus = string.Empty;
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "pg":
                        // Processes one survey's pages, then the sections of those pages, and
                        // returns the section IDs.
                        surveyIDList = GetExportID(strParamsTrimed);
                        try
                        {
                            string surveyID = surveyIDList[0].ToString();

                            tracer.Trace("curr start ID -> " + surveyID);
                            tracer.Trace("surveyname -> " + GetSurveyName(service, surveyID) + "***OnPremToCloud()***");
                            tracer.Trace("START pg PROCESSING, time -> " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ***");

                            if (!surveyID.Equals(string.Empty))
                            {
                                // ProcessPage returns the page IDs. ProcessSection runs over that
                                // list only when it holds at least one page.
                                pageIDList = ProcessPage(service, entOrgInfo, surveyID, serverCode, tracer);
                                if (pageIDList.Count > 0)
                                    pageCounter = pageIDList.Count;

                                if (pageCounter > 0)
                                {
                                    tracer.Trace("START pg SECTIONS PROCESSING");
                                    tracer.Trace(string.Format("So it can process sections based on page Sections Passed Value -> {0}", pageCounter));
                                    sectionIDList = ProcessSection(service, entOrgInfo, pageIDList, serverCode, tracer);
                                    if (sectionIDList.Count > 0)
                                        sectionCounter = sectionIDList.Count;
                                }

                                // Success depends on sections alone: with three pages but no
                                // sections, nothing is set.
                                if (sectionCounter > 0)
                                {
                                    tracer.Trace("END pg PROCESSING");
                                    tracer.Trace(string.Format("So it can send the message section count as SUCCESSMESSAGE -> {0}", sectionCounter));

                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESSMESSAGE";
                                    // The status lists only the section IDs, not the page IDs that
                                    // produced them.
                                    CloudResponseStatus = string.Join(",", sectionIDList.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;
                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "dg":
                        // Takes page IDs from the parameters and returns, comma-joined, the
                        // question IDs that GetTotalQuestion finds for them. An empty first ID
                        // skips the call.
                        totalQuestionIDs = new ArrayList();
                        pageIDList = GetExportID(strParamsTrimed);
                        tracer.Trace("Before dg loop -> ");
                        try
                        {
                            if (!pageIDList[0].Equals(string.Empty))
                            {
                                // GetTotalQuestion gets the whole page list, not just the first ID
                                // that was checked above.
                                totalQuestionIDs = GetTotalQuestion(service, entOrgInfo, pageIDList);
                                if (totalQuestionIDs.Count > 0)
                                {
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESSMESSAGE";
                                    CloudResponseStatus = string.Join(",", totalQuestionIDs.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;


                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "qg":
                        // Processes questions for the given page IDs within the Start/End range.
                        // Both bounds are parsed before the try, so bad values throw out of
                        // Execute.
                        pageIDList = GetExportID(strParamsTrimed);
                        startCount = int.Parse(GetParamValue(strParamsTrimed, GetWhat.Start));
                        endCount = int.Parse(GetParamValue(strParamsTrimed, GetWhat.End));
                        // CurrentSurveyID is a member, not a local, so the survey ID set here
                        // stays on the instance after this case.
                        CurrentSurveyID = GetParamValue(strParamsTrimed, GetWhat.SurveyID);
                        tracer.Trace("curr start ID -> " + CurrentSurveyID);
                        tracer.Trace("surveyname -> " + GetSurveyName(service, CurrentSurveyID) + "***OnPremToCloud()***");
                        tracer.Trace(string.Format("START qg PROCESSING with page IDs {0}, {1}, Time, {2}", startCount, endCount, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                        try
                        {
                            // Processing runs only when the first page ID is non-empty and both
                            // bounds exceed zero; with Start = 0 or End = 0 nothing is set.
                            if (!pageIDList[0].Equals(string.Empty) && startCount > 0 && endCount > 0)
                            {
                                questionIDList = ProcessQuestion(service, entOrgInfo, pageIDList, startCount, endCount, serverCode, tracer);
                                if (questionIDList.Count > 0)
                                    questionCounter = questionIDList.Count;

                                if (questionCounter > 0)
                                {
                                    tracer.Trace(string.Format("So it can execute the logic and send the message question count as SUCCESSMESSAGE -> {0}, {1}", startCount, endCount));
                                    tracer.Trace(string.Format("Total Question Count is -> {0}", questionIDList.Count));

                                    CloudResponseSuccess = true;
                                    // The message echoes both bounds. For example, Start = 1 and
                                    // End = 50 give "SUCCESSMESSAGE with page IDs 1, 50", and the
                                    // status holds the question IDs.
                                    CloudResponseMessage = string.Format("SUCCESSMESSAGE with page IDs {0}, {1}", startCount, endCount);
                                    CloudResponseStatus = string.Join(",", questionIDList.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;


                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "eg":
                        // Works like dg one level down: question IDs come in, and the answer IDs
                        // found by GetTotalAnswer go out, comma-joined.
                        totalAnswerIDs = new ArrayList();
                        questionIDList = GetExportID(strParamsTrimed);
                        tracer.Trace("Before eg loop -> ");
                        try
                        {
                            if (!questionIDList[0].Equals(string.Empty))
                            {
                                // GetTotalAnswer receives the full question list. A result of zero
                                // answers leaves the response members unset.
                                totalAnswerIDs = GetTotalAnswer(service, entOrgInfo, questionIDList);
                                if (totalAnswerIDs.Count > 0)
                                {
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESSMESSAGE";
                                    CloudResponseStatus = string.Join(",", totalAnswerIDs.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;


                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "hg":
                        // Works like qg for answers: the question IDs and the Start/End range go
                        // to ProcessAnswer, and the bounds are parsed before the try.
                        questionIDList = GetExportID(strParamsTrimed);
                        startCount = int.Parse(GetParamValue(strParamsTrimed, GetWhat.Start));
                        endCount = int.Parse(GetParamValue(strParamsTrimed, GetWhat.End));
                        CurrentSurveyID = GetParamValue(strParamsTrimed, GetWhat.SurveyID);
                        tracer.Trace("curr start ID -> " + CurrentSurveyID);
                        tracer.Trace("surveyname -> " + GetSurveyName(service, CurrentSurveyID) + "***OnPremToCloud()***");

                        tracer.Trace(string.Format("START hg PROCESSING with question IDs {0}, {1}, Time, {2}", startCount, endCount, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                        try
                        {
                            // Both bounds must exceed zero and the first question ID must be
                            // non-empty, or nothing is processed or set.
                            if (!questionIDList[0].Equals(string.Empty) && startCount > 0 && endCount > 0)
                            {
                                answerIDList = ProcessAnswer(service, entOrgInfo, questionIDList, startCount, endCount, serverCode, tracer);
                                if (answerIDList.Count > 0)
                                    answerCounter = answerIDList.Count;

                                if (answerCounter > 0)
                                {
                                    tracer.Trace(string.Format("So it can execute the logic and send the message answer count as SUCCESSMESSAGE -> {0}, {1}", startCount, endCount));
                                    tracer.Trace(string.Format("Total Answer Count is -> {0}", answerIDList.Count));
                                    CloudResponseSuccess = true;
                                    // For Start = 51 and End = 100 the message reads
                                    // "SUCCESSMESSAGE with question IDs 51, 100", and the status
                                    // holds the answer IDs.
                                    CloudResponseMessage = string.Format("SUCCESSMESSAGE with question IDs {0}, {1}", startCount, endCount);
                                    CloudResponseStatus = string.Join(",", answerIDList.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;


                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                    case "kg":
                        // Processes expressions for the given question IDs without a range, sets
                        // CurrentSurveyID as qg and hg do, and returns the expression IDs.
                        questionIDList = GetExportID(strParamsTrimed);
                        CurrentSurveyID = GetParamValue(strParamsTrimed, GetWhat.SurveyID);
                        tracer.Trace("curr start ID -> " + CurrentSurveyID);
                        tracer.Trace("surveyname -> " + GetSurveyName(service, CurrentSurveyID) + "***OnPremToCloud()***");
                        tracer.Trace("Before kg loop: START kg PROCESSING Time:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ***");
                        try
                        {
                            if (!questionIDList[0].Equals(string.Empty))
                            {
                                // ProcessExpression receives the whole question list plus the
                                // server code. Success needs at least one expression ID back.
                                expressionIDList = ProcessExpression(service, entOrgInfo, questionIDList, serverCode, tracer);
                                if (expressionIDList.Count > 0)
                                    expressionCounter = expressionIDList.Count;
                                if (expressionCounter > 0)
                                {
                                    tracer.Trace("So it can send the message Expression count as SUCCESSMESSAGE");
                                    tracer.Trace(string.Format("totalExpCount is -> {0}", expressionIDList.Count));
                                    CloudResponseSuccess = true;
                                    CloudResponseMessage = "SUCCESSMESSAGE";
                                    CloudResponseStatus = string.Join(",", expressionIDList.ToArray());
                                }
                            }
                        }
                        catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fault)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = fault.Message;
                            CloudResponseStatus = string.Empty;


                            if (fault.Detail != null && (!string.IsNullOrWhiteSpace(fault.Detail.Message)))
                            {
                                CloudResponseMessage += " ::*|*:: " + fault.Detail.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            CloudResponseSuccess = false;
                            CloudResponseMessage = ex.Message;
                            CloudResponseStatus = string.Empty;
                        }
                        break;
                }
            }
            else
            {
                // Unregistered callers get the same fixed text in both message and status, and no
                // action is attempted.
                CloudResponseSuccess = false;
                CloudResponseMessage = "Error updating license key: Un-registered Account";
                CloudResponseStatus = "Error updating license key: Un-registered Account";
            }
            // Every path that does not throw ends here, after at most one case has set the
            // response members.
            return ToJSONString();
        }
    }
}
