// Stand-in for the CRM server's SendEmail message: there is no mail server, so the e-mail record is only marked as
// sent (queued for the mail router when IssueSend is set), as the server does before its router takes it. A bare
// address (an unresolved party) counts as a recipient when the organization's allowunresolvedpartiesonemailsend is set.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnSendEmail(OrganizationRequest r, Guid userId)
        {
            var email = Find("email", (Guid)r["EmailId"]);
            var recipients = new[] { "to", "cc", "bcc" }.Select(email.GetAttributeValue<EntityCollection>).Where(c => c != null).SelectMany(c => c.Entities);
            var unresolved = Find("organization", OrganizationId).GetAttributeValue<bool>("allowunresolvedpartiesonemailsend");
            if (!recipients.Any(p => (p.GetAttributeValue<EntityReference>("partyid")?.Id is Guid id && id != Guid.Empty) || unresolved && p.Contains("addressused")))
                throw Fault("An e-mail must have at least one recipient before it can be sent.", -2147220971);
            Update(new Entity("email", email.Id) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue((bool)r["IssueSend"] ? 6 : 3) }, userId);
            return Response<Microsoft.Crm.Sdk.Messages.SendEmailResponse>(("Subject", email.GetAttributeValue<string>("subject")));
        }
    }
}
