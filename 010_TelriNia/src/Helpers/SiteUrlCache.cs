/*
 * Resolves a site URL once per process and builds SOAP channel factories. GetSiteUrl caches the
 * result of LoadSiteUrl in a static field guarded by double-checked locking. LoadSiteUrl runs a
 * FetchXML query and reads one attribute from the first record returned. CreateChannelFactory
 * builds a transport-secured basic HTTP binding for a given address.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Net.Security;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Discovery;

namespace Helpers
{
    internal class SiteUrlCache
    {
        /// <summary>
        /// Marked volatile so the unlocked read in GetSiteUrl sees a value that another thread has
        /// fully assigned.
        /// </summary>
        private static volatile string siteUrl;
        private static object syncRoot = new object();

        public static string GetSiteUrl(IOrganizationService service)
        {
            if (siteUrl == null)
            {
                lock (syncRoot)
                {
                    // Checked again inside the lock because another thread may have loaded the
                    // value while this one was waiting.
                    if (siteUrl == null)
                    {
                        // A null result (no records) leaves the cache empty, so the next call
                        // queries again.
                        siteUrl = LoadSiteUrl(service);
                    }
                }
            }
            return siteUrl;
        }

        public static string LoadSiteUrl(IOrganizationService service)
        {
            string result = null;
            string fetchXml = ResourceStrings.GetString(6901);
            EntityCollection records = service.RetrieveMultiple(new FetchExpression(fetchXml));
            // Only the first record is read; with no records the method returns null and does not
            // throw.
            if ((records != null) && (records.Entities.Count > 0))
            {
                var url = records.Entities[0].GetAttributeValue<string>(ResourceStrings.GetString(8187));
                if (string.IsNullOrWhiteSpace(url))
                {
                    throw new InvalidPluginExecutionException(ResourceStrings.GetString(8210));
                }

                // Appends the resource suffix only when it is missing, so the suffix is never
                // doubled.
                if (!url.EndsWith(ResourceStrings.GetString(8325))) url += ResourceStrings.GetString(8325);
                result = url;
            }
            return result;
        }

        public static ChannelFactory<TChannel> CreateChannelFactory<TChannel>(string address)
        {
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            // The limits are set to the Int32 maximum so large attachment payloads are not
            // rejected by the default size caps.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.SendTimeout = TimeSpan.FromMinutes(2);
            var endpoint = new EndpointAddress(address);

            // The factory is returned unopened; the caller opens it, creates channels and disposes
            // it.
            ChannelFactory<TChannel> factory = new ChannelFactory<TChannel>(binding, endpoint);
            return factory;
        }

    }
}
