using System.Linq;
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

        // Another mode, or a setting without a mode or a key, has nothing to keep.
        [Theory]
        [InlineData("authorize.net", "k")]
        [InlineData("NetBilling", null)]
        [InlineData(null, null)]
        public void OtherModesAreDeletedWithNothingKept(string mode, string key)
        {
            var host = Host.Start();
            var setting = new Entity("po_charge_setting");
            if (mode != null) setting["po_mode"] = mode;
            if (key != null) setting["po_authorize_apikey"] = key;
            var id = host.Service.Create(setting);

            host.Service.Delete("po_charge_setting", id);

            Assert.Empty(host.Organization.Rows("po_charge_setting"));
            Assert.Empty(host.Organization.Rows("po_log"));
        }
    }
}
