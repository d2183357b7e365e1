/*
 * Dispatches a JSON request from the calendar front end and returns a JSON string. Execute
 * deserializes the request into a ReadingDataQuery, builds an OperationService for the calling
 * user, and chooses a branch from CallOperation. DeserializeFromJson handles JSON coming in and
 * GetJson handles JSON going out. Failures are caught and returned as an OperationResponse with
 * Success false and an error message, so errors reach the caller as JSON rather than as an
 * exception.
 */
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd;


namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    public class CalendarActionExtension : DrariVan
    {
        public CalendarActionExtension()
        {
            
        }

        public override string Execute(string readingDataQueryJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            var result = new OperationResponse<string>();
            result.Success = false;

          
            try
            {
                var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

                var readingQuery = DeserializeFromJson(readingDataQueryJsonString);

                var operationService= new OperationService(svc,context.UserId);

                // This is an exact, case-sensitive match. The Teams and TeamMembers branches
                // serialize the service result directly, without the OperationResponse envelope
                // that the other branches use.
                if (readingQuery.CallOperation == "Teams")
                {
                    var teams = operationService.RetrieveTeams(readingQuery);
                    
                   return GetJson(teams);
                }
                else if (readingQuery.CallOperation == "TeamMembers")
                {
                    var teamMembers = operationService.RetrieveTeamMemebers(readingQuery);
                    return GetJson(teamMembers);
                }
                else if (readingQuery.CallOperation == "RetrieveRegistration")
                {
                    // Returns the calling user's id as the payload without consulting
                    // OperationService.
                    result.Data = context.UserId.ToString();
                    result.Success = true;
                    return GetJson(result);
                }

                // Any other CallOperation value, including null, falls through to the generic
                // query.
                result = operationService.OperationQuery(readingQuery);
                return GetJson(result);

                

            }
            catch (NoCurrentRegistrationException exception)
            {
                result.ErrorMessage = exception.Message;
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                result.ErrorMessage = fault.Message;

                // Example: a fault message "Access denied" with detail "Missing privilege" yields
                // "Access denied due to Missing privilege".
                if (fault.Detail != null && !String.IsNullOrWhiteSpace(fault.Detail.Message))
                {
                    result.ErrorMessage = result.ErrorMessage + @" due to " + fault.Detail.Message;
                }
            }
            catch (Exception exception)
            {
                result.ErrorMessage = exception.Message;
            }
            
            
            return GetJson(result);
        }

        private ReadingDataQuery DeserializeFromJson(string jsonString)
        {
            ReadingDataQuery deserialized = null;

            // The string becomes UTF-16 bytes, which the JSON reader of DataContractJsonSerializer
            // detects by itself.
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString));

            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ReadingDataQuery));
                // ReadObject throws on malformed JSON, and that exception reaches the general
                // catch in Execute.
                deserialized = ser.ReadObject(stream) as ReadingDataQuery;
            }
            finally
            {
                stream?.Dispose();
            }
            return deserialized;
        }

        private static string GetJson(object obj)
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream, obj);

            // Rewinds after writing, because otherwise ReadToEnd would start at the end of the
            // stream and return an empty string.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);

            return sr.ReadToEnd();
        }

    }
}
