// Stand-in for the CRM server's custom action (process) pwrcore_ConfirmStripeAuthentication, whose EntityReference
// input argument PaymentInformation names a pwrcore_paymentinformation row: the action has no steps and no output
// arguments of its own, its plug-in step (020's register.xml) does the work.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse Onpwrcore_ConfirmStripeAuthentication(OrganizationRequest r, Guid userId) =>
            new OrganizationResponse { ResponseName = r.RequestName };
    }
}
