/*
 * Extension that returns, as JSON, one page of po_webtraffic rows whose po_isp equals a given
 * account name. Execute deserializes the parameter string into PassedDetail and looks up the
 * calling user's time zone standard name. It then fills pagingDetail and entityCollection through
 * RetrieveWebTrafficByAccountName and serializes itself. GetLocalTime uses the time zone name to
 * shift each createdon value from UTC before formatting. Both members are reset on every Execute,
 * so no results carry over from an earlier call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins.Json;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    public class GetAccountWebTraffic : DrariVan
    {
        /// <summary>
        /// Holds one WebTrafficRecord per returned row, in fetch order.
        /// </summary>
        [DataMember]
        public List<WebTrafficRecord> entityCollection { get; set; }

        /// <summary>
        /// Holds the total record count and whether more pages follow the requested one.
        /// </summary>
        [DataMember]
        public PagingInformation pagingDetail { get; set; }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            pagingDetail = new PagingInformation();
            // strParams is JSON here, not the a=b form ParseInput reads; for example
            // {"AccountName":"x","PageNumber":1,"PageSize":25,"SortColumn":"createdon","Descending":true}.
            PassedDetail passedDetailObject = JsonHelper.JsonDeserialize<PassedDetail>(strParams);
            IPluginExecutionContext pluginContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            // Looked up once per call and reused for every row.
            string timeZoneName = GetStandardTimeName(svc, pluginContext.UserId);
            entityCollection = new List<WebTrafficRecord>();
            RetrieveWebTrafficByAccountName(passedDetailObject, timeZoneName, svc);
            return ToJSONString();
        }

        private void RetrieveWebTrafficByAccountName(PassedDetail passedDetail, string timeZoneName,  IOrganizationService service)
        {
            // Paging comes from the FetchXML page and count attributes, and returntotalrecordcount
            // fills TotalRecordCount below. SortColumn and AccountName go through
            // SecurityElement.Escape, so quotes or angle brackets cannot end the attribute early.
            // Descending is lowercased to "true" or "false".
            string fetchXml = $@"
              <fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' page='{passedDetail.PageNumber}' count='{passedDetail.PageSize}' returntotalrecordcount='true'>
                        <entity name='po_webtraffic'>                           
                            <attribute name='createdon'/> 
                            <attribute name='po_state'/>
                            <attribute name='po_searchkeyword'/>
                            <attribute name='po_referrer'/>
                            <attribute name='po_page'/> 
                            <attribute name='po_leadid'/>
                            <attribute name='po_isp'/> 
                            <attribute name='po_country'/>
                            <attribute name='po_contactid'/>
                            <attribute name='po_city'/>
                            <attribute name='po_browser'/>
                            <attribute name='po_timeonpage'/>
                            <attribute name='po_pagetitle'/>
                            <attribute name='po_newuser'/> 
                            <attribute name='po_bounced'/> 
                            <order attribute='{SecurityElement.Escape(passedDetail.SortColumn)}' descending='{passedDetail.Descending.ToString().ToLower()}' />
                            <filter type='and'>
                                        <condition attribute='po_isp' operator='eq' value='{SecurityElement.Escape(passedDetail.AccountName)}'/>
                                </filter>
                            </entity>
                            </fetch>";

            DateTime localTime = new DateTime();
            // Only one page is fetched per call; MoreRecords tells the caller whether page
            // PageNumber+1 exists.
            EntityCollection resultCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));
            pagingDetail.MoreRecords = resultCollection.MoreRecords;
            pagingDetail.TotalRecords = resultCollection.TotalRecordCount;
            foreach (Entity webTrafficRow in resultCollection.Entities)
            {
                WebTrafficRecord record = new WebTrafficRecord();
                if (webTrafficRow.Attributes["createdon"] != null)
                {
                    // createdon is parsed from its string form. If parsing fails, TryParse sets
                    // localTime to DateTime.MinValue, and that value is still converted and shown.
                    DateTime.TryParse(webTrafficRow.Attributes["createdon"].ToString(), out localTime);
                    GetLocalTime(localTime, timeZoneName);
                    // The format gives the month first and a 12-hour time with an AM/PM marker.
                    record.CreatedOn = GetLocalTime(localTime, timeZoneName).ToString("MM/dd/yyyy hh:mm tt");
                }
                // Each optional column is copied only when the row contains it; otherwise the
                // record property stays null.
                if (webTrafficRow.Attributes.Contains("po_pagetitle"))
                    record.PageTitle = webTrafficRow.Attributes["po_pagetitle"].ToString();
                if (webTrafficRow.Attributes.Contains("po_page"))
                    record.Page = webTrafficRow.Attributes["po_page"].ToString();
                if (webTrafficRow.Attributes.Contains("po_timeonpage"))
                    record.TimeonPage = webTrafficRow.Attributes["po_timeonpage"].ToString();
                if (webTrafficRow.Attributes.Contains("po_referrer"))
                    record.Referrer = webTrafficRow.Attributes["po_referrer"].ToString();
                if (webTrafficRow.Attributes.Contains("po_searchkeyword"))
                    record.SearchKeyword = webTrafficRow.Attributes["po_searchkeyword"].ToString();
                if (webTrafficRow.Attributes.Contains("po_browser"))
                    record.Browser = webTrafficRow.Attributes["po_browser"].ToString();
                // Lookup columns store the referenced record's Name, so ContactId and LeadId hold
                // display names, not Guids.
                if (webTrafficRow.Attributes.Contains("po_contactid"))
                    record.ContactId = (webTrafficRow.Attributes["po_contactid"] as EntityReference).Name;
                if (webTrafficRow.Attributes.Contains("po_leadid"))
                    record.LeadId = (webTrafficRow.Attributes["po_leadid"] as EntityReference).Name;
                if (webTrafficRow.Attributes.Contains("po_isp"))
                    record.ISP = webTrafficRow.Attributes["po_isp"].ToString();
                if (webTrafficRow.Attributes.Contains("po_city"))
                    record.City = webTrafficRow.Attributes["po_city"].ToString();
                if (webTrafficRow.Attributes.Contains("po_state"))
                    record.State = webTrafficRow.Attributes["po_state"].ToString();
                if (webTrafficRow.Attributes.Contains("po_country"))
                    record.Country = webTrafficRow.Attributes["po_country"].ToString();
                if (webTrafficRow.Attributes.Contains("po_bounced"))
                    record.Bounced = webTrafficRow.Attributes["po_bounced"].ToString();
                if (webTrafficRow.Attributes.Contains("po_newuser"))
                    record.Newuser = webTrafficRow.Attributes["po_newuser"].ToString();
                
                entityCollection.Add(record);
            }
        }   
        
        /// <summary>
        /// Runs two queries: usersettings gives the user's timezonecode, then timezonedefinition
        /// gives that code's standardname. The value -1 means no code was found, and the second
        /// query runs only when the first supplies one. If either row or column is absent, the
        /// result is an empty string.
        /// </summary>
        public string GetStandardTimeName(IOrganizationService service, Guid userId)
        {
            string standardTimeName = "";
            int timeZoneCode = -1;
            try
            {
                 var settingsQuery = new QueryExpression("usersettings");
 
                ConditionExpression userCondition = new ConditionExpression();
                userCondition.Operator = ConditionOperator.Equal;
                userCondition.AttributeName = "systemuserid";
                userCondition.Values.Add(userId);
                settingsQuery.Criteria.AddCondition(userCondition);

                settingsQuery.ColumnSet = new ColumnSet(new string[] { "timezonecode" });

                EntityCollection userSettings = service.RetrieveMultiple(settingsQuery);
                // The type check on userCondition is always true; only the row count decides.
                if (userCondition is ConditionExpression && userSettings.Entities.Count > 0)
                {
                    Entity entity = userSettings[0];
                    if (entity.Contains("timezonecode"))
                        timeZoneCode = (int)entity.Attributes["timezonecode"];
                }

                if (timeZoneCode >= 0)
                {
                    ConditionExpression definitionCondition = new ConditionExpression();
                    definitionCondition.Operator = ConditionOperator.Equal;
                    definitionCondition.AttributeName = "timezonecode";
                    definitionCondition.Values.Add(timeZoneCode);

                    var definitionQuery = new QueryExpression("timezonedefinition");
                    definitionQuery.Criteria.AddCondition(definitionCondition);

                    definitionQuery.ColumnSet = new ColumnSet(new string[] { "standardname" });

                    EntityCollection definitions = service.RetrieveMultiple(definitionQuery);
                    if (definitions != null && definitions.Entities.Count > 0)
                    {
                        Entity definition = definitions.Entities[0];
                        if (definition.Contains("standardname"))
                            standardTimeName = definition.Attributes["standardname"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a platform fault, is wrapped in a plain Exception.
                // DrariVanPlugin therefore reports it through its general catch, with this prefix
                // added.
                throw new Exception("Unable to get the time zone name of this user. " + ex.Message);
            }

            return standardTimeName;
        }

        /// <summary>
        /// Compares the platform standard name with the server's system time zones by StandardName,
        /// ignoring case, and converts from UTC using the first match. With no match, such as an
        /// empty name, the input is returned unchanged and times stay in UTC.
        /// </summary>
        public DateTime GetLocalTime(DateTime UTCDateTime, string UserTimeZoneName)
        {
            var timeZoneInfoObj = TimeZoneInfo.GetSystemTimeZones();
            if (timeZoneInfoObj != null && timeZoneInfoObj.Count > 0)
            {
                var standardTimeZoneList = timeZoneInfoObj.Where(p => p.StandardName.ToUpper().Equals(UserTimeZoneName.ToUpper())).ToList();
                if (standardTimeZoneList != null && standardTimeZoneList.Count > 0)
                {
                    // Looks the matched zone up again by its Id before converting.
                    TimeZoneInfo TSTimeZoneInfoObj = TimeZoneInfo.FindSystemTimeZoneById(standardTimeZoneList[0].Id);
                    return TimeZoneInfo.ConvertTimeFromUtc(UTCDateTime, TSTimeZoneInfoObj);
                }
            }
            return UTCDateTime;
        }
    }
}
