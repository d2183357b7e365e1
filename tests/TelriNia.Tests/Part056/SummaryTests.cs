using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin;
using Xunit;

namespace TelriNia.Tests.Part056
{
    public class SummaryTests
    {
        static void Setting(CrmServer host, string name, string value) =>
            host.Organization.Insert(new Entity("po_powerwebtrafficconfiguration") { ["po_name"] = name, ["po_value"] = value });

        static void Visit(CrmServer host, int daysAgo, bool bounced) =>
            host.Organization.Insert(new Entity("po_webtraffic") { ["po_domainname"] = "example.com", ["po_bounced"] = bounced, ["createdon"] = DateTime.Now.AddDays(-daysAgo) });

        static List<Entity> Summaries(CrmServer host, int daysAgo) =>
            host.Organization.Rows("po_webtrafficsummary").Where(s => (string)s["po_date"] == DateTime.Now.AddDays(-daysAgo).ToString("MM/dd/yyyy")).ToList();

        static Guid PriorDays(CrmServer host, string name, string value)
        {
            var id = host.Organization.Insert(new Entity("ppds_pwt_configuration") { ["ppds_pwt_configurationsettingname"] = name, ["ppds_pwt_configurationsettingvalue"] = "0" });
            host.Service.Update(new Entity("ppds_pwt_configuration", id) { ["ppds_pwt_configurationsettingvalue"] = value });
            return id;
        }

        [Fact]
        public void AVisitRebuildsTodayAndAfterADayChangeYesterdayOncePerInterval()
        {
            var host = Host.Start();
            Setting(host, "setup_Summary_Interval", "10");
            Setting(host, "Last_Summary_Update", DateTime.Now.AddDays(-1).ToString());
            Setting(host, "setup_Domain", "example.com");
            Visit(host, 1, true);
            Entity Hit() => new Entity("po_webtraffic") { ["po_domainname"] = "example.com", ["po_bounced"] = false };

            // The plug-in keeps its settings in static fields: start as a newly loaded one does.
            typeof(AggregationPlugin).GetField("pluginaccounts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<string>());
            typeof(AggregationPlugin).GetField("pluginminutes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            host.Service.Create(Hit());
            host.Service.Create(Hit());

            Assert.Equal(1, Summaries(host, 0).Single()["po_pages"]);
            Assert.Equal(new object[] { 1, 1 }, new[] { "po_pages", "po_bounces" }.Select(a => Summaries(host, 1).Single()[a]));
            var last = host.Organization.Rows("po_powerwebtrafficconfiguration").Single(c => (string)c["po_name"] == "Last_Summary_Update");
            Assert.Equal(DateTime.Now.Date, DateTime.Parse((string)last["po_value"]).Date);
        }

        [Fact]
        public void SavingPriorDaysRebuildsThosePastDaysAndResetsTheSetting()
        {
            var host = Host.Start();
            Setting(host, "setup_Domain", "example.com");
            Visit(host, 3, false);
            Visit(host, 2, true);
            Visit(host, 2, false);

            var id = PriorDays(host, "PriorDays", "2");

            Assert.Empty(Summaries(host, 3));
            Assert.Equal(new object[] { 2, 1 }, new[] { "po_pages", "po_bounces" }.Select(a => Summaries(host, 2).Single()[a]));
            Assert.Equal(0, Summaries(host, 1).Single()["po_pages"]);
            Assert.Empty(Summaries(host, 0));
            Assert.Equal("0", host.Organization.Find("ppds_pwt_configuration", id)["ppds_pwt_configurationsettingvalue"]);
        }

        [Fact]
        public void OtherSettingsAndPriorDaysOutsideOneToTenAreLeftAlone()
        {
            var host = Host.Start();
            Setting(host, "setup_Domain", "example.com");
            Visit(host, 1, false);

            var id = PriorDays(host, "PriorDays", "11");
            PriorDays(host, "PriorWeeks", "2");

            Assert.Empty(host.Organization.Rows("po_webtrafficsummary"));
            Assert.Equal("11", host.Organization.Find("ppds_pwt_configuration", id)["ppds_pwt_configurationsettingvalue"]);
        }
    }
}
