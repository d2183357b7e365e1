// Stand-in for the CRM server's RetrieveCurrentOrganization and RetrieveOrganizationResources messages: the
// organization's detail (name, version) and its count of active users, from the stored data.
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnRetrieveCurrentOrganization(OrganizationRequest r, Guid userId) =>
            Response<RetrieveCurrentOrganizationResponse>(("Detail", new OrganizationDetail
            {
                OrganizationId = OrganizationId, UniqueName = OrganizationName, FriendlyName = OrganizationName, OrganizationVersion = Version,
            }));

        OrganizationResponse OnRetrieveOrganizationResources(OrganizationRequest r, Guid userId) =>
            Response<RetrieveOrganizationResourcesResponse>(("OrganizationResources", new OrganizationResources
            {
                CurrentNumberOfActiveUsers = Rows("systemuser").Count(u => u.GetAttributeValue<bool?>("isdisabled") != true),
            }));
    }
}
