/*
 * A plugin that runs when a po_webtraffic record is processed and recalculates the daily summaries
 * for every configured domain, at most once per configured interval. Settings and the last-run
 * time live in static fields shared across executions, so only the first run in a process reads
 * them from configuration; later runs compare against the in-memory time. The throttle check and
 * the claim of the new run time happen together under a lock. The summaries are then computed
 * outside the lock, and the run time is written back to configuration.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.PowerWebTraffic.FetchQueries;
    using System.Linq;

    /// <summary>
    /// PowerWebTraffic.AggregationPlugin Plugin.
    /// </summary>    
    public class AggregationPlugin : IPlugin
    {
        FetchData2013 fetchValues = new FetchData2013();

        /// <summary>
        /// These static fields are shared by every execution in the same process and are read and
        /// set under SettingsLock. Settings are loaded once, and the last-run time is kept in
        /// memory afterwards.
        /// </summary>
        private static DateTime _AggregateLastDate;
        /// <summary>
        /// Zero means settings have not yet been loaded in this process; a stored interval of 0
        /// keeps it at zero, so settings are loaded again on the next run.
        /// </summary>
        private static int _AggregateEveryXMinutes = 0;
        private static List<string> DomainList = new List<string>();
        private static readonly object SettingsLock = new object();

        public void Execute(IServiceProvider serviceProvider)
        {
            Entity webTraffic;
                       
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            IOrganizationService userService = factory.CreateOrganizationService(context.UserId);
            // A null user id gives a service that runs as the system user, which is used for
            // configuration records; summaries use the calling user's service.
            IOrganizationService adminService = factory.CreateOrganizationService(null);

            //Check for a Target Entity
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {               
                webTraffic = (Entity)context.InputParameters["Target"];
                if (webTraffic.LogicalName != "po_webtraffic") throw new InvalidPluginExecutionException("PowerWebTraffic - not running on po_webtraffic entity.");

                //Make sure the entity isn't a junk entity
                if (!webTraffic.Contains("po_domainname")) return;
            }
            else
                return;

            try
            {
                int ForceSummaries = 0;
                DateTime runTime;
                Boolean runPreviousDay = false;
                lock (SettingsLock)
                {
                if (_AggregateEveryXMinutes == 0)
                {
                    _AggregateEveryXMinutes = 10;
                    //SET THE FIRST TIME!
                    fetchValues.GetConfigurationSetting(adminService, ref _AggregateEveryXMinutes, ref _AggregateLastDate, ref ForceSummaries, ref DomainList);
                }
                // Skips the run while the interval has not elapsed: with a last run at 9:55 and a
                // 10-minute interval, every call before 10:05 returns here.
                if (DateTime.Compare(_AggregateLastDate.AddMinutes(_AggregateEveryXMinutes), DateTime.Now) > 0)
                {
                    return;
                }
                // Only the day of the month is compared. The first run after the day changes also
                // recomputes yesterday, picking up traffic recorded after yesterday's last run.
                if (_AggregateLastDate.Day != DateTime.Now.Day)
                {
                    //IF we're in a new day
                    runPreviousDay = true;
                }

                // Claiming the run time inside the lock means later executions within the interval
                // return at the check above. runTime carries this same value to both summary dates
                // and to the saved setting.
                _AggregateLastDate = DateTime.Now;
                runTime = _AggregateLastDate;
                }
                EntityCollection webSummaries = new EntityCollection();
                //Do Recalculations
                try
                {
                    foreach (string domainName in DomainList)
                {
                    if (runPreviousDay)
                    {
                        fetchValues.CalculateSummaryByDate(domainName, runTime.AddDays(-1), userService);                   
                    }
                    fetchValues.CalculateSummaryByDate(domainName, runTime, userService);
                }
                fetchValues.UpdateConfigurationSetting(adminService, runTime);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.ToString());
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                throw new InvalidPluginExecutionException(ex.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }
    }
}
