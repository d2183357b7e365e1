using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part024
{
    public class ExtensionTests
    {
        static string Run(CrmServer host, string extension, string input) =>
            host.Extension("gl_powergeologgingconfiguration", "gl_ConfigurationName", "gl_Value", extension, input);

        static Guid Team(CrmServer host, bool isDefault, int teamType) =>
            host.Organization.Insert(new Entity("team") { ["isdefault"] = isDefault, ["teamtype"] = new OptionSetValue(teamType) });

        [Fact]
        public void TheTestRoleIsLinkedOnceToEveryNonDefaultTeamOfAnotherType()
        {
            var host = Host.Start();
            var role = host.Organization.Insert(new Entity("role") { ["name"] = "OExpress Default Test Role" });
            Team(host, true, 1);
            Team(host, false, 0);
            var access = Team(host, false, 1);
            var linked = Team(host, false, 1);
            host.Organization.Insert(new Entity("teamroles") { ["teamid"] = linked, ["roleid"] = role });

            var reply = Run(host, "RoleExtension", "");

            Assert.StartsWith("Success!", reply);
            Assert.Equal(new[] { access, linked }.OrderBy(g => g), host.Organization.Rows("teamroles").Select(r => (Guid)r["teamid"]).OrderBy(g => g));
            Assert.All(host.Organization.Rows("teamroles"), r => Assert.Equal(role, r["roleid"]));
        }

        [Fact]
        public void WithoutTheTestRoleTheErrorIsTheReply()
        {
            var host = Host.Start();
            Team(host, false, 1);

            Assert.Equal("Sequence contains no elements", Run(host, "RoleExtension", ""));
            Assert.Empty(host.Organization.Rows("teamroles"));
        }

        static CrmServer Registered(int daysAgo, Guid? creator = null)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pobs_settings") { ["pobs_name"] = "settingsId", ["pobs_value"] = "30" });
            host.Organization.Insert(new Entity("pobs_registeredusers")
            {
                ["pobs_parent"] = "KEY-1", ["pobs_rangestart"] = DateTime.UtcNow.AddDays(-daysAgo),
                ["createdby"] = new EntityReference("systemuser", creator ?? host.Organization.UserId),
            });
            return host;
        }

        [Fact]
        public void AUserRegisteredForTheKeyWithinTheSetDaysIsADuplicate()
        {
            Assert.Equal("1|The user is already registered.", Run(Registered(3), "CheckDuplicate", "licensekey=KEY-1"));
        }

        [Fact]
        public void AnotherKeyAnOlderRegistrationOrAnotherUserIsNoDuplicate()
        {
            Assert.Equal("0|", Run(Registered(3), "CheckDuplicate", "licensekey=KEY-2"));
            Assert.Equal("0|", Run(Registered(40), "CheckDuplicate", "licensekey=KEY-1"));
            Assert.Equal("0|", Run(Registered(3, Guid.NewGuid()), "CheckDuplicate", "licensekey=KEY-1"));
        }

        [Fact]
        public void WithoutTheDaySettingTheUserIsNotRegistered()
        {
            Assert.Contains("This user isn't registered", Run(Host.Start(), "CheckDuplicate", "licensekey=KEY-1"));
        }
    }
}
