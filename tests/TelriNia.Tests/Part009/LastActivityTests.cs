using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part009
{
    public class LastActivityTests
    {
        const string Track = "TelriNia.Xrm.PowerPack.LastActivity.Timeline.Plugins.Track.PostCreate";

        /// <summary>The server with the LastActivity tracking plug-in type installed (its assembly is the one the
        /// part's step helpers name) and the message filters of RetrieveMultiple on the given entities.</summary>
        static CrmServer Start(params string[] entities)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("plugintype") { ["typename"] = Track, ["name"] = Track, ["assemblyname"] = "TelriNia.Xrm.PowerPack.LastActivity.Extensions" });
            foreach (var e in entities) Filter(host, "RetrieveMultiple", e);
            return host;
        }

        static EntityReference Filter(CrmServer host, string message, string entity) =>
            new EntityReference("sdkmessagefilter", host.Organization.Insert(new Entity("sdkmessagefilter")
                { ["sdkmessageid"] = host.Organization.Rows("sdkmessage").Single(m => (string)m["name"] == message).ToEntityReference(), ["primaryobjecttypecode"] = entity }));

        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("telrinia_config", "telrinia_name", "telrinia_value", extension, input));

        static string[] Tracked(CrmServer host) =>
            host.Organization.Rows("sdkmessageprocessingstep").Select(s => (string)s["name"]).Where(n => n.StartsWith(Track)).OrderBy(n => n).ToArray();

        static IEnumerable<object> Names(object list) => ((object[])list).Cast<Dictionary<string, object>>().Select(m => m["LogicalName"]);

        [Fact]
        public void LoadedItemsStoresTheDefaultSetAndRegistersItsSteps()
        {
            var host = Start("lead", "account", "contact");

            var reply = Run(host, "ConfigExtension", "LOADEDITEMS");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new[] { "lead", "account", "contact" }, Names(reply["ActivitySetup"]));
            Assert.Equal(new[] { "account", "contact", "lead" }, Names(reply["Activities"]));
            Assert.Equal(new[] { "account", "contact", "lead" }.Select(e => Track + ": RetrieveMultiple of " + e), Tracked(host));
            Assert.Equal("lastbusinessactivitylab", host.Organization.Rows("solution").Single()["uniquename"]);
        }

        [Fact]
        public void PublishReplacesTheSetAndItsSteps()
        {
            // The set is a solution record: replacing it also runs 047's RemoveSolution, whose web-form service answers here.
            using (var webForms = new WebFormService())
            {
                var host = Start("lead", "account", "contact", "opportunity");
                host.Organization.Insert(new Entity("powerpackwebformserviceurl") { ["powerwebforms_serviceurl"] = webForms.Url });
                Run(host, "ConfigExtension", "LOADEDITEMS");

                var reply = Run(host, "ConfigExtension", "DOPUBLISH::{\"ActivitySetup\":[{\"LogicalName\":\"account\"},{\"LogicalName\":\"opportunity\"}]}");

                Assert.Equal(true, reply["Success"]);
                Assert.Equal(new[] { "account", "opportunity" }.Select(e => Track + ": RetrieveMultiple of " + e), Tracked(host));
                Assert.Equal(new[] { "account", "opportunity" }, Names(Json.Parse("{\"a\":" + host.Organization.Rows("solution").Single()["friendlyname"] + "}")["a"]));
                // Without a stored set, the set rebuilt from the steps is the one stored.
                host.Organization.Delete("solution", host.Organization.Rows("solution").Single().Id);
                Run(host, "ConfigExtension", "LOADEDITEMS");
                Assert.Equal(new[] { "account" }, Names(Json.Parse("{\"a\":" + host.Organization.Rows("solution").Single()["friendlyname"] + "}")["a"]));
            }
        }

        [Fact]
        public void RetrieveAnswersTheStoredConfiguration()
        {
            var host = Start();
            host.Organization.Insert(new Entity("solution") { ["uniquename"] = "lastbusinessactivitylab", ["friendlyname"] = "[]" });

            var reply = Run(host, "ConfigExtension", "LASTBUSINESSACTIVITYRETRIEVE");

            Assert.Equal(true, reply["Success"]);
            var row = (Dictionary<string, object>)((object[])reply["Data"]).Single();
            Assert.Equal(new object[] { "lastbusinessactivitylab", "[]" }, new[] { row["Name"], row["Value"] });
        }

        [Fact]
        public void CleanupReportsAndRemovesTheAddOnsSteps()
        {
            var host = Start("lead", "account", "contact");
            Run(host, "ConfigExtension", "LOADEDITEMS");
            host.Organization.Insert(new Entity("sdkmessageprocessingstep") { ["name"] = Track + ": Delete of lead", ["stage"] = new OptionSetValue(40),
                ["plugintypeid"] = host.Organization.Rows("plugintype").Single(t => (string)t["typename"] == Track).ToEntityReference(),
                ["sdkmessageid"] = host.Organization.Rows("sdkmessage").Single(m => (string)m["name"] == "Delete").ToEntityReference(),
                ["sdkmessagefilterid"] = Filter(host, "Delete", "lead") });

            Assert.Equal(true, Run(host, "CleanupExtension", "")["AnyExist"]);
            var reply = Run(host, "CleanupExtension", "Delete");

            Assert.Equal(false, reply["AnyExist"]);
            Assert.Empty(Tracked(host));
            Assert.Equal(true, Run(host, "CleanupExtension", "")["Success"]);
        }

        [Fact]
        public void WithoutTheTrackingPlugInTypeNoStepIsRegistered()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "LOADEDITEMS");

            Assert.Equal(true, reply["Success"]);
            Assert.Empty(Tracked(host));
        }

        [Fact]
        public void UnknownKeywordsAndEmptyPayloadsAnswerWithAnError()
        {
            var host = Start();
            foreach (var input in new[] { "SOMETHINGELSE", "DOPUBLISH::", "DOPUBLISH", "DOPUBLISH::{}" })
            {
                var reply = Run(host, "ConfigExtension", input);
                Assert.Equal(false, reply["Success"]);
                Assert.False(string.IsNullOrEmpty((string)reply["ErrorMessage"]), input);
            }
        }
    }
}
