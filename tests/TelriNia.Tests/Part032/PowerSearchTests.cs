using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part032
{
    public class PowerSearchTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("po_configuration", "po_name", "po_value", extension, input));

        static IEnumerable<object> Members(object list, string member) =>
            ((object[])list).Cast<Dictionary<string, object>>().Select(d => d[member]);

        static string Value(CrmServer host, string name) =>
            (string)host.Organization.Rows("po_configuration").Single(e => (string)e["po_name"] == name)["po_value"];

        [Theory]
        [InlineData("SearchExtension", "{\"Text\":\"Con\",\"SearchEntity\":{\"EntityName\":\"account\",\"MappingName\":\"name\",\"SearchAttributes\":[]},\"PageNumber\":1,\"PagingCount\":10}", "Results")]
        [InlineData("ReadingPaneExtension", "{\"EntityId\":\"00000000-0000-0000-0000-000000000001\",\"ConfigEntity\":{\"EntityName\":\"account\",\"SubjectAttribute\":\"name\"}}", "Record")]
        [InlineData("ConfigExtension", "trial|", "SearchEntityMetadataList")]
        public void TheSearchThePaneAndTheTrialEndAtTheLicence(string extension, string input, string answer)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            var reply = Run(host, extension, input);

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.True(reply[answer] == null || ((object[])reply[answer]).Length == 0);
        }

        [Fact]
        public void CreatingTheConfigurationEntitiesMakesEachRowOnce()
        {
            var host = Host.Start();

            Run(host, "ConfigExtension", "create-configuration-entities");
            var reply = Run(host, "ConfigExtension", "create-configuration-entities");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new[] { "Create", "Empty", "Enable" }, host.Organization.Rows("po_configuration").Select(e => (string)e["po_name"]).OrderBy(n => n));
            Assert.Equal("Yes", Value(host, "Enable"));
        }

        [Fact]
        public void TheDefaultPaneRowReadsBackWithNoPaneEntity()
        {
            var host = Host.Start();

            Run(host, "ConfigExtension", "create-configuration-entities");
            var reply = Run(host, "ConfigExtension", "registration|");

            Assert.Equal(true, reply["Success"]);
            Assert.Empty((object[])reply["ReadingPaneEntityList"]);
        }

        [Fact]
        public void ASavedConfigurationLoadsBackAtRegistration()
        {
            var host = Host.Start();

            var saved = Run(host, "ConfigExtension", "load-attribute-metadata|{\"Search\":[{\"EntityName\":\"account\",\"MappingName\":\"name\",\"MappingNameType\":14,"
                + "\"MappingDetail\":\"emailaddress1\",\"MappingDetailType\":14,\"WithStateCode\":true,\"SearchAttributes\":[{\"Name\":\"name\",\"Type\":14}]}],"
                + "\"Pane\":[{\"EntityName\":\"task\",\"SubjectAttribute\":\"subject\",\"IncludeNotes\":true,\"Attributes\":[{\"Name\":\"prioritycode\",\"Label\":\"Priority & Rank\"}]}]}");
            var reply = Run(host, "ConfigExtension", "registration|");

            Assert.Equal(new object[] { true, true }, new[] { saved["Success"], reply["Success"] });
            var search = (Dictionary<string, object>)((object[])reply["SearchEntityMetadataList"]).Single();
            var entity = (Dictionary<string, object>)search["SearchEntity"];
            var metadata = (Dictionary<string, object>)search["EntityMetadata"];
            Assert.Equal(new object[] { "account", "name", "emailaddress1", true, "Account", "/_imgs/ico_16_1.gif" },
                new[] { entity["EntityName"], entity["MappingName"], entity["MappingDetail"], entity["WithStateCode"], metadata["DisplayName"], metadata["IconUrl"] });
            Assert.Equal(new object[] { "name" }, Members(entity["SearchAttributes"], "Name"));
            var pane = (Dictionary<string, object>)((object[])reply["ReadingPaneEntityList"]).Single();
            Assert.Equal(new object[] { "task", "subject", true }, new[] { pane["EntityName"], pane["SubjectAttribute"], pane["IncludeNotes"] });
            Assert.Equal(new object[] { "prioritycode", "Priority & Rank" }, Members(pane["Attributes"], "Name").Concat(Members(pane["Attributes"], "Label")));
            Assert.Equal(new object[] { "task" }, Members(reply["Entities"], "LogicalName"));

            // Asked for other entities only, the saved search entity is left out.
            var other = Run(host, "ConfigExtension", "registration|getOneEntity|contact,lead");
            Assert.Equal(true, other["Success"]);
            Assert.Empty((object[])other["SearchEntityMetadataList"]);
        }

        [Fact]
        public void TheActivityListAndAnEntitysAttributesAreLoaded()
        {
            var host = Host.Start();

            var activities = Run(host, "ConfigExtension", "config-readingpane");
            var attributes = Run(host, "ConfigExtension", "load-entity-metadata|account");
            var none = Run(host, "ConfigExtension", "load-entity-metadata|");

            Assert.Equal(new object[] { "Task" }, Members(activities["Entities"], "DisplayName"));
            Assert.Equal(new object[] { "name", "emailaddress1" }, Members(attributes["Attributes"], "LogicalName"));
            Assert.Contains("Missing entity name", (string)none["ErrorMessage"]);
        }

        [Fact]
        public void TheToolbarSettingIsSavedAndLoaded()
        {
            var host = Host.Start();

            Run(host, "ConfigExtension", "save-search-or-pane|Pane");
            var loaded = Run(host, "ConfigExtension", "load-configuration");
            var wrong = Run(host, "ConfigExtension", "save-search-or-pane|Grid");

            Assert.Equal(new object[] { true, false }, new[] { loaded["Success"], loaded["ShowToolbar"] });
            Assert.Equal("No", Value(host, "Enable"));
            Assert.Equal("Invalid Param Name Grid", wrong["ErrorMessage"]);
        }

        [Fact]
        public void TheCleanupFindsNothingItsOptionsName()
        {
            var host = Host.Start();

            var reply = Run(host, "CleanupExtension", "");

            Assert.Equal(new object[] { true, false }, new[] { reply["Success"], reply["AnyExist"] });
        }
    }
}
