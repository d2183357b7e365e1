using System;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part046
{
    public class MarketingListEntityOptInTests
    {
        static (CrmHost.CrmServer, Guid) Contact(string email)
        {
            var host = Host.Start();
            return (host, host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee", ["emailaddress1"] = email }));
        }

        static EntityReference LinkedContact(CrmHost.CrmServer host, string entity, Guid id) =>
            host.Organization.Find(entity, id).GetAttributeValue<EntityReference>("gic_contact");

        [Fact]
        public void ANewProfileIsLinkedToTheContactWithItsEmailAddress()
        {
            var (host, ann) = Contact("ann@example.com");

            var profile = host.Service.Create(new Entity("gic_profile") { ["gic_formentityemail"] = "ann@example.com" });

            Assert.Equal(ann, LinkedContact(host, "gic_profile", profile).Id);
            // A deactivated contact is not linked.
            host.Service.Create(new Entity("contact") { ["emailaddress1"] = "old@example.com", ["statecode"] = new OptionSetValue(1) });
            Assert.Null(LinkedContact(host, "gic_profile", host.Service.Create(new Entity("gic_profile") { ["gic_formentityemail"] = "old@example.com" })));
        }

        [Fact]
        public void AnUpdateToAnUnknownAddressClearsTheLinkAndOneWithoutAnAddressKeepsIt()
        {
            var (host, ann) = Contact("ann@example.com");
            var section = host.Service.Create(new Entity("gic_profilesection") { ["gic_formentityemail"] = "ann@example.com" });

            host.Service.Update(new Entity("gic_profilesection", section) { ["gic_name"] = "Renamed" });
            Assert.Equal(ann, LinkedContact(host, "gic_profilesection", section).Id);

            host.Service.Update(new Entity("gic_profilesection", section) { ["gic_formentityemail"] = "nobody@example.com" });
            Assert.Null(LinkedContact(host, "gic_profilesection", section));
        }

        [Fact]
        public void AnErrorInsideIsOnlyTracedAndTheSaveGoesOn()
        {
            var (host, _) = Contact("ann@example.com");

            var form = host.Service.Create(new Entity("gic_formentity") { ["gic_formentityemail"] = 5 });

            Assert.Null(LinkedContact(host, "gic_formentity", form));
            Assert.Contains(host.Trace, t => t.StartsWith("Error while processing [OptIn] plugin"));
        }
    }
}
