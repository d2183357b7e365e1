using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part056
{
    public class EmailPluginTests
    {
        static string Send(CrmHost.CrmServer host, EntityReference tracking, EntityReference recipient, string body)
        {
            var email = new Entity("email") { ["poc_emailtrackingurl"] = tracking, ["poc_customfield"] = body };
            if (recipient != null) email["to"] = new EntityCollection { Entities = { new Entity("activityparty") { ["partyid"] = recipient } } };
            var id = host.Service.Create(email);
            return host.Organization.Find("email", id).GetAttributeValue<string>("poc_customfield");
        }

        [Fact]
        public void LinksToARegisteredDomainCarryTheContactsCampaign()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poc_utmdomain") { ["poc_name"] = " Example.com " });
            var contact = new EntityReference("contact", host.Organization.Insert(new Entity("contact")));

            var body = Send(host, contact, contact,
                "<p><a href='http://example.com/a'>a</a> <a href=\"http://example.com/b?x=1\">b</a> <a href='http://other.org/c'>c</a></p>");

            var c = "c" + contact.Id;
            Assert.Equal("<p><a href='http://example.com/a?utm_campaign=" + c + "'>a</a> <a href=\"http://example.com/b?x=1&utm_campaign=" + c
                + "\">b</a> <a href='http://other.org/c'>c</a></p>", body);
        }

        [Fact]
        public void AnAccountInTheTrackingFieldGivesWayToTheLeadAmongTheRecipients()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poc_utmdomain") { ["poc_name"] = "example.com" });
            var account = new EntityReference("account", host.Organization.Insert(new Entity("account")));
            var lead = new EntityReference("lead", host.Organization.Insert(new Entity("lead")));

            Assert.Equal("<a href='http://example.com/?utm_campaign=l" + lead.Id + "'>", Send(host, account, lead, "<a href='http://example.com/'>"));
            Assert.Equal("<a href='http://example.com/'>", Send(host, account, account, "<a href='http://example.com/'>"));
            Assert.Equal("<a href='http://example.com/'>", Send(host, account, null, "<a href='http://example.com/'>"));
        }
    }
}
