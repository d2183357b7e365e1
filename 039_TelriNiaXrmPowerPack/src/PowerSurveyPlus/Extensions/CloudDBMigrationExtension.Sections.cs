/*
 * Copies survey section records from the organization service to a CloudDB endpoint and collects
 * the IDs of the questions that belong to those sections. ProcessSection reads every sw_desection
 * record through RetrieveAllPages and keeps those whose page is in the caller's list of valid page
 * IDs. It pushes each kept record as a Section when REAL_PUSH is set and writes a comma-separated
 * log to the tracer. It returns the kept section IDs as strings, which is the form
 * GetTotalQuestion matches against, so the section pass has to run before the question pass.
 */
using System;
using System.Collections;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions {
    public partial class CloudDBMigrationExtension : TelriNia.Xrm.Common.DrariVan {
        /// <summary>
        /// Entries in validPageIDs must use the default Guid.ToString() format, because each page
        /// reference is matched by that string. Sections with no page, an empty page ID or an
        /// unlisted page are skipped and get no log line.
        /// </summary>
        public static ArrayList ProcessSection(IOrganizationService _service, OrgInfo orgInfo, ArrayList validPageIDs, string serverCode, ITracingService tracer) {
            string dbUrl = GetDbUrl(serverCode);
            int numOfSecs = 0;
            ArrayList sectionIDs = new ArrayList();
            QueryExpression querySections = new QueryExpression {
                EntityName = "sw_desection",
                ColumnSet = new ColumnSet("sw_desectionid", "sw_Page", "sw_name", "sw_DisplayOrder", "sw_Action", "sw_Header", 
                "sw_Paragraph", "sw_Footer", "sw_Template", "sw_Repeatable", "sw_Visible", "sw_LinkToImage", "sw_SectionDescription")
            };
            // Ordering by description keeps a fixed order across paged requests. It also sets the
            // order of the log rows and of the IDs in the returned list.
            querySections.Orders.Add(new OrderExpression("sw_SectionDescription", OrderType.Ascending));
            // Every page of results is retrieved and processed.
            EntityCollection sections = RetrieveAllPages(_service, querySections);
            // This first instance is replaced for each kept record, and only the object built
            // inside the loop is pushed and logged.
            Section section = new Section();
            StringBuilder sLog = new StringBuilder();
            sLog.Append(Environment.NewLine);
            sLog.Append("Connecting to CloudDB " + CombineUrl(dbUrl, "/createrecord") + Environment.NewLine);
            sLog.Append("Integration Key, Section ID" + Environment.NewLine);
            sLog.Append("----------------------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
            sLog.Append("Section ID, Page, Name, Header, Paragraph, Footer, Result" + Environment.NewLine);
            sLog.Append("----------------------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
            using (var enumerator = sections.Entities.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    Entity secRecord = enumerator.Current;
                    EntityReference pageRef = secRecord.GetAttributeValue<EntityReference>("sw_Page");
                    if (pageRef != null && pageRef.Id != Guid.Empty) {
                        if (validPageIDs.Contains(pageRef.Id.ToString())) {
                            section = new Section {
                                Id = secRecord.GetAttributeValue<Guid>("sw_desectionid"), 
                                Page = pageRef.Id, 
                                Name = secRecord.GetAttributeValue<string>("sw_name"), 
                                DisplayOrder = secRecord.GetAttributeValue<int>("sw_DisplayOrder"),
                                Action = secRecord.GetAttributeValue<string>("sw_Action"),
                                Header = secRecord.GetAttributeValue<string>("sw_Header"),
                                Paragraph = secRecord.GetAttributeValue<string>("sw_Paragraph"),
                                Footer = secRecord.GetAttributeValue<string>("sw_Footer"),
                                Template = secRecord.GetAttributeValue<bool>("sw_Template"),
                                Repeatable = secRecord.GetAttributeValue<bool>("sw_Repeatable"),
                                Visible = secRecord.GetAttributeValue<bool>("sw_Visible"),
                                LinkToImage = secRecord.GetAttributeValue<string>("sw_LinkToImage")
                            };
                        
                            // The ID is added before the push, so the returned list also holds
                            // sections whose push failed. The index returned by Add is not used
                            // afterwards.
                            int index = sectionIDs.Add(secRecord.GetAttributeValue<Guid>("sw_desectionid").ToString());
                            string apiResult = String.Empty;
                            try {
                                // When REAL_PUSH is false nothing is sent, but the row is still
                                // logged as <Success> and counted.
                                if (REAL_PUSH) {
                                    CommonMethods.PushData<Section>(dbUrl, "Create", section, orgInfo);
                                }
                            
                                apiResult = "<Success>";
                                numOfSecs++;
                            }
                            catch (Exception e) {
                                tracer.Trace(Environment.NewLine + e.ToString());
                                apiResult = "<Fail>";
                            }
                        
                            sLog.Append(String.Format("{0}", section.Id));
                            sLog.Append(String.Format(", {0}", section.Page));
                            // The text columns go through Truncate to limit the row width, while
                            // Id and Page are written in full.
                            sLog.Append(String.Format(", {0}", Truncate(section.Name, 31)));
                            sLog.Append(String.Format(", {0}", Truncate(section.Header, 31)));
                            sLog.Append(String.Format(", {0}", Truncate(section.Paragraph, 32)));
                            sLog.Append(String.Format(", {0}", Truncate(section.Footer, 31)));
                            sLog.Append(String.Format(", {0}", apiResult));
                            sLog.Append(Environment.NewLine);
                        }
                    
                    }
                
                }
            
            }
        
            sLog.Append("----------------------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
            // The total counts only successful rows, so it can be smaller than the returned list.
            // For example, 10 kept sections with 2 failed pushes log a total of 8 but return 10
            // IDs.
            sLog.Append(String.Format("Total sections: [{0}]<br>{1}", numOfSecs, Environment.NewLine));
            // Every <br> in the log, including the one after the total, becomes <br/> before the
            // single trace call.
            tracer.Trace(sLog.ToString().Replace("<br>", "<br/>"));
            return sectionIDs;
        }
    
        /// <summary>
        /// Each later request uses the first response's entity count as the page size and passes
        /// the previous page's paging cookie. Every page is appended to the first collection, which
        /// is then returned. For example, if the first call returns 5000 entities with MoreRecords
        /// set, the next request asks for page 2 with a count of 5000, and this repeats until
        /// MoreRecords is false. The query's PageInfo is overwritten, so the caller's query object
        /// is changed by the call.
        /// </summary>
        private static EntityCollection RetrieveAllPages(IOrganizationService service, QueryExpression query) {
            EntityCollection result = service.RetrieveMultiple(query);
            EntityCollection page = result;
            int pageNumber = 1;
            int pageSize = result.Entities.Count;
            while (page.MoreRecords) {
                pageNumber++;
                query.PageInfo = new PagingInfo { PageNumber = pageNumber, Count = pageSize, PagingCookie = page.PagingCookie };
                page = service.RetrieveMultiple(query);
                result.Entities.AddRange(page.Entities);
            }
            return result;
        }
    
        /// <summary>
        /// Returns, as strings, the IDs of the sw_dequestion records whose section is in
        /// validSectionIDs, using the same string matching as ProcessSection. Questions with no
        /// section or an empty section ID are left out, and orgInfo is not read here.
        /// </summary>
        public static ArrayList GetTotalQuestion(IOrganizationService _service, OrgInfo orgInfo, ArrayList validSectionIDs) {
            ArrayList questionIDs = new ArrayList();
            QueryExpression queryQuestions = new QueryExpression {
                EntityName = "sw_dequestion",
                ColumnSet = new ColumnSet("sw_dequestionid", "sw_desection", "sw_name", "sw_SectionDescription")
            };
            queryQuestions.Orders.Add(new OrderExpression("sw_SectionDescription", OrderType.Ascending));
            EntityCollection questions = RetrieveAllPages(_service, queryQuestions);
            using (var enumerator = questions.Entities.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    Entity questRecord = enumerator.Current;
                    EntityReference secRef = questRecord.GetAttributeValue<EntityReference>("sw_desection");
                    if (secRef != null && secRef.Id != Guid.Empty) {
                        if (validSectionIDs.Contains(secRef.Id.ToString())) {
                            int index = questionIDs.Add(questRecord.GetAttributeValue<Guid>("sw_dequestionid").ToString());
                        }
                    
                    }
                
                }
            
            }
        
            return questionIDs;
        }
    
    }

}
