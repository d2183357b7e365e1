using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerWebTraffic.WebTrafficPlugin.FetchQueries;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    /// <summary>
    /// Recalculates page-view summaries for each of the last PriorDays days when that configuration
    /// setting is saved, then sets it back to "0".
    /// </summary>
    public class ForcePriorDays : IPlugin
    {
        FetchData _FetchData = new FetchData();

        public void Execute(IServiceProvider serviceProvider)
        {
            Entity entity;
            int priorDays = 0;

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(context.UserId);

            // Requires a post image registered under the name "image"; a missing image throws
            // KeyNotFoundException.
            entity = context.PostEntityImages["image"];

            if (entity.LogicalName != "ppds_pwt_configuration") throw new InvalidPluginExecutionException("Content's Entity is not a Configuration record; update operation cancelled.");

            if (entity.Attributes.ContainsKey("ppds_pwt_configurationsettingname"))
            {
                if (entity["ppds_pwt_configurationsettingname"].ToString() != "PriorDays") return; //Check to see if Setting Name is set to Prior Days fom Configuration, if not exit the Plugin
            }
            else return; //If Configuration doesn't have a Setting Name exit the Plugin

            if (entity.Attributes.ContainsKey("ppds_pwt_configurationsettingvalue"))
            { 
                if (!int.TryParse(entity.Attributes["ppds_pwt_configurationsettingvalue"].ToString(), out priorDays)) return; //If Setting Value isn't a number exit the Plugin
            }
            else return; //If Configuration doesn't have a Setting Value exit the Plugin

            try
            {
                // Values outside 1 to 10, including the "0" written below, do nothing, so the
                // reset never starts another run.
                if (priorDays > 0 && priorDays <= 10) //Check that priorday value is greater than 0 and less than or equal to 10
                {
                    int intMaxDaysToProcess = 0; //Maximum Number of days to process at a time
                    int intBatchSize = 0; //Process record(s) in batches
                    DateTime topDate = DateTime.Now; //Date to start from and go back
                    DateTime currentDate = DateTime.Now;
                    List<string> listPageView = new List<string>(); //LIst of records

                    _FetchData.GetConfigurationSetting(service, ref intMaxDaysToProcess, ref topDate, ref intBatchSize, ref listPageView); //Retrieve configuration entries

                    try
                    {
                        // Goes from the oldest day to yesterday; with priorDays 3 it processes now
                        // minus 3, then minus 2, then minus 1 days.
                        while(priorDays > 0) //Loop through the value set in the Configuration file
                        {
                            foreach (string pageview in listPageView) //Go through the list an updated the Page Views
                            {
                                _FetchData.CalculateSummaryByDate(pageview, currentDate.AddDays(-priorDays), service); //Retrieve page views that haven't been calculated from dates prior to the input
                            }

                            priorDays--; //Decrement the value by one and rerun the record retrieval and record calculations
                        }

                        // Reset to "0" only after all days succeed; if any day fails, the value
                        // stays and the update is rolled back.
                        entity["ppds_pwt_configurationsettingvalue"] = "0"; //Update setting value to 0
                        service.Update(entity); //Update the Configuration record
                    }
                    catch (Exception ex)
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
