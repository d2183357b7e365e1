/*
 * Runs a command selected by a parameter string inside a plugin and reports the outcome through
 * three data-contract properties, whose values Execute returns through the inherited ToJSONString.
 * The one supported command reads the service base URL with ServiceUrlHelper, opens a WCF channel
 * to a credential service and sends the organization's id and name. The service's Result decides
 * whether Success is set and Data filled, or ErrorMessage filled. Execute catches every exception,
 * so callers always get a string back and never see a throw.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    using A;
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.PowerWebForm.Models;
    using TelriNia.Xrm.PowerPack.PowerWebForm.Services;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    using System;

    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;

    [DataContract]
    public class ConfigExtension :DrariVan
    {
        /// <summary>
        /// Backing state for the exposed properties; the defaults of false and empty strings are
        /// what is returned when no command matches.
        /// </summary>
        bool isSuccess = false;
        string strErrorMessage = "";
        string strSerializedData = "";

        [DataMember]
        public bool Success
        {
            get { return isSuccess;  }
            // The setter discards values, which keeps the property usable as a data member while
            // state changes only inside this class.
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return strErrorMessage; }
            set { }
        }

        [DataMember]
        public string Data
        {
            get { return strSerializedData;  }
            set { }
        }

        /// <summary>
        /// Executes a function based on the strParams string
        /// </summary>
        /// <returns>A serialized JSON object</returns>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                
                // Only parameters starting with this prefix trigger work; anything else leaves
                // Success false and ErrorMessage empty.
                if (strParams.StartsWith(ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11814)))
                {
                    /* test crm online credentials against web services
                     */
                    TestCredentials_CRM_Online(pvdr);



                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> crmFaultEx)
            {
                // A CRM fault reports its own message, with the detail message appended after a
                // separator when the detail has text.
                strErrorMessage = crmFaultEx.Message;
                if (crmFaultEx.Detail != null && !string.IsNullOrWhiteSpace(crmFaultEx.Detail.Message))
                {
                    strErrorMessage += ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11839) + crmFaultEx.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                strErrorMessage = ex.Message;
            }

            // Reached on success and on every caught error.
            return ToJSONString();
        }

        private void TestCredentials_CRM_Online(IServiceProvider pvdr)
        {
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // Passing null as the user id gives a service that runs as the system user rather than
            // the calling user.
            IOrganizationService service  = factory.CreateOrganizationService(null);

            // Forces TLS 1.2 for the HTTPS call below; the setting is process-wide and affects
            // later connections too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // When no base URL is found, null concatenates as an empty string and only the suffix
            // remains; any exception from here on lands in ErrorMessage through Execute.
            string baseUrl = ServiceUrlHelper.GetServiceBaseUrl(service) + ccf008571da332c4e3bd374c3f2be1fcb.c17395832b7a5183f815616685ea1abe1(11846);

            ChannelFactory<ICredentialService> credChannelFactory
                = ServiceUrlHelper.CreateChannelFactory<ICredentialService>(baseUrl);

            ICredentialService credWS = credChannelFactory.CreateChannel();

            var orgInfo = new OrgInfo()
            {
                OrgId = context.OrganizationId,
                OrgName = context.OrganizationName
            };

            Result<string> result;
            // The finally block closes the channel and factory whether or not the call throws.
            try
            {
                result = credWS.TestCrmUsernameAndPassword(orgInfo);
            }
            finally
            {
                var channelObject = (System.ServiceModel.ICommunicationObject)credWS;
                // A faulted channel throws on Close, so it is aborted instead; the channel is shut
                // before its factory.
                if (channelObject.State == CommunicationState.Faulted) channelObject.Abort(); else channelObject.Close();
                if (credChannelFactory.State == CommunicationState.Faulted) credChannelFactory.Abort(); else credChannelFactory.Close();
            }

            if (result != null) tracer.Trace($"Was Success: {  result.Success } Message: {result.Message} Data: { result.Data }");

            // A null result or an unsuccessful one leaves isSuccess false.
            if (result != null && result.Success)
            {
                this.isSuccess = true;
                this.strSerializedData = result.Data;

            }
            else
            {
                // ErrorMessage becomes null when the service returned no result at all.
                this.strErrorMessage = result?.Message;

            }

        }
    }
}
