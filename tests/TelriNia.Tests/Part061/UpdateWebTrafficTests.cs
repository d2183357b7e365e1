using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part061
{
    public class UpdateWebTrafficTests
    {
        static Guid Visit(CrmServer host, string user, EntityReference lead = null) =>
            host.Organization.Insert(new Entity("po_webtraffic") { ["po_webuserid"] = user, ["po_leadid"] = lead });

        static EntityReference Lookup(CrmServer host, Guid visit, string attribute) =>
            host.Organization.Find("po_webtraffic", visit).GetAttributeValue<EntityReference>(attribute);

        [Fact]
        public void AVisitWithAContactPassesItToTheSameWebUsersEarlierVisits()
        {
            var host = Host.Start();
            var contact = new EntityReference("contact", host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee" }));
            var earlier = Visit(host, "w'1");
            var otherUser = Visit(host, "w2");

            host.Service.Create(new Entity("po_webtraffic") { ["po_webuserid"] = "w'1", ["po_contactid"] = contact });

            Assert.Equal(contact.Id, Lookup(host, earlier, "po_contactid").Id);
            Assert.Null(Lookup(host, otherUser, "po_contactid"));
        }

        [Fact]
        public void AnUpdatedLeadGoesOnlyToVisitsWithoutOne()
        {
            var host = Host.Start();
            EntityReference Lead(string name) => new EntityReference("lead", host.Organization.Insert(new Entity("lead") { ["fullname"] = name }));
            var (bob, cy) = (Lead("Bob Ray"), Lead("Cy Do"));
            var anonymous = Visit(host, "w1");
            var known = Visit(host, "w1", cy);
            var saved = Visit(host, "w1");

            host.Service.Update(new Entity("po_webtraffic", saved) { ["po_webuserid"] = "w1", ["po_leadid"] = bob });

            Assert.Equal(bob.Id, Lookup(host, anonymous, "po_leadid").Id);
            Assert.Equal(cy.Id, Lookup(host, known, "po_leadid").Id);
        }
    }
}
