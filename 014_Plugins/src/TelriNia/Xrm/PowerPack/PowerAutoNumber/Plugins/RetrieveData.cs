/*
 * Adds a live counter value to a poa_powerautonumber record as it is returned by a retrieve. It
 * reads the token from the single stored configuration record and asks the numbering service for
 * this auto number's current count. It writes that count, or the service's message on failure,
 * into poa_current of the returned entity. Records of other entities, or a missing token, leave
 * the output unchanged.
 */
using System;

using Microsoft.Xrm.Sdk;
using Common;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;
using Microsoft.Xrm.Sdk.Query;
using Plugins;
//Project PowerAutoNumber
//Project Files: RetrieveData.cs
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins
{
    public class RetrieveData: IPlugin
    {
        public RetrieveData()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (tracingService == null)
                throw new InvalidPluginExecutionException(Resources.MissingTracingService);

            IPluginExecutionContext context         = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory     = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service            = factory.CreateOrganizationService(context.UserId);

            try
            {
                // Check the output object and cast it to entity object
                Entity entity; 
                // Reads OutputParameters, so it only has an effect where BusinessEntity already
                // holds the record being returned.
                if (context.OutputParameters.Contains("BusinessEntity") && context.OutputParameters["BusinessEntity"] is Entity)
                    entity = (Entity) context.OutputParameters["BusinessEntity"];
                else
                    return;

                // Validate should we proceed only for Data entities
                if (entity.LogicalName != "poa_powerautonumber")
                    return;

                // Get Current Liciene Key
                string liceneKey = getLiceneKey(service);
                // null means the configuration query did not return exactly one record.
                if (liceneKey == null)
                    return;

                // Get Operation Id
                OperationId Id = new OperationId();
                Id.Code = CRMID.FRM_ID;
                Id.OrgId = context.OrganizationId.ToString();
                Id.OrgName = context.OrganizationName;
                Id.Token = liceneKey;

                AutoNumberClient AutoNumber = EntityQueries.CreateAutoNumberClient();

                // Get the Auto Number Id and fill in the current text box value
                if (!entity.Contains("poa_powerautonumberid"))
                    return;

                // The record's own id is the key for its counter on the service.
                Guid autoNumberId = (Guid)entity["poa_powerautonumberid"];
                try
                {
                    ResultOfint result = AutoNumber.RetrieveCurrent(Id, autoNumberId.ToString());

                    // Validate Success
                    string currentCount;
                    if (!result.Success)
                    {
                        // Show the service message in the current text box
                        currentCount = result.Message;
                    }
                    else
                        currentCount = result.Data.ToString();

                    entity["poa_current"] = currentCount;
                }
                catch
                {
                    // Only exceptions from the service call land here; a reply with Success false
                    // shows the service's message instead.
                    entity["poa_current"] = "0";                   // Set current text box element to 0 if failure to connect
                }
            }
            catch (Exception ex)
            {
                // Rethrown with the message only, without the inner exception.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        /// <summary>
        /// Returns the poa_value of the record found by RetrieveByFixedPair, or null when zero or
        /// several records match. A single match lacking poa_value makes the attribute indexer
        /// throw.
        /// </summary>
        public static string getLiceneKey(IOrganizationService service)
        {
            EntityCollection collection = EntityQueries.RetrieveByFixedPair(service);
            if (collection.Entities.Count != 1)
                return null;

            string token = collection.Entities[0].Attributes["poa_value"].ToString();
            return token;

        }
    }
}
