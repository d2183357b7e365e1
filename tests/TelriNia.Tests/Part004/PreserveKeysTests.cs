using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part004
{
    public class PreserveKeysTests
    {
        [Fact]
        public void DeletingAGatewaySettingKeepsItsKeyInANewSetting()
        {
            var host = Host.Start();
            var id = host.Service.Create(new Entity("po_charge_setting") { ["po_mode"] = "USAePay", ["po_authorize_apikey"] = "hash-1" });

            host.Service.Delete("po_charge_setting", id);

            var kept = host.Organization.Rows("po_charge_setting").Single();
            Assert.NotEqual(id, kept.Id);
            Assert.Equal("USAePay", kept["po_mode"]);
            Assert.Equal("hash-1", kept["po_authorize_apikey"]);
            Assert.Equal("USAePayHash retrieved from Charge Setting is ", host.Organization.Rows("po_log").Single()["po_mode"]);
        }

        [Fact]
        public void OtherModesAreDeletedWithNothingKept()
        {
            var host = Host.Start();
            var id = host.Service.Create(new Entity("po_charge_setting") { ["po_mode"] = "authorize.net", ["po_authorize_apikey"] = "k" });

            host.Service.Delete("po_charge_setting", id);

            Assert.Empty(host.Organization.Rows("po_charge_setting"));
            Assert.Empty(host.Organization.Rows("po_log"));
        }

        [Fact]
        public void AGatewaySettingWithoutAKeyCannotBeDeleted()
        {
            var host = Host.Start();
            var id = host.Service.Create(new Entity("po_charge_setting") { ["po_mode"] = "NetBilling" });

            Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete("po_charge_setting", id));
            Assert.Equal(id, host.Organization.Rows("po_charge_setting").Single().Id);
        }
    }
}
