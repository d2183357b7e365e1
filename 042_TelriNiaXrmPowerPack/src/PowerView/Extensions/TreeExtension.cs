/*
 * Runs one PowerView tree request and reports the outcome as a JSON string. Its flow matches
 * SearchExtension: a license check, deserialization of the request JSON into a SearchQuery, a run
 * through TreeQuery, and a copy of the results and paging state into private fields. Exposed data
 * members read those fields, and Execute always ends in the inherited ToJSONString. Failures
 * become an ErrorMessage and an ErrorType string rather than an exception.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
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
    /// Fields hold a failure state until Execute overwrites them, and an instance carries the
    /// result of one call.
    /// </summary>
    [DataContract]
    public class TreeExtension : DrariVan
    {
        private bool _success = false;
        private String _errorMsg = "";
        private String _errorType = "";
        private List<ResultItem> _results = new List<ResultItem>();
        private bool _moreRecords = false;
        private String _pagingCookie = null;
        /// <summary>
        /// Stays -1 if anything fails before the tree query's counts are copied, so it cannot be
        /// mistaken for zero records.
        /// </summary>
        private int _totalRecordCount = -1;
        private bool _totalRecordCountLimitExceeded = false;

        /// <summary>
        /// The empty setters satisfy DataContractJsonSerializer, which needs a set accessor on
        /// serialized properties, while discarding any value it assigns.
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
                // Checked before the request is parsed or queried, so a missing registration gives
                // "invalidsession" whatever the JSON contains.
                LicenseKeyStatus.ConfirmRegistration(licenseInfo, "LicenseKey", pvdr);

                SearchQuery query = ParseJsonSearchQuery(searchQueryJsonString);
                 
                // The same SearchQuery contract used for search requests drives the tree query
                // here.
                var treeQuery = new TreeQuery(svc);
                treeQuery.RunQuery(query);                

                // These assignments follow RunQuery, so any exception it throws leaves Results
                // empty, MoreRecords false, PagingCookie null and TotalRecordCount at -1.
                _results = treeQuery.Results;
                _moreRecords = treeQuery.MoreRecords;
                _pagingCookie = treeQuery.PagingCookie;
                _totalRecordCount = treeQuery.TotalRecordCount;
                _totalRecordCountLimitExceeded = treeQuery.TotalRecordCountLimitExceeded;

                // Only reached when every earlier step succeeded.
                _success = true;
            }
            catch (NoCurrentRegistrationException noRegEx)
            {
                // Catch order matters: the registration and organization-service catches must
                // precede the general Exception catch or they would never run.
                _errorMsg = noRegEx.Message;
                _errorType = "invalidsession";
            }
            catch (FaultException<OrganizationServiceFault> oEx)
            {
                _errorMsg = oEx.Message;
                if (oEx.Detail != null && !string.IsNullOrWhiteSpace(oEx.Detail.Message))
                {
                    // Example: a fault with Message "X" and Detail.Message "Y" yields "X: Y";
                    // without detail text only "X" is kept.
                    _errorMsg += ": " + oEx.Detail.Message;
                }
                _errorType = "fault";
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                _errorType = "servererror";
            }
            // Returned on success and on each caught failure alike.
            return ToJSONString();
        }

        private SearchQuery ParseJsonSearchQuery(string json)
        {
            SearchQuery searchQuery = null;
            // The JSON reader detects UTF-16LE from the stream, so text encoded with
            // Encoding.Unicode round-trips intact; null input throws here and ends up as
            // "servererror".
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SearchQuery));
                // Invalid JSON throws from ReadObject; a different object type turns into null
                // through "as".
                searchQuery = serializer.ReadObject(ms) as SearchQuery;
            }
            return searchQuery;
        }
    }
}
