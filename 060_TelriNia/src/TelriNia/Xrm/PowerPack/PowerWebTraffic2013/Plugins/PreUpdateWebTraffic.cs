using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerWebTraffic.Debugger;
using PluginSupport;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;


/// <summary>
/// PreUpdateWebTraffic Plugin.
/// </summary>    

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins
{
    /// <summary>
    /// Runs before a web traffic record is saved, so fields set on the target entity here are
    /// written with that same update and need no separate Update call.
    /// </summary>
    public class PreUpdateWebTraffic: IPlugin
    {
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
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The factory gives an organization service that acts as the calling user, so its
            // reads and writes follow that user's permissions.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains(StringTable.GetString(1)) && context.InputParameters[StringTable.GetString(1)] is Entity)
            {
                
                // Obtain the target entity from the input parameters.
                Entity entity = (Entity)context.InputParameters[StringTable.GetString(1)];

                // Registered steps can fire for other entities too; anything that is not the
                // expected entity leaves at once, unchanged.
                if (entity.LogicalName != StringTable.GetString(14)) { return; }

                // Avoid recusion loops that might occur from workflow              
                if (context.Depth > 1) { return; }

                // Service faults keep their original exception as the inner exception; any other
                // failure is flattened into the message text, so callers see only a string.
                try
                {                    
                    

                    if (entity.Contains(StringTable.GetString(41)))
                    {
                        
                        // Only deal with the messages that have externalid set
                        string extId = string.Empty;
                        // Contains is true even when the attribute was cleared to null, so the
                        // value itself is checked before use.
                        if (entity.GetAttributeValue<string>(StringTable.GetString(41)) != null)
                        {
                            extId = entity[StringTable.GetString(41)].ToString();
                            if (extId.Length < 1 || extId == "") { return; }

                            DateTime utcpageTimestamp = DateTime.UtcNow;
                            // Without a timestamp in the update, the current time is used here,
                            // and updateTimeSpanOnMessages falls back to the current time as well.
                            if (entity.Contains(StringTable.GetString(66)))
                            {
                                utcpageTimestamp = (DateTime)entity[StringTable.GetString(66)];
                            }

                            // Try and find the exchange back and forth, update any parsed dates to the datetime
                            bool updateSuccessful = this.updateTimeSpanOnMessages(service, extId, ref entity, trace);
                            // Only a matched earlier record resets this flag on the current
                            // record; with no match the record keeps its stored value.
                            if(updateSuccessful)
                                    entity[StringTable.GetString(85)] = false; // Only update lastrefreshed if it was really needed

                            
                        }
                    }
                } 
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    throw new InvalidPluginExecutionException(StringTable.GetString(106), ex);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(StringTable.GetString(219) + ex.ToString());
                }
            }
        }
        
        /// <summary>
        /// Calculate timespan between the current message and what was the 
        /// last sesison/message for this visitor.
        /// </summary>
        private bool updateTimeSpanOnMessages(IOrganizationService service, string externalid, ref Entity currentTraffic, ITracingService trace)
        {
            bool foundSession = false;
            // The external id is XML-escaped before it goes into the FetchXML, so quotes or angle
            // brackets in it cannot break the query.
            string fetchXml = string.Format(StringTable.GetString(262), System.Security.SecurityElement.Escape(externalid));

            EntityCollection externalidMessages = service.RetrieveMultiple(new FetchExpression(fetchXml));
            bool last = false;

            // Without a timestamp on the current record, the current time is used instead.
            DateTime currentpageTimyestamp = currentTraffic.Contains(StringTable.GetString(66)) ? (DateTime)currentTraffic[StringTable.GetString(66)] : DateTime.UtcNow;
            // Starts equal to the current timestamp, so a first match gives zero seconds since the
            // last record and the current record is left unchanged.
            DateTime lastpageTimestamp = currentpageTimyestamp;
            TimeSpan tsCurrentTimeSpan = new TimeSpan();
            TimeSpan tsSinceLast = new TimeSpan();

            // Check is we only have one message in the session. EG. this is the very first time, and new end of session.
            if (externalidMessages.Entities.Count <= 0) { last = true; }

            // The walk assumes the query returns records newest first; the first record not later
            // than the current one is taken as the previous view.
            foreach (Entity externalidMessage in externalidMessages.Entities)
            {
                DateTime lastExternalIdPageTimeStamp = (DateTime)externalidMessage[StringTable.GetString(66)];
                tsCurrentTimeSpan = new TimeSpan();
                tsSinceLast = new TimeSpan();

                trace.Trace(StringTable.GetString(1754) + currentpageTimyestamp + StringTable.GetString(1797) + lastpageTimestamp + StringTable.GetString(1814) + lastExternalIdPageTimeStamp);
                                
                int returnCompare = DateTime.Compare(lastExternalIdPageTimeStamp, currentpageTimyestamp);
                trace.Trace(StringTable.GetString(1831) + returnCompare.ToString());
                // After the first match, last is true and every later record is only traced, never
                // updated.
                if (returnCompare <= 0 && !last)
                {
                    // We have our closest date
                    
                    // Calc the time between last external id and CurrentMessage

                    // Update this messages timespan    
                    tsCurrentTimeSpan = currentpageTimyestamp.Subtract(lastExternalIdPageTimeStamp);
                    // Whole seconds, truncated toward zero; 2,900 ms gives 2. Values of zero or
                    // below are not stored.
                    int sinceLastCurrentTimeSpan = (int)(tsCurrentTimeSpan.TotalMilliseconds / 1000);
                    trace.Trace(StringTable.GetString(1848) + sinceLastCurrentTimeSpan.ToString());
                    // The gap from that earlier record to this one is stored on the earlier
                    // record, for example 90 for views at 10:00:00 and 10:01:30.
                    if(sinceLastCurrentTimeSpan > 0) externalidMessage[StringTable.GetString(1859)] = sinceLastCurrentTimeSpan;
                    

                    // Calc the time between currentmessage and last message
                    tsSinceLast = lastpageTimestamp.Subtract(currentpageTimyestamp);
                    int sinceLast = (int)(tsSinceLast.TotalMilliseconds / 1000);
                    trace.Trace(StringTable.GetString(1848) + sinceLast.ToString());
                    // lastpageTimestamp holds the newer record seen just before the match, so the
                    // current record gets the seconds until the next view.
                    if (sinceLast > 0) currentTraffic[StringTable.GetString(1859)] = sinceLast;


                    // Resetting the flag here means the earlier record is also refreshed by the
                    // Update that follows.
                    externalidMessage[StringTable.GetString(85)] = false; // Ensure we update the additional dates lastrefreshed.
                    service.Update(externalidMessage);

                    foundSession = true;
                    last = true;
                }
                // Tracks the previous record in the list, which is the next later view once a
                // match is found.
                lastpageTimestamp = lastExternalIdPageTimeStamp;
            }

            // No earlier record was found: the current record takes the gap to the oldest later
            // record, if there was one.
            if (!last)
            {
                // Get the last one

                tsSinceLast = lastpageTimestamp.Subtract(currentpageTimyestamp);
                int sinceLast = (int)(tsSinceLast.TotalMilliseconds / 1000);
                trace.Trace(StringTable.GetString(1848) + sinceLast.ToString());
                if (sinceLast > 0) currentTraffic[StringTable.GetString(1859)] = sinceLast;

            }

            return foundSession;
        }

    }
}
