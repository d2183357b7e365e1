using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part047
{
    public class PowerWebFormTests
    {
        // The web-form service is the product's cloud service, not rebuilt: its address points at this machine, where
        // nothing listens, so every call the plug-ins make is refused and the CRM operation is cancelled.
        const string Service = "https://127.0.0.1:1/";
        const string Down = "Portal => \t {0} or https://127.0.0.1:1/ web service(s) may not be operational.";

        static CrmHost.CrmServer Start(string url = Service)
        {
            var host = Host.Start();
            if (url != null) host.Organization.Insert(new Entity("powerpackwebformserviceurl") { ["powerwebforms_serviceurl"] = url });
            return host;
        }

        static string Refused(Action action) => Assert.Throws<FaultException<OrganizationServiceFault>>(action).Detail.Message.TrimEnd();

        [Fact]
        public void AWebFormIsSentToTheWebFormServiceAndNotCreatedWhenTheServiceFails()
        {
            var host = Start();

            var message = Refused(() => host.Service.Create(new Entity("spf_webform") { ["spf_name"] = "Contact us", ["spf_labelposition"] = new OptionSetValue(311060000) }));

            Assert.Equal(string.Format(Down, "spf_webforms"), message);
            Assert.Contains(host.Trace, t => t.StartsWith("Start Create WebForm"));
            Assert.Contains(host.Trace, t => t.StartsWith("CommunicationException : System.ServiceModel.EndpointNotFoundException"));
            Assert.Empty(host.Organization.Rows("spf_webform"));
        }

        [Fact]
        public void UpdatesAndDeletesOfFieldsAndLandingPagesReachTheServiceOnlyWithTheirParent()
        {
            var host = Start();
            var form = host.Organization.Insert(new Entity("spf_webform") { ["spf_labelposition"] = new OptionSetValue(311060001) });
            var field = host.Organization.Insert(new Entity("spf_formfield") { ["spf_name"] = "Email", ["spf_webformid"] = new EntityReference("spf_webform", form) });
            var orphan = host.Organization.Insert(new Entity("spf_landingpagebullet") { ["spf_name"] = "Fast" });

            // A field update without a display order is refused before any call.
            Assert.Equal("Generic Exception", Refused(() => host.Service.Update(new Entity("spf_formfield", field) { ["spf_size"] = 3 })));
            Assert.Contains(host.Trace, t => t.Contains("ERROR 182 : Missing Value for update"));
            // With it, the merged field goes to the service; the update is cancelled, nothing is stamped.
            Refused(() => host.Service.Update(new Entity("spf_formfield", field) { ["spf_displayorder"] = 2 }));
            Assert.Contains(host.Trace, t => t.StartsWith("Start Update WebForm"));
            Assert.False(host.Organization.Find("spf_formfield", field).Contains("spf_syncflag"));
            // A bullet without its landing page is not deleted; a web form delete is sent to the service first.
            Assert.Equal("Generic Exception", Refused(() => host.Service.Delete("spf_landingpagebullet", orphan)));
            Assert.Contains(host.Trace, t => t.StartsWith("crmLandingPageId is null"));
            Assert.Equal(string.Format(Down, "PowerWebForm.svc"), Refused(() => host.Service.Delete("spf_webform", form)));
            // A web form without a label position is sent to the service all the same.
            var bare = host.Organization.Insert(new Entity("spf_webform"));
            Assert.Equal(string.Format(Down, "spf_webforms"), Refused(() => host.Service.Update(new Entity("spf_webform", bare) { ["spf_name"] = "Contact" })));
            Assert.NotNull(host.Organization.Find("spf_webform", form));
        }

        [Fact]
        public void ALandingPageWithWebTrafficCarriesTheActiveVisibilityToken()
        {
            using (var service = new WebFormService())
            {
                var host = Start(service.Url);
                host.Organization.Insert(new Entity("spf_webtrafficvisibilitytoken") { ["spf_token"] = "old", ["statecode"] = new OptionSetValue(1) });
                host.Organization.Insert(new Entity("spf_webtrafficvisibilitytoken") { ["spf_token"] = "current", ["statecode"] = new OptionSetValue(0) });

                host.Service.Create(new Entity("spf_landingpage") { ["spf_subtitle"] = "Spring", ["spf_timerenddate"] = null, ["spf_webtraffic"] = true });

                // A cleared timer is sent as none, and the subtitle is sent without a name.
                Assert.Matches("^/PowerWebForm.svc SaveLandingPage .*<d4p1:ClockTimer i:nil=\"true\".*<d4p1:Subtitle>Spring</d4p1:Subtitle>.*<d4p1:WebTrafficToken>current</d4p1:WebTrafficToken>", Assert.Single(service.Requests));
                Assert.Single(host.Organization.Rows("spf_landingpage"));
            }
        }

        [Fact]
        public void ALandingPageUpdateIsSavedThroughTheServiceWithItsSyncFlag()
        {
            using (var service = new WebFormService())
            {
                var host = Start(service.Url);
                var page = host.Organization.Insert(new Entity("spf_landingpage") { ["spf_name"] = "Spring" });

                host.Service.Update(new Entity("spf_landingpage", page) { ["spf_title"] = "Join us", ["spf_timerenddate"] = null });

                Assert.Matches("^/PowerWebForm.svc SaveLandingPage .*<d4p1:ClockTimer i:nil=\"true\".*<d4p1:Name>Spring</d4p1:Name>.*<d4p1:Title>Join us</d4p1:Title>", Assert.Single(service.Requests));
                var saved = host.Organization.Find("spf_landingpage", page);
                Assert.Equal("Join us", saved["spf_title"]);
                Assert.StartsWith("sync ", (string)saved["spf_syncflag"]);
            }
        }

        [Fact]
        public void WithoutTheServiceAddressNothingIsSaved()
        {
            var host = Start(url: null);
            Assert.Equal("Generic Exception", Refused(() => host.Service.Create(new Entity("spf_formfield") { ["spf_name"] = "Email" })));

            host = Start(url: " ");
            Assert.Equal("Generic Exception", Refused(() => host.Service.Create(new Entity("spf_formfield") { ["spf_name"] = "Email" })));
            Assert.Contains(host.Trace, t => t.Contains("Could not locate PowerWebForm service url."));
            Assert.Empty(host.Organization.Rows("spf_formfield"));
        }

        [Fact]
        public void RemovingASolutionRemovesTheOrganizationFromTheServiceFirst()
        {
            using (var service = new WebFormService { Success = false, Message = "Unknown organization" })
            {
                var host = Start(service.Url);
                var solution = host.Organization.Insert(new Entity("solution") { ["uniquename"] = "PowerWebForm" });

                Assert.Equal("There was a problem deleting your org. Please contact TelriNia support regarding this error.",
                    Refused(() => host.Service.Delete("solution", solution)));
                Assert.Contains(host.Trace, t => t.StartsWith("Call stack:  Microsoft.Xrm.Sdk.InvalidPluginExecutionException: Unknown organization"));
                Assert.NotNull(host.Organization.Find("solution", solution));
                service.Success = true;
                host.Service.Delete("solution", solution);
                Assert.Empty(host.Organization.Rows("solution"));
                Assert.All(service.Requests, r => Assert.StartsWith("/web-form-service/powerwebformservice.svc/basic DeleteOrg ", r));
            }
        }
    }
}
