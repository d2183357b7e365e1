/*
 * Produces a browser URL for a record by putting the organization's web application endpoint, the
 * entity's object type code from metadata and the record id into a resource format string.
 * BuildRecordUrl calls the private helpers in order: organization details, type code, then
 * endpoint. Each helper traces its own error and rethrows, and BuildRecordUrl catches everything,
 * so callers get a dictionary rather than an exception.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class UrlBuilder
    {
        private IOrganizationService _service { get; set; }
        private ITracingService _tracer { get; set; }
        public UrlBuilder(IOrganizationService service, ITracingService tracer)
        {
            _service = service;
            _tracer = tracer;
        }

        /// <summary>
        /// The result holds exactly one entry: key true with the URL on success, or key false with
        /// an error message naming the record id, so callers must check which key is present.
        /// </summary>
        public Dictionary<bool, string> BuildRecordUrl(string recordId, string entityName)
        {
            Dictionary<bool, string> returnUrl = new Dictionary<bool, string>();

            try
            {
                var orgResponse = getOrgBaseUrl();

                string entityCode = getEntityCode(entityName);

                // The endpoint is read only after the type code lookup has succeeded, since it is
                // an argument evaluated in this call.
                returnUrl[true] = string.Format(Resource.buildentityrecordurl, getBaseUrlOldMethod(orgResponse.Detail.Endpoints), entityCode, recordId);

            }
            catch (Exception ex)
            {
                _tracer.Trace(string.Format(Resource.buildrecordurlerror, ex.ToString()));
                returnUrl[false] = string.Format(Resource.webformurlerror, recordId);
            }

            return returnUrl;
        }

        private  RetrieveCurrentOrganizationResponse getOrgBaseUrl()
        {
            RetrieveCurrentOrganizationResponse returnResponse = null;

            try
            {
                RetrieveCurrentOrganizationRequest orgRequest = new RetrieveCurrentOrganizationRequest();
                returnResponse = (RetrieveCurrentOrganizationResponse)_service.Execute(orgRequest);
            }
            catch (Exception ex)
            {
                _tracer.Trace(string.Format(Resource.getorgbaseurlerror, ex.ToString()));
                throw;
            }

            // A null response from Execute is turned into an explicit exception, so the caller
            // never receives null.
            if (returnResponse == null)
            {
                throw new InvalidPluginExecutionException(Resource.nullrecordfoundurlcrm);
            }

            return returnResponse;
        }

        private  string getBaseUrlOldMethod(EndpointCollection endpints)
        {
            string returnUrl = string.Empty;

            try
            {
                if (endpints[EndpointType.WebApplication] == null)
                {
                    throw new InvalidPluginExecutionException(Resource.nullendpointfoundurlcrm);
                }

                returnUrl = endpints[EndpointType.WebApplication];

            }
            catch (Exception ex)
            {
                _tracer.Trace(string.Format(Resource.baseurlerror, ex.ToString()));
                throw;
            }

            // This check sits outside the try, so an empty endpoint is not traced here;
            // BuildRecordUrl traces it when it catches.
            if (returnUrl == string.Empty)
            {
                throw new InvalidPluginExecutionException(Resource.emptyendpointfoundurlcrm);
            }

            return returnUrl;
        }

        private  string getEntityCode(string entityLogicalName)
        {
            string returnValue = string.Empty;

            try
            {
                RetrieveEntityRequest enttyRequest = new RetrieveEntityRequest();
                enttyRequest.LogicalName = entityLogicalName;
                enttyRequest.EntityFilters = EntityFilters.Entity | EntityFilters.Attributes | EntityFilters.Privileges | EntityFilters.Relationships;

                RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)_service.Execute(enttyRequest);

                // ObjectTypeCode is a nullable int; when it has no value ToString gives an empty
                // string, which the check below rejects, while a code of 1 yields "1".
                returnValue = entityResponse.EntityMetadata.ObjectTypeCode.ToString();
            }
            catch (Exception ex)
            {
                _tracer.Trace(string.Format(Resource.geentitycodeerror, ex.ToString()));
                throw;
            }

            if (returnValue == string.Empty)
            {
                throw new InvalidPluginExecutionException(Resource.emptyentitycoderror);
            }

            return returnValue;
        }
    }
}
