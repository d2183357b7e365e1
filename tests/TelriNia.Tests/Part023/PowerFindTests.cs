using System;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part023
{
    public class PowerFindTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("ptch_acqfindsetting", "ptch_name", "ptch_value", extension, input));

        static IEnumerable<object> Members(object list, string member) =>
            ((object[])list).Cast<Dictionary<string, object>>().Select(d => d[member]);

        static IEnumerable<Entity> Settings(CrmServer host) => host.Organization.Rows("ptch_acqfindsetting");

        [Fact]
        public void TheFindEndsAtTheLicence()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("lead") { ["firstname"] = "Ann", ["telephone1"] = "555-123-4567" });

            var reply = Run(host, "FindExtension", "{\"Filter\":\"filtered\",\"View\":\"all\",\"Sorting\":[{\"ColumnName\":\"name\",\"Direction\":\"asc\"}],"
                + "\"Search\":\"5551234567\",\"Entities\":[\"lead\"],\"Page\":1}");

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.False(reply.ContainsKey("Records"));
        }

        [Fact]
        public void ConfirmingTheRegistrationEndsAtTheLicenceBeforeTheConfigurationIsMade()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "confirm");

            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Empty(Settings(host));
        }

        [Fact]
        public void LoadingCreatesAnEmptyConfigurationOnce()
        {
            var host = Host.Start();

            var first = Run(host, "ConfigExtension", "load");
            var second = Run(host, "ConfigExtension", "load");

            Assert.Equal(new object[] { true, true }, new[] { first["Success"], second["Success"] });
            Assert.Empty((object[])second["ReadingPaneEntityList"]);
            Assert.Equal("<configuration></configuration>", Settings(host).Single()["ptch_value"]);
        }

        [Fact]
        public void ASavedConfigurationLoadsBackAndReplacesTheOlderOnes()
        {
            var host = Host.Start();
            Run(host, "ConfigExtension", "load");

            var saved = Run(host, "ConfigExtension", "saveConfig:[{\"EntityName\":\"task\",\"SubjectAttribute\":\"subject\",\"BodyAttribute\":\"description\","
                + "\"IncludeNotes\":true,\"Attributes\":[{\"Name\":\"prioritycode\",\"Label\":\"Priority & \\\"Rank\\\"\"}]}]");
            var reply = Run(host, "ConfigExtension", "load");

            Assert.Equal(new object[] { true, true }, new[] { saved["Success"], reply["Success"] });
            var entity = (Dictionary<string, object>)((object[])reply["ReadingPaneEntityList"]).Single();
            Assert.Equal(new object[] { "task", "subject", null, "description", true },
                new[] { entity["EntityName"], entity["SubjectAttribute"], entity["RegardingAttribute"], entity["BodyAttribute"], entity["IncludeNotes"] });
            Assert.Equal(new object[] { "prioritycode", "Priority & \"Rank\"" }, Members(entity["Attributes"], "Name").Concat(Members(entity["Attributes"], "Label")));
            Assert.Single(Settings(host));

            // An entity saved without attributes loads back with none.
            saved = Run(host, "ConfigExtension", "saveConfig:[{\"EntityName\":\"contact\",\"SubjectAttribute\":\"fullname\"}]");
            reply = Run(host, "ConfigExtension", "load");
            entity = (Dictionary<string, object>)((object[])reply["ReadingPaneEntityList"]).Single();
            Assert.Equal(new object[] { true, "contact", 0 }, new[] { saved["Success"], entity["EntityName"], ((object[])entity["Attributes"]).Length });
        }

        [Fact]
        public void TheAttributeListHoldsTheAdvancedFindAttributesOfTheEntity()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "attr:ptch_acqfindsetting");
            var none = Run(host, "ConfigExtension", "attr:ptch_nosuchentity");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "ptch_name", "ptch_value" }, Members(reply["Attributes"], "LogicalName"));
            Assert.Equal(new object[] { "Name", "String", "Memo" }, Members(reply["Attributes"], "DisplayName").Take(1).Concat(Members(reply["Attributes"], "TypeName")));
            Assert.Equal(false, none["Success"]);
            Assert.Contains("[ptch_nosuchentity]", (string)none["ErrorMessage"]);
        }

        [Theory]
        [InlineData("saveConfig:", "Data for save cannot be empty.")]
        [InlineData("saveConfig:null", "Provided data is not ready for saving.")]
        [InlineData("attr:", "License key cannot be empty.")]
        [InlineData("publish", "Parameter not defined.")]
        public void ConfigurationInputThatNoOperationTakesIsRefused(string input, string message)
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", input);

            Assert.Equal(false, reply["Success"]);
            Assert.Contains(message, (string)reply["ErrorMessage"]);
            Assert.Empty(Settings(host));
        }

        [Fact]
        public void ThePaneShowsTheRecordAndItsTenNewestNotes()
        {
            var host = Host.Start();
            var account = host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });
            var task = host.Organization.Insert(new Entity("task") { ["subject"] = "Call back", ["description"] = "About the order",
                ["regardingobjectid"] = new EntityReference("account", account) { Name = "Contoso" }, ["prioritycode"] = new OptionSetValue(2) });
            for (int i = 1; i <= 12; i++)
                host.Organization.Insert(new Entity("annotation") { ["objectid"] = new EntityReference("task", task), ["subject"] = "Note " + i,
                    ["modifiedon"] = new DateTime(2024, 1, i), ["isdocument"] = i == 12, ["filename"] = "order.pdf" });

            var reply = Run(host, "PaneExtension", "{\"Id\":\"" + task + "\",\"EntityName\":\"task\",\"Config\":[{\"EntityName\":\"task\","
                + "\"SubjectAttribute\":\"subject\",\"RegardingAttribute\":\"regardingobjectid\",\"BodyAttribute\":\"description\",\"IncludeNotes\":true,"
                + "\"Attributes\":[{\"Name\":\"prioritycode\",\"Label\":\"Priority\"},{\"Name\":\"scheduledend\",\"Label\":\"Due\"}]}]}");

            Assert.Equal(true, reply["Success"]);
            var pane = (Dictionary<string, object>)reply["Pane"];
            Assert.Equal(new object[] { "Call back", "Contoso", "About the order", account.ToString(), 12 },
                new[] { pane["Title"], pane["Regarding"], pane["Description"], ((Dictionary<string, object>)pane["RegardingReference"])["Id"], pane["TotalNotes"] });
            Assert.Equal(new object[] { "Priority", "2" }, Members(pane["Attributes"], "Label").Concat(Members(pane["Attributes"], "Value")));
            Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => (object)("Note " + i)), Members(pane["Notes"], "Title"));
            Assert.Equal(new object[] { true, false, "order.pdf", null }, Members(pane["Notes"], "Attachment").Take(2).Concat(Members(pane["Notes"], "AttachmentName").Take(2)));
        }

        [Fact]
        public void APaneWhoseConfigurationNamesNoRegardingOrBodyShowsTheRest()
        {
            var host = Host.Start();
            var contact = host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee" });

            var reply = Run(host, "PaneExtension", "{\"Id\":\"" + contact + "\",\"EntityName\":\"contact\",\"Config\":[{\"EntityName\":\"contact\","
                + "\"SubjectAttribute\":\"fullname\",\"IncludeNotes\":true}]}");

            Assert.Equal(true, reply["Success"]);
            var pane = (Dictionary<string, object>)reply["Pane"];
            Assert.Equal(new object[] { "Ann Lee", null, null, null, 0 }, new[] { pane["Title"], pane["Regarding"], pane["Notes"], pane["Attributes"], pane["TotalNotes"] });
        }
    }
}
