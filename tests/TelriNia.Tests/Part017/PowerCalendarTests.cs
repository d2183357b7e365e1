using System;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part017
{
    public class PowerCalendarTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("new_meganizationconfiguration", "new_name", "new_value", extension, input));

        static IEnumerable<object> Data(Dictionary<string, object> reply, string member) =>
            ((object[])reply["Data"]).Cast<Dictionary<string, object>>().Select(d => d[member]);

        static Guid Member(CrmServer host, Guid team, string user, bool disabled = false)
        {
            var id = user == null ? host.Organization.UserId : host.Organization.Insert(new Entity("systemuser") { ["fullname"] = user, ["isdisabled"] = disabled });
            host.Organization.Insert(new Entity("teammembership") { ["teamid"] = team, ["systemuserid"] = id });
            return id;
        }

        static Guid Team(CrmServer host, string name, bool isDefault = false, Guid? businessUnit = null) =>
            host.Organization.Insert(new Entity("team") { ["name"] = name, ["isdefault"] = isDefault,
                ["businessunitid"] = new EntityReference("businessunit", businessUnit ?? host.Organization.BusinessUnitId) });

        [Fact]
        public void TheSearchEndsAtTheLicence()
        {
            var host = Host.Start();

            var reply = Run(host, "PowerCalendarExtension", "not JSON");

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("Exception", reply["ErrorType"]);
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.Empty((object[])reply["Results"]);
        }

        [Fact]
        public void TeamsAreTheUsersTeamsAndTheDefaultTeamOfItsBusinessUnit()
        {
            var host = Host.Start();
            Member(host, Team(host, "Sales"), null);
            Member(host, Team(host, "Support"), "Ann");
            Team(host, "TelriNiaOrg", true);
            Team(host, "Other unit", true, Guid.NewGuid());

            var reply = Run(host, "CalendarActionExtension", "{\"CallOperation\":\"Teams\"}");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new[] { "Sales", "TelriNiaOrg" }, Data(reply, "TeamName"));
        }

        [Fact]
        public void TeamMembersLeaveOutTheCaller()
        {
            var host = Host.Start();
            var team = Team(host, "Sales");
            Member(host, team, null);
            var ann = Member(host, team, "Ann");
            Member(host, team, "Bob", true);

            var reply = Run(host, "CalendarActionExtension", "{\"CallOperation\":\"TeamMembers\",\"EntityId\":\"" + team + "\"}");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "Ann", "Bob" }, Data(reply, "UserName"));
            Assert.Equal(new object[] { ann.ToString(), false, true }, Data(reply, "UserId").Take(1).Concat(Data(reply, "IsDisabled")));
        }

        [Fact]
        public void RetrieveRegistrationAnswersTheCallersId()
        {
            var host = Host.Start();

            var reply = Run(host, "CalendarActionExtension", "{\"CallOperation\":\"RetrieveRegistration\"}");

            Assert.Equal(host.Organization.UserId.ToString(), reply["Data"]);
        }

        [Fact]
        public void AMovedAppointmentGetsItsNewDates()
        {
            var host = Host.Start();
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            var id = host.Organization.Insert(new Entity("appointment") { ["scheduledstart"] = start, ["scheduledend"] = start.AddHours(1) });

            var reply = Run(host, "CalendarActionExtension", "{\"CallOperation\":\"Move\",\"EntityName\":\"appointment\",\"EntityId\":\"" + id
                + "\",\"Days\":1,\"StartDate\":\"2024-05-02T10:00:00\",\"EndDate\":\"2024-05-02T11:00:00\"}");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(string.Format("Move: {0} - {1}", start.AddDays(1), start.AddDays(1).AddHours(1)), reply["Data"]);
            var stored = host.Organization.Find("appointment", id);
            Assert.Equal(new object[] { start.AddDays(1), start.AddDays(1).AddHours(1), null }, new[] { stored["scheduledstart"], stored["scheduledend"], stored.GetAttributeValue<object>("isalldayevent") });
        }

        [Theory]
        [InlineData("appointment", "scheduledstart", "scheduledend", false, 2)]
        [InlineData("ppds_event", "actualstart", "actualend", true, 24)]
        public void WithoutAnEndDateTheEndFollowsTheStartAndEventsKeepTheAllDayFlag(string entity, string startField, string endField, bool allDay, int hours)
        {
            var host = Host.Start();
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            var id = host.Organization.Insert(new Entity(entity) { [startField] = start, [endField] = start.AddHours(1) });

            var reply = Run(host, "CalendarActionExtension", "{\"EntityName\":\"" + entity + "\",\"EntityId\":\"" + id
                + "\",\"AllDay\":" + allDay.ToString().ToLower() + ",\"StartDate\":\"2024-05-03T09:00:00\"}");

            Assert.Equal(true, reply["Success"]);
            var stored = host.Organization.Find(entity, id);
            Assert.Equal(new DateTime(2024, 5, 3, 9, 0, 0).AddHours(hours), stored[endField]);
            Assert.Equal(entity == "ppds_event" ? (object)true : null, stored.GetAttributeValue<object>("isalldayevent"));
        }

        [Fact]
        public void AMoveWithoutARecordOrItsDatesChangesNothing()
        {
            var host = Host.Start();
            var undated = host.Organization.Insert(new Entity("appointment") { ["subject"] = "Call" });

            var missing = Run(host, "CalendarActionExtension", "{\"EntityName\":\"appointment\",\"EntityId\":\"" + Guid.NewGuid() + "\",\"StartDate\":\"2024-05-03T09:00:00\"}");
            var noDates = Run(host, "CalendarActionExtension", "{\"EntityName\":\"appointment\",\"EntityId\":\"" + undated + "\",\"StartDate\":\"2024-05-03T09:00:00\"}");

            Assert.Equal(new object[] { false, false }, new[] { missing["Success"], noDates["Success"] });
            Assert.Contains("Does Not Exist", (string)missing["ErrorMessage"]);
            Assert.False(host.Organization.Find("appointment", undated).Contains("scheduledstart"));
        }

        [Fact]
        public void RetrieveConfigurationAnswersTheSettings()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pp_setting") { ["pp_name"] = "DefaultView", ["pp_value"] = "2" });

            var reply = Run(host, "ConfigExtension", "RetrieveConfiguration");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(new object[] { "DefaultView", "2" }, Data(reply, "Name").Concat(Data(reply, "Value")));
        }

        [Fact]
        public void AnUnknownConfigurationOperationAnswersItsError()
        {
            var reply = Run(Host.Start(), "ConfigExtension", "Publish");

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("This operation in the extension is not recognized!", reply["ErrorMessage"]);
        }
    }
}
