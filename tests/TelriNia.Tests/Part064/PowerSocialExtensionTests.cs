using System;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part064
{
    public class PowerSocialExtensionTests
    {
        static string Run(CrmServer host, string extension, string input) =>
            host.Extension("telrinia_configentry", "telrinia_name", "telrinia_value", extension, input);

        static IEnumerable<string> Names(CrmServer host, string entity) =>
            host.Organization.Rows(entity).Select(e => (string)e["msdyn_name"]).OrderBy(n => n);

        [Fact]
        public void SetUpSeedsTheMappingsReplacesTheOldProfileTypesAndCreatesThePublisher()
        {
            var host = Host.Start();
            foreach (var name in new[] { "PPS Twitter", "PPS Facebook", "Other" })
                host.Organization.Insert(new Entity("msdyn_socialprofiletype") { ["msdyn_name"] = name });

            var reply = Json.Parse(Run(host, "ConfigExtension", ""));

            var publisher = host.Organization.Rows("msdyn_socialprofiletype").Single(t => (string)t["msdyn_name"] == "TelriNia");
            Assert.Equal(publisher.Id.ToString(), reply["publisherId"]);
            Assert.Equal(new[] { "Other", "TelriNia" }, Names(host, "msdyn_socialprofiletype"));
            var codes = host.Organization.Rows("msdyn_metadata").Select(m => m.GetAttributeValue<OptionSetValue>("msdyn_socialprofiletype").Value);
            Assert.Equal(new[] { 363980000, 363980001, 363980002, 363980003, 363980004, 363980012, 363980013, 363980014, 363980015, 363980016 }, codes.OrderBy(c => c));
            Assert.Equal("{}", Run(host, "ConfigExtension", ""));
        }

        [Fact]
        public void SetUpSeedsNoMappingsWhereTheSystemsProfileTypesStand()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("msdyn_socialprofiletype") { ["msdyn_name"] = "Twitter", ["solutionid"] = new Guid("fd140aaf-4df4-11dd-bd17-0019b9312238") });

            Run(host, "ConfigExtension", "");

            Assert.Empty(host.Organization.Rows("msdyn_metadata"));
        }

        [Fact]
        public void CleanupReportsAndDeletesTheAddOnsRecords()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pp_powersocialpost"));
            host.Organization.Insert(new Entity("pp_twittertoken"));

            Assert.Equal(true, Json.Parse(Run(host, "CleanupExtension", ""))["AnyExist"]);
            var reply = Json.Parse(Run(host, "CleanupExtension", "Delete"));

            Assert.Equal(new object[] { true, false }, new[] { reply["Success"], reply["AnyExist"] });
            Assert.Empty(host.Organization.Rows("pp_powersocialpost"));
            Assert.Empty(host.Organization.Rows("pp_twittertoken"));
        }

        [Theory]
        [InlineData("CrmOperations", "RequestType=3&SocialType=x&SocialId=Twitter&EntityName=incident&scmediaid=post-1")]
        [InlineData("User", "frq=1&spi=4a0c3f4e-55a4-4f4e-9d8e-1d2f3c4b5a69")]
        [InlineData("Page", "RequestTypes=5|^|RefPostId=4a0c3f4e-55a4-4f4e-9d8e-1d2f3c4b5a69")]
        [InlineData("NewsFeed", "RequestTypes=3|^|RefPostId=4a0c3f4e-55a4-4f4e-9d8e-1d2f3c4b5a69|^|postComment=Hi|^|threadIdComment=t1")]
        public void TheLicensedExtensionsEndAtTheLicence(string extension, string input)
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, extension, input));

            Assert.Equal(false, reply["Success"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Empty(host.Organization.Rows("incident"));
            Assert.Empty(host.Organization.Rows("msdyn_socialpost"));
        }

        [Theory]
        [InlineData("LinkedinCompany")]
        [InlineData("LinkedinGroup")]
        [InlineData("LinkedinProfile")]
        public void TheLinkedInExtensionsAnswerNothing(string extension)
        {
            Assert.Equal("", Run(Host.Start(), extension, "RequestTypes=1"));
        }
    }
}
