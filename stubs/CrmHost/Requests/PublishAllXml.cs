// Stand-in for the CRM server's PublishAllXml message (publish all customizations), for 029's ConfigExtension "Fix":
// the stand-in's metadata is always published, so there is nothing left to publish.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnPublishAllXml(OrganizationRequest r, Guid userId) => new Microsoft.Crm.Sdk.Messages.PublishAllXmlResponse();
    }
}
