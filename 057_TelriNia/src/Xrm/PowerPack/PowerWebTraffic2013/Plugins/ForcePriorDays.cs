/*
 * A plugin that backfills summaries for prior days when the setup_Force_Summaries configuration
 * record is saved with a value from 1 to 10. It reads the record from the post-image and loads the
 * domain list through GetConfigurationSetting. It then recalculates each domain for each of those
 * days and sets the record's value back to 0.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    using System;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using TelriNia.PowerWebTraffic.FetchQueries;

    using System.Collections.Generic;


    /// <summary>
    /// PowerWebTraffic2013.ForcePriorDays Plugin.
    /// </summary>    
    public class ForcePriorDays : IPlugin
    {
        FetchData2013 fetchValues = new FetchData2013();
        public void Execute(IServiceProvider serviceProvider)
        {
            Entity configurationRecord;
            int newSummaryValue = 0;

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            IOrganizationService userService = factory.CreateOrganizationService(context.UserId);
            IOrganizationService adminService = factory.CreateOrganizationService(null);
            
            
            
            //Check for a Target Entity
            configurationRecord = context.PostEntityImages["TargetPostImage"];
            if (configurationRecord.LogicalName != "po_powerwebtrafficconfiguration") throw new InvalidPluginExecutionException("PowerWebTraffic - not running on po_powerwebtrafficconfiguration entity.");

            //Make sure the entity is the right one
            if (configurationRecord.Attributes.ContainsKey("po_name"))
            {
                if (configurationRecord["po_name"].ToString() != "setup_Force_Summaries")
                {
                    return;
                }
                // A value that is not an int stops the plugin without an error.
                if (!int.TryParse(configurationRecord.GetAttributeValue<string>("po_value"), out newSummaryValue))
                {
                    return;
                }
            }
            else
            {
                return;
            }

            try
            {
                
                // Values outside 1 to 10, including the 0 this plugin writes back, do nothing, so
                // the reset update does not start another backfill if it reaches this plugin
                // again.
                if ((newSummaryValue > 0) && (newSummaryValue <= 10))
                
                {
                    int _ForceSummaries = 0;
                    int _AggregateEveryXMinutes = 0;
                    DateTime _AggregateLastDate = DateTime.Now;
                    DateTime _ForcePriorTo = DateTime.Now;
                    List<string> DomainList = new List<string>();

                    // Besides loading domains, this call may delete or recreate configuration
                    // records that are missing, duplicated or unparsable.
                    fetchValues.GetConfigurationSetting(adminService, ref _AggregateEveryXMinutes, ref _AggregateLastDate, ref _ForceSummaries, ref DomainList);

                    try
                    {
                        // Days run from oldest to newest and stop before today: a value of 3
                        // recalculates the days 3, 2 and 1 before now.
                        while (newSummaryValue > 0)
                        {
                            foreach (string domainName in DomainList)
                                fetchValues.CalculateSummaryByDate(domainName, _ForcePriorTo.AddDays(-newSummaryValue), userService);
                                // The foreach has no braces, so this decrement runs once per day,
                                // after all domains.
                                newSummaryValue--;
                         }
                        configurationRecord.Attributes["po_value"] = "0";
                        userService.Update(configurationRecord);
                    }
                    catch(Exception ex)
                    {
                        throw new Exception(ex.ToString());
                    }
                        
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
