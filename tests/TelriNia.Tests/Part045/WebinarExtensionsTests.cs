using System;
using System.Collections;
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerWebForm.Extensions;
using Xunit;

namespace TelriNia.Tests.Part045
{
    public class WebinarExtensionsTests
    {
        static string Run(CrmHost.CrmServer host, string input)
        {
            var fetch = "<fetch><entity name='pp_portalsetting'><attribute name='pp_value' /><filter>"
                + "<condition attribute='pp_name' operator='eq' value='WebinarExtensions' />"
                + "<condition attribute='pp_value' operator='eq' value='" + SecurityElement.Escape(input) + "' /></filter></entity></fetch>";
            return host.Service.RetrieveMultiple(new FetchExpression(fetch)).Entities.Single().GetAttributeValue<string>("pp_value");
        }

        static string Config(CrmHost.CrmServer host, string name) =>
            host.Organization.Rows("mp_webinarconfiguration").Single(r => (string)r["mp_name"] == name).GetAttributeValue<string>("mp_value");

        [Fact]
        public void StoresTheEncryptedPasswordAndReadsTheLoginBack()
        {
            var host = Host.Start();

            // A value keeps its own '=', and a segment without one is read as empty.
            var encrypted = Json.Parse(Run(host, "Action=GetWebinarsDetail;WebinarType=s3=cret;Remember"));
            host.Organization.Insert(new Entity("mp_webinarconfiguration") { ["mp_name"] = "UserName", ["mp_value"] = "organizer@example.com" });
            host.Organization.Insert(new Entity("mp_webinarconfiguration") { ["mp_name"] = "Password", ["mp_value"] = encrypted["EncryptedWebinarPassword"] });
            var login = Json.Parse(Run(host, "Action=ModuleInline"));

            Assert.Equal(true, encrypted["Success"]);
            Assert.Equal("s3=cret", WebinarExtensions.DecryptString((string)encrypted["EncryptedWebinarPassword"], Config(host, "EncryptionRGB"), Config(host, "EncryptionKey"), new NoTrace()));
            Assert.Equal(true, login["Success"]);
            Assert.Equal("organizer@example.com", ((IDictionary)login["WebinarInfo"])["UserName"]);
        }

        [Fact]
        public void ApprovalStagesAttendeeMappingAndKeyDeletion()
        {
            var host = Host.Start();
            var webinar = host.Organization.Insert(new Entity("mp_gotowebinar") { ["mp_name"] = "Launch", ["mp_webinarkey"] = 42, ["mp_webinarapproval"] = new OptionSetValue(311060001) });

            Run(host, "Action=GetWebinarDetails;WebinarId=" + webinar);
            Run(host, "Action=GetWebinarDetails;WebinarId=" + webinar);
            Assert.Equal(new[] { "Approved", "Contacted", "Registered" }, host.Organization.Rows("mp_webinarapprovalstatus").Select(r => (string)r["mp_name"]).OrderBy(n => n));

            var attendees = Json.Parse(Run(host, "Action=GetAttendees;WebinarId=" + webinar + ";WebinarKey=42"));
            Assert.Equal(true, attendees["WebinarMap"]);
            Assert.Equal("311060001", attendees["WebinarMapValue"]);
            Assert.Equal("Launch", attendees["FieldName"]);

            foreach (var name in new[] { "AccessTokenKey", "OrganizerKey", "UserName" })
                host.Organization.Insert(new Entity("mp_webinarconfiguration") { ["mp_name"] = name, ["mp_value"] = "v" });
            Run(host, "Action=GenerateKeys");
            Assert.Equal(new[] { "UserName" }, host.Organization.Rows("mp_webinarconfiguration").Select(r => (string)r["mp_name"]));

            // Without a stored key and IV the login can't be read.
            var login = Json.Parse(Run(host, "Action=ModuleInline"));
            Assert.Equal(false, login["Success"]);
            Assert.Equal("Error While reading Organizer Key", login["ErrorMessage"]);
        }

        class NoTrace : ITracingService
        {
            public void Trace(string format, params object[] args) { }
        }
    }
}
