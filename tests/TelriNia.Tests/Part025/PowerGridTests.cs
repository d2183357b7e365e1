using System;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Xunit;

namespace TelriNia.Tests.Part025
{
    public class PowerGridTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("popg_powergridconfiguration", "popg_name", "popg_value", extension, input));

        static IEnumerable<object> Members(object list, string member) =>
            ((object[])list).Cast<Dictionary<string, object>>().Select(d => d[member]);

        static IEnumerable<Entity> Settings(CrmServer host) => host.Organization.Rows("popg_powergridconfiguration");

        [Fact]
        public void TheFirstLoadStoresTheDefaultConfigurationOnceAndListsEntitiesAndActivities()
        {
            var host = Host.Start();

            Run(host, "ConfigExtension", "configANDentities");
            var reply = Run(host, "ConfigExtension", "configANDentities");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "account", "contact", "lead" }, Members(reply["Setup"], "EntityName"));
            Assert.Equal(8, ((object[])reply["ActivitySetup"]).Length);
            Assert.Equal(new object[] { "task" }, Members(reply["Activities"], "LogicalName"));
            Assert.Contains("/_imgs/ico_16_4212.gif", Members(reply["Entities"], "IconUrl"));
            Assert.Equal(new[] { "ActivityConfiguration", "Configuration" }, Settings(host).Select(e => (string)e["popg_name"]).OrderBy(n => n));
        }

        [Fact]
        public void ASavedConfigurationReplacesTheStoredOneAndLoadsBack()
        {
            var host = Host.Start();
            Run(host, "ConfigExtension", "configANDentities");

            var saved = Run(host, "ConfigExtension", "saveConfig:{\"EntitySetup\":[{\"EntityName\":\"task\",\"EntityDisplay\":\"Task\",\"DisableEditing\":true,"
                + "\"ReadingPane\":{\"Subject\":{\"LogicalName\":\"subject\",\"Type\":14}}}],\"ActivitySetup\":[{\"LogicalName\":\"task\",\"DisplayName\":\"Task\"}]}");
            var reply = Run(host, "ConfigExtension", "configANDentities");

            Assert.Equal(new object[] { true, true }, new[] { saved["Success"], reply["Success"] });
            var task = (Dictionary<string, object>)((object[])reply["Setup"]).Single();
            Assert.Equal(new object[] { "task", true, "subject" }, new[] { task["EntityName"], task["DisableEditing"], ((Dictionary<string, object>)((Dictionary<string, object>)task["ReadingPane"])["Subject"])["LogicalName"] });
            Assert.Equal(new object[] { "task" }, Members(reply["ActivitySetup"], "LogicalName"));
            Assert.Equal(2, Settings(host).Count());
        }

        [Fact]
        public void TheAttributeListGivesTheTypeCodesThatSavingReads()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "attributes:popg_powergridconfiguration");
            var none = Run(host, "ConfigExtension", "attributes:popg_nosuchentity");

            Assert.Equal(new object[] { "popg_name", "popg_value", "String", "Memo", 14, 7 }, Members(reply["Attributes"], "LogicalName")
                .Concat(Members(reply["Attributes"], "TypeName")).Concat(Members(reply["Attributes"], "Type")));
            Assert.Equal("No Entity with name 'popg_nosuchentity' found.", none["ErrorMessage"]);
        }

        [Theory]
        [InlineData("attributes:")]
        [InlineData("saveConfig:")]
        [InlineData("publish")]
        public void ConfigurationInputThatNoOperationTakesIsRefused(string input)
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", input);

            Assert.Equal(false, reply["Success"]);
            Assert.StartsWith("ERROR: System.ArgumentNullException", (string)reply["ErrorMessage"]);
            Assert.Empty(Settings(host));
        }

        [Fact]
        public void TheUsersConfigurationEndsAtTheLicenceBeforeTheConfigurationIsRead()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "config:{" + host.Organization.UserId + "}account");

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Null(reply["Setup"]);
            Assert.Empty(Settings(host));
        }

        [Fact]
        public void SearchingAndReadingAViewEndAtTheLicence()
        {
            var host = Host.Start();
            var view = host.Organization.Insert(new Entity("savedquery") { ["fetchxml"] = "<fetch><entity name='account'><attribute name='name' /></entity></fetch>",
                ["layoutxml"] = "<grid><row><cell name='name' width='150' /></row></grid>" });
            host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            var search = Run(host, "SearchExtension", "search:{\"ViewId\":\"" + view + "\",\"Entity\":\"account\",\"Columns\":[\"name\"],\"Filter\":\"All\",\"Input\":\"\",\"Page\":1,\"PageSize\":50}");
            var columns = Run(host, "SearchExtension", "view:{\"Id\":\"" + view + "\",\"EntityName\":\"account\"}");

            Assert.Contains("LicenseKeyStatus", (string)search["ErrorMessage"]);
            Assert.Contains("LicenseKeyStatus", (string)columns["ErrorMessage"]);
            Assert.Equal(new object[] { false, null, null, false, null }, new[] { search["Success"], search["Records"], search["customCSSSettings"], columns["Success"], columns["Columns"] });
        }

        [Fact]
        public void SavingAndDeletingEndAtTheLicence()
        {
            var host = Host.Start();
            var account = host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            var save = Run(host, "SaveExtension", "save:{\"Entity\":\"account\",\"Id\":\"" + account + "\",\"Values\":[[\"14\",\"name\",\"Fabrikam\"]]}");
            var delete = Run(host, "SaveExtension", "delete:account&" + account);

            Assert.Contains("LicenseKeyStatus", (string)save["ErrorMessage"]);
            Assert.Contains("LicenseKeyStatus", (string)delete["ErrorMessage"]);
            Assert.Equal("Contoso", host.Organization.Find("account", account)["name"]);
        }

        [Fact]
        public void TheSupportFormAnswersPowerGridsFeature()
        {
            var host = Host.Start();

            var reply = Run(host, "SupportFormExtension", "");

            Assert.Equal(new object[] { true, "PG", "PowerGrid", "user@example.com" },
                new[] { reply["Success"], reply["FeatureCode"], reply["PowerPackName"], reply["UserEmailAddress"] });
        }

        [Fact]
        public void TheUserCountCountsEnabledUsersAndIsEncryptedInWholeBlocks()
        {
            var host = Host.Start();
            foreach (var (disabled, mode) in new[] { (false, 0), (false, 1), (true, 0), (false, 3), (false, 5) })
                host.Organization.Insert(new Entity("systemuser") { ["isdisabled"] = disabled, ["accessmode"] = new OptionSetValue(mode) });

            var count = UserCount.GetCount(host.Service);
            var encrypted = UserCount.GetEncryptedCount(new OrgFeatureInfo { FeatureCode = "PG", OrgId = host.Organization.OrganizationId, UniqueOrgName = "Org|Name" }, host.Service);

            Assert.Equal(2, count);
            Assert.Equal(256, Convert.FromBase64String(encrypted).Length);
        }
    }
}
