// Stand-in for the CRM server's custom action (process) powerdx_WFActivityDetailEmailOptIn, whose Entity input
// argument InputCollection carries a submitted web form field: the action has no steps and no output arguments of
// its own, its plug-in step (048's register.xml) does the work.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse Onpowerdx_WFActivityDetailEmailOptIn(OrganizationRequest r, Guid userId) =>
            new OrganizationResponse { ResponseName = r.RequestName };
    }
}
