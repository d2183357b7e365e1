/*
 * Runs one PowerView search request and reports the outcome as a JSON string. Execute first
 * confirms the license registration, then deserializes the incoming JSON into a SearchQuery,
 * passes it to Search, and copies that object's results and paging state into private fields. The
 * data-member properties expose those fields, and the string returned comes from the inherited
 * ToJSONString after every path, success or failure. Exceptions raised while doing this are not
 * rethrown: each catch records a message and a category string instead.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{  
    /// <summary>
    /// Response object for one call: the fields start out describing a failure and change only
    /// inside Execute.
    /// </summary>
    [DataContract]
    public class SearchExtension : DrariVan
    {
        private bool _success = false;
        private String _errorMsg = "";
        private String _errorType = "";
        private List<ResultItem> _results = new List<ResultItem>();
        private bool _moreRecords = false;
        private String _pagingCookie = null;
        /// <summary>
        /// -1 stays in the response whenever Execute fails before the results are copied, which
        /// keeps it apart from a real count of zero.
        /// </summary>
        private int _totalRecordCount = -1;
        private bool _totalRecordCountLimitExceeded = false;

        /// <summary>
        /// Every data member has an empty setter because DataContractJsonSerializer needs a set
        /// accessor on serialized properties; any incoming value is discarded, so only the state
        /// set by Execute is written out.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { }
        }

        [DataMember]
        public String ErrorMessage
        {
            get { return _errorMsg; }
            set { }
        }

        [DataMember]
        public String ErrorType
        {
            get { return _errorType; }
            set { }
        }

        [DataMember]
        public List<ResultItem> Results
        {
            get { return _results; }
            set { }
        }

        [DataMember]
        public bool MoreRecords
        {
            get { return _moreRecords; }
            set { }
        }

        [DataMember]
        public string PagingCookie
        {
            get { return _pagingCookie; }
            set { }
        }


        [DataMember]
        public int TotalRecordCount
        {
            get { return _totalRecordCount; }
            set { }
        }

        [DataMember]
        public bool TotalRecordCountLimitExceeded
        {
            get { return _totalRecordCountLimitExceeded; }
            set { }
        }

        public override string Execute(string searchQueryJsonString, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                var licenseInfo = new ConfigEntityInfo
                {
                    EntityName = "powerview_config",
                    NameField = "powerview_name",
                    ValueField = "powerview_value",
                    NameFieldValue = "key"
                };
                // Runs before parsing, so an unregistered organization gets "invalidsession" even
                // when the JSON is malformed, and the search never starts.
                LicenseKeyStatus.ConfirmRegistration(licenseInfo, "LicenseKey", pvdr);

                SearchQuery query = ParseJsonSearchQuery(searchQueryJsonString);

                var search = new Search(svc);
                search.RunQuery(query);                

                // Copied only after RunQuery returns, so a failed query leaves the defaults: empty
                // Results, MoreRecords false, null PagingCookie, TotalRecordCount -1.
                _results = search.Results;
                _moreRecords = search.MoreRecords;
                _pagingCookie = search.PagingCookie;
                _totalRecordCount = search.TotalRecordCount;
                _totalRecordCountLimitExceeded = search.TotalRecordCountLimitExceeded;

                // Set last, so Success is true only when licensing, parsing and the query all
                // completed.
                _success = true;
            }
            catch (NoCurrentRegistrationException noRegEx)
            {
                // These specific catches must stay above the general Exception catch, which would
                // otherwise take them; ErrorType lets the client tell licensing failures from
                // platform faults and other errors.
                _errorMsg = noRegEx.Message;
                _errorType = "invalidsession";
            }
            catch (FaultException<OrganizationServiceFault> oEx)
            {
                _errorMsg = oEx.Message;
                if (oEx.Detail != null && !string.IsNullOrWhiteSpace(oEx.Detail.Message))
                {
                    // Example: Message "A" with Detail.Message "B" gives "A: B"; a null or blank
                    // detail leaves just "A".
                    _errorMsg += ": " + oEx.Detail.Message;
                }
                _errorType = "fault";                
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                _errorType = "servererror";
            }
            // Reached on every path, because all exceptions from the try block are caught above.
            return ToJSONString();
        }

        private SearchQuery ParseJsonSearchQuery(string json)
        {
            SearchQuery searchQuery = null;
            // Encoding.Unicode yields UTF-16LE bytes, which the JSON reader detects from the
            // stream; a null json makes GetBytes throw, and Execute reports that as "servererror".
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SearchQuery));
                // Malformed JSON makes ReadObject throw; "as" returns null instead of throwing if
                // the object read is not a SearchQuery.
                searchQuery = serializer.ReadObject(ms) as SearchQuery;
            }
            return searchQuery;
        }
    }
}
