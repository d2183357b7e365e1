/*
 * Lets a client call a remote registration service through an ordinary RetrieveMultiple on a
 * configuration entity. At the post-operation stage Process looks for a query condition carrying
 * the marker token, takes a prefixed Base64 payload from a second condition, deserializes it and
 * passes it to the service's Retrieve or Save. The returned Data is serialized back to Base64 and
 * handed through PutPluginValueInResponse to UpdatePluginsResponse, which replaces the query
 * results with one synthetic row. An exception is turned into text by ExceptionToString and
 * returned in the same row shape under a different marker, so the caller reads either outcome from
 * the first returned entity.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Service;
using System.Text;

namespace TelriNia.Xrm.PowerPack 
{
    public partial class RegistrationHandler
    {
        /// <summary>
        /// Compared with the first value of a condition on the POName attribute; only queries whose
        /// condition holds exactly this string are handled as service requests.
        /// </summary>
        public const string PLUGIN_MESSAGE_TOKEN = "{p}||{/po}";    
    
        /// <summary>
        /// Requests that fail any check pass through untouched and keep the query's real results.
        /// The context is fetched outside the try, so a failure there is not turned into an error
        /// row.
        /// </summary>
        public static void Process(IServiceProvider serviceProvider, ConfigurationEntity configurationEntity)
        {
            //get the execution context
            IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            try
            {
                //intercept the call for the configuration entity at the postoperation stage
                if (pluginExecutionContext.Stage == 40 && pluginExecutionContext.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase) 
                        && pluginExecutionContext.PrimaryEntityName.Equals(configurationEntity.EntityName, StringComparison.InvariantCultureIgnoreCase)
                        && pluginExecutionContext.InputParameters.Contains("Query"))
                {
                    //is the request containing the token?
                    QueryExpression qe = pluginExecutionContext.InputParameters["Query"] as QueryExpression;
                    // A query built without criteria or conditions is not a service request and is
                    // left alone.
                    if (qe != null && qe.Criteria != null && qe.Criteria.Conditions != null)
                    {
                        // The marker condition only flags the request; the payload sits in a
                        // separate condition on POValue, and only that condition's first value is
                        // read.
                        if (qe.Criteria.Conditions.Count(q => q.AttributeName == configurationEntity.POName &&
                            q.Values != null && q.Values.Count > 0 && q.Values[0].ToString() == PLUGIN_MESSAGE_TOKEN) > 0)
                        {
                            //get the parameters
                            ConditionExpression filterCriteria = qe.Criteria.Conditions.Where(q => q.AttributeName == configurationEntity.POValue &&
                                q.Values != null && q.Values.Count > 0).FirstOrDefault();

                            if (filterCriteria != null && filterCriteria.Values != null && filterCriteria.Values.Count > 0)
                            {
                                string request = filterCriteria.Values[0].ToString();

                                // Three leading characters are a marker such as "{r}" or "{s}",
                                // matched below against RETRIEVE_TERM or SAVE_TERM; the rest is
                                // Base64. A value shorter than three characters throws here and
                                // the catch block reports it as an error record.
                                var serializedValue = request.Substring(3);

                                object[] result = null;
                                Data rqResult = null;
                                // The client is closed, or aborted when faulted, once the call is
                                // done.
                                var proxy = CreateWcfClient();
                                // The payload is Base64-decoded before the prefix is checked, so
                                // an invalid payload throws even with an unknown prefix. If the
                                // prefix matches neither term, rqResult stays null and the results
                                // are left unchanged.
                                try
                                {
                                using (var stream = new MemoryStream(Convert.FromBase64String(serializedValue)))
                                {
                                    if (request.StartsWith(RETRIEVE_TERM))
                                    {
                                        // An object[] can hold any type, so its element types must
                                        // be passed as known types; the retrieve payload holds an
                                        // OperationId at index 0.
                                        var serializer = new DataContractSerializer(typeof(object[]), new List<Type> { typeof(OperationId) });
                                        result = (object[])serializer.ReadObject(stream);
                                        rqResult = proxy.Retrieve((OperationId)result[0]);
                                    }
                                    else if (request.StartsWith(SAVE_TERM))
                                    {
                                        // The save payload is expected to hold an OperationId at
                                        // index 0 and the Data to store at index 1; a shorter
                                        // array throws and becomes an error row.
                                        var serializer = new DataContractSerializer(typeof(object[]), new List <Type> { typeof(OperationId), typeof(Data) });
                                        result = (object[])serializer.ReadObject(stream);
                                        rqResult = proxy.Save((OperationId)result[0], (Data)result[1]);
                                    }                                    
                                }
                                }
                                finally
                                {
                                    // Close on a faulted channel throws, which would replace the
                                    // original exception; Abort tears the channel down without
                                    // throwing.
                                    if (proxy.State == CommunicationState.Faulted)
                                        proxy.Abort();
                                    else
                                        proxy.Close();
                                }

                                if (rqResult != null)
                                {
                                    using (var stream = new MemoryStream())
                                    {
                                        var serializer = new DataContractSerializer(typeof(Data));
                                        serializer.WriteObject(stream, rqResult);
                                        // Rewinds after writing, so the copy into the byte array
                                        // starts at the first byte.
                                        stream.Position = 0;

                                        byte[] streamArray = new byte[stream.Length];
                                        stream.Read(streamArray, 0, (int)stream.Length);

                                        //put into response
                                        PutPluginValueInResponse(pluginExecutionContext, configurationEntity, Convert.ToBase64String(streamArray));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                //intercept and return error alongside expected results
                PutPluginValueInResponseForException(pluginExecutionContext, configurationEntity, ExceptionToString(exc));
            }
        }

        /// <summary>
        /// Turns the query result into a single row: existing rows are dropped and a new entity of
        /// the configuration type is inserted, with the marker in POName and the payload in
        /// POValue, so the caller reads it at index 0.
        /// </summary>
        private static void UpdatePluginsResponse(IPluginExecutionContext context, ConfigurationEntity configurationEntity)
        {
            //get the results from the response, if exist
            EntityCollection ec = null;
            if (context.OutputParameters.Contains("BusinessEntityCollection"))
            {
                ec = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
            }
            else
            {
                // When the output has no collection yet, one is created and stored so the
                // synthetic row still reaches the caller.
                ec = new EntityCollection(new List<Entity>());
                context.OutputParameters["BusinessEntityCollection"] = ec;
            }

            if (ec.Entities != null && ec.Entities.Count > 0)
            {
                ec.Entities.Clear();
            }

            Entity e = new Entity(configurationEntity.EntityName);
            // A fresh Guid gives the synthetic row an id that matches no stored record.
            e.Id = Guid.NewGuid();
            e[configurationEntity.POName] = configurationEntity.PONameValue;
            e[configurationEntity.POValue] = configurationEntity.POValueValue;

            //put the serialized value in a new entity at the start of the collection
            ec.Entities.Insert(0, e);
        }

        private static void PutPluginValueInResponse(IPluginExecutionContext pluginExecutionContext, ConfigurationEntity configurationEntity, string val)
        {
            // Writes onto the configurationEntity passed in, which UpdatePluginsResponse then
            // reads; the values stay on that object after the call.
            configurationEntity.PONameValue = RETRIEVE_TERM;
            configurationEntity.POValueValue = val;
            UpdatePluginsResponse(pluginExecutionContext, configurationEntity);
        }

        private static void PutPluginValueInResponseForException(IPluginExecutionContext pluginExecutionContext, ConfigurationEntity configurationEntity, string val)
        {
            // Same row shape as a success, but the exception marker lets the caller tell error
            // text from a Base64 result.
            configurationEntity.PONameValue = RETRIEVEEXCEPTION_TERM;
            configurationEntity.POValueValue = val;
            UpdatePluginsResponse(pluginExecutionContext, configurationEntity);
        }

        private static RegistrationClient CreateWcfClient()
        {
            // Transport mode means the endpoint must use HTTPS. The size limits are raised to
            // Int32.MaxValue so large Data replies are not rejected, and a send may wait up to two
            // minutes.
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            binding.MaxReceivedMessageSize = Int32.MaxValue;
            binding.MaxBufferSize = Int32.MaxValue;
            binding.MaxBufferPoolSize = Int32.MaxValue;
            binding.SendTimeout = TimeSpan.FromMinutes(2.0);
            var serviceBaseAddress = new EndpointAddress("https://powerpack.vendor.example/XRMServices/2011/RegistrationService.svc");
            RegistrationClient result = new RegistrationClient(binding, serviceBaseAddress);
            return result;
        }

        /// <summary>
        /// Flattens the exception chain. For an outer exception A wrapping B, the text is A's
        /// message and A's stack trace, then "-----" followed by B's message and B's stack trace,
        /// each ending in a line break.
        /// </summary>
        private static string ExceptionToString(Exception exc)
        {
            string detailString = "";
            StringBuilder sb = new StringBuilder();
            while (null != exc)
            {
                sb.Append(detailString);
                sb.AppendLine(exc.Message);
                sb.AppendLine(exc.StackTrace);
                detailString = "-----";
                exc = exc.InnerException;
            }
            return sb.ToString();
        }
    }
}
