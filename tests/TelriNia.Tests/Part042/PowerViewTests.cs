using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part042
{
    public class PowerViewTests
    {
        static string Call(CrmServer host, string extension, string input) =>
            host.Extension("poov_config", "poov_key", "poov_value", extension, input);

        static Dictionary<string, object> Run(CrmServer host, string extension, string input) => Json.Parse(Call(host, extension, input));

        static IEnumerable<object> Members(object list, string member) =>
            ((object[])list).Cast<Dictionary<string, object>>().Select(d => d[member]);

        [Theory]
        [InlineData("OneViewConfigExtension", "account", "EntityOneViewConfig")]
        [InlineData("SearchExtension", "{\"OneViewId\":\"00000000-0000-0000-0000-000000000001\",\"SearchEntity\":{\"EntityName\":\"contact\"},\"PageNumber\":1,\"PagingCount\":10}", "Results")]
        [InlineData("TreeExtension", "{\"OneViewId\":\"00000000-0000-0000-0000-000000000001\",\"SearchEntity\":{\"EntityName\":\"contact\"},\"PageNumber\":1,\"PagingCount\":10}", "Results")]
        [InlineData("ReadingPaneExtension", "{\"EntityId\":\"00000000-0000-0000-0000-000000000001\",\"ConfigEntity\":{\"EntityName\":\"account\",\"SubjectAttribute\":\"name\"}}", "Record")]
        public void TheLicensedExtensionsEndAtTheLicence(string extension, string input, string answer)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            var reply = Run(host, extension, input);

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.True(reply[answer] == null || ((object[])reply[answer]).Length == 0);
        }

        [Fact]
        public void ASavedFieldMappingLoadsBackWithItsEntities()
        {
            var host = Host.Start();

            var saved = Run(host, "ConfigExtension", "save|{\"SaveMappingConfig\":true,\"MappingConfigList\":[{\"Attribute\":{\"EntityName\":\"account\","
                + "\"Name\":\"name\",\"NameType\":14},\"ReadingPane\":{\"EntityName\":\"account\",\"SubjectAttribute\":\"name\"}},{\"ReadingPane\":{\"EntityName\":\"contact\"}}]}");
            var reply = Run(host, "ConfigExtension", "mappingandentities");

            Assert.Equal(new object[] { true, true }, new[] { saved["Success"], reply["Success"] });
            Assert.Equal(2, ((object[])reply["MappingList"]).Length);
            var mapping = (Dictionary<string, object>)((object[])reply["MappingList"]).First();
            Assert.Equal(new object[] { "account", "name", "name" }, new[] { ((Dictionary<string, object>)mapping["Attribute"])["EntityName"],
                ((Dictionary<string, object>)mapping["Attribute"])["Name"], ((Dictionary<string, object>)mapping["ReadingPane"])["SubjectAttribute"] });
            Assert.Equal(new object[] { "Account" }, Members(reply["EntityList"], "DisplayName"));
            Assert.Equal("FieldMapping", host.Organization.Rows("poov_config").Single()["poov_key"]);
        }

        [Fact]
        public void OldSettingsAreMigratedWithTheirFieldMappingsAndAViewWithoutRelationsLoads()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poov_config") { ["poov_key"] = "conf-unknown", ["poov_value"] = "<config entity=\"unknown\" fieldMapped=\"false\" "
                + "markComplete=\"false\"><relations><relation entity=\"contact\" primaryAttribute=\"parentcustomerid\" /></relations></config>" });
            host.Organization.Insert(new Entity("poov_config") { ["poov_key"] = "conf-account", ["poov_value"] = "<config entity=\"account\" fieldMapped=\"false\" "
                + "markComplete=\"false\"><relations><relation entity=\"contact\" primaryAttribute=\"parentcustomerid\" /></relations><fieldMappings>"
                + "<relation entity=\"contact\" navigation=\"fullname\" primaryAttribute=\"emailaddress1\" fieldMapped=\"false\" /></fieldMappings></config>" });

            var migrated = Run(host, "ConfigExtension", "all");
            Run(host, "ConfigExtension", "save|{\"SaveOneViewConfig\":true,\"OneViewConfigList\":[{\"EntityName\":\"lead\"}]}");
            var reply = Run(host, "ConfigExtension", "all");

            Assert.Equal(new object[] { true, true }, new[] { migrated["Success"], reply["Success"] });
            Assert.Equal(new object[] { "account" }, Members(migrated["EntityOneViewConfigList"], "EntityName"));
            var attribute = (Dictionary<string, object>)((Dictionary<string, object>)((object[])migrated["MappingList"]).Single())["Attribute"];
            Assert.Equal(new object[] { "contact", "fullname", "emailaddress1" }, new[] { attribute["EntityName"], attribute["Name"], attribute["Detail"] });
            Assert.Equal(new object[] { "lead" }, Members(reply["EntityOneViewConfigList"], "EntityName"));
            Assert.Contains("FieldMapping", host.Organization.Rows("poov_config").Select(r => r["poov_key"]));
        }

        [Fact]
        public void OnAnOrganizationWithoutSettingsTheSetupLoadsWithTheBuiltInFieldMappingsSavedOnce()
        {
            var host = Host.Start();

            var first = Run(host, "ConfigExtension", "all");
            var second = Run(host, "ConfigExtension", "all");

            Assert.Equal(new object[] { true, true }, new[] { first["Success"], second["Success"] });
            Assert.Equal(new[] { 8, 8 }, new[] { ((object[])first["MappingList"]).Length, ((object[])second["MappingList"]).Length });
            Assert.Equal("FieldMapping", host.Organization.Rows("poov_config").Single()["poov_key"]);
        }

        [Fact]
        public void TheAttributesOfAnEntityAreListed()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "attributes|account");
            var none = Run(host, "ConfigExtension", "attributes|");

            Assert.Equal(new object[] { "name", "emailaddress1", "String", "Account Name" },
                Members(reply["AttributeList"], "LogicalName").Concat(Members(reply["AttributeList"], "TypeName").Take(1)).Concat(Members(reply["AttributeList"], "DisplayName").Take(1)));
            Assert.Contains("No entity name provided", (string)none["ErrorMessage"]);
        }

        [Fact]
        public void TheRelationshipsOfAnEntityAreListedWithTheOtherSidesNames()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "relationships|contact");

            var relationship = (Dictionary<string, object>)((object[])reply["RelationshipList"]).Single();
            Assert.Equal(new object[] { "N:1", "contact", "parentcustomerid", "account", "Account", "/_imgs/ico_16_1.gif" }, new[] { relationship["Type"],
                relationship["Entity1"], relationship["Attribute1"], relationship["Entity2"], relationship["ChildDisplayName"], relationship["IconUrl"] });
        }

        [Fact]
        public void EntityInfoAnswersTheTypeCodeAndARecordsName()
        {
            var host = Host.Start();
            var account = host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            Assert.Equal("1", Call(host, "GetEntityInfo", "Action=GetObjectTypeCode|Entity=account"));
            Assert.Equal("Contoso", Call(host, "GetEntityInfo", "Action=GetEntityDisplayName|Entity=account|Id=" + account));
            Assert.Equal("False", Call(host, "GetEntityInfo", "Action=GetHasFormTemplates|Entity=account"));
            Assert.Equal("UnknownAction", Call(host, "GetEntityInfo", "Action=Publish|Entity=account"));
        }

        [Fact]
        public void TheCleanupReportsAndRemovesTheAssemblyAndTheOldConfigurationTables()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pluginassembly") { ["name"] = "TelriNia.Xrm.PowerPack.PowerView.Extensions" });
            host.Organization.Insert(new Entity("po_onview_config") { ["po_name"] = "account" });

            var before = Run(host, "CleanupExtension", "");
            var after = Run(host, "CleanupExtension", "Delete");

            Assert.Equal(new object[] { true, false, true }, new[] { before["AnyExist"], after["AnyExist"], after["Success"] });
            Assert.Empty(host.Organization.Rows("pluginassembly").Where(a => (string)a["name"] == "TelriNia.Xrm.PowerPack.PowerView.Extensions"));
            Assert.Empty(host.Organization.Rows("po_onview_config"));
        }
    }
}
