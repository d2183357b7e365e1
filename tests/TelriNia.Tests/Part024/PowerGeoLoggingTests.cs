using System;
using System.Linq;
using System.ServiceModel;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part024
{
    public class PowerGeoLoggingTests
    {
        static void Setting(CrmServer host, string name, string value) =>
            host.Organization.Insert(new Entity("gl_powergeologgingconfiguration") { ["gl_ConfigurationName"] = name, ["gl_Value"] = value });

        static Entity Log(CrmServer host, string session, double latitude, double longitude) => new Entity("gl_geolog")
        {
            ["gl_sessionid"] = session, ["gl_logdatetime"] = DateTime.UtcNow,
            ["gl_userid"] = new EntityReference("systemuser", host.Organization.UserId), ["gl_latitude"] = latitude, ["gl_longitude"] = longitude,
        };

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
    }
}
