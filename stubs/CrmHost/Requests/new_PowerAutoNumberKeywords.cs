// Stand-in for the CRM server's custom action (process) that 015's PowerAutoNumberKeywords answers: the action has
// no steps of its own, its plug-in step (015's register.xml) sets the output arguments. The part does not name the
// action; it is named after the plug-in.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse Onnew_PowerAutoNumberKeywords(OrganizationRequest r, Guid userId) =>
            new OrganizationResponse { ResponseName = r.RequestName };
    }
}
