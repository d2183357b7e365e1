using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Helpers;
using Xunit;

namespace TelriNia.Tests.Part019
{
    // Every ACH plug-in of 019 but CreateLogsACH runs the licence check first and catches its refusal, so the record
    // is saved unprocessed; the plug-ins' own logs show the refusal.
    public class AchAccountTests
    {
        static CrmServer Start(params (string name, string value)[] parameters)
        {
            var host = Host.Start();
            foreach (var p in parameters)
                host.Organization.Insert(new Entity("renvinor_systemparameter") { ["renvinor_name"] = p.name, ["renvinor_value"] = p.value });
            return host;
        }

        static bool Refused(string text) => text.Contains("The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception.");

        // Nothing behind the licence ran: the key rows that checkEncryptionKeys makes are missing.
        static void NoKeyRows(CrmServer host) =>
            Assert.DoesNotContain(host.Organization.Rows("renvinor_systemparameter"), r => ((string)r["renvinor_name"]).StartsWith("renvinor_token"));

        [Fact]
        public void CreatingAnAchAccountEndsAtTheLicence()
        {
            var host = Start();
            var account = new Entity("pcharge_achaccount") { ["pcharge_accountnumber"] = "123456789", ["pcharge_gateway"] = new OptionSetValue(936710000) };

            var response = host.Service.Execute(new CreateRequest { Target = account });

            Assert.Contains(((Dictionary<string, string>)response.Results["Result"]).Keys, Refused);
            Assert.Equal("123456789", host.Organization.Find("pcharge_achaccount", (System.Guid)response.Results["id"])["pcharge_accountnumber"]);
            NoKeyRows(host);
        }

        [Fact]
        public void UpdatingAnAchAccountEndsAtTheLicence()
        {
            var host = Start();
            var id = host.Service.Create(new Entity("oc_achaccount") { ["renvinor_name"] = "Ann Lee", ["renvinor_accountnumber"] = "123456789" });

            var response = host.Service.Execute(new UpdateRequest { Target = new Entity("oc_achaccount", id) { ["renvinor_accountnumber"] = "987654321" } });

            Assert.Contains(((Dictionary<string, string>)response.Results["PluginLogs"]).Keys, k => k.Contains("RSA modulus is even"));
            Assert.Equal("987654321", host.Organization.Find("oc_achaccount", id)["renvinor_accountnumber"]);
            NoKeyRows(host);
        }

        [Theory]
        [InlineData("verbose", "T-1", 2)] // the refusal and "Getting logs from the Plugin"
        [InlineData("error", "T-1", 0)]
        [InlineData("verbose", null, 2)] // a transaction without a description is logged without a name
        [InlineData(null, "T-1", 0)] // a level row without a value sets no level
        public void ATransactionEndsAtTheLicenceAndItsLogIsKeptAtTheVerboseLevel(string level, string description, int logs)
        {
            var host = Start(("pa_plugintracinglevel", level));
            var transaction = new Entity("pa_ach_transaction") { ["paam_transactionamount"] = 10m, ["pa_transactiontype"] = new OptionSetValue(1) };
            if (description != null) transaction["pa_description"] = description;

            var id = host.Service.Create(transaction);

            var rows = host.Organization.Rows("paam_integrationlog");
            Assert.Equal(logs, rows.Count());
            Assert.All(rows, r => Assert.Equal(description, r["paam_name"]));
            Assert.Equal(logs > 0, rows.Any(r => ((string)r["paam_loginformation"]).StartsWith("Fatal error during the plugin execution: ") && Refused((string)r["paam_loginformation"])));
            Assert.DoesNotContain(host.Trace, t => t.StartsWith("Unable to get the Plugin Logs"));
            var saved = host.Organization.Find("pa_ach_transaction", id);
            Assert.False(saved.Contains("renvinor_status"));
            // The refusal is saved on the transaction as an Error, not left Open as if pending.
            Assert.Equal(936710002, saved.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.True(Refused(saved.GetAttributeValue<string>("paam_exceptionmessagefromgateway")));
            NoKeyRows(host);
        }

        [Fact]
        public void DeletingAnAchAccountEndsAtTheLicenceAndLogsIt()
        {
            var host = Start(("log-configuration", "all"));
            var id = host.Organization.Insert(new Entity("new_achaccount") { ["new_name"] = "Ann Lee", ["new_encryptedtoken"] = "token" });

            host.Service.Delete("new_achaccount", id);

            Assert.Contains(host.Trace, t => t.StartsWith("Error on Plugin: ") && Refused(t));
            Assert.Equal(new[] { "Creating Logs:" }, host.Organization.Rows("new_logs").Select(r => (string)r["new_name"]));
            Assert.Empty(host.Organization.Rows("new_achaccount"));
            NoKeyRows(host);
        }

        [Fact]
        public void ANewAchAccountWritesNoLogsWithoutAnApiResponse()
        {
            var host = Start();
            host.Organization.Insert(new Entity("new_configuration") { ["new_name"] = "log-configuration", ["new_parameters"] = "all" });

            host.Service.Create(new Entity("new_achaccount") { ["new_name"] = "Ann Lee" });

            Assert.Contains(host.Trace, t => t.StartsWith("Exception caught while logging ACHEntity: The given key") && t.Contains("not present"));
            Assert.Empty(host.Organization.Rows("new_logs"));
        }

        // The Common library reads the gateway from its stored setting, or the first time from the gateway record.
        [Theory]
        [InlineData("cr5c7_payment_gateway", "braintree")]
        [InlineData("cr5c7_payment_gateway_braintreegateway", "on")]
        public void TheBrainTreeGatewayIsASupportedSetting(string name, string value)
        {
            var host = Start();
            host.Organization.Insert(new Entity("cr5c7_configuration") { ["cr5c7_name"] = name, ["cr5c7_value"] = value });

            Assert.Equal(SupportedGatewaysEnum.BrainTree, Util.Instance.RetrieveDefaultGatewayValue(host.Service));
        }
    }
}
