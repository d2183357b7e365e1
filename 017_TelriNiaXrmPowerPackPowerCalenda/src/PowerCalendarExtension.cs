/*
 * Runs one calendar search for the calling user and always answers with a string. Execute first
 * confirms registration against a configuration entity. It then turns the JSON query parameters
 * into a QueryParameters object and runs SearchEvents with the plugin context's user id. It stores
 * the results or the error in private fields and returns ToJSONString. The DataMember properties
 * only read those fields, so Execute has to fill them before the final call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    /// <summary>
    /// Concrete implementation of the PowerCalendar search extension.
    /// </summary>
    [DataContract]
    public class PowerCalendarExtension : DrariVan
    {
        /// <summary>
        /// Stays false unless every step in Execute's try block finishes, so a caught error leaves
        /// it false.
        /// </summary>
        bool success = false;
        string errorMessage = "";
        string errorType = "";
        List<ResultItem> results = new List<ResultItem>();
        bool moreRecords = false;
        string pagingCookie = null;
        /// <summary>
        /// Starts at -1, and Execute does not assign it.
        /// </summary>
        int totalRecordCount = -1;
        bool totalRecordCountLimitExceeded = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PowerCalendarExtension()
            : base()
        {
        }

        [DataMember]
        public bool Success
        {
            // Every DataMember property reads its backing field, which only Execute writes.
            get
            {
                return success;
            }

            set
            {
            }
        }

        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }

            set
            {
            }
        }

        [DataMember]
        public string ErrorType
        {
            get
            {
                return errorType;
            }

            set
            {
            }
        }

        [DataMember]
        public List<ResultItem> Results
        {
            get
            {
                return results;
            }

            set
            {
            }
        }

        [DataMember]
        public bool MoreRecords
        {
            get
            {
                return moreRecords;
            }

            set
            {
            }
        }

        [DataMember]
        public string PagingCookie
        {
            get
            {
                return pagingCookie;
            }

            set
            {
            }
        }

        [DataMember]
        public int TotalRecordCount
        {
            get
            {
                return totalRecordCount;
            }

            set
            {
            }
        }

        [DataMember]
        public bool TotalRecordCountLimitExceeded
        {
            get
            {
                return totalRecordCountLimitExceeded;
            }

            set
            {
            }
        }
        
        public override string Execute(string queryParametersJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // Done before anything else, so a failed registration check skips deserialization
                // and the search and ends in the NoCurrentRegistrationException branch.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
                {
                    EntityName = "new_meganizationconfiguration",
                    NameField = "new_name",
                    ValueField = "new_value",
                    NameFieldValue = "Xrm.PowerPack.PowerCalendar.LicenseKey"
                }, "", pvdr);
                // The context's UserId becomes the user SearchEvents works for, not any user named
                // in the JSON.
                var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                QueryParameters parameters = deserializeQueryParameters(queryParametersJsonString);
                var calendarExecution = new SearchEvents(parameters, context.UserId, svc);
                calendarExecution.RunQuery();
                // Results are copied only after RunQuery returns, so a failed search leaves the
                // list empty.
                this.results = calendarExecution.Results;
                success = true;
            }
            catch (NoCurrentRegistrationException ex)
            {
                this.errorMessage = ex.Message;
                errorType = "NoCurrentRegistrationException";
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                this.errorMessage = ex.Message;
                // Appends the fault detail after a space, giving for example "Outer text Detail
                // text". It is skipped when the detail is missing or blank.
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    this.errorMessage += " " + ex.Detail.Message;
                }
                // errorType names the kind of failure, so the caller can tell a registration
                // failure from a service fault or any other error.
                errorType = "FaultException<OrganizationServiceFault>";
            }
            catch (Exception ex)
            {
                this.errorMessage = ex.Message;
                errorType = "Exception";
            }
            // Reached after success and after each handled exception, so the caller gets the
            // serialized state either way.
            return ToJSONString();
        }

        /// <summary>
        /// Deserializes the passed JSON string into a PowerCalendar.QueryParameters object.
        /// </summary>
        /// <param name="queryParametersJsonString"></param>
        /// <returns></returns>
        private QueryParameters deserializeQueryParameters(string queryParametersJsonString)
        {
            QueryParameters newQueryParameters = null;
            // The string is encoded as UTF-16, and DataContractJsonSerializer detects that
            // encoding from the bytes.
            var stream = new MemoryStream(Encoding.Unicode.GetBytes(queryParametersJsonString));

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(QueryParameters));
                // Malformed JSON makes ReadObject throw, and Execute's general handler records
                // that as "Exception". The as cast yields null instead of throwing.
                newQueryParameters = serializer.ReadObject(stream) as QueryParameters;
            }
            finally
            {
                // The finally block disposes the stream whether or not deserialization throws.
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            return newQueryParameters;
        }
    }
}
