/*
 * Reads web-traffic records through FetchXML, turns one domain's day of hits into a single summary
 * record, and keeps the configuration records that drive this work usable. CalculateSummaryByDate
 * is the main path: it calls GetAggregateData for counts and averages, then GetSummaryRecord to
 * find that day's existing summary, and then creates or updates it. GetConfigurationSetting reads
 * all settings in one query, replaces missing, duplicate or unparsable entries with defaults, and
 * returns the values through ref parameters. UpdateConfigurationSetting later writes the new
 * last-run time back to the single record that this repair leaves behind. The class has no fields,
 * so every call works only from its arguments and the service passed in.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Security;



namespace TelriNia.PowerWebTraffic.FetchQueries
{
    public class FetchData2013
    {
        
       

        /// <summary>
        /// Fills the ref outputs with one domain's traffic for the calendar day of aggregateDate,
        /// using two aggregate queries. domainHits_Total, bounces and newUsers are added to, not
        /// assigned, so callers pass them in as zero. averageTime, domainSessions_Unique and
        /// webUsers_Unique are overwritten.
        /// </summary>
        public void GetAggregateData(string domainName, DateTime aggregateDate, IOrganizationService service, ref decimal averageTime, ref int bounces, ref int domainHits_Total, ref int domainSessions_Unique, ref int newUsers, ref int webUsers_Unique)
        {
            // The 'on' operator matches the whole day, so only the date part is formatted and the
            // time of day in aggregateDate has no effect.
            String currentDate = aggregateDate.ToString("yyyy-MM-dd");
            // Escaping stops quotes, ampersands and angle brackets in the domain from breaking the
            // FetchXML attribute value it is spliced into.
            string escapedDomainName = SecurityElement.Escape(domainName);


            try
            {
                // Grouping by po_bounced and po_newuser returns one row for each combination that
                // occurs, with that row's hit count and average time on page, so the totals below
                // are sums over those rows.
                string Fetch = @" 
                        <fetch mapping='logical' aggregate='true' no-lock='true'>
                            <entity name='po_webtraffic'>
                                <attribute name='po_domainname' alias='domainhits' aggregate='count'/>
                                <attribute name='po_timeonpage' alias='averagetime' aggregate='avg'/>
                                <attribute name='po_bounced' alias='bounced' groupby='true'/> 
                                <attribute name='po_newuser' alias='newuser' groupby='true'/>
                                <filter type='and'>
                                    <condition attribute='createdon' operator='on' value='" + currentDate + @"'/>
                                    <condition attribute='po_domainname' operator='eq' value='" + escapedDomainName + @"'/>
                                </filter>
                            </entity> 
                        </fetch>";

                EntityCollection ec = service.RetrieveMultiple(new FetchExpression(Fetch));
                // The sum of per-group averages and the number of groups that fed it; the result
                // is an unweighted mean of the group averages, not a mean over individual pages.
                int avgTime = 0;
                int avgGroups = 0;
                // Example: rows (bounced, new, 3 hits), (not bounced, new, 5 hits, avg 40) and
                // (not bounced, returning, 2 hits, avg 20) give 10 hits, 3 bounces, 8 new users
                // and an average of 30.
                foreach (Entity entity in ec.Entities)
                {
                    // Every group counts toward total hits, whatever its flags.
                    if (entity.Attributes.Contains("domainhits"))
                        domainHits_Total = domainHits_Total + (int)(((AliasedValue)entity["domainhits"]).Value);

                    if (entity.Attributes.Contains("bounced"))
                    {
                        // A bounced group adds its whole hit count to bounces.
                        if ((Boolean)(((AliasedValue)entity["bounced"]).Value) == true)
                        {
                            if (entity.Attributes.Contains("domainhits"))
                                bounces = bounces + (int)(((AliasedValue)entity["domainhits"]).Value);
                        }
                    }
                    if (entity.Attributes.Contains("bounced"))
                    {
                        // Only non-bounced groups feed the average, so time recorded on bounced
                        // pages is left out of averageTime.
                        if ((Boolean)(((AliasedValue)entity["bounced"]).Value) == false)
                        {
                            if (entity.Attributes.Contains("averagetime"))
                            {
                                avgTime = avgTime + (int)(((AliasedValue)entity["averagetime"]).Value);
                                avgGroups++;
                            }
                        }
                    }

                    if (entity.Attributes.Contains("newuser"))
                    {
                        if ((Boolean)(((AliasedValue)entity["newuser"]).Value) == true)
                        {
                            if (entity.Attributes.Contains("domainhits"))
                                newUsers = newUsers + (int)(((AliasedValue)entity["domainhits"]).Value);
                        }
                    }
                }
                // Integer division, then widened to decimal: groups averaging 40 and 25 give 65 /
                // 2 = 32. With no non-bounced group the result is 0 instead of a divide-by-zero.
                averageTime = avgGroups == 0 ? 0 : avgTime / avgGroups;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed Fetch Four :" + ex.ToString());
            }

            try
            {
                // The second query has no grouping: it takes distinct counts of web user ids and
                // session ids over the same day and domain, so it yields one row.
                string Fetch = @" 
                        <fetch mapping='logical' aggregate='true' no-lock='true'>
                            <entity name='po_webtraffic'>
                                <attribute name='po_webuserid' alias='uniquehits' aggregate='countcolumn' distinct='true'/>
                                <attribute name='po_sessionid' alias='uniquesessions' aggregate='countcolumn' distinct='true'/>
                                    <filter type='and'>
                                        <condition attribute='createdon' operator='on' value='" + currentDate + @"'/>
                                        <condition attribute='po_domainname' operator='eq' value='" + escapedDomainName + @"'/>
                                    </filter>
                            </entity> 
                        </fetch> ";

                EntityCollection ec = service.RetrieveMultiple(new FetchExpression(Fetch));

                // Zero rows is treated as no traffic, and both unique counts are set to 0.
                if (ec.Entities.Count > 0)
                {
                    domainSessions_Unique = (int)(((AliasedValue)ec.Entities[0]["uniquesessions"]).Value);
                    webUsers_Unique = (int)(((AliasedValue)ec.Entities[0]["uniquehits"]).Value);
                }
                else
                {
                    domainSessions_Unique = 0;
                    webUsers_Unique = 0;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed Fetch One : " + ex.ToString());
            }
        }
        // Setup Functions
        //     GetConfigurationSetting
        //          Get the current Configuration settings for PowerWebTraffic2013
        //     UpdateConfigurationSetting
        //          Update configuration Settings for PowerWebTraffic2013
        public void GetConfigurationSetting(IOrganizationService adminService, ref int AggregateEveryXMinutes, ref DateTime AggregateLastDate, ref int ForceSummaries, ref List<string> DomainsList)
        {


            // These are the po_name values that identify each setting. The in-memory filters below
            // compare them with ==, so case must match exactly.
            string summaryInterval = "setup_Summary_Interval";
            string ConfigDomain = "setup_Domain";
            string ForceSummary = "setup_Force_Summaries";
            string lastSummaryUpdate = "Last_Summary_Update";

            
            EntityCollection result = new EntityCollection();

            // One query fetches all four kinds of setting, oldest first; domain entries are added
            // to DomainsList in that creation order.
            string fetchResult = $@"
                       <fetch mapping='logical' no-lock='true'>
                         <entity name='po_powerwebtrafficconfiguration'>     
                            <attribute name='po_name'/> 
                            <attribute name='po_value'/> 
                            <order attribute='createdon' descending='false' />
                              <filter type='and'>                                 
                                    <filter type='or'>
                                      <condition attribute='po_name' operator='eq' value='{summaryInterval}' />
                                      <condition attribute='po_name' operator='eq' value='{lastSummaryUpdate}' />
                                      <condition attribute='po_name' operator='eq' value='{ConfigDomain}' />
                                      <condition attribute='po_name' operator='eq' value='{ForceSummary}' />
                                    </filter>                                 
                                </filter>
                         </entity> 
                       </fetch> ";

            result = adminService.RetrieveMultiple(new FetchExpression(fetchResult));

            //Fix Summary Interval
            IEnumerable<Entity> entityDataSummaryInterval = result.Entities.Where(_currentRecord =>
            _currentRecord.Attributes["po_name"].ToString() == summaryInterval);
            Entity _summaryInternvalEntry = new Entity("po_powerwebtrafficconfiguration");
            // Anything other than exactly one interval record (none, or duplicates) is replaced:
            // all copies are deleted and one record holding the default of 10 is created.
            if ((entityDataSummaryInterval.Count() != 1))
            {
                foreach (Entity _entity in entityDataSummaryInterval)
                {
                    adminService.Delete(_entity.LogicalName, _entity.Id);
                }
                AggregateEveryXMinutes = 10;
                _summaryInternvalEntry["po_name"] = summaryInterval;
                _summaryInternvalEntry["po_value"] = AggregateEveryXMinutes.ToString();
                adminService.Create(_summaryInternvalEntry);
            }
            else
            {
                _summaryInternvalEntry = entityDataSummaryInterval.FirstOrDefault();
                // A value that does not parse as an int is rewritten in place with 10. TryParse
                // assigns AggregateEveryXMinutes in every case, so a stored 0 comes back as 0.
                if (!int.TryParse(_summaryInternvalEntry.GetAttributeValue<string>("po_value"), out AggregateEveryXMinutes))
                {
                    AggregateEveryXMinutes = 10;
                    _summaryInternvalEntry["po_name"] = summaryInterval;
                    _summaryInternvalEntry["po_value"] = AggregateEveryXMinutes.ToString();
                    adminService.Update(_summaryInternvalEntry);
                }
            }

            //Fix Last_summary_Update
            IEnumerable<Entity> _entityDataSummary = result.Entities.Where(_currentRecord =>
           _currentRecord.Attributes["po_name"].ToString() == lastSummaryUpdate);            
            Entity _lastSummaryEntry = new Entity("po_powerwebtrafficconfiguration");
            // Uses the same replace rule as the interval: a missing or duplicated last-run record
            // is replaced by one holding the current local time.
            if ((_entityDataSummary.Count() != 1))
            {
                foreach (Entity _entity in _entityDataSummary)
                {
                    adminService.Delete(_entity.LogicalName, _entity.Id);
                }
                AggregateLastDate = DateTime.Now;
                _lastSummaryEntry["po_name"] = lastSummaryUpdate;
                // The time is written with DateTime.ToString() in the current culture, and the
                // TryParse below reads it back with the current culture too.
                _lastSummaryEntry["po_value"] = AggregateLastDate.ToString();
                adminService.Create(_lastSummaryEntry);
            }
            else
            {
                _lastSummaryEntry = _entityDataSummary.FirstOrDefault();
                if (!DateTime.TryParse(_lastSummaryEntry.GetAttributeValue<string>("po_value"), out AggregateLastDate))
                {
                    AggregateLastDate = DateTime.Now;
                    _lastSummaryEntry["po_name"] = lastSummaryUpdate;
                    _lastSummaryEntry["po_value"] = AggregateLastDate.ToString();
                    adminService.Update(_lastSummaryEntry);
                }
            }

            //Fix Domain Setup.  Another may be Load Only.
            IEnumerable<Entity> entityDataDomain = result.Entities.Where(_currentRecord =>
            _currentRecord.Attributes["po_name"].ToString() == ConfigDomain);

            // Domains are not repaired. Every domain record with a value is loaded and duplicate
            // values are skipped. DomainsList is appended to, not cleared, so a reused list keeps
            // its earlier entries.
            foreach (Entity _entity in entityDataDomain)
            {
                if (_entity.Attributes.ContainsKey("po_value"))
                {
                    if (!DomainsList.Contains(_entity.Attributes["po_value"].ToString()))
                        DomainsList.Add(_entity.Attributes["po_value"].ToString());
                }
            }

            //Now fix Force Summary Field            
            IEnumerable<Entity> entityDataForceSummary = result.Entities.Where(_currentRecord =>
            _currentRecord.Attributes["po_name"].ToString() == ForceSummary);
            Entity _forcePriorEntry = new Entity("po_powerwebtrafficconfiguration");
            // The force-summary setting follows the same replace-or-reset rule, with 10 as its
            // default.
            if ((entityDataForceSummary.Count() != 1))
            {
                foreach (Entity _entity in entityDataForceSummary)
                {
                    adminService.Delete(_entity.LogicalName, _entity.Id);
                }
                ForceSummaries = 10;
                _forcePriorEntry["po_name"] = ForceSummary;
                _forcePriorEntry["po_value"] = ForceSummaries.ToString();
                adminService.Create(_forcePriorEntry);
            }
            else
            {
                _forcePriorEntry = entityDataForceSummary.FirstOrDefault();
                if (!int.TryParse(_forcePriorEntry.GetAttributeValue<string>("po_value"), out ForceSummaries))
                {
                    ForceSummaries = 10;
                    _forcePriorEntry["po_value"] = ForceSummaries.ToString();
                    adminService.Update(_forcePriorEntry);
                }
            }
        }



        /// <summary>
        /// Writes the new last-run time into the Last_Summary_Update record, in the string format
        /// GetConfigurationSetting reads back. Nothing changes when there is no such record or more
        /// than one; GetConfigurationSetting is what brings the count back to one.
        /// </summary>
        public void UpdateConfigurationSetting(IOrganizationService service, DateTime AggregateLastDate)
        {
           
            string lastSummaryUpdate = "Last_Summary_Update";

            
            EntityCollection result = new EntityCollection();

            string fetchResult = $@"
                       <fetch mapping='logical' no-lock='true'>
                         <entity name='po_powerwebtrafficconfiguration'>     
                            <attribute name='po_name'/> 
                            <attribute name='po_value'/> 
                            <order attribute='createdon' descending='false' />
                              <filter type='and'>                                 
                                <condition attribute='po_name' operator='eq' value='{lastSummaryUpdate}' />                            
                              </filter>
                         </entity> 
                       </fetch> ";

            result = service.RetrieveMultiple(new FetchExpression(fetchResult));

            //Fix Last_summary_Update
            IEnumerable<Entity> _entityDataSummary = result.Entities.Where(_currentRecord =>
           _currentRecord.Attributes["po_name"].ToString() == lastSummaryUpdate);
            if ((_entityDataSummary.Count() == 1))
            {
                Entity _lastSummaryEntry = _entityDataSummary.FirstOrDefault();
                _lastSummaryEntry["po_value"] = AggregateLastDate.ToString();
                service.Update(_lastSummaryEntry);
            }  
        }
        
        /// <summary>
        /// Returns the newest po_webtraffic record for one session, with its time on page, bounce
        /// flag and creation time. count='1' with descending createdon means the collection holds
        /// at most that one record; an unknown session gives an empty collection.
        /// </summary>
        public EntityCollection GetCreateDateOn(IOrganizationService service, string sessionID)
        {
            try
            {
                string fetchString = $@" 
                       <fetch distinct='true' mapping='logical' no-lock='true' count='1'>
                         <entity name='po_webtraffic'>                            
                            <attribute name='po_timeonpage'/>                                              
                            <attribute name='po_webtrafficid'/>
                            <attribute name='po_bounced'/>                                                                           
                            <attribute name='createdon'/>                                              
                            <order attribute='createdon' descending='true'/>                                
                            <filter type='and'>
				                <condition attribute='po_sessionid' operator='eq' value='{SecurityElement.Escape(sessionID)}'  />                                                               
                            </filter> 
                         </entity> 
                       </fetch> ";

                EntityCollection pageHitRecord = service.RetrieveMultiple(new FetchExpression(fetchString));
                
                return pageHitRecord;

            }
            catch (Exception ex)
            {
                // Rewraps the error, using the original's full text, including its stack trace, as
                // the new message.
                throw new Exception(ex.ToString());
            }
        
        }

        /// <summary>
        /// Finds the summary for one domain and day. It returns the collection only when exactly
        /// one record matches, and null otherwise. When duplicates exist, it first deletes all of
        /// them, so the caller then creates one fresh summary.
        /// </summary>
        public EntityCollection GetSummaryRecord(string domainName, DateTime summaryDate, IOrganizationService service)
        {
            EntityCollection result = new EntityCollection();
            
            try
            {
                string fetchString = @"
                        <fetch mapping='logical' no-lock='true'>
                            <entity name='po_webtrafficsummary'><all-attributes/>
                                <filter type='and'>
                                    <condition attribute='po_name' operator='eq' value='" + SecurityElement.Escape(domainName) + @"' />
                                    <condition attribute='po_date' operator='eq' value='" + summaryDate.ToString("MM/dd/yyyy") + @"' />
                                </filter>
                            </entity>
                        </fetch>";

                result = service.RetrieveMultiple(new FetchExpression(fetchString));

                if (result.Entities.Count == 1)
                {                    
                    return result;
                }
                else if (result.Entities.Count > 1)
                {
                    foreach (Entity entity in result.Entities){
                        string logicalName = entity.LogicalName;
                        Guid Id = entity.Id;
                        service.Delete(logicalName, Id);
                    }
                }
                return null;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Recomputes one domain's summary for the day of calculateDate and saves it, overwriting
        /// earlier figures rather than adding to them. Calling it again for the same day replaces
        /// the figures with the current counts.
        /// </summary>
        public void CalculateSummaryByDate(string domainname, DateTime calculateDate, IOrganizationService service)
        {        
            try
            {
                // Totals start at zero because GetAggregateData adds to several of them.
                decimal TotalAvgTime = 0.0m;
                int TotalBounces = 0;
                int TotalHits = 0;
                int TotalSessions = 0;
                int TotalNewUsers = 0;
                int TotalUniqueWebUsers = 0;
                Entity summaryData;
                EntityCollection existingSummaryData = new EntityCollection();
                
                GetAggregateData(domainname, calculateDate, service, ref TotalAvgTime, ref TotalBounces, ref TotalHits, ref TotalSessions, ref TotalNewUsers, ref TotalUniqueWebUsers);

                existingSummaryData = GetSummaryRecord(domainname, calculateDate, service);
                // Null covers both the case of no summary and the case where GetSummaryRecord has
                // just deleted duplicates.
                if (existingSummaryData == null)
                    summaryData = new Entity("po_webtrafficsummary");
                else
                    summaryData = existingSummaryData[0];

                summaryData["po_averagesessiontime"] = TotalAvgTime;
                summaryData["po_bounces"] = TotalBounces;
                summaryData["po_newusers"] = TotalNewUsers;
                summaryData["po_pages"] = TotalHits;     //not total hits, its total hits that were records as page!!                    
                summaryData["po_uniquewebusers"] = TotalUniqueWebUsers;
                summaryData["po_webtrafficsessions"] = TotalSessions;

                if (existingSummaryData == null)
                {
                    // Name and date are set only on create; an existing record was already matched
                    // on both.
                    summaryData["po_name"] = domainname.ToString();
                    summaryData["po_date"] = calculateDate.ToString("MM/dd/yyyy");
                    service.Create(summaryData);
                }
                else
                {
                    service.Update(summaryData);
                }
            }
            catch(Exception ex)
            {
                throw new Exception(ex.ToString());
            }            
        }
        /// <summary>
        /// Builds a text dump of the collection: its count and, for each entity, the values of up
        /// to three named fields. It then always ends in an exception carrying that text. Empty or
        /// null field names are skipped. Because the dump is thrown inside the try, the catch wraps
        /// it again with its stack trace.
        /// </summary>
        private void ThrowException(EntityCollection ec, string field1, string field2, string field3)
        {
            try
            {
                int counter = 0;
                string entityLines = "";
                string result = "\r\n\r\n*****FetchResults****\r\nCount:  " + ec.Entities.Count.ToString() + "\r\n";

                foreach (Entity entity in ec.Entities)
                {
                    // The entity index header is written only when field1 is given.
                    if (field1 != null && field1 != "")
                    {
                        entityLines = entityLines + "Entity[" + counter.ToString() + "]\r\n";
                        entityLines = entityLines + field1.ToString() + ":  " + ec.Entities[counter][field1].ToString() + "\r\n";
                    }
                    if (field2 != null && field2 != "")
                        entityLines = entityLines + field2 + ":  " + ec.Entities[counter][field2].ToString() + "\r\n";
                    if (field3 != null && field3 != "")
                        entityLines = entityLines + field3 + ":  " + ec.Entities[counter][field3].ToString() + "\r\n";
                    counter++;
                }
                result = result + entityLines;
                throw new Exception(result);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }
    }
}
