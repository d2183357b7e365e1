using System;
using System.Linq;
using System.ServiceModel;
using AuthorizeNet;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using Xunit;

namespace TelriNia.Tests.Part018
{
    public class AchTests
    {
        // Each test has its own merchant login, so the gateway stand-in's profiles don't meet.
        readonly string login = Guid.NewGuid().ToString("N");

        CrmServer Start(params (string key, string value)[] more)
        {
            var host = Host.Start();
            foreach (var p in new[] { ("AuthorizeNet_ApiLogin", login), ("AuthorizeNet_TransactionKey", "key"), ("AuthorizeNet_ServiceMode", "test") }.Concat(more))
                host.Service.Create(new Entity("po_parameter") { ["po_key"] = p.Item1, ["po_value"] = p.Item2 });
            return host;
        }

        static Entity Form(int gateway = 936710000) => new Entity("ach_ach")
        {
            ["po_aba_nameonaccount"] = "Ann Lee", ["po_aba_routingnumber"] = "021000021", ["po_aba_accountnumber"] = "123456789",
            ["po_aba_achtype"] = new OptionSetValue(936710001), ["po_aba_gateway"] = new OptionSetValue(gateway),
            ["po_aba_firstname"] = "Ann", ["po_aba_lastname"] = "Lee", ["po_aba_email"] = "ann@example.com"
        };

        // The stored token decrypted with the keys the plug-in created: customer profile id, payment profile id.
        static string[] Token(CrmServer host, Entity record)
        {
            string Parameter(string key) => (string)host.Organization.Rows("po_parameter").Single(r => (string)r["po_key"] == key)["po_value"];
            return new GlobalFunctions("", "").DecryptString((string)record["po_aba_token"], Parameter("EncryptionRGB"), Parameter("EncryptionKey")).Split('|');
        }

        Customer AtGateway(string profileId) => new CustomerGateway(login, "key", ServiceMode.Test).GetCustomer(profileId);

        [Fact]
        public void CreatingAnAchFormStoresItsBankAccountAtTheGatewayAndKeepsOnlyAToken()
        {
            var host = Start();
            var record = host.Organization.Find("ach_ach", host.Service.Create(Form()));

            Assert.Equal("*********0021", record["po_aba_routingnumber"]);
            Assert.Equal("*********6789", record["po_aba_accountnumber"]);
            Assert.Contains("AuthorizeNet Token SUCCESSFULLY Created _Message: Response Code: I00001", (string)record["po_aba_status"]);
            var ids = Token(host, record);
            var customer = AtGateway(ids[0]);
            Assert.Equal(new[] { ids[1] }, customer.PaymentProfiles.Select(p => p.ProfileID));
            Assert.Equal("Ann Lee", customer.ID);
            Assert.Equal("6789", customer.Description);
        }

        [Fact]
        public void UpdatingTheBankDetailsUpdatesTheSameGatewayProfile()
        {
            var host = Start();
            var id = host.Service.Create(Form());
            var ids = Token(host, host.Organization.Find("ach_ach", id));

            host.Service.Update(new Entity("ach_ach", id) { ["po_aba_routingnumber"] = "011000015", ["po_aba_accountnumber"] = "987654321", ["po_aba_email"] = "new@example.com" });

            var record = host.Organization.Find("ach_ach", id);
            Assert.Equal("*********4321", record["po_aba_accountnumber"]);
            Assert.Equal(ids, Token(host, record));
            Assert.Equal("new@example.com", AtGateway(ids[0]).Email);
            Assert.Equal("4321", AtGateway(ids[0]).Description);
        }

        [Fact]
        public void AnUpdateOfOtherFieldsSendsNoMaskedNumbersToTheGateway()
        {
            var host = Start();
            var id = host.Service.Create(Form());
            var ids = Token(host, host.Organization.Find("ach_ach", id));

            host.Service.Update(new Entity("ach_ach", id) { ["po_aba_email"] = "new@example.com" });

            Assert.Equal("X6789", host.Organization.Find("ach_ach", id)["po_aba_accountnumber"]);
            Assert.Equal("ann@example.com", AtGateway(ids[0]).Email);
        }

