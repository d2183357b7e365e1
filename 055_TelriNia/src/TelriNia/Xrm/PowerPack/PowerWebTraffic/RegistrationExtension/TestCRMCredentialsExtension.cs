/*
 * Tests CRM credentials on request by calling a WCF service from a plugin context and returns the
 * outcome through ToJSONString. Execute validates the parameter string and, only when it contains
 * "TestCRMCredentials", calls TestCRMCredentials. That method opens a channel to the
 * PowerWebTraffic service and sends organization info taken from the plugin execution context. It
 * then copies the service's result into the success, data and errorMessage fields. Execute catches
 * exceptions from either step and turns them into an error message, except
 * NoCurrentRegistrationException, which is silently ignored.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerWebTraffic;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension
{
    public class TestCRMCredentialsExtension : DrariVan
    {
        /// <summary>
        /// Becomes true only when the service reports success. These fields are never reset inside
        /// Execute, so they start from their initializers only on a new instance.
        /// </summary>
        private bool success = false;
        private string errorMessage = "";
        private string data = "";

        /// <summary>
        /// The setters are empty, so assigned values are discarded and the properties only expose
        /// the private fields.
        /// </summary>
        [DataMember]
        public bool Success { get { return success; } set { } }
        [DataMember]
        public string ErrorMessage { get { return errorMessage; } set { } }
        [DataMember]
        public string Data { get { return data; } set { } }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IOrganizationServiceFactory fact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService localService = fact.CreateOrganizationService(null);
            ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            try
            {
                // Null or blank parameters throw here and land in the general catch below, giving
                // success false with this message.
                if (String.IsNullOrWhiteSpace(strParams))
                {
                    throw new DrariVanException("No parameters were passed to the extension");
                }
                // A non-empty string without this marker does nothing, leaving success false and
                // errorMessage empty.
                if (strParams.Contains("TestCRMCredentials"))
                {
                    TestCRMCredentials(pvdr);
                    tracer.Trace("TestCRMCredentialsExtension succeeded");
                }
            }
            catch (NoCurrentRegistrationException)
            {
            }
            catch (Exception e)
            {
                // Exceptions thrown by the service call in TestCRMCredentials also end up here,
                // since that method does not catch them.
                errorMessage = Util.GetExceptionMessage(e);
                success = false;
                tracer.Trace("TestCRMCredentialsExtension failed" + errorMessage);
            }
            // Reached on every path; a swallowed NoCurrentRegistrationException leaves success
            // false and errorMessage empty.
            return ToJSONString();
        }

        private void TestCRMCredentials(IServiceProvider pvdr)
        {
            ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            tracer.Trace("TestCRMCredentials start");
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory fact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService localService = fact.CreateOrganizationService(null);
            string wcfpath = "_PowerPack_PowerWebTraffic\\PowerWebTrafficService.svc";
            // Yields "_PowerPack_PowerWebTraffic\PowerWebTrafficService.svc/json" as the address
            // handed to the factory helper.
            string loadUrl = wcfpath + "/json";
            ChannelFactory<IPowerWebTrafficService> cf = Util.CreatePowerPackChannelFactory<IPowerWebTrafficService>(loadUrl);
            IPowerWebTrafficService clientChannel = cf.CreateChannel();
            // The organization id and name from the execution context become the OrgInfo sent to
            // the service.
            OrgInfo info = Util.GetOperationId(context.OrganizationId, context.OrganizationName);
            Result<string> result;
            try
            {
                // Both channel and factory are closed, or aborted when faulted, even when the call
                // throws, so a failed call leaves no open connection.
                result = clientChannel.TestCrmUsernameAndPassword(info);
                tracer.Trace("TestCRMCredentials complete");
            }
            finally
            {
                ICommunicationObject channelObject = (ICommunicationObject)clientChannel;
                if (channelObject.State == CommunicationState.Faulted) channelObject.Abort(); else channelObject.Close();
                if (cf.State == CommunicationState.Faulted) cf.Abort(); else cf.Close();
            }
            // Reached only when the call returned; a throwing call skips this after the finally
            // block and propagates to Execute.
            if (result.Success)
            {
                success = true;
                data = result.Data;
            }
            else
            {
                // success stays false, and the service's message is kept as errorMessage.
                errorMessage = result.Message;
            }
        }
    }
}
