using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part052
{
    public class ValidateRelatedEntityTests
    {
        const string Refused = "Unable to create the PowerWebForm Note, the entity you were trying to associate this note with no longer exists.";

        /// <summary>A contact naming the account entity, with one related new_contactec that names it too.</summary>
        static (CrmHost.CrmServer, Guid) Contact()
        {
            var host = Host.Start();
            var contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee", ["new_entityname"] = "account" });
            host.Service.Create(new Entity("new_contactec") { ["contact"] = new EntityReference("contact", contact), ["new_entityname"] = "account" });
            return (host, contact);
        }

        static string ContactEcName(CrmHost.CrmServer host) => host.Organization.Rows("new_contactec").Single().GetAttributeValue<string>("new_entityname");

        [Fact]
        public void AContactNamingAnEntityThatDoesNotExistIsRefused()
        {
            var host = Host.Start();

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee", ["new_entityname"] = "new_nosuchentity" }));

            Assert.EndsWith(Refused, fault.Detail.Message);
            Assert.Empty(host.Organization.Rows("contact"));
            // A contact naming no entity is saved.
            host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee", ["new_entityname"] = null });
            host.Service.Create(new Entity("contact") { ["fullname"] = "Bob Lee", ["new_entityname"] = "" });
            Assert.Equal(2, host.Organization.Rows("contact").Count());
        }

        [Theory]
        [InlineData("lead")]
        [InlineData(null)]
        public void ChangingOrClearingTheEntityBlanksTheRelatedContactEcs(string entityName)
        {
            var (host, contact) = Contact();

            host.Service.Update(new Entity("contact", contact) { ["new_entityname"] = entityName });

            Assert.Equal("", ContactEcName(host));
        }

        [Fact]
        public void AnUpdateToAnEntityThatDoesNotExistIsRefusedAndTheContactEcsKeepTheirName()
        {
            var (host, contact) = Contact();

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Update(new Entity("contact", contact) { ["new_entityname"] = "new_nosuchentity" }));

            Assert.EndsWith(Refused, fault.Detail.Message);
            Assert.Equal("account", ContactEcName(host));
        }

        [Fact]
        public void AnUpdateThatKeepsTheEntityLeavesTheContactEcs()
        {
            var (host, contact) = Contact();

            host.Service.Update(new Entity("contact", contact) { ["new_entityname"] = "account" });

            Assert.Equal("account", ContactEcName(host));
        }
    }
}
