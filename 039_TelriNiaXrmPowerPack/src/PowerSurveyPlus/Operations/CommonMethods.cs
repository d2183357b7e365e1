/*
 * Sends survey design records from plugin code to a remote WCF survey design service, and reads
 * that service's base address from the organization's configuration records. RetrieveServiceUrl
 * queries the address once per process and caches it; the address ends in Services/, and the
 * factory methods append the .svc file name to it. PushData and DeleteData each build a new
 * channel factory and channel, call one service operation, then close them on success or abort
 * them on failure. Every failure, including a returned Result with Success false, reaches the
 * caller as an InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class CommonMethods
    {
        /// <summary>
        /// Cached base address shared by all callers in the process. It is volatile so that the
        /// unlocked first check in RetrieveServiceUrl sees a value written under the lock by
        /// another thread.
        /// </summary>
        private static volatile string _serviceUrl;

        /// <summary>
        /// Lock object guarding the one-time query that fills _serviceUrl.
        /// </summary>
        private static object _syncRoot = new object();

        /// <summary>The message PushData is given for a question of a migration: it inserts the question.</summary>
        public const string ArtifactType_Question = "Create";

        /// <summary>
        /// Describes where the service address is stored: the entity, its key and value columns,
        /// and the key to look for. RetrieveServiceUrl does not read this object; its FetchXML
        /// names the same entity and columns directly.
        /// </summary>
        public static ConfigEntityInfo GetConfigInfo()
        {
            var configInfo = new ConfigEntityInfo();
            configInfo.EntityName = "pa_powersurveyplusconfigurations";
            configInfo.NameField = "pa_key";
            configInfo.ValueField = "pa_value";
            configInfo.NameFieldValue = "ServiceUrl";
            return configInfo;
        }
        
        /// <summary>
        /// Removes the record identified by logicalName and id on the remote service, using the
        /// 30-second binding. A Result with Success false becomes an exception, which the catch
        /// below wraps again, so callers get one InvalidPluginExecutionException whose text
        /// contains the inner one.
        /// </summary>
        public static void DeleteData(string serviceUrl, OrgInfo orgInfo, string logicalName, Guid id)
        {
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services.ISurveyDesignService> channelFactory = null;
            ISurveyDesignService serviceProxy = null;
            try
            {
                channelFactory = CreateChannelFactory(serviceUrl);
                serviceProxy = channelFactory.CreateChannel();

                Result<string> result = serviceProxy.Delete(orgInfo, logicalName, id);
                if (!result.Success)
                { throw new InvalidPluginExecutionException("Fail in PushData with result.Message: " + result.Message); }
            }
            catch (Exception ex)
            {
                // On failure the channel and factory are aborted rather than closed, because
                // closing a faulted communication object throws.
                if (serviceProxy != null) ((IClientChannel)serviceProxy).Abort();
                if (channelFactory != null) channelFactory.Abort();
                // ex.ToString() keeps the inner exception's type, message and stack trace in the
                // plugin error text.
                throw new InvalidPluginExecutionException("Error on operation: " + ex.ToString() + " Please contact support@telrinia.com");
            }
            finally
            {
                // Runs both on success and after the catch. The null checks cover a failure in
                // CreateChannelFactory or CreateChannel that happened before the variables were
                // assigned.
                if (serviceProxy != null) ((IClientChannel)serviceProxy).Close();
                if (channelFactory != null) channelFactory.Close();
            }
        }

        /// <summary>
        /// Sends one record to the service. The operation is chosen from the runtime type of
        /// dataToPush and from messageName, which must be exactly "Create" or "Update"
        /// (case-sensitive). For example, a Page with "Update" calls UpdatePageData. Any other
        /// message name, or a type not listed, calls nothing and leaves the default failed result,
        /// so the method throws.
        /// </summary>
        public static void PushData<T>(string serviceUrl, string messageName, T dataToPush, OrgInfo orgInfo)
        {
            // Starts as a failure so that an unmatched type or message name falls through to the
            // throw below.
            Result<string> resulti = new Result<string>{
                                    Success = false,
                                    Message = "Fail in PushData 11"
                                };
            ChannelFactory<TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services.ISurveyDesignService> channelFactory = null;
            ISurveyDesignService serviceProxy = null;
            try
            {
                // Questions and answers get the factory with the longer 55-second send timeout;
                // all other types use 30 seconds.
                if (dataToPush is Question || dataToPush is Answer)
                {
                    channelFactory = CreateChannelFactoryQuestionAnswer(serviceUrl);
                }
                else
                {
                    channelFactory = CreateChannelFactory(serviceUrl);
                }
                
                serviceProxy = channelFactory.CreateChannel();

                if (dataToPush is OrgFeature)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertOrgFeatureData(orgInfo, dataToPush as OrgFeature);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateOrgFeatureData(orgInfo, dataToPush as OrgFeature);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is Survey)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertSurveyData(orgInfo, dataToPush as Survey);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateSurveyData(orgInfo, dataToPush as Survey);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is Page)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertPageData(orgInfo, dataToPush as Page);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdatePageData(orgInfo, dataToPush as Page);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is Section)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertSectionData(orgInfo, dataToPush as Section);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateSectionData(orgInfo, dataToPush as Section);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is Question)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertQuestionData(orgInfo, dataToPush as Question);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateQuestionData(orgInfo, dataToPush as Question);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is Answer)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertAnswerData(orgInfo, dataToPush as Answer);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateAnswerData(orgInfo, dataToPush as Answer);
                            break;
                        default:
                            break;
                    }
                }
                else if (dataToPush is ActionExpression)
                {
                    switch (messageName)
                    {
                        case "Create":
                            resulti = serviceProxy.InsertExpressionData(orgInfo, dataToPush as ActionExpression);
                            break;
                        case "Update":
                            resulti = serviceProxy.UpdateExpressionData(orgInfo, dataToPush as ActionExpression);
                            break;
                        default:
                            break;
                    }
                }
                // Reached for every type. A false Success here, whether returned by the service or
                // left over from the default, becomes an exception that the catch then rewraps.
                if (!resulti.Success)
                { throw new InvalidPluginExecutionException("Fail in PushData with resulti.Message: " + resulti.Message); }
            }
            catch (Exception ex)
            {
                if (serviceProxy != null) ((IClientChannel)serviceProxy).Abort();
                if (channelFactory != null) channelFactory.Abort();
                throw new InvalidPluginExecutionException("Error on operation: " + ex.ToString() + " Please contact support@telrinia.com");
            }
            finally
            {
                if (serviceProxy != null) ((IClientChannel)serviceProxy).Close();
                if (channelFactory != null) channelFactory.Close();
            }
        }

        /// <summary>
        /// Returns the service base address. On first use it reads the address from
        /// pa_powersurveyplusconfigurations, then caches it for later calls, whichever
        /// IOrganizationService those calls pass. The check inside the lock ensures that concurrent
        /// first callers run the query only once.
        /// </summary>
        public static string RetrieveServiceUrl(IOrganizationService service)
        {
            if (_serviceUrl == null)
            {
                lock (_syncRoot)
                {
                    if (_serviceUrl == null)
                    {
                        // The like condition with % on both sides matches any key containing
                        // ServiceUrl. When several rows match, the first one returned is used, and
                        // the query requests no ordering.
                        string fetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='pa_powersurveyplusconfigurations'><attribute name='pa_powersurveyplusconfigurationid' /><attribute name='pa_value' /><filter type='and'><condition attribute='pa_key' operator='like' value='%ServiceUrl%' /></filter></entity></fetch>";
                        var entityCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));
                        // When no row matches, nothing is cached and null is returned, so the next
                        // call queries again.
                        if (entityCollection != null && entityCollection.Entities.Count > 0)
                        {
                            var value = entityCollection.Entities[0].GetAttributeValue<string>("pa_value");
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                throw new InvalidPluginExecutionException("rongarib_value is empty!");
                            }
                            else
                            { 
                                // Normalises the trailing slash before appending Services/. A
                                // stored value of x and one of x/ both become x/Services/, to
                                // which the factories then append SurveyDesignService.svc.
                                if (!value.EndsWith("/")) value += "/";
                                _serviceUrl = value + "Services/";
                            }
                        }
                    }
                }
            }
            return _serviceUrl;
        }

        /// <summary>
        /// Same binding and endpoint as CreateChannelFactory except for a 55-second send timeout;
        /// PushData uses it for Question and Answer. Keep-alive is off, so each call opens its own
        /// HTTPS connection, and the address must use the https scheme for this transport.
        /// </summary>
        private static ChannelFactory<ISurveyDesignService> CreateChannelFactoryQuestionAnswer(string serviceUrl)
        {
            var transportBindingElement = new HttpsTransportBindingElement();
            transportBindingElement.KeepAliveEnabled = false;
            var customBinding = new CustomBinding(transportBindingElement);
            customBinding.SendTimeout = TimeSpan.FromSeconds(55);

            var addr = new EndpointAddress(serviceUrl + "SurveyDesignService.svc");
            return new ChannelFactory<ISurveyDesignService>(customBinding, addr);
        }

        /// <summary>
        /// Variant with a 30-second send timeout, used by DeleteData and by PushData for every type
        /// other than Question and Answer. Each call returns a new factory that the caller must
        /// close or abort.
        /// </summary>
        private static ChannelFactory<ISurveyDesignService> CreateChannelFactory(string serviceUrl)
        {
            var transportBindingElement = new HttpsTransportBindingElement();
            transportBindingElement.KeepAliveEnabled = false;
            var customBinding = new CustomBinding(transportBindingElement);
            customBinding.SendTimeout = TimeSpan.FromSeconds(30);

            var addr = new EndpointAddress(serviceUrl + "SurveyDesignService.svc");
            return new ChannelFactory<ISurveyDesignService>(customBinding, addr);
        }
    }
}
