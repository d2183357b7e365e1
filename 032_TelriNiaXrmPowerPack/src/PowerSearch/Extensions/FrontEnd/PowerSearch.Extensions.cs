/*
 * Two request handlers each take a JSON string and an IOrganizationService and return a
 * JSON-bearing string, alongside the data contracts they exchange. Each Execute sets TLS 1.2,
 * confirms the PowerSearch license, deserializes its argument with DataContractJsonSerializer and
 * hands the work to ReadingPaneService or Search. ReadingPaneExtension returns a serialized
 * RetrieveRecordResponse, while SearchExtension copies the search outcome into its own fields and
 * returns ToJSONString(). Exceptions raised inside either try block become error text instead of
 * propagating, so callers must check the success flag in the result.
 */
namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;

    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.ReadingPane;
    using TelriNia.Xrm.PowerPack.Registration;
    using ConfigEntity = TelriNia.Xrm.PowerPack.ReadingPane.ConfigEntity;

    /// <summary>
    /// Pairs the search entity list with the reading pane configuration so both can be carried in
    /// one JSON payload.
    /// </summary>
    [DataContract]
    public class ConfigSave
    {
        [DataMember]
        public List<SearchEntity> Search { get; set; }

        [DataMember]
        public List<ConfigEntity> Pane { get; set; }
    }

    /// <summary>
    /// Inside this namespace, this type takes precedence over the imported
    /// Microsoft.Xrm.Sdk.Metadata.EntityMetadata, so unqualified uses in this file mean this
    /// contract.
    /// </summary>
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public String LogicalName { get; set; }

        [DataMember]
        public String DisplayName { get; set; }

        [DataMember]
        public Int32 ObjectTypeCode { get; set; }

        [DataMember]
        public String PrimaryIdAttribute { get; set; }

        [DataMember]
        public Boolean IsActivity { get; set; }

        [DataMember]
        public String IconUrl { get; set; }
    }

    /// <summary>
    /// Serves reading pane requests: one JSON query in, one serialized RetrieveRecordResponse out.
    /// </summary>
    public class ReadingPaneExtension : DrariVan
    {
        public ReadingPaneExtension()
        {
        }

        /// <summary>
        /// The license check runs before the query is parsed, so an unregistered call fails without
        /// touching the organization service. Whatever happens inside the try, the method still
        /// returns a serialized response.
        /// </summary>
        public override String Execute(String readingPaneQueryJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            // This static setting applies to every HTTPS connection opened afterwards in the
            // AppDomain, not just this call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Starting with Success false means any caught exception returns a failure object.
            // Only a completed RetrieveRecord replaces it.
            var response = new RetrieveRecordResponse { Success = false };

            try
            {
                LicenseKeyStatus.ConfirmRegistration(
                    new ConfigEntityInfo
                    {
                        EntityName = Registration.LicenseKeyStatus.LicenseKeyEntityName,
                        NameField = Registration.LicenseKeyStatus.LicenseKeyNameField,
                        ValueField = Registration.LicenseKeyStatus.LicenseKeyValueField,
                        NameFieldValue = Registration.LicenseKeyStatus.PowerSearchLicenseKeyNameFieldValue
                    },
                    Registration.LicenseKeyStatus.PowerPackName, 
                    pvdr);

                var query = GetReadingPaneQuery(readingPaneQueryJsonString);
                var service = new ReadingPaneService(svc);
                // If GetReadingPaneQuery yielded null, this dereference throws and the generic
                // catch reports the message.
                response = service.RetrieveRecord(query.EntityId, query.ConfigEntity);
            }
            catch (NoCurrentRegistrationException ncrex)
            {
                response.ErrorMessage = ncrex.Message;
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fex)
            {
                response.ErrorMessage = fex.Message;

                // A service fault can carry a more specific detail message, which is appended
                // after a space. For example, "Fault" and "Record not found" become "Fault Record
                // not found". A null or blank detail leaves the outer message alone.
                if (fex.Detail != null && !String.IsNullOrWhiteSpace(fex.Detail.Message))
                {
                    response.ErrorMessage = response.ErrorMessage + " " + fex.Detail.Message;
                }
            }
            catch (Exception e)
            {
                response.ErrorMessage = e.Message;
            }

            return SerializeResults(response);
        }


        private ReadingPaneQuery GetReadingPaneQuery(String readingPaneQueryJsonString)
        {
            ReadingPaneQuery readingPaneQuery = null;

            // Encoding.Unicode produces UTF-16LE bytes, which the JSON reader detects. A null
            // input string makes GetBytes throw, and the caller's generic catch reports it.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(readingPaneQueryJsonString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(ReadingPaneQuery));
                // Because the serializer is built for ReadingPaneQuery, the as-cast only yields
                // null when ReadObject itself returns null.
                readingPaneQuery = serializer.ReadObject(stream) as ReadingPaneQuery;
            }

            return readingPaneQuery;
        }

        private static String SerializeResults(Object result)
        {
            // The serializer writes UTF-8 JSON into memory. Using the runtime type means members
            // of a derived response type are included.
            var stream = new MemoryStream();
            var serializer = new DataContractJsonSerializer(result.GetType());
            serializer.WriteObject(stream, result);

            // The writer leaves the position at the end, so without rewinding, ReadToEnd would
            // return an empty string.
            stream.Position = 0;
            var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
    }

    [DataContract]
    public class ReadingPaneQuery
    {
        [DataMember]
        public Guid EntityId { get; set; }

        [DataMember]
        public ConfigEntity ConfigEntity { get; set; }
    }

    [DataContract]
    public class ResultItem
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Detail { get; set; }

        [DataMember]
        public String ModifiedOn { get; set; }

        [DataMember]
        public DateTime ModifiedOnDate { get; set; }

        [DataMember]
        public String CreatedOn { get; set; }

        [DataMember]
        public DateTime CreatedOnDate { get; set; }
    }

    [DataContract]
    public class SearchEntity
    {
        [DataMember]
        public String EntityName { get; set; }

        [DataMember]
        public String MappingName { get; set; }

        [DataMember]
        public AttributeTypeCode MappingNameType { get; set; }

        [DataMember]
        public String MappingDetail { get; set; }

        [DataMember]
        public AttributeTypeCode MappingDetailType { get; set; }

        [DataMember]
        public Boolean WithStateCode { get; set; }

        [DataMember]
        public List<SearchAttribute> SearchAttributes { get; set; }
    }

    [DataContract]
    public class SearchEntityMetadata
    {
        [DataMember]
        public SearchEntity SearchEntity { get; set; }

        [DataMember]
        public EntityMetadata EntityMetadata { get; set; }
    }

    /// <summary>
    /// Acts as both the handler and its own result: Execute fills the private fields, and the
    /// DataMember getters expose them.
    /// </summary>
    [DataContract]
    public class SearchExtension : DrariVan
    {
        /// <summary>
        /// These defaults are what a failed call reports. Success is false, Results is an empty
        /// list rather than null, and TotalRecordCount is -1.
        /// </summary>
        private Boolean success = false;
        private String errorMessage = "";
        private String errorType = "";

        private List<ResultItem> results = new List<ResultItem>();
        private Boolean moreRecords = false;
        private String pagingCookie = null;
        private Int32 totalRecordCount = -1;
        private Boolean totalRecordCountLimitExceeded = false;

        public SearchExtension()
        {
        }

        /// <summary>
        /// The getter returns the field that Execute sets. The setter stores nothing, so
        /// assignments through the property have no effect.
        /// </summary>
        [DataMember]
        public Boolean Success 
        {
            get
            {
                return success;
            }
            set
            {
            }
        }

        [DataMember]
        public String ErrorMessage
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
        public String ErrorType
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
        public Boolean MoreRecords 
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
        public String PagingCookie 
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
        public Int32 TotalRecordCount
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
        public Boolean TotalRecordCountLimitExceeded
        {
            get
            {
                return totalRecordCountLimitExceeded;
            }
            set
            {
            }
        }

        /// <summary>
        /// Same license-then-parse order as the reading pane handler. Failures are classified by
        /// errorType instead of being left in a separate response object.
        /// </summary>
        public override String Execute(String searchQueryJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                LicenseKeyStatus.ConfirmRegistration(
                    new ConfigEntityInfo
                        {
                            EntityName = Registration.LicenseKeyStatus.LicenseKeyEntityName,
                            NameField = Registration.LicenseKeyStatus.LicenseKeyNameField,
                            ValueField = Registration.LicenseKeyStatus.LicenseKeyValueField,
                            NameFieldValue = Registration.LicenseKeyStatus.PowerSearchLicenseKeyNameFieldValue
                        },
                    Registration.LicenseKeyStatus.PowerPackName, 
                    pvdr);

                SearchQuery searchQuery = GetSearchQuery(searchQueryJsonString);

                Search search = new Search(searchQuery, svc);
                search.RunQuery();

                // Results are copied only after RunQuery finishes, so a query that throws leaves
                // these fields at their previous values.
                results = search.Results;
                moreRecords = search.MoreRecords;
                pagingCookie = search.PagingCookie;
                totalRecordCount = search.TotalRecordCount;
                totalRecordCountLimitExceeded = search.TotalRecordCountLimitExceeded;

                // This line is reached only when the license check, parsing, the query and every
                // copy above have all succeeded.
                success = true;
            }
            catch (NoCurrentRegistrationException ncrex)
            {
                errorMessage = ncrex.Message;
                // Each catch sets a distinct errorType label: registration problems, faults from
                // the organization service, and anything else.
                errorType = "Power Search Error";
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fex)
            {
                errorMessage = fex.Message;

                if (fex.Detail != null && !String.IsNullOrWhiteSpace(fex.Detail.Message))
                {
                    errorMessage = errorMessage + " " + fex.Detail.Message;
                }
                errorType = "CRM Server Error";
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                errorType = "Internal Error";
            }

            // This runs after every branch, including the catches, so the caller always gets a
            // string back from this object.
            return ToJSONString();
        }

        private SearchQuery GetSearchQuery(String searchQueryJsonString)
        {
            SearchQuery searchQuery = null;

            // Mirrors GetReadingPaneQuery: UTF-16 bytes are read by a serializer bound to
            // SearchQuery, and a null string throws inside Execute's try.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(searchQueryJsonString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(SearchQuery));
                searchQuery = serializer.ReadObject(stream) as SearchQuery;
            }

            return searchQuery;
        }
    }

    /// <summary>
    /// Carries a property name and a direction as free text. Nothing in this code checks the
    /// direction value.
    /// </summary>
    [DataContract]
    public class SortDescription
    {
        [DataMember]
        public String PropertyName { get; set; }

        [DataMember]
        public String Direction { get; set; }
    }
}
