/*
 * Shared helpers for the domain registration extension: a WCF channel factory for a path under the
 * configured base address, exception formatting, DataContract JSON round-tripping, and writes to
 * powerpack_domain records. Execute drives the record work. It parses a JSON list of DomainRow,
 * checks the action, and sends each row to CreateRecord or UpdateRecord depending on whether it
 * already has an id. The returned rows are collected in input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension
{
    public class Util
    {
        /// <summary>
        /// Base address of the PowerPack cloud site, which hosts the services under their folders
        /// (e.g. "_PowerPack_PowerWebTraffic"); the cloud is not rebuilt here, runs and tests point
        /// this setting at 127.0.0.1.
        /// </summary>
        public static string PowerPackServiceUrl = "https://powerpack.vendor.example/";

        /// <summary>
        /// A factory for a PowerPack cloud service, given its path on the cloud site.
        /// </summary>
        public static ChannelFactory<T> CreatePowerPackChannelFactory<T>(string powerPackServicePath)
        {
            // KeepAliveEnabled false makes each call open its own connection; the size limits are
            // int.MaxValue, the largest value the transport accepts.
            var httpsTransportBindingElement = new HttpsTransportBindingElement
            {
                KeepAliveEnabled = false,
                MaxReceivedMessageSize = 2147483647,
                MaxBufferPoolSize = 2147483647
            };
            var binding = new CustomBinding(httpsTransportBindingElement) { SendTimeout = TimeSpan.FromSeconds(30) };
            // Backslashes become slashes before the path is resolved against the base: a base
            // ending in /app/ with path svc\Register.svc resolves to /app/svc/Register.svc on the
            // same host, while a path starting with / would replace the base's own path.
            var endpoint = new EndpointAddress(new Uri(new Uri(PowerPackServiceUrl), powerPackServicePath.Replace('\\', '/')));
            return new ChannelFactory<T>(binding, endpoint);
        }

        /// <summary>
        /// Only packs the given organization id and name into an OrgInfo; nothing is looked up or
        /// generated.
        /// </summary>
        public static OrgInfo GetOperationId(Guid orgId, string orgName)
        {
            return new OrgInfo { OrgId = orgId, OrgName = orgName };
        }

        /// <summary>
        /// The message and stack trace, and the inner exception's message.
        /// </summary>
        public static string GetExceptionMessage(Exception exception)
        {
            var exceptionBuilder = new StringBuilder();
            exceptionBuilder.AppendLine(exception.Message);
            exceptionBuilder.AppendLine(exception.StackTrace);
            // Only the first inner exception's message is added, without its stack trace or any
            // deeper inner exceptions.
            if (exception.InnerException != null)
            {
                exceptionBuilder.Append("\n//--Inner exception---//\n");
                exceptionBuilder.Append(exception.InnerException.Message);
            }
            return exceptionBuilder.ToString();
        }

        public static string ToJSONString<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                StreamReader streamReader = new StreamReader(stream);
                return streamReader.ReadToEnd();
            }
        }

        public static T ToObjectFromJSON<T>(string json)
        {
            // The string is encoded as UTF-16 bytes for the serializer to read.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        public static DomainRow CreateRecord(DomainRow record, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("Create Record: Name: " + record.Name + ", Value: " + record.Value);
            Entity entity = new Entity("powerpack_domain");
            entity["powerpack_name"] = record.Name;
            entity["powerpack_value"] = record.Value;
            // The id returned by Create is written back into the caller's record, so the returned
            // object is the same instance that was passed in.
            record.Id = service.Create(entity);
            tracingService.Trace("Created Record: Name: " + record.Name + ", Value: " + record.Value);
            return record;
        }

        public static DomainRow UpdateRecord(DomainRow record, IOrganizationService service)
        {
            Entity entity = new Entity("powerpack_domain");
            entity.Id = record.Id;
            entity["powerpack_name"] = record.Name;
            entity["powerpack_value"] = record.Value;
            service.Update(entity);
            // After the update the row is read back, so the returned DomainRow is a new object
            // holding the values as stored, not the caller's input.
            entity = service.Retrieve("powerpack_domain", record.Id, new ColumnSet("powerpack_domainid",
                "powerpack_name", "powerpack_value"));
            return new DomainRow
            {
                Id = entity.Id,
                Name = entity.GetAttributeValue<string>("powerpack_name"),
                Value = entity.GetAttributeValue<string>("powerpack_value")
            };
        }

        public static List<DomainRow> Execute(string action, string requestData, IOrganizationService service, ITracingService tracingService)
        {
            List<DomainRow> recordsToProcess = null;
            List<DomainRow> resultRecords = new List<DomainRow>();
            try
            {
                tracingService.Trace("request data:" + requestData);
                recordsToProcess = ToObjectFromJSON<List<DomainRow>>(requestData);
            }
            catch (Exception)
            {
                // Any parse error, including malformed JSON, is replaced by this generic
                // exception, so the traced request data above is what shows the input that failed.
                throw new Exception("Unable to parse request data");
            }
            tracingService.Trace("Executing pre check");
            // The action is compared case-insensitively, so create and Create both match CREATE;
            // any other action reaches default and throws, after the data has already been parsed.
            switch (action.ToUpperInvariant())
            {
                default:
                    throw new Exception("Unexpected action type");
                case "CREATE":
                    {
                        tracingService.Trace("Executing create/update routine");
                        foreach (DomainRow record in recordsToProcess)
                        {
                            // A row whose id is Guid.Empty is created; any other id is taken as an
                            // existing powerpack_domain record and updated.
                            if (record.Id == Guid.Empty)
                            {
                                DomainRow resultRecord = CreateRecord(record, service, tracingService);
                                tracingService.Trace("Domain Create: ID: " + resultRecord.Id + ", Name: " + resultRecord.Name + ", Value: " + resultRecord.Value);
                                resultRecords.Add(resultRecord);
                            }
                            else
                            {
                                DomainRow resultRecord = UpdateRecord(record, service);
                                tracingService.Trace("Domain Create: ID: " + resultRecord.Id + ", Name: " + resultRecord.Name + ", Value: " + resultRecord.Value);
                                resultRecords.Add(resultRecord);
                            }
                        }
                        break;
                    }
            }
            tracingService.Trace("Returning result of execution");
            return resultRecords;
        }
    }
}
