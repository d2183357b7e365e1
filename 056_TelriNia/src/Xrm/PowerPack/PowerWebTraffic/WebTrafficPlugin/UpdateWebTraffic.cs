using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    /// <summary>
    /// When a traffic data record is written, copies its page view and user references onto
    /// matching query-string records.
    /// </summary>
    public class UpdateWebTraffic : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            Guid userGuid = System.Guid.Empty;
            Guid pageGuid = System.Guid.Empty;
            string attribPage = string.Empty;
            string attribUser = string.Empty;

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(context.UserId);

            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                var dataEntity = (Entity)context.InputParameters["Target"];

                if (dataEntity.LogicalName != "ppds_pwt_data") return; //exit if this isn't data record
                // Depth above 1 means another plug-in's write triggered this call; returning here
                // keeps the Update calls below from setting off this plug-in again.
                if (context.Depth > 1) return; //exit if there is another plugin active for the changed record

                try
                {
                    if (dataEntity.GetAttributeValue<EntityReference>("ppds_pwt_pageviewid") != null)
                    {
                        pageGuid = ((EntityReference)dataEntity["ppds_pwt_pageviewid"]).Id;
                        // Rows still missing a reference that is present here are selected; with
                        // only one reference present, the or-filter holds just its condition.
                        attribPage = "<condition attribute='ppds_pwt_pageviewid' operator='null' />";
                    }
                    else pageGuid = System.Guid.Empty;

                    if (dataEntity.GetAttributeValue<EntityReference>("ppds_pwt_userid") != null)
                    {
                        userGuid = ((EntityReference)dataEntity["ppds_pwt_userid"]).Id;
                        attribUser = "<condition attribute='ppds_pwt_userid' operator='null' />";
                    }
                    else userGuid = System.Guid.Empty;

                    //exit function if both GUIDs are empty
                    if (pageGuid == System.Guid.Empty && userGuid == System.Guid.Empty) return;
                    //exit function if token isn't contained
                    if (dataEntity.GetAttributeValue<string>("ppds_pwt_querystring") == null) return;

                    var queryString = dataEntity["ppds_pwt_querystring"].ToString();

                    // The query-string text is XML-escaped because it is placed straight into an
                    // attribute of the fetch XML.
                    string fetchXML = string.Format(@"
                                                    <fetch mapping='logical'>  
                                                        <entity name='ppds_pwt_querystring'>
                                                            <filter type='and'>
                                                                <condition attribute='ppds_pwt_name' operator='eq' value='{0}' />
                                                            </filter>
                                                            <filter type='or'>
                                                                {1}
                                                                {2}
                                                            </filter>
                                                        </entity>
                                                    </fetch>", System.Security.SecurityElement.Escape(queryString), attribPage, attribUser);

                    var querySet = service.RetrieveMultiple(new FetchExpression(fetchXML));
                    foreach (var queryStringRecord in querySet.Entities)
                    {
                        // Only references actually present on the source are written, so an
                        // existing value on the target is never cleared.
                        if (pageGuid != System.Guid.Empty) queryStringRecord["ppds_pwt_pageviewid"] = dataEntity["ppds_pwt_pageviewid"];
                        if (userGuid != System.Guid.Empty) queryStringRecord["ppds_pwt_userid"] = dataEntity["ppds_pwt_userid"];
                        service.Update(queryStringRecord);
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    throw new InvalidPluginExecutionException("An error occurred in the plug-in. " + ex);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException("An error occurred: " + ex.ToString());
                }
            }
        }
    }
}
