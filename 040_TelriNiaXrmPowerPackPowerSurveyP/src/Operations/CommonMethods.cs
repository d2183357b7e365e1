/*
 * Sends survey design changes and deletions from plugin code to a remote WCF service over HTTPS,
 * and looks up that service's base address. RetrieveServiceUrl reads the address from the
 * pows_config row named applicationurl and caches it in a static field that every caller in the
 * process shares. Its result can serve as the serviceUrl argument of DeleteData and PushData. Each
 * of those two methods builds a fresh ChannelFactory through one of the two private binding
 * helpers, makes one service call, and then closes or aborts the channel. Failures, including a
 * service result with Success false, surface as InvalidPluginExecutionException.
 */
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Services;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    public class CommonMethods
    {
        /// <summary>
        /// Guards the first lookup of webAppLocation, so concurrent executions in the same process
        /// run the query only once.
        /// </summary>
        static readonly object padlock = new object();
        /// <summary>
        /// Cached base address with trailing slashes removed. It is volatile so the unlocked null
        /// check in RetrieveServiceUrl sees a value published by another thread. It stays null
        /// until a config row with a non-blank value is found, and nothing here resets it, so later
        /// edits to that row do not reach this cache.
        /// </summary>
        private static volatile string webAppLocation = null;

        /// <summary>
        /// Describes where the configuration lives: the pows_config entity, the row whose pows_name
        /// is applicationurl, and the value in pows_value. PluginDeleteOperation passes this to
        /// LicenseKeyStatus.ConfirmRegistration.
        /// </summary>
        public static ConfigEntityInfo GetConfigInfo()
        {
            return new ConfigEntityInfo
            {
                EntityName = "pows_config",
                NameField = "pows_name",
                ValueField = "pows_value",
                NameFieldValue = "applicationurl"
            };
        }

        /// <summary>
        ///  Delete
        /// </summary>
        public static void DeleteData(string serviceUrl, OrgInfo orgInfo, string logicalName, Guid id)
        {
            ChannelFactory<ISurveyDesignService> channel = null;
            ISurveyDesignService proxy = null;

            try
            {
                // Deletes use the 30-second binding.
                channel = GetReplyChannel(serviceUrl);
                proxy = channel.CreateChannel();
                var result = proxy.Delete(orgInfo, logicalName, id);

                // A failure result is thrown here, caught by the catch below and wrapped again.
                // The final message therefore carries the Error deleting: prefix twice, with the
                // service's message inside.
                if (!result.Success) throw new InvalidPluginExecutionException("Error deleting:" + result.Message);
            }
            catch (Exception ex)
            {
                // On the error path the channel is aborted rather than closed, so it is torn down
                // without a graceful shutdown; the finally block still runs afterwards.
                if (proxy != null)
                    ((IClientChannel)proxy).Abort();

                if (channel != null)
                    channel.Abort();

                throw new InvalidPluginExecutionException("Error deleting:" + ex.ToString() + System.Environment.NewLine);
            }
            finally
            {
                // Runs both on success and after the catch, and closes the proxy before its
                // factory.
                if (proxy != null)
                    ((IClientChannel)proxy).Close();

                if (channel != null)
                    channel.Close();
            }
        }

        /// <summary>
        ///  PushData
        /// </summary>
        public static void PushData<T>(string serviceUrl, string messageName, T dataToPush, OrgInfo orgInfo)
        {
            // Default result. If messageName is neither Create nor Update, or dataToPush matches
            // none of the types below, no call is made and this Success false value triggers the
            // throw at the end. For example, messageName Delete with a Survey ends in Error
            // pushing: no valid operation was carried out.
            var result = new Result<string>
            {
                Success = false,
                Message = "no valid operation was carried out"
            };

            ChannelFactory<ISurveyDesignService> channel = null;
            ISurveyDesignService proxy = null;

            try
            {
                // Question and Answer pushes get the 55-second timeout; every other type uses 30
                // seconds.
                if(dataToPush is Question || dataToPush is Answer)
                {
                    channel = GetReplyChannelWithExtendedTimeOut(serviceUrl);
                }
                else
                {
                    channel = GetReplyChannel(serviceUrl);
                }
                
                proxy = channel.CreateChannel();

                // This chain maps each model type to its Insert operation (for Create) or its
                // Update operation (for Update). messageName is compared case-sensitively, so
                // "create" matches nothing.
                if (dataToPush is OrgFeature)
                {
                    if (messageName == "Create") result = proxy.InsertOrgFeatureData(orgInfo, dataToPush as OrgFeature);
                    else if (messageName == "Update") result = proxy.UpdateOrgFeatureData(orgInfo, dataToPush as OrgFeature);
                }
                else if (dataToPush is Survey)
                {
                    if (messageName == "Create") result = proxy.InsertSurveyData(orgInfo, dataToPush as Survey);
                    else if (messageName == "Update") result = proxy.UpdateSurveyData(orgInfo, dataToPush as Survey);
                }
                else if (dataToPush is Page)
                {
                    if (messageName == "Create") result = proxy.InsertPageData(orgInfo, dataToPush as Page);
                    else if (messageName == "Update") result = proxy.UpdatePageData(orgInfo, dataToPush as Page);
                }
                else if (dataToPush is Section)
                {
                    if (messageName == "Create") result = proxy.InsertSectionData(orgInfo, dataToPush as Section);
                    else if (messageName == "Update") result = proxy.UpdateSectionData(orgInfo, dataToPush as Section);
                }
                else if (dataToPush is Question)
                {
                    if (messageName == "Create") result = proxy.InsertQuestionData(orgInfo, dataToPush as Question);
                    else if (messageName == "Update") result = proxy.UpdateQuestionData(orgInfo, dataToPush as Question);
                }
                else if (dataToPush is Answer)
                {
                    if (messageName == "Create") result = proxy.InsertAnswerData(orgInfo, dataToPush as Answer);
                    else if (messageName == "Update") result = proxy.UpdateAnswerData(orgInfo, dataToPush as Answer);
                }
                else if (dataToPush is ActionExpression)
                {
                    if (messageName == "Create") result = proxy.InsertExpressionData(orgInfo, dataToPush as ActionExpression);
                    else if (messageName == "Update") result = proxy.UpdateExpressionData(orgInfo, dataToPush as ActionExpression);
                }

                // As in DeleteData, this throw is caught below and wrapped again with a second
                // Error pushing: prefix.
                if (!result.Success) throw new InvalidPluginExecutionException("Error pushing:" + result.Message);
            }
            catch (Exception ex)
            {
                if (proxy != null)
                    ((IClientChannel)proxy).Abort();

                if (channel != null)
                    channel.Abort();

                throw new InvalidPluginExecutionException("Error pushing:" + ex.ToString() + System.Environment.NewLine);
            }
            finally
            {
                if (proxy != null)
                    ((IClientChannel)proxy).Close();

                if (channel != null)
                    channel.Close();
            }
        }

        public static string RetrieveServiceUrl(IOrganizationService service)
        {
            // Double-checked locking. The outer check skips the lock once a value is cached; the
            // inner check stops a thread that waited on the lock from querying again.
            if (webAppLocation == null)
            {
                lock (padlock)
                {
                    if (webAppLocation == null)
                    {
                        string fetchXml = @"
                        <fetch mapping='logical'>
                            <entity name='pows_config'>
                                <attribute name='pows_value' />
                                <filter type='and'>
                                    <condition attribute='pows_name' operator='eq' value='applicationurl' />
                                </filter>
                            </entity>
                        </fetch>";

                        EntityCollection appUrlCollection = service.RetrieveMultiple(new FetchExpression(fetchXml));

                        // With no matching row, the cache stays null and null is returned, so the
                        // next call queries again. If several rows match, only the first one
                        // returned is used.
                        if (appUrlCollection != null && appUrlCollection.Entities.Count > 0)
                        {
                            var resturl = appUrlCollection.Entities[0].GetAttributeValue<string>("pows_value");

                            // A blank value throws and leaves the cache null.
                            if (string.IsNullOrWhiteSpace(resturl))
                                throw new InvalidPluginExecutionException("Default Configuration record value, URL of the web application for POWER-SURVEY+, is required.");

                            // GetReplyChannel appends "/SurveyDesignService.svc" to this base
                            // address.
                            webAppLocation = resturl.TrimEnd('/');
                        }
                    }
                }
            }

            return webAppLocation;
        }

        /// <summary>
        /// Gets the ChannelFactory for ISurveyDesignService
        /// </summary>
        /// <param name="serviceUrl">URL of the Extension</param>
        /// <returns>a ServiceModel.ChannelFactory that is of the ISurveyDesignService type</returns>
        private static ChannelFactory<ISurveyDesignService> GetReplyChannel(string serviceUrl)
        {
            #region >Creating Binding<
            // With keep-alive disabled, each call's HTTPS connection is not held open for reuse.
            var transport = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false
            };

            // SendTimeout bounds each call on channels from this factory at 30 seconds.
            var binding = new CustomBinding(transport)
            {
                SendTimeout = TimeSpan.FromSeconds(30)
            };
            #endregion

            var endpoint = new EndpointAddress(serviceUrl + "/SurveyDesignService.svc");

            return new ChannelFactory<ISurveyDesignService>(binding, endpoint);
        }

        /// <summary>
        /// Gets the ChannelFactory for ISurveyDesignService with extended timeout
        /// </summary>
        /// <param name="serviceUrl">URL of the Extension</param>
        /// <returns>a ServiceModel.ChannelFactory that is of the ISurveyDesignService type</returns>
        private static ChannelFactory<ISurveyDesignService> GetReplyChannelWithExtendedTimeOut(string serviceUrl)
        {
            #region >Creating Binding<
            // Identical to GetReplyChannel except for the 55-second SendTimeout, which PushData
            // uses for Question and Answer.
            var transport = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false
            };

            var binding = new CustomBinding(transport)
            {
                SendTimeout = TimeSpan.FromSeconds(55)
            };
            #endregion

            var endpoint = new EndpointAddress(serviceUrl + "/SurveyDesignService.svc");

            return new ChannelFactory<ISurveyDesignService>(binding, endpoint);
        }
    }
}
