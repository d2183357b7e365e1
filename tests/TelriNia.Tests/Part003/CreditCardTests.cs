using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part003
{
    public class CreditCardTests
    {
        // Debug logging on, so the logs show where each job ends.
        static CrmServer Start()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("po_systemlogconfiguration") { ["po_systemlogkey"] = "debug", ["po_systemlogvalue"] = "1" });
            return host;
        }

        static Entity Card(int gateway, string name = "Ann Lee", int month = 12) => new Entity("po_creditcard")
        {
            ["po_name"] = "Ann's card", ["po_nameoncard"] = name, ["po_cardnumber"] = "4111111111111111", ["po_cardcvv"] = "123",
            ["po_cardexpmonth"] = month, ["po_cardexpyear"] = DateTime.Now.AddYears(2).Year % 100,
            ["po_gateway"] = new OptionSetValue(gateway), ["po_billingstreet"] = "1 Main St", ["po_billingpostalcode"] = "10001"
        };

        static string Logs(CrmServer host, Guid? card = null) => string.Join("\n", host.Organization.Rows("po_logging")
            .Where(l => card == null || l.GetAttributeValue<EntityReference>("po_creditcard")?.Id == card).Select(l => (string)l["po_logvalue"]));

        static string Setting(CrmServer host, string key) => (string)host.Organization.Rows("po_systemlogconfiguration").Single(r => (string)r["po_systemlogkey"] == key)["po_systemlogvalue"];

        [Fact]
        public void CreatingAnAuthorizeNetCardEndsAtAHiddenStringAndSavesItMaskedWithItsLogs()
        {
            var host = Start();
            var id = host.Service.Create(Card(936710001));
            // The next card gives its year in four digits, as the year check asks.
            var next = Card(936710001);
            next["po_cardexpyear"] = DateTime.Now.AddYears(2).Year;
            Assert.Contains("Hidden string 18235", Logs(host, host.Service.Create(next)));

            var card = host.Organization.Find("po_creditcard", id);
            Assert.Equal("XXXXXXXXXXXX1111", card["po_cardnumber"]);
            Assert.Equal("", card["po_cardcvv"]);
            Assert.False((bool)card["po_tokenisvalid"]);
            Assert.Contains("ENCRYPTION ERROR FOR CARD TOKENIZATION", (string)card["po_reviewlog"]);
            Assert.Contains("Hidden string 18235", Logs(host, id));
            // The key material is made once and read back by the next card.
            Assert.Equal(16, Setting(host, "rgb").Length);
            Assert.Equal(32, Setting(host, "key").Length);
        }

        [Fact]
        public void TheDebugSettingIsMadeOnceAndLeftOff()
        {
            var host = Host.Start();
            host.Service.Create(Card(936710001));
            host.Service.Create(Card(936710001));

            Assert.Equal("0", Setting(host, "debug"));
        }

        [Fact]
        public void ADefaultGatewayCardTakesTheGatewayOfTheParametersAndStoresIt()
        {
            var host = Start();
            host.Organization.Insert(new Entity("po_parameter") { ["po_key"] = "_notional_HELCIM", ["value"] = "helcim live" });
            var id = host.Service.Create(Card(100000000));
            var next = host.Service.Create(Card(100000000));

            Assert.Equal(936710011, host.Organization.Find("po_creditcard", id).GetAttributeValue<OptionSetValue>("po_gateway").Value);
            // The next card takes the stored gateway and stores no other.
            Assert.Equal(936710011, host.Organization.Find("po_creditcard", next).GetAttributeValue<OptionSetValue>("po_gateway").Value);
            Assert.Single(host.Organization.Rows("po_parameter"), p => (string)p["po_key"] == "po_gateway" && (string)p["value"] == "helcim");
            // The Helcim tokenizer goes on only for its SND gateway.
            Assert.Equal("XXXXXXXXXXXX1111", host.Organization.Find("po_creditcard", id)["po_cardnumber"]);
            // A card without a gateway takes the default too.
            var form = Card(100000000);
            form.Attributes.Remove("po_gateway");
            Assert.Equal(936710011, host.Organization.Find("po_creditcard", host.Service.Create(form)).GetAttributeValue<OptionSetValue>("po_gateway").Value);
            var blank = Card(100000000);
            blank["po_gateway"] = null;
            Assert.Equal(936710011, host.Organization.Find("po_creditcard", host.Service.Create(blank)).GetAttributeValue<OptionSetValue>("po_gateway").Value);
        }

        [Fact]
        public void ADefaultGatewayCardWhoseStoredGatewayIsAuthorizeDotNetGoesToAuthorizeNet()
        {
            var host = Start();
            host.Organization.Insert(new Entity("po_parameter") { ["po_key"] = "po_gateway", ["value"] = "AUTHORIZEDOTNET" });
            var id = host.Service.Create(Card(100000000));

            Assert.Equal(936710001, host.Organization.Find("po_creditcard", id).GetAttributeValue<OptionSetValue>("po_gateway").Value);
            Assert.Contains("Hidden string 18235", Logs(host, id));
        }

        [Fact]
        public void ACardNamingItsGatewayKeepsItWhileADefaultIsSet()
        {
            var host = Start();
            host.Organization.Insert(new Entity("po_parameter") { ["po_key"] = "_notional_HELCIM", ["value"] = "helcim live" });
            var id = host.Service.Create(Card(936710000));

            Assert.Equal(936710000, host.Organization.Find("po_creditcard", id).GetAttributeValue<OptionSetValue>("po_gateway").Value);
            Assert.DoesNotContain(host.Organization.Rows("po_parameter"), p => (string)p["po_key"] == "po_gateway");
        }

        [Theory]
        [InlineData(936710001, "", 12, "po_nameoncard not found on Entity")]
        [InlineData(936710001, "Ann Lee", 13, "Expiration Month must be between 1 and 12")]
        [InlineData(100000000, "Ann Lee", 12, "AGREE - so address field must be provided")]
        public void ACardWithMissingOrWrongFieldsIsSavedMaskedAndNotTokenized(int gateway, string name, int month, string log)
        {
            var host = Start();
            var form = Card(gateway, name, month);
            if (name == "") form.Attributes.Remove("po_nameoncard");
            if (gateway == 100000000) form.Attributes.Remove("po_billingstreet");
            var id = host.Service.Create(form);

            var card = host.Organization.Find("po_creditcard", id);
            Assert.Equal("XXXXXXXXXXXX1111", card["po_cardnumber"]);
            Assert.Contains("MODAL SCREEN IS NEW", (string)card["po_reviewlog"]);
            Assert.Contains(log, Logs(host, id));
            Assert.Contains("ENCOUNTERED MISSING FIELDS", Logs(host, id));
        }

        [Fact]
        public void UpdatingACardEndsAtAHiddenString()
        {
            var host = Start();
            var id = host.Service.Create(Card(936710001));
            host.Service.Update(new Entity("po_creditcard", id) { ["po_cardnumber"] = "5500000000000004", ["po_cardcvv"] = "321" });

            var card = host.Organization.Find("po_creditcard", id);
            Assert.Equal("XXXXXXXXXXXX0004", card["po_cardnumber"]);
            Assert.Equal("", card["po_cardcvv"]);
            Assert.Contains("Hidden string 44529", Logs(host, id));
        }

        [Theory]
        [InlineData("Ann's card")]
        [InlineData(null)]
        public void DeletingAnAuthorizeNetCardEndsAtAHiddenStringAndStillDeletesIt(string name)
        {
            var host = Start();
            var form = new Entity("po_creditcard") { ["po_gateway"] = new OptionSetValue(936710001) };
            if (name != null) form["po_name"] = name;
            var id = host.Organization.Insert(form);
            host.Service.Delete("po_creditcard", id);

            Assert.Empty(host.Organization.Rows("po_creditcard"));
            Assert.Contains("Starting to Undo Encryption for Log Reference: " + (name ?? id.ToString()) + ".", Logs(host));
            Assert.Contains("Hidden string 19094", Logs(host));
        }
    }
}
