using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part058
{
    public class EmailPluginTests
    {
        const string Body = "<p><a href=\"http://www.Example.com/offer\">Offer</a> <a href='https://example.com/p?x=1'>P</a>"
            + " <a href=\"http://other.org/\">O</a> <a href=\"mailto:sales@example.com\">Mail</a></p>";

        static CrmServer Start()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("po_powerwebtrafficconfiguration") { ["po_name"] = "setup_Domain", ["po_value"] = " Example.com ", ["statecode"] = new OptionSetValue(0) });
            host.Organization.Insert(new Entity("po_powerwebtrafficconfiguration") { ["po_name"] = "setup_Domain", ["po_value"] = "other.org", ["statecode"] = new OptionSetValue(1) });
            return host;
        }

        static string Send(CrmServer host, EntityReference regarding, params EntityReference[] to)
        {
            var email = new Entity("email") { ["subject"] = "News", ["description"] = Body, ["regardingobjectid"] = regarding };
            if (to.Length > 0)
                email["to"] = new EntityCollection(Array.ConvertAll(to, p => new Entity("activityparty") { ["partyid"] = p }));
            return host.Service.Retrieve("email", host.Service.Create(email), new Microsoft.Xrm.Sdk.Query.ColumnSet("description")).GetAttributeValue<string>("description");
        }

        [Fact]
        public void AnEmailRegardingAContactTagsTheLinksToTrackedDomains()
        {
            var host = Start();
            var contact = new EntityReference("contact", host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee" }));

            var token = "ti=2%7C" + contact.Id;
            Assert.Equal("<p><a href=\"http://www.Example.com/offer?" + token + "\">Offer</a> <a href='https://example.com/p?x=1&" + token + "'>P</a>"
                + " <a href=\"http://other.org/\">O</a> <a href=\"mailto:sales@example.com\">Mail</a></p>", Send(host, contact));
        }

        [Fact]
        public void ACampaignEmailTakesTheFirstContactOrLeadRecipient()
        {
            var host = Start();
            var campaign = new EntityReference("campaign", host.Organization.Insert(new Entity("campaign") { ["name"] = "Spring" }));
            var account = new EntityReference("account", host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" }));
            var lead = new EntityReference("lead", host.Organization.Insert(new Entity("lead") { ["fullname"] = "Bob Ray" }));

            Assert.Contains("/offer?ti=4%7C" + lead.Id + "\"", Send(host, campaign, account, lead));
            Assert.Equal(Body, Send(host, account));
            Assert.Equal(Body, Send(host, campaign));
        }
    }
}
