using System;
using System.IO;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Service;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Relays a registration request, smuggled inside a RetrieveMultiple query, to the cloud
    /// service and returns the answer as a fake result row.
    /// </summary>
    public class RegistrationHandler
    {
        public const string PLUGIN_MESSAGE_TOKEN = "{p}||{/po}";

        public static void Process(IServiceProvider serviceProvider, ConfigurationEntity configurationEntity)
        {
            Process(serviceProvider, configurationEntity, null);
        }

        public static void Process(IServiceProvider serviceProvider, ConfigurationEntity configurationEntity, string cloudUri)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            try
            {
                // Only acts in the post-operation stage (40) of RetrieveMultiple on the
                // configuration entity; every other call passes through untouched.
                if (context.Stage != 40 || !context.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase) || !context.PrimaryEntityName.Equals(configurationEntity.EntityName, StringComparison.InvariantCultureIgnoreCase)) return;
                if (!context.InputParameters.Contains("Query")) return;

                var query = context.InputParameters["Query"] as QueryExpression;

                if (query == null || query.Criteria == null || query.Criteria.Conditions == null) return;
                // A request is recognised only when the POName condition's first value is exactly
                // the token string; the comparison is ordinal and case-sensitive.
                if (query.Criteria.Conditions.Count(c => c.AttributeName == configurationEntity.POName && c.Values != null && c.Values.Count > 0 && c.Values[0].ToString() == "{p}||{/po}") > 0)
                {
                    var condition = query.Criteria.Conditions.Where(c => c.AttributeName == configurationEntity.POValue && c.Values != null && c.Values.Count > 0).FirstOrDefault();
                    if (condition == null || condition.Values == null || condition.Values.Count <= 0) return;

                    var att = condition.Values[0].ToString();
                    // The value starts with a three-character marker such as "{r}" or "{s}",
                    // followed by the Base64 text.
                    var operationDataBase64Str = att.Substring(3);

                    object[] operationData = null;
                    Data result = null;
                    var cli = BuildClient(cloudUri);
                    try
                    {
                    using (var ms = new MemoryStream(Convert.FromBase64String(operationDataBase64Str)))
                    {
                        // "{r}" carries one OperationId and calls Retrieve; "{s}" carries an
                        // OperationId and a Data and calls Save. Any other marker leaves result
                        // null and nothing is returned.
                        if (att.StartsWith("{r}"))
                        {
                            // Known types must list every type in the array, or ReadObject fails
                            // on the unexpected element.
                            var requestSrl = new DataContractSerializer(typeof(object[]), new List<Type> { typeof(OperationId) });
                            operationData = (object[])requestSrl.ReadObject(ms);
                            result = cli.Retrieve((OperationId)operationData[0]);
                        }
                        else if (att.StartsWith("{s}"))
                        {
                            var requestSrl = new DataContractSerializer(typeof(object[]), new List<Type> { typeof(OperationId), typeof(Data) });
                            operationData = (object[])requestSrl.ReadObject(ms);
                            result = cli.Save((OperationId)operationData[0], (Data)operationData[1]);
                        }
                    }
                    }
                    finally
                    {
                        // The client is closed after the call, or aborted when the call faulted it.
                        if (cli.State == CommunicationState.Faulted) cli.Abort(); else cli.Close();
                    }

                    if (result != null)
                    {
                        using (var ms = new MemoryStream())
                        {
                            var requestSrl = new DataContractSerializer(typeof(Data));
                            requestSrl.WriteObject(ms, result);

                            // The stream must be rewound after WriteObject, or Read would start at
                            // the end and copy no bytes.
                            ms.Position = 0;
                            var streamFragmentBytes = new Byte[ms.Length];
                            int count = ms.Read(streamFragmentBytes, 0, (int)ms.Length);

                            var operationDataBase64 = Convert.ToBase64String(streamFragmentBytes);
                            HandlePOResult(context, configurationEntity, operationDataBase64);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad Base64 string or a cast error, is returned to the
                // caller as an error row marked "{/po}" instead of being thrown.
                HandlePOErrorResult(context, configurationEntity, GetError(ex));
            }
        }

        private static void HandlePOResult(IPluginExecutionContext context, ConfigurationEntity configurationEntity, string operationDataBase64)
        {
            // "{po}" marks a success row; the error path uses "{/po}" so the caller can tell them
            // apart.
            configurationEntity.PONameValue = "{po}";
            configurationEntity.POValueValue = operationDataBase64;
            AddResult(context, configurationEntity);
        }

        private static void HandlePOErrorResult(IPluginExecutionContext context, ConfigurationEntity configurationEntity, string operationDataBase64)
        {
            configurationEntity.PONameValue = "{/po}";
            configurationEntity.POValueValue = operationDataBase64;
            AddResult(context, configurationEntity);
        }

        /// <summary>
        /// Replaces whatever the query returned with a single row carrying the marker and payload,
        /// creating the output collection when it is absent.
        /// </summary>
        private static void AddResult(IPluginExecutionContext context, ConfigurationEntity configurationEntity)
        {
            EntityCollection result = null;
            if (context.OutputParameters.Contains("BusinessEntityCollection"))
            {
                result = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
            }
            else
            {
                result = new EntityCollection(new List<Entity>());
                context.OutputParameters["BusinessEntityCollection"] = result;
            }
            if (result.Entities != null && result.Entities.Count > 0)
            {
                result.Entities.Clear();
            }
            var entity = new Entity(configurationEntity.EntityName);
            // A fresh Guid is used because the row is never saved and only needs an id to be a
            // valid entity.
            entity.Id = Guid.NewGuid();
            entity[configurationEntity.POName] = configurationEntity.PONameValue;
            entity[configurationEntity.POValue] = configurationEntity.POValueValue;
            result.Entities.Insert(0, entity);
        }

        private static RegistrationClient BuildClient(string cloudUri)
        {
            if (string.IsNullOrWhiteSpace(cloudUri))
            {
                cloudUri = "https://cloud.registration.example/PowerWebTrafficService/Registration.svc";
            }

            // Transport security means the endpoint must be https; the size limits allow large
            // Data payloads, and a send is given up after two minutes.
            var buildClient = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(2)
            };
            var cli = new RegistrationClient(buildClient, new EndpointAddress(cloudUri));
            return cli;
        }

        /// <summary>
        /// Flattens the exception chain, indenting each inner exception's message by two spaces
        /// below the outer one.
        /// </summary>
        private static string GetError(Exception ex)
        {
            string indent = string.Empty;
            var error = new StringBuilder();
            while (null != ex)
            {
                error.AppendLine(indent + ex.Message);
                error.AppendLine(ex.StackTrace);
                indent = "  ";
                ex = ex.InnerException;
            }

            return error.ToString();
        }
    }

}
