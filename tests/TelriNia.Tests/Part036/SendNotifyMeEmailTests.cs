using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part036
{
    public class SendNotifyMeEmailTests
    {
        /// <summary>A bundle sent to Ann Lee (seeded: creating one ends at 034's licence), its tracking attachment opened once; returns the bundle and the e-mails.</summary>
        static (Guid, Entity[]) Open(bool notifyMe, string version = null, string orgUrl = "http://localhost/TelriNiaOrg")
        {
            var host = Host.Start();
            if (version != null) host.Organization.Version = version;
            if (orgUrl != null) host.Service.Create(new Entity("pops_powershareconfiguration") { ["pops_name"] = "Client Org URL", ["pops_value"] = orgUrl });
            var ann = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee" });
            var bundle = host.Organization.Create(new Entity("pops_powersharebundle") { ["pops_subject"] = "Offer", ["pops_notifyme"] = notifyMe, ["pops_contactid"] = new EntityReference("contact", ann) }, host.Organization.UserId);
            var attachment = host.Service.Create(new Entity("pops_powershareattachment") { ["pops_openedcount"] = 0, ["pops_parentbundleid"] = new EntityReference("pops_powersharebundle", bundle) });
            host.Service.Update(new Entity("pops_powershareattachment", attachment) { ["pops_openedcount"] = 1 });
            return (bundle, host.Organization.Rows("email").ToArray());
        }

        static string Party(Entity email, string field) =>
            email.GetAttributeValue<EntityCollection>(field).Entities.Single().GetAttributeValue<EntityReference>("partyid").Name;

        [Fact]
        public void OpeningADocumentSendsTheBundleOwnerAnEmailWithALinkToTheBundle()
        {
            var (bundle, emails) = Open(true);

            var email = Assert.Single(emails);
            Assert.Equal("Offer", email["subject"]);
            Assert.Equal(6, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal("Host User", Party(email, "to"));
            Assert.Equal("Ann Lee has viewed your PowerShare documents!<br /><br />Click <a href='http://localhost/TelriNiaOrg/main.aspx?etn=pops_powersharebundle&extraqs=&histKey=540189452&id=%7b"
                + bundle + "%7d&newWindow=true&pagetype=entityrecord' target='_blank'>here </a> to view Power Share record.", email["description"]);
        }

        [Fact]
        public void NoEmailUnlessTheBundleAsksToBeNotified()
        {
            Assert.Empty(Open(false).Item2);
        }

        [Fact]
        public void ServersBeforeVersion6GetTheOldLinkAndNoConfiguredUrlGivesNoLink()
        {
            var (bundle, emails) = Open(true, "5.0.9690.4376");
            Assert.Contains("TelriNiaOrg/main.aspx?etn=pops_powersharebundle&extraqs=id%3d%257b" + bundle + "%257d%26pagemode%3diframe&pagetype=entityrecord'", (string)emails.Single()["description"]);

            Assert.Equal("Ann Lee has viewed your PowerShare documents!<br /><br />", Open(true, orgUrl: null).Item2.Single()["description"]);
        }
    }
}
