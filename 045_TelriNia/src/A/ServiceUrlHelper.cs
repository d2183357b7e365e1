/*
 * Looks up a service base URL stored in a record by running a query through the organization
 * service, and builds WCF channel factories for endpoints under that URL. GetServiceBaseUrl reads
 * only the first returned row; it returns null when nothing matches and throws when that row's
 * value is blank. RefreshServiceBaseUrl runs the same lookup and also stores the result in a
 * static field.
 */
namespace A
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.ServiceModel;

    class ServiceUrlHelper
    {
        /// <summary>
        /// Volatile, so a value written by RefreshServiceBaseUrl on one thread is seen by readers
        /// on other threads without a lock.
        /// </summary>
        static volatile string cachedServiceBaseUrl;

        public static string RefreshServiceBaseUrl(IOrganizationService service) 
        {
            string baseUrl = GetServiceBaseUrl(service);
            // The cache is overwritten even when the lookup returns null.
            cachedServiceBaseUrl = baseUrl;
            return cachedServiceBaseUrl;
        }

        static object syncRoot = new object();

        public static string GetServiceBaseUrl(IOrganizationService service)
        {

            string baseUrl = null;
            string fetchXml = ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(10863);
            EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchXml));
            // Only the first entity is used when several rows match; no rows leaves baseUrl null.
            if (results != null && results.Entities.Count > 0)
            {
                string url = results.Entities[0].GetAttributeValue<string>(ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11675));
                if (string.IsNullOrWhiteSpace(url))
                {
                    // Raised as InvalidPluginExecutionException so a plugin caller can show the
                    // message to the user.
                    throw new InvalidPluginExecutionException(ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11696));
                }

                // The suffix is appended only when it is missing, so a stored value that already
                // ends with it is not doubled.
                if (url != null && !url.EndsWith(ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11811))) url += ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11811);
                baseUrl = url;
            }

            return baseUrl;
        }

        public static ChannelFactory<TChannel> CreateChannelFactory<TChannel> (string endpointUrl)
        {
            // Transport mode requires an HTTPS address; the Int32.MaxValue limits allow large
            // replies, and a send times out after two minutes.
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding(System.ServiceModel.BasicHttpSecurityMode.Transport) { MaxReceivedMessageSize = Int32.MaxValue, MaxBufferSize = Int32.MaxValue, MaxBufferPoolSize = Int32.MaxValue, SendTimeout = TimeSpan.FromMinutes(2), }; 

            System.ServiceModel.EndpointAddress address = new System.ServiceModel.EndpointAddress(endpointUrl); 

            System.ServiceModel.ChannelFactory<TChannel> factory = 
                new System.ServiceModel.ChannelFactory<TChannel>(binding, address );

            // The caller owns the factory and must close or abort it, as ConfigExtension does.
            return factory;
        }
    }
}