        [Fact]
        public void FormsThatCannotBeEncryptedAreSavedWithoutToken()
        {
            var host = Start();
            var shortAccount = Form();
            shortAccount["po_aba_accountnumber"] = "1234";
            var noLastName = Form();
            noLastName.Attributes.Remove("po_aba_lastname");

            var saved = host.Organization.Find("ach_ach", host.Service.Create(shortAccount));
            Assert.Equal("AccountNumber cannot be less than 5 characters", saved["po_aba_status"]);
            Assert.Equal("X0021", saved["po_aba_routingnumber"]);
            Assert.Equal("X1234", saved["po_aba_accountnumber"]);
            Assert.False(saved.Contains("po_aba_token"));

            saved = host.Organization.Find("ach_ach", host.Service.Create(noLastName));
            Assert.Equal("X6789", saved["po_aba_accountnumber"]);
            Assert.EndsWith("Inbound Form Entity contained Un-Encrypted Bank Data - removing and setting encrypt transaction type to TRX Fail", (string)saved["po_aba_status"]);
            Assert.False(saved.Contains("po_aba_token"));
        }

        [Fact]
        public void AShortRoutingNumberOnAFormMissingAFieldLeavesNeitherNumberInClear()
        {
            var host = Start();
            var form = Form();
            form["po_aba_routingnumber"] = "021";
            form.Attributes.Remove("po_aba_lastname");

            var saved = host.Organization.Find("ach_ach", host.Service.Create(form));
            Assert.Equal("X6789", saved["po_aba_accountnumber"]);
            Assert.StartsWith("X", (string)saved["po_aba_routingnumber"]);
        }

        [Fact]
        public void TheDefaultGatewayIsResolvedFromTheDefaultProccessParameter()
        {
            var host = Start(("DefaultProccess", "AuthorizeNet"));
            var record = host.Organization.Find("ach_ach", host.Service.Create(Form(936710001)));

            Assert.Equal(936710000, record.GetAttributeValue<OptionSetValue>("po_aba_gateway").Value);
            Assert.Equal("6789", AtGateway(Token(host, record)[0]).Description);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a DefaultProccess row without a value counts as none
        public void WithoutDefaultProccessTheDefaultGatewayIsTheOneWhoseLoginIsStored(bool blankRow)
        {
            var host = blankRow ? Start(("DefaultProccess", null)) : Start();
            var record = host.Organization.Find("ach_ach", host.Service.Create(Form(936710001)));

            Assert.Equal("authorizenet", host.Organization.Rows("po_parameter").Last(r => (string)r["po_key"] == "DefaultProccess")["po_value"]);
            Assert.Equal("6789", AtGateway(Token(host, record)[0]).Description);
        }

        [Fact]
        public void AGatewayErrorIsWrittenOnTheForm()
        {
            var host = Start();
            var first = host.Service.Create(Form());
            var record = host.Organization.Find("ach_ach", host.Service.Create(Form()));

            Assert.EndsWith("ERROR -- MessageCode: E00039; Message: A duplicate record with ID Ann Lee already exists.", (string)record["po_aba_status"]);
            Assert.Equal("*********6789", record["po_aba_accountnumber"]);
            Assert.False(record.Contains("po_aba_token"));

            // An update whose token names no payment profile of its customer is an error, not a success.
            string Key(string key) => (string)host.Organization.Rows("po_parameter").Single(r => (string)r["po_key"] == key)["po_value"];
            var token = new GlobalFunctions("", "").EncryptString(Token(host, host.Organization.Find("ach_ach", first))[0] + "|0|", Key("EncryptionRGB"), Key("EncryptionKey"));
            host.Service.Update(new Entity("ach_ach", first) { ["po_aba_routingnumber"] = "011000015", ["po_aba_accountnumber"] = "987654321", ["po_aba_token"] = token });
            record = host.Organization.Find("ach_ach", first);
            Assert.EndsWith(" | Error with payment update - MessageCode:  - ", (string)record["po_aba_status"]);
            Assert.Equal("*********4321", record["po_aba_accountnumber"]);
        }

        [Fact]
        public void ProcessAchEndsAtTheHiddenEntityNameBeforeTheLicenceCheck()
        {
            var host = Start();
            var order = new Entity("zusam_order") { ["zusam_name"] = "Order 1", ["zusam_amount"] = 0m, ["zusam_achtype"] = new OptionSetValue(936710000) };

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(order));

            Assert.Contains("Hidden string 19414", fault.Message);
            Assert.Empty(host.Organization.Rows("zusam_order"));
            Assert.Empty(host.Organization.Rows("pp_chargelog"));
            Assert.Equal(3, host.Organization.Rows("po_parameter").Count());
        }
    }
}
