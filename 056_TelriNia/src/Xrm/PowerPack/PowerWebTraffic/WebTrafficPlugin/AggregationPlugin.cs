using TelriNia.PowerWebTraffic.WebTrafficPlugin;
using Microsoft.Xrm.Sdk;
using TelriNia.PowerWebTraffic.WebTrafficPlugin.FetchQueries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    /// <summary>
    /// Runs on every page visit but rebuilds summaries at most once per interval; the interval,
    /// last run time and account list are held in static fields shared by all cached instances of
    /// the plug-in.
    /// </summary>
    public class AggregationPlugin : IPlugin
    {
        #region variables and initializations

        /// <summary>
        /// Zero means the settings have not been loaded in this process yet; the first run sets it
        /// to a default of ten before reading the settings.
        /// </summary>
        private static int pluginminutes = 0;
        private static DateTime pluginexecutiontime;
        private static List<string> pluginaccounts = new List<string>();
        private static readonly object pluginlock = new object();
        private FetchData fetchrecord = new FetchData();

        #endregion

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference which you will need for
            // web service calls.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Only messages carrying an Entity target are handled; anything else is skipped
            // quietly.
            if (!((context.InputParameters.Contains(PluginCore.ReceivingParameters.Target)) &&
                    (context.InputParameters[PluginCore.ReceivingParameters.Target] is Entity)))
            {
                return;
            }
            Entity entity = (Entity)context.InputParameters[PluginCore.ReceivingParameters.Target];

            // Any entity other than the web page record aborts the operation with an error shown
            // to the user.
            if (entity.LogicalName != PluginCore.ReceivingParameters.Webpage)
            {
                throw new InvalidPluginExecutionException("Wrong Entity");
            }

            // Check for the specific attribute value   
            if (!entity.Contains(PluginCore.ReceivingParameters.WebsiteID))
            {
                return;
            }

            try
            {
                // when fired should check whether how long it is since last webtracking plugin
                int entityCount = 0;
                bool checkdate;
                DateTime runtime;
                EntityCollection pageAccessCollection;

                // get configuration records from powerwebtraffic setting entity
                lock (pluginlock)
                {
                if (pluginminutes == 0)
                {
                    pluginminutes = 10;
                    // Runs only once per process, so later changes to the settings record are not
                    // seen until the plug-in is reloaded.
                    fetchrecord.GetConfigurationSetting(service, ref pluginminutes, ref pluginexecutiontime, ref entityCount, ref pluginaccounts);
                }
                // Returns while the last run plus the interval is still in the future, e.g. last
                // run 10:00 with 10 minutes skips every visit until 10:10.
                if (DateTime.Compare(pluginexecutiontime.AddMinutes(pluginminutes), DateTime.Now) > 0)
                {
                    return;
                }

                checkdate = false;

                // Compares only the day of the month, so the first run after midnight also
                // rebuilds the previous day, which may not have been completed.
                if (pluginexecutiontime.Day != DateTime.Now.Day)
                {
                    checkdate = true;
                }

                // Set before the summaries are built, so a failure below still holds off further
                // runs for a full interval.
                pluginexecutiontime = DateTime.Now;
                runtime = pluginexecutiontime;
                }

                pageAccessCollection = new EntityCollection();

                try
                {
                    foreach (string pluginaccount in pluginaccounts)
                    {
                        if (checkdate)
                        {
                            // Yesterday is rebuilt before today for each account.
                            fetchrecord.CalculateSummaryByDate(pluginaccount, runtime.AddDays(-1), service);
                        }
                        fetchrecord.CalculateSummaryByDate(pluginaccount, runtime, service);
                    }

                    // Stores the run time only after every account has been summarised.
                    fetchrecord.UpdateConfigurationSetting(service, runtime);

                }
                catch (Exception ex)
                {
                    // Rethrowing with ToString keeps the full stack trace in the message but drops
                    // the original exception type.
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
