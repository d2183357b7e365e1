namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class PreUpdateWebTraffic : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Get the execution context
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId); 

            // Is the input paremeter found in the Context and is it not null?
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                String sessionId = "";

                // Get the entity that initiated the event
                Entity entity = (Entity)context.InputParameters["Target"];

                // Check if this is a Web Traffic record - quit if not
                if (entity.LogicalName != "webtraffic") return;

                // Check if this request was made by an external caller
                if (context.Depth > 1) return;

                try
                {

                    if (entity.Contains("sessionid"))
                    {
                        if (entity.GetAttributeValue<string>("sessionid") == null) return;

                        sessionId = entity["sessionid"].ToString();

                        if (sessionId.Length < 1 || sessionId == "") return;

                        DateTime endDateTime = DateTime.UtcNow;
                        if (entity.Contains("cri_lastvisitstimestamp"))
                        {
                            endDateTime = (DateTime)entity["cri_lastvisitstimestamp"];
                        }

                        // Update the Web Session Entity
                        bool exResult =
                            IncrementWebSessionTracking(service, sessionId, endDateTime);

                        if (exResult)
                            entity["cri_updatecontactprofile"] = false;
                    }
                }

                catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    throw new InvalidPluginExecutionException("An error occurred in the FollowupPlugin plug-in.", ex);
                }

                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException("An error occurred in FollowUpPlugin." + ex.ToString());
                }
            }
        }

        private bool IncrementWebSessionTracking(IOrganizationService service, string sessionId, DateTime endDateTime)
        {
            bool success = false;

            // Query Capability
            string fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' 
                                                distinct='false'>  
                                <entity name='cri_websession'>    
                                <attribute name='cri_name' /> 
                                <attribute name='cri_lastvisitstimestamp' /> 
                                <order attribute='createdon' descending='true'/>    
                                <filter type='and'>      
                                    <condition attribute='cri_name' operator='eq' value='{0}' />    
                                    </filter>  
                                </entity>
                                </fetch>", System.Security.SecurityElement.Escape(sessionId));

            EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchXml));
            if (results.Entities.Count > 0)
            {
                // Calculate the difference between two DateTimes as a time span and set it in seconds
                // in the Last Visit Duration field of the Web Session record
                Entity ent = results.Entities[0]; // webSession

                // Without a stored timestamp on the session, the end time is used, giving no duration.
                DateTime startDateTime = ent.Contains("cri_lastvisitstimestamp") ? (DateTime)ent["cri_lastvisitstimestamp"] : endDateTime;
                TimeSpan lastDuration = (endDateTime).Subtract(startDateTime);
                ent["cri_lastvisitduration"] = (int)(lastDuration.TotalMilliseconds / 1000);

                ent["cri_updatecontactprofile"] = false;

                service.Update(ent);
                success = true;
            }

            return success;
        }
    }
}
