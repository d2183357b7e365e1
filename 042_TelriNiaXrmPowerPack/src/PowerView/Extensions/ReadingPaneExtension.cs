/*
 * Answers a JSON reading-pane request with a JSON RetrieveRecordResponse. Execute first runs the
 * registration check, then parses the query, then retrieves the record through ReadingPaneService.
 * Exceptions raised in these steps become an ErrorMessage on a response whose Success is false,
 * and that response is serialized just like a successful one.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.ReadingPane;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    public class ReadingPaneExtension : DrariVan
    {
        public ReadingPaneExtension() { }

        public override string Execute(string readingPaneQueryJsonString,
            IServiceProvider pvdr, IOrganizationService svc)
        {
            // Starts as a failure so every catch branch returns Success false. It is replaced only
            // when RetrieveRecord returns.
            var result = new RetrieveRecordResponse { Success = false };

            try
            {
                var info = new ConfigEntityInfo
                {
                    EntityName = "kcare532_rl_regkey",
                    NameField = "kcare532_rl_regkeyname",
                    ValueField = "kcare532_rl_name",
                    NameFieldValue = "Power Pack"
                };

                // Runs before parsing, so no record is read when this throws.
                LicenseKeyStatus.ConfirmRegistration(info, "63a3fc49-bb97-4e65-83f2-3c67bad9897e", pvdr);
                
                var queryItem = GetReadingPaneQuery(readingPaneQueryJsonString);

                var readingPaneService = new ReadingPaneService(svc);
                result = readingPaneService.RetrieveRecord(queryItem.EntityId, queryItem.ConfigEntity);
            }
            catch (NoCurrentRegistrationException exRegistration)
            {
                result.ErrorMessage = exRegistration.Message;
            }
            catch (FaultException<OrganizationServiceFault> exService)
            {
                result.ErrorMessage = exService.Message;

                if (exService.Detail != null && 
                    !string.IsNullOrWhiteSpace(exService.Detail.Message))
                {
                    // Appends the fault detail after a blank line, e.g. "X" and detail "Y" give
                    // "X", two newlines, "Y".
                    result.ErrorMessage +=
                        Environment.NewLine + 
                        Environment.NewLine +
                        exService.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                // Also catches malformed JSON, and the null reference raised when the JSON text is
                // null so queryItem is null.
                result.ErrorMessage = ex.Message;
            }

            return Serialize(result);
        }

        ReadingPaneQuery GetReadingPaneQuery(string jsonString)
        {
            ReadingPaneQuery query;

            // Encoding.Unicode yields UTF-16LE bytes, which the JSON reader detects and accepts.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(ReadingPaneQuery));
                query = serializer.ReadObject(stream) as ReadingPaneQuery;
            }

            return query;
        }

        static string Serialize(object obj)
        {
            // Serialize it back to JSON
            var stream = new MemoryStream();
            // Uses the runtime type, so the response serializes with its own contract.
            var serializer = new DataContractJsonSerializer(obj.GetType());
            serializer.WriteObject(stream, obj);
            // Rewinds after writing; otherwise ReadToEnd would return an empty string. The
            // reader's default UTF-8 matches WriteObject's output.
            stream.Position = 0;

            var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
    }
}
