using System.Linq;
using CrmHost;
using Xunit;

namespace TelriNia.Tests.Part055
{
    /// <summary>055's RegistrationExtension, as PowerGrid's front end reaches it (025's register.xml).</summary>
    public class RegistrationExtensionTests
    {
        static string Run(CrmServer host, string input) =>
            host.Extension("popg_powergridconfiguration", "popg_name", "popg_value", "RegistrationExtension", input);

        [Fact]
        public void CheckEndsAtTheLicence()
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, "Action=Check"));

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Empty(host.Organization.Rows("popg_powergridconfiguration"));
        }

        [Theory]
        [InlineData("Action=Retrieve")]
        [InlineData("Action=Submit&regformvalues={}&RequestLicense=true")]
        [InlineData("Action=Unsubscribe")]
        [InlineData("Action=Ping")]
        public void TheCloudCallsEndAtTheRegistrationServiceAndSaveNoKey(string input)
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, input));

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("System error.", reply["ErrorMessage"]);
            Assert.Empty(host.Organization.Rows("popg_powergridconfiguration"));
        }

        [Theory]
        [InlineData("Action=CheckStatus")]
        [InlineData("Action=Check=Status")]
        [InlineData("Action=CheckStatus&Debug")]
        public void AnUnknownActionIsRefused(string input)
        {
            var reply = Json.Parse(Run(Host.Start(), input));

            Assert.Equal("Invalid action supplied to RegistrationExtension.", reply["ErrorMessage"]);
        }
    }
}
