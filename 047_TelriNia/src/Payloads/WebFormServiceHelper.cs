/*
 * Reads the web form service's base address from the organization's configuration record and
 * builds WCF clients for that service over HTTPS. QueryServiceUrl reads the first record returned
 * and makes the address end with a slash, so callers can append a relative path directly.
 * GetServiceUrl wraps that query and keeps the latest value in a shared static field. Both
 * factories build the same binding: one returns the generated service client, the other a landing
 * page channel factory.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace Payloads
{
    internal static class WebFormServiceHelper
    {
        private static volatile string _serviceUrl;
        private static object locky = new object();

        public static string GetServiceUrl(IOrganizationService service)
        {
            // The query runs on every call; the static field only holds the most recent result.
            _serviceUrl = QueryServiceUrl(service);
            return _serviceUrl;
        }

        public static string QueryServiceUrl(IOrganizationService service)
        {
            string serviceUrl = null;

            var query = "<fetch><entity name='powerpackwebformserviceurl' /></fetch>";
            
            var results = service.RetrieveMultiple(new FetchExpression(query));

            // If no record exists, the method returns null rather than throwing; a record with a
            // blank address throws.
            if ((results != null) && (results.Entities.Count > 0))
            {
                var value = results.Entities[0].GetAttributeValue <string>("powerwebforms_serviceurl");
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new InvalidPluginExecutionException("Could not locate PowerWebForm service url.  Please contact TelriNia support regarding this error.");
                }

                if (!value.EndsWith("/"))
                    value += "/";

                serviceUrl = value;
            }
            return serviceUrl;
        }

        /// <summary>
        /// Both factories take the service's full address, its service file name included.
        /// </summary>
        public static PowerWebFormServiceClient CreateServiceClient(string uri)
        {
            // Buffers and received messages may reach int.MaxValue bytes, and with keep-alive off
            // each request opens a fresh connection.
            var httptb = new HttpsTransportBindingElement
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                KeepAliveEnabled = false
            };

            // A send that does not finish within 30 seconds fails with a timeout.
            var bindingService = new CustomBinding(httptb)
            {
                SendTimeout = System.TimeSpan.FromSeconds(30)
            };
            var endpointAddressService = new EndpointAddress(uri);

            return new PowerWebFormServiceClient(bindingService, endpointAddressService);
        }

        public static ChannelFactory<TelriNia.Xrm.PowerPack.PowerWebForm.ILandingPageService> CreateLandingPageChannelFactory(string uri)
        {
            var httptb = new HttpsTransportBindingElement
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                KeepAliveEnabled = false
            };

            var binding = new CustomBinding(httptb)
            {
                SendTimeout = System.TimeSpan.FromSeconds(30)
            };
            var endpointAddress = new EndpointAddress(uri);

            return new ChannelFactory<TelriNia.Xrm.PowerPack.PowerWebForm.ILandingPageService>(binding, endpointAddress);
        }
    }
}
