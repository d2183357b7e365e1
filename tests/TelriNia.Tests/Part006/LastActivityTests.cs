using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part006
{
    public class LastActivityTests
    {
        /// <summary>A task with a contact as regarding, saved by the user with the given pwr_islastactivity; the log
        /// messages of pwr_pluginlog (log level Info in pwr_config), after another add-on's plug-in logged.</summary>
        static (CrmServer, Guid, string[]) SaveTask(OptionSetValue isLastActivity)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pwr_config") { ["pwr_name"] = "LogLevel", ["pwr_value"] = "Info" });
            host.Organization.Insert(new Entity("pwr_config") { ["pwr_name"] = "PowerClientManager", ["pwr_value"] = "a2V5LTE=" });
            // Another add-on's plug-in in the assembly logs first, to its own log entity (040's survey e-mail).
            host.Service.Update(new Entity("pps_surveyemail", host.Organization.Insert(new Entity("pps_surveyemail"))) { ["pps_result"] = 2 });
            var contact = host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee" });
            var task = new Entity("task") { ["subject"] = "Call back", ["regardingobjectid"] = new EntityReference("contact", contact) };
            if (isLastActivity != null) task["pwr_islastactivity"] = isLastActivity;
            host.Service.Create(task);
            Assert.False(host.Organization.Find("contact", contact).Contains("pwr_lastactivity"));
            return (host, contact, host.Organization.Rows("pwr_pluginlog").Select(l => (string)l["pwr_message"]).ToArray());
        }

        [Fact]
        public void TheLastActivityOfATaskEndsAtTheLicence()
        {
            var (host, contact, log) = SaveTask(new OptionSetValue(1));

            Assert.Equal("PowerLastActivity: Confirming Registration...", log[1]);
            Assert.Contains("RSA modulus is even", log[2]);
            Assert.Equal(3, log.Length);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(0)]
        public void OnlyAnActivityMarkedAsTheLastOneIsFollowed(int? isLastActivity)
        {
            var (_, _, log) = SaveTask(isLastActivity == null ? null : new OptionSetValue(isLastActivity.Value));

            Assert.Equal(new[] { "Getting Entity from PostImage" }, log);
        }
    }
}
