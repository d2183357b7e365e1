using System;
using System.Linq;
using System.ServiceModel;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions;
using Xunit;

namespace TelriNia.Tests.Part024
{
    public class PowerGeoLoggingTests
    {
        const int Warn = 771520001;

        static void Setting(CrmServer host, string name, string value) =>
            host.Organization.Insert(new Entity("gl_powergeologgingconfiguration") { ["gl_ConfigurationName"] = name, ["gl_Value"] = value });

        static Entity Log(CrmServer host, string session, double latitude, double longitude, int minutesAgo = 0) => new Entity("gl_geolog")
        {
            ["gl_sessionid"] = session, ["gl_logdatetime"] = DateTime.UtcNow.AddMinutes(-minutesAgo),
            ["gl_userid"] = new EntityReference("systemuser", host.Organization.UserId), ["gl_latitude"] = latitude, ["gl_longitude"] = longitude,
        };

        /// <summary>An earlier session's log in Philadelphia, the settings, and GeoLogPreCreate in its fail-silent mode
        /// (its secure configuration), so that its licence refusal is only traced and the log is saved.</summary>
        static CrmServer Started(string alwaysNotify = "false")
        {
            var host = Host.Start();
            Setting(host, "FreeTrialNumber", "7");
            Setting(host, "AlwaysNotify", alwaysNotify);
            Setting(host, "DistanceWarn", "50");
            host.Organization.Insert(Log(host, "earlier", 39.9526, -75.1652, 60 * 24));
            var step = host.Organization.Rows("sdkmessageprocessingstep").Single(s => ((string)s["name"]).StartsWith(typeof(GeoLogPreCreate).FullName));
            step["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig",
                host.Organization.Insert(new Entity("sdkmessageprocessingstepsecureconfig") { ["secureconfig"] = "<settings attribute1=\"1\" />" }));
            return host;
        }

        static int? Status(CrmServer host, Guid log) => host.Organization.Find("gl_geolog", log).GetAttributeValue<OptionSetValue>("gl_status")?.Value;

        [Fact]
        public void ALogEndsAtTheLicence()
        {
            var host = Host.Start();
            Setting(host, "FreeTrialNumber", "7");

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(Log(host, "new", 40.7128, -74.0060)));

            Assert.Contains("RSA modulus is even", fault.Detail.Message);
            Assert.Empty(host.Organization.Rows("gl_geolog"));
            Assert.Empty(host.Organization.Rows("email"));
        }

        [Fact]
        public void ANewSessionFarFromTheLastOneIsWarnedOfByEmail()
        {
            var host = Started();

            var log = host.Service.Create(Log(host, "new", 40.7128, -74.0060));

            Assert.Contains(host.Trace, t => t.StartsWith("Exception caught: ") && t.Contains("RSA modulus is even"));
            Assert.Equal(Warn, Status(host, log));
            var email = host.Organization.Rows("email").Single();
            Assert.Equal(log, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            Assert.Equal(host.Organization.UserId, email.GetAttributeValue<EntityCollection>("to").Entities.Single().GetAttributeValue<EntityReference>("partyid").Id);
            Assert.Equal(1, email.GetAttributeValue<OptionSetValue>("statecode").Value);
        }

        [Theory]
        [InlineData("false", false, "new", 40.0, -75.2, false)] // about 4 miles from the earlier session
        [InlineData("true", false, "new", 40.0, -75.2, true)]
        [InlineData("false", true, "new", 40.7128, -74.0060, false)]
        [InlineData("false", false, "earlier", 40.7128, -74.0060, false)] // not the session's first log
        public void OnlyTheFirstLogOfASessionOfAnEnabledUserIsWarnedOf(string alwaysNotify, bool disabled, string session, double latitude, double longitude, bool warned)
        {
            var host = Started(alwaysNotify);
            host.Organization.Find("systemuser", host.Organization.UserId)["isdisabled"] = disabled;

            var log = host.Service.Create(Log(host, session, latitude, longitude));

            Assert.Equal(warned ? Warn : (int?)null, Status(host, log));
            Assert.Equal(warned ? 1 : 0, host.Organization.Rows("email").Count());
        }

        [Fact]
        public void AZeroCoordinateOrAMissingWarningDistanceFailsTheLog()
        {
            var host = Started();
            var zero = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(Log(host, "new", 0, -74.0060)));
            host.Organization.Rows("gl_powergeologgingconfiguration").Single(s => (string)s["gl_ConfigurationName"] == "DistanceWarn")["gl_Value"] = "far";
            var distance = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(Log(host, "new", 40.7128, -74.0060)));

            Assert.Contains("Something went wrong when trying to get Logs", zero.Detail.Message);
            Assert.Contains("Error getting the warning distance", distance.Detail.Message);
            Assert.Single(host.Organization.Rows("gl_geolog"));
        }
    }
}
