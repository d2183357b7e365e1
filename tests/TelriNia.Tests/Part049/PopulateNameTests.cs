using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part049
{
    public class PopulateNameTests
    {
        const int SearchApplication = 311060005;

        static (CrmHost.CrmServer, EntityReference) Setup(int dataAccessSetting)
        {
            var host = Host.Start();
            host.Service.Create(new Entity("powerapp_setup") { ["powerapp_name"] = "Site Search", ["powerapp_webformname"] = "SiteSearch" });
            var setup = host.Service.Create(new Entity("powerapp_setup")
                { ["powerapp_name"] = "Search Setup", ["powerapp_dataaccesssetting"] = new OptionSetValue(dataAccessSetting) });
            return (host, new EntityReference("powerapp_setup", setup));
        }

        static Entity WebForm(CrmHost.CrmServer host, EntityReference setup, string webFormName)
        {
            var id = host.Service.Create(new Entity("powerapp_webform")
                { ["powerapp_setup"] = setup, ["powerapp_name"] = "Typed", ["powerapp_webformname"] = webFormName });
            return host.Organization.Find("powerapp_webform", id);
        }

        [Fact]
        public void ASearchApplicationFormTakesTheSetupNameAndTheSiteSearchWebFormName()
        {
            var (host, setup) = Setup(SearchApplication);

            var form = WebForm(host, setup, "setup_Results");

            Assert.Equal("Search Setup", form["powerapp_name"]);
            Assert.Equal("SiteSearchResults", form["powerapp_webformname"]);
            // A form without a web form name takes the setup name all the same.
            Assert.Equal("Search Setup", WebForm(host, setup, null)["powerapp_name"]);
        }

        [Fact]
        public void OtherSetupsOnlyGiveTheirName()
        {
            var (host, setup) = Setup(311060000);

            var form = WebForm(host, setup, "setup_Results");

            Assert.Equal("Search Setup", form["powerapp_name"]);
            Assert.Equal("setup_Results", form["powerapp_webformname"]);
        }

        [Fact]
        public void AFormOfADeletedSetupIsNotCreated()
        {
            var (host, setup) = Setup(SearchApplication);
            host.Service.Delete("powerapp_setup", setup.Id);

            Assert.Throws<FaultException<OrganizationServiceFault>>(() => WebForm(host, setup, "setup_Results"));
            Assert.Empty(host.Organization.Rows("powerapp_webform"));
        }
    }
}
