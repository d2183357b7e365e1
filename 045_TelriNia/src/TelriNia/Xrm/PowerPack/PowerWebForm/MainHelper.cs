using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Finds the web-form service and opens its client for the extensions that call it.
    /// </summary>
    public static class MainHelper
    {
        /// <summary>
        /// The web-form service's base address, stored in the PowerWebForm service URL record, without a trailing
        /// "/" (callers append the service's path); null when no such record exists.
        /// </summary>
        public static string GetWebFormWebServiceURL(IOrganizationService service)
        {
            var results = service.RetrieveMultiple(new FetchExpression("<fetch><entity name='powerpackwebformserviceurl'><attribute name='powerwebforms_serviceurl' /></entity></fetch>"));
            if (results.Entities.Count == 0)
            {
                return null;
            }
            var url = results.Entities[0].GetAttributeValue<string>("powerwebforms_serviceurl");
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidPluginExecutionException("Could not locate PowerWebForm service url.");
            }
            return url.TrimEnd('/');
        }

        /// <summary>
        /// A client of the web-form service at the given address (HTTPS).
        /// </summary>
        public static PowerWebFormServiceClient GetWebFormWebService(string url)
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(2)
            };
            return new PowerWebFormServiceClient(binding, new EndpointAddress(url));
        }
    }
}
