using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace TelriNia.Tests.Part037
{
    public class ExtensionHostTests
    {
        const string Config = "pops_powershareconfiguration";

        static string Validate(CrmHost.CrmServer host, string input) =>
            host.Extension(Config, "pops_name", "pops_value", "ValidateEmailAddress", input);

        [Fact]
        public void ValidateEmailAddressListsTheRecordsWithoutAnAddress()
        {
            var host = Host.Start();
            var ann = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee", ["emailaddress1"] = "ann@example.com" });
            var bob = host.Service.Create(new Entity("contact") { ["fullname"] = "Bob Ray" });

            var reply = Json.Parse(Validate(host, "{\"TypeName\":\"contact\",\"Guids\":\"" + ann + "," + bob + "\"}"));

            Assert.Equal("contact", reply["EntityName"]);
            Assert.Equal("-Bob Ray<br />", reply["Message"]);
            Assert.Equal(new[] { "ann@example.com", "" }, ((object[])reply["Records"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(r => r["EmailAddress"]));
        }

        /// <summary>An error that quotes the input keeps its quotes and backslashes in the JSON answer.</summary>
        [Theory]
        [InlineData("{\"TypeName\":\"contact\",\"Guids\":\"not-a-guid\"}", "Guid should contain 32 digits")]
        [InlineData("nu\"\\", "found 'nu\"\\'")]
        public void AnExtensionThatThrowsAnswersWithAnError(string input, string message)
        {
            var reply = Json.Parse(Validate(Host.Start(), input));

            Assert.Equal(false, reply["Success"]);
            Assert.Contains(message, (string)reply["ErrorMessage"]);
        }

        [Fact]
        public void AConfigurationWithoutItsIdFieldAnswersWithAnError()
        {
            var host = Host.Start();
            var step = host.Organization.Rows("sdkmessageprocessingstep").Single(s => ((string)s["name"]).StartsWith(typeof(TelriNia.Xrm.Common.DrariVanPlugin).FullName) && ((string)s["name"]).EndsWith(Config));
            step["configuration"] = ((string)step["configuration"]).Replace("<EntityIdField>pops_powershareconfigurationid</EntityIdField>", "");

            var reply = Json.Parse(Validate(host, "{}"));

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("Missing or invalid configuration values.", reply["ErrorMessage"]);
        }

        [Fact]
        public void TheExtensionRunsOnlyWhenTheQueryAsksForTheValueField()
        {
            var host = Host.Start();
            var query = new QueryExpression(Config) { ColumnSet = new ColumnSet("pops_name") };
            query.Criteria.AddCondition("pops_name", ConditionOperator.Equal, "ValidateEmailAddress");
            query.Criteria.AddCondition("pops_value", ConditionOperator.Equal, "{}");

            Assert.Empty(host.Service.RetrieveMultiple(query).Entities);
        }
    }
}
