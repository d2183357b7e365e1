using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerEmail2013;
using Xunit;

namespace TelriNia.Tests.Part022
{
    public class PowerEmailTests
    {
        const string LicenceRefused = "System.TypeInitializationException: The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception.";

        [Fact]
        public void TrackingAnEmailEndsAtTheLicence()
        {
            var host = Host.Start();
            foreach (var step in host.Organization.Rows("sdkmessageprocessingstep").Where(s => ((string)s["name"]).StartsWith(typeof(TrackEmail).FullName)))
                step["statecode"] = new OptionSetValue(0);
            host.Organization.Insert(new Entity("pe_powerpackemailconfiguration") { ["pe_name"] = "ShortNameTag", ["pe_value"] = "[track]" });
            var to = new EntityCollection { Entities = { new Entity("activityparty") { ["partyid"] = new EntityReference("contact", host.Organization.Insert(new Entity("contact"))) } } };
            var sent = host.Organization.Insert(new Entity("email") { ["description"] = "http://legacy-tracking.example/track/a", ["pe_sendemail"] = new OptionSetValue(0) });

            var create = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity("email") { ["description"] = "Hello [track]", ["to"] = to }));
            var update = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity("email", sent) { ["pe_sendemail"] = new OptionSetValue(1) }));

            Assert.EndsWith("TrackEmail: Create of email: " + LicenceRefused, create.Detail.Message);
            Assert.EndsWith("TrackEmail: Update of email: " + LicenceRefused, update.Detail.Message);
            Assert.Equal(new[] { sent }, host.Organization.Rows("email").Select(e => e.Id));
            Assert.Equal("http://legacy-tracking.example/track/a", host.Organization.Find("email", sent)["description"]);
            Assert.DoesNotContain(host.Trace, t => t == "Create" || t == "Update");
        }

        [Fact]
        public void TheOpenCounterEndsAtTheLicence()
        {
            var host = Host.Start();
            var detail = host.Organization.Insert(new Entity("ta_poweremaildetail") { ["ta_openedcounter"] = 5 });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Update(new Entity("ta_poweremaildetail", detail) { ["ta_name"] = "Opened" }));

            Assert.EndsWith("UpdateOpenCounterPowerEmailDetail: Update of ta_poweremaildetail: " + LicenceRefused, fault.Detail.Message);
            Assert.Equal(5, host.Organization.Find("ta_poweremaildetail", detail)["ta_openedcounter"]);
            Assert.False(host.Organization.Find("ta_poweremaildetail", detail).Contains("ta_name"));
            Assert.DoesNotContain(host.Trace, t => t.StartsWith("UpdateOpenCounterPowerEmailDetail"));
        }
    }
}
