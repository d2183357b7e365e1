using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins;
using Xunit;

namespace TelriNia.Tests.Part057
{
    public class WebTrafficSummaryTests
    {
        const string Config = "po_powerwebtrafficconfiguration";

        static Guid Setting(CrmServer host, string name, string value) =>
            host.Organization.Insert(new Entity(Config) { ["po_name"] = name, ["po_value"] = value });

        static void Visit(CrmServer host, int daysAgo, string user, string session, bool bounced, bool newUser, int time, string domain = "example.com") =>
            host.Organization.Insert(new Entity("po_webtraffic")
            {
                ["po_domainname"] = domain, ["po_webuserid"] = user, ["po_sessionid"] = session, ["po_bounced"] = bounced,
                ["po_newuser"] = newUser, ["po_timeonpage"] = time, ["createdon"] = DateTime.Now.AddDays(-daysAgo),
            });

        static List<Entity> Summaries(CrmServer host, int daysAgo) =>
            host.Organization.Rows("po_webtrafficsummary").Where(s => (string)s["po_date"] == DateTime.Now.AddDays(-daysAgo).ToString("MM/dd/yyyy")).ToList();

        static string Value(CrmServer host, string name) =>
            host.Organization.Rows(Config).Single(c => (string)c["po_name"] == name).GetAttributeValue<string>("po_value");

        [Fact]
        public void AVisitRecalculatesTodayAndAfterADayChangeYesterdayOncePerInterval()
        {
            // The plug-in keeps its settings in static fields: start as a newly loaded sandbox does.
            typeof(AggregationPlugin).GetField("_AggregateEveryXMinutes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(AggregationPlugin).GetField("DomainList", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<string>());
            var host = Host.Start();
            Setting(host, "setup_Summary_Interval", "5");
            Setting(host, "Last_Summary_Update", DateTime.Now.AddDays(-1).ToString());
            Setting(host, "setup_Domain", "example.com");
            Setting(host, "setup_Force_Summaries", "0");
            Visit(host, 0, "u1", "s1", false, true, 40);
            Visit(host, 0, "u1", "s1", false, false, 20);
            Visit(host, 0, "u2", "s2", true, true, 0);
            Visit(host, 0, "u9", "s9", false, true, 99, "other.org");
            Visit(host, 1, "u3", "s3", false, false, 50);

            Entity Hit() => new Entity("po_webtraffic") { ["po_domainname"] = "example.com", ["po_webuserid"] = "u2", ["po_sessionid"] = "s2", ["po_bounced"] = false, ["po_newuser"] = false, ["po_timeonpage"] = 30 };
            host.Service.Create(Hit());

            var today = Summaries(host, 0).Single();
            Assert.Equal(new object[] { "example.com", 4, 1, 2, 2, 2, 32m },
                new[] { "po_name", "po_pages", "po_bounces", "po_newusers", "po_uniquewebusers", "po_webtrafficsessions", "po_averagesessiontime" }.Select(a => today[a]));
            var yesterday = Summaries(host, 1).Single();
            Assert.Equal(new object[] { 1, 0, 50m }, new[] { "po_pages", "po_bounces", "po_averagesessiontime" }.Select(a => yesterday[a]));
            Assert.Equal(DateTime.Now.Date, DateTime.Parse(Value(host, "Last_Summary_Update")).Date);

            host.Service.Create(Hit());
            Assert.Equal(4, Summaries(host, 0).Single()["po_pages"]);
        }

        [Fact]
        public void ForcingSummariesRebuildsThePastDaysOnceEachAndResetsTheSetting()
        {
            var host = Host.Start();
            Setting(host, "setup_Domain", "example.com");
            var force = Setting(host, "setup_Force_Summaries", "0");
            Setting(host, "Last_Summary_Update", null);
            Visit(host, 2, "u1", "s1", true, true, 0);
            Visit(host, 1, "u1", "s2", false, false, 10);
            Visit(host, 0, "u2", "s3", false, true, 10);
            foreach (var i in new[] { 1, 2 })
                host.Organization.Insert(new Entity("po_webtrafficsummary") { ["po_name"] = "example.com", ["po_date"] = DateTime.Now.AddDays(-1).ToString("MM/dd/yyyy"), ["po_pages"] = 7 });

            host.Service.Update(new Entity(Config, force) { ["po_value"] = "2" });

            Assert.Equal(1, Summaries(host, 2).Single()["po_bounces"]);
            Assert.Equal(1, Summaries(host, 1).Single()["po_pages"]);
            Assert.Empty(Summaries(host, 0));
            Assert.Equal("0", Value(host, "setup_Force_Summaries"));
            Assert.Equal("10", Value(host, "setup_Summary_Interval"));
            Assert.Equal(DateTime.Now.Date, DateTime.Parse(Value(host, "Last_Summary_Update")).Date);
        }

        [Theory]
        [InlineData("11")]
        [InlineData(null)]
        public void AForceValueOutsideOneToTenDaysDoesNothing(string value)
        {
            var host = Host.Start();
            Setting(host, "setup_Domain", "example.com");
            Visit(host, 1, "u1", "s1", false, false, 10);

            host.Service.Update(new Entity(Config, Setting(host, "setup_Force_Summaries", "0")) { ["po_value"] = value });

            Assert.Empty(host.Organization.Rows("po_webtrafficsummary"));
            Assert.Equal(value, Value(host, "setup_Force_Summaries"));
        }
    }
}
