namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Linq;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    internal partial class Helper
    {
        /// <summary>
        ///     This variable stores a value from our Azure CRM HealthMonitor entity that dictates where
        /// we look for a WCF proxy that allows this plugin to talk to the migration plugins that exist 
        /// in the Azure CRM environment.
        /// </summary>
        private static volatile string _surveyServiceProxyUrl;

        static object _syncLock = new object(); 
        /// <summary>
        ///     Get the URL for the Survey WCF service.
        /// 
        ///     This function caches off a value grabbed from an attribute matching the rules on the cc_serverstatus entity (Azure)
        /// and returns it to the objects that use this as a data source. These objects are used to communicate with the Azure CRM
        /// environment via a custom WCF proxy interface.
        /// </summary>
        /// <returns>Returns the URL pointer from the HealthMonitor entity.</returns>
        public static string GetSurveyWcfServiceUrl(IOrganizationService azureService)
        {
            // Double checked locking.  We want to check for one threshold (we need to retrieve this value) and one technical (the instance is null).
            if (_surveyServiceProxyUrl == null)
            {
                // Only the first caller to find the cache empty does the lookup; the others wait
                // here and then read the stored value.
                lock (_syncLock) 
                {
                    // The second check stops a thread that waited on the lock from querying again
                    // after another thread filled the cache.
                    if (_surveyServiceProxyUrl == null) 
                    {
                        // A null result, meaning no matching status record, is stored as null, so
                        // the next call queries again; only a found URL stays cached for the life
                        // of the process.
                        var url = GetSurveyWcfServiceUrl_NoCache(azureService);
                        // The field is volatile so that callers reading it outside the lock see
                        // the fully assigned string.
                        _surveyServiceProxyUrl = url;
                    }
                }
            }

            // The cached URL is never refreshed, so a change to the status record takes effect
            // only after the process restarts.
            return _surveyServiceProxyUrl;
        }

        /// <summary>
        /// Get's the WCF service URL without caching it off.
        /// </summary>
        /// <param name="azureService">azureCRM</param>
        /// <returns>A URL string that is the pointer to the Azure hosted CRM environment.</returns>
        public static string GetSurveyWcfServiceUrl_NoCache(IOrganizationService azureService)
        {
            string surveyServiceProxyUrl = null;
            // Only records with cc_status 1 are considered; if several match, no order is given,
            // so which one is used is not fixed.
            const string Query = @"<fetch>
                                      <entity name='cc_serverstatus'>
                                        <attribute name='cc_crmwebserviceurl' />
                                        <filter>
                                          <condition attribute='cc_status' value='1' operator='eq' />
                                        </filter>
                                      </entity>
                                    </fetch>";

            var healthResults = azureService.RetrieveMultiple(new FetchExpression(Query));

            // No matching record returns null rather than throwing, while a match with a blank URL
            // throws below.
            if (healthResults != null && healthResults.Entities.Count > 0)
            {
                var proxyUrl = healthResults.Entities[0].GetAttributeValue<string>("cc_crmwebserviceurl");

                if (string.IsNullOrWhiteSpace(proxyUrl))
                {
                    throw new InvalidPluginExecutionException("The healthmonitor entity does not have a URL set to point to PowerSurvey's wcf proxy.");
                }

                if (!proxyUrl.EndsWith("/"))
                    proxyUrl += "/";
                surveyServiceProxyUrl = proxyUrl;
            }

            return surveyServiceProxyUrl;
        }

        /// <summary>
        /// This method creates a ChannelFactory object that is tied to the service proxy that the plugins use
        /// for communication between Azure and on-premise environments.
        /// </summary>
        /// <param name="url">The URL that identifies the location of the SOAP endpoint for the Azure CRM server environment.</param>
        /// <typeparam name="T">Identifies a channel type.</typeparam>
        /// <returns>A channel.</returns>
        public static ChannelFactory<T> GetChannelFactory<T>(string url)
        {
            // The HTTPS transport accepts HTTPS endpoints only, and with keep-alive off each
            // request opens its own connection.
            var binding = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue
            };

            // A send that takes longer than 30 seconds fails with a timeout instead of blocking
            // the plugin.
            var factoryBinding = new CustomBinding(binding) { SendTimeout = TimeSpan.FromSeconds(30) };
            var factoryEndpoint = new EndpointAddress(url);

            // The caller owns the returned factory and must close or abort it; it is not cached
            // here.
            var factory = new ChannelFactory<T>(factoryBinding, factoryEndpoint);

            return factory;
        }
    }
}
