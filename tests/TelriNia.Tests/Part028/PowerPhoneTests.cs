using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part028
{
    public class PowerPhoneTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("popowerphone_setting", "POPowerPhone_name", "POPowerPhone_value", extension, input));

        static IEnumerable<object> Members(object list, string member) =>
            ((object[])list).Cast<Dictionary<string, object>>().Select(d => d[member]);

        static Dictionary<string, object> Settings(Dictionary<string, object> reply) => (Dictionary<string, object>)reply["Settings"];

        static Dictionary<string, string> Setup(CrmServer host) =>
            host.Organization.Rows("po_setup").ToDictionary(e => e.GetAttributeValue<string>("po_key"), e => e.GetAttributeValue<string>("po_value"));

        const string ContactSetup = "[{\"EntityName\":\"contact\",\"EntityDisplay\":\"Contact\",\"MapName\":{\"LogicalName\":\"fullname\"},"
            + "\"Fields\":[{\"LogicalName\":\"telephone1\"}],\"Attributes\":[],\"SearchRules\":\"<attribute>'statecode' operator:'Eq' field:'0' type:'int';;\"}";

        [Fact]
        public void TheAgentHandshakeEndsAtTheLicenceBeforeTheKeyIsRead()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("popowerphone_setting") { ["POPowerPhone_name"] = "License_Key", ["POPowerPhone_value"] = "KEY-1" });

            var reply = Run(host, "AgentCommunicator", "");

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.False(reply.ContainsKey("License"));
        }

        [Fact]
        public void TheSearchEndsAtTheLicenceBeforeTheSetupIsRead()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee", ["telephone1"] = "(555) 010-0100" });

            var reply = Run(host, "SearchExtension", "search=5550100100");

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Null(reply["Records"]);
            Assert.Empty(Setup(host));
        }

        [Theory]
        [InlineData("search=", "There must be a search string")]
        [InlineData("find=5550100", "should start with")]
        public void ASearchWithoutANumberIsRefused(string input, string message)
        {
            var reply = Run(Host.Start(), "SearchExtension", input);

            Assert.Equal(false, reply["Success"]);
            Assert.Contains(message, (string)reply["ErrorMessage"]);
        }

        [Fact]
        public void TheSetupCreatesItsDefaultsOnceAndReadsThemBack()
        {
            var host = Host.Start();

            var first = Run(host, "ConfigExtension", "<Setup");
            var second = Run(host, "ConfigExtension", "<Setup");

            Assert.Equal(new object[] { true, true }, new[] { first["Success"], second["Success"] });
            Assert.Equal(new object[] { "RecordPage.cshtml", "", true }, new[] { Settings(second)["RecordPage"], Settings(second)["StripPrefix"], Settings(second)["UseWildcard"] });
            Assert.Equal(new object[] { "account", "contact", "lead", "po_setup", "incident" }, Members(second["Setup"], "EntityName"));
            Assert.Equal(7, Setup(host).Count);
        }

        [Fact]
        public void TheFullSetupNamesTheInstalledSolutionsAndTheEntities()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("solution") { ["uniquename"] = "PowerPhonePackage" });
            host.Organization.Insert(new Entity("solution") { ["uniquename"] = "PowerPhone2015Extension" });

            var reply = Run(host, "ConfigExtension", "<FullSetup");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "PowerPhonePackage", "PowerPhonePackage" }, new[] { Settings(reply)["GlobalInstalled"], Settings(reply)["FindInstalled"] });
            Assert.Contains("contact", Members(reply["Entities"], "LogicalName"));
            Assert.Equal(5, ((object[])reply["Setup"]).Length);
        }

        [Fact]
        public void TheEntityListShowsEachEntityWithItsIcon()
        {
            var reply = Run(Host.Start(), "ConfigExtension", "<Solution");

            var entities = ((object[])reply["Entities"]).Cast<Dictionary<string, object>>().ToDictionary(e => (string)e["LogicalName"]);
            Assert.Equal(new object[] { "Contact", "../../_imgs/svg_2.svg", "../../_imgs/customobject_16.gif" },
                new[] { entities["contact"]["DisplayName"], entities["contact"]["IconUrl"], entities["ptch_acqfindsetting"]["IconUrl"] });
            Assert.Null(reply["Settings"]);
        }

        [Fact]
        public void AnEntitysAttributesAreListedWithTheirTypes()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "<Settings: contact");
            var none = Run(host, "ConfigExtension", "<Settings: po_nosuchentity");

            Assert.Equal(new object[] { "fullname", "emailaddress1", "parentcustomerid" }, Members(reply["Attributes"], "LogicalName"));
            Assert.Equal(new object[] { "String", "String", "Lookup" }, Members(reply["Attributes"], "TypeName"));
            Assert.Equal("Entity: po_nosuchentity was not found.", none["ErrorMessage"]);
        }

        [Fact]
        public void ASavedEntitySetupReplacesTheOlderOneAndLoadsBack()
        {
            var host = Host.Start();
            Run(host, "ConfigExtension", "<Setup");

            var saved = Run(host, "ConfigExtension", "<EntitySave" + ContactSetup + "]");
            var reply = Run(host, "ConfigExtension", "<Setup");

            Assert.Equal(new object[] { true, true }, new[] { saved["Success"], reply["Success"] });
            var contact = (Dictionary<string, object>)((object[])reply["Setup"]).Single();
            Assert.Equal(new object[] { "contact", "fullname" }, new[] { contact["EntityName"], ((Dictionary<string, object>)contact["MapName"])["LogicalName"] });
            Assert.Single(host.Organization.Rows("po_setup"), e => (string)e["po_key"] == "Queries");
        }

        [Fact]
        public void SavedSettingsReplaceTheOldOnesAndLeaveTheEntitySetup()
        {
            var host = Host.Start();
            Run(host, "ConfigExtension", "<Setup");

            var saved = Run(host, "ConfigExtension", "<EntityFromOrg{\"RecordPage\":\"Pop.cshtml\",\"SearchPage\":\"Find.cshtml\",\"StripPrefix\":\"+1,9\","
                + "\"OpenNewPhone\":false,\"UseWildcard\":false,\"LogIncomingPhoneCall\":true,\"OpenIncomingPhoneCallLog\":false,\"SearchResultParameters\":\"x\"}");
            var reply = Run(host, "ConfigExtension", "<Setup");

            Assert.Equal(true, saved["Success"]);
            Assert.Equal(new object[] { "Pop.cshtml", "+1,9", false, true }, new[] { Settings(reply)["RecordPage"], Settings(reply)["StripPrefix"], Settings(reply)["UseWildcard"], Settings(reply)["LogIncomingPhoneCall"] });
            Assert.Equal(9, Setup(host).Count);
            Assert.Equal(5, ((object[])reply["Setup"]).Length);
        }

        [Fact]
        public void ValidationRunsEachConfiguredEntityQuery()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee", ["telephone1"] = "555-0100" });
            Run(host, "ConfigExtension", "<EntitySave" + ContactSetup + ",{\"EntityName\":\"lead\",\"EntityDisplay\":\"Lead\"}]");

            var reply = Run(host, "ConfigExtension", "<ValidateEntity");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "Contact", "Lead" }, Members(reply["ValidateEntity"], "LogicalName"));
            // The lead names no phone fields or pane attributes; its query runs all the same.
            Assert.Equal(new object[] { true, true }, Members(reply["ValidateEntity"], "Validate"));
        }

        [Theory]
        [InlineData("<Publish", "Invalid argument")]
        [InlineData("<Settings: ", "Empty <Setting> tag")]
        [InlineData("<EntityFromOrg", "Empty <EntityFromOrg> tag")]
        public void ConfigurationInputThatNoOperationTakesIsRefused(string input, string message)
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", input);

            Assert.Equal(false, reply["Success"]);
            Assert.Contains(message, (string)reply["ErrorMessage"]);
            Assert.Empty(Setup(host));
        }
    }
}
