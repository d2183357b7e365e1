// Stand-in for the CRM server's RetrieveVersion message: the version of the server this stand-in plays.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        public string Version { get; set; } = "9.0.0.0";

        OrganizationResponse OnRetrieveVersion(OrganizationRequest r, Guid userId) =>
            Response<Microsoft.Crm.Sdk.Messages.RetrieveVersionResponse>(("Version", Version));
    }
}
