using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins;
using Xunit;

namespace TelriNia.Tests.Part060
{
    public class PreUpdateWebTrafficTests
    {
        [Fact]
        public void AVisitsUpdateEndsAtTheHiddenStringsBeforeAnythingIsWritten()
        {
            var host = Host.Start();
            host.Organization.Rows("sdkmessageprocessingstep").Single(s => ((string)s["name"]).StartsWith(typeof(PreUpdateWebTraffic).FullName))["statecode"] = new OptionSetValue(0);
            var earlier = host.Organization.Insert(new Entity("po_webtraffic") { ["po_webuserid"] = "w1", ["po_name"] = "/home" });
            var visit = host.Organization.Insert(new Entity("po_webtraffic") { ["po_webuserid"] = "w1", ["po_name"] = "/pricing" });
            var attributes = host.Organization.Find("po_webtraffic", earlier).Attributes.Count;

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Update(new Entity("po_webtraffic", visit) { ["po_webuserid"] = "w1", ["po_name"] = "/contact" }));

            Assert.Contains("System.TypeInitializationException: The type initializer for 'PluginSupport.StringTable' threw an exception.", fault.Message);
            Assert.Equal("/pricing", host.Organization.Find("po_webtraffic", visit).GetAttributeValue<string>("po_name"));
            Assert.Equal(attributes, host.Organization.Find("po_webtraffic", earlier).Attributes.Count);
        }
    }
}
