using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension;
using Xunit;

namespace TelriNia.Tests.Part055
{
    public class PowerWebTrafficExtensionTests
    {
        static string Run(CrmServer host, string extension, string input) =>
            host.Extension("po_powerwebtrafficconfiguration", "po_name", "po_value", extension, input);

        [Fact]
        public void GetTokenAnswersTheOrganizationsToken()
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, "GetToken", ""));

            Assert.Equal(true, reply["Success"]);
            var token = Encoding.UTF8.GetString(Convert.FromBase64String((string)reply["Value"]));
            Assert.StartsWith(host.Organization.OrganizationId + "_", token);
        }

        [Fact]
        public void SetupTabCreatesNewDomainRowsAndUpdatesKnownOnes()
        {
            var host = Host.Start();
            var known = host.Organization.Insert(new Entity("powerpack_domain") { ["powerpack_name"] = "old", ["powerpack_value"] = "0" });

            var reply = Json.Parse(Run(host, "SetupTabExtension",
                "CREATE|[{\"Id\":\"" + Guid.Empty + "\",\"Name\":\"example.org\",\"Value\":\"1|2\"},{\"Id\":\"" + known + "\",\"Name\":\"example.net\",\"Value\":\"2\"}]"));

            var rows = ((object[])reply["ResponseData"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new object[] { "example.org", "example.net" }, rows.Select(r => r["Name"]));
            Assert.Equal(known.ToString(), rows[1]["Id"]);
            Assert.Equal("1|2", rows[0]["Value"]);
            Assert.Equal(new[] { "example.net", "example.org" }, host.Organization.Rows("powerpack_domain").Select(e => (string)e["powerpack_name"]).OrderBy(n => n));
        }

        [Theory]
        [InlineData("")]
        [InlineData("CREATE")]
        [InlineData("DELETE|[]")]
        [InlineData("CREATE|not json")]
        public void SetupTabAnswersAFailureForRefusedInput(string input)
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, "SetupTabExtension", input));

            Assert.Equal(false, reply["Success"]);
            Assert.StartsWith("Exception = ", (string)reply["Message"]);
            Assert.Empty(host.Organization.Rows("powerpack_domain"));
        }

        [Fact]
        public void TestCrmCredentialsEndsAtThePowerWebTrafficService()
        {
            Util.PowerPackServiceUrl = "https://127.0.0.1/";
            var host = Host.Start();

            var reply = Json.Parse(Run(host, "TestCRMCredentialsExtension", "TestCRMCredentials"));

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("Connection refused", (string)reply["ErrorMessage"]);
        }

        [Fact]
        public void CleanupReportsAndDeletesTheDomainAndTrackingRecords()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("powerpack_domain"));
            host.Organization.Insert(new Entity("powerpack_traffictrackingdomainsplit"));

            Assert.Equal(true, Json.Parse(Run(host, "CleanupExtension", ""))["AnyExist"]);
            var reply = Json.Parse(Run(host, "CleanupExtension", "Delete"));

            Assert.Equal(new object[] { true, false }, new[] { reply["Success"], reply["AnyExist"] });
            Assert.Empty(host.Organization.Rows("powerpack_domain"));
            Assert.Empty(host.Organization.Rows("powerpack_traffictrackingdomainsplit"));
        }
    }
}
