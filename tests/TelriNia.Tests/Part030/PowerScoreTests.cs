using System;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using CrmHost;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part030
{
    public class PowerScoreTests
    {
        const string Solution = "wbs_powerscore_solution";
        const string Failed = "An error occurred in the PowerScore RegisterStep plug-in.";

        static string Hidden(int offset) => "Hidden string " + offset + ": the obfuscator's string table is not in the source.";

        static Guid Rule(CrmServer host, string name, int checkbox = 0) => host.Organization.Insert(new Entity(Solution)
            { ["wbs_name"] = name, ["powerscore_rule"] = new OptionSetValue(3), ["rule_score_option"] = new OptionSetValue(3), ["wbs_checkbox"] = new OptionSetValue(checkbox) });

        static void SetState(CrmServer host, Guid id, int state) =>
            host.Service.Execute(new SetStateRequest { EntityMoniker = new EntityReference(Solution, id), State = new OptionSetValue(state), Status = new OptionSetValue(state + 1) });

        [Fact]
        public void EachRuleChangeEndsAtAHiddenString()
        {
            var host = Host.Start();
            var id = Rule(host, "Rules");
            var steps = host.Organization.Rows("sdkmessageprocessingstep").Count();

            var create = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity(Solution) { ["powerscore_rule"] = new OptionSetValue(3) }));
            var update = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity(Solution, id) { ["wbs_name"] = "Renamed" }));
            var delete = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete(Solution, id));
            var setState = Assert.Throws<FaultException<OrganizationServiceFault>>(() => SetState(host, id, 1));

            Assert.All(new[] { create, update, delete, setState }, f => Assert.Equal(Failed, f.Detail.Message));
            // Create asks for the rule's entity, Update and Delete for its plug-in name, SetState for its plug-in type.
            Assert.Equal(new[] { 21834, 21775, 21775, 18301 }.Select(o => "PowerScore RegisterStep: System.NotSupportedException: " + Hidden(o)),
                host.Trace.Where(t => t.StartsWith("PowerScore RegisterStep")).Select(t => t.Split('\n')[0]));
            Assert.Equal(new[] { id }, host.Organization.Rows(Solution).Select(r => r.Id));
            Assert.Equal("Rules", host.Organization.Find(Solution, id)["wbs_name"]);
            Assert.False(host.Organization.Find(Solution, id).Contains("statecode"));
            Assert.Equal(steps, host.Organization.Rows("sdkmessageprocessingstep").Count());
        }

        [Fact]
        public void OnlyAFlyoutCheckboxChangeMovesTheSteps()
        {
            var host = Host.Start();
            var unchecked0 = Rule(host, "Rules", 0);
            var checked1 = Rule(host, "Rules", 1);

            SetState(host, unchecked0, 0);
            SetState(host, checked1, 1);
            var sync = Assert.Throws<FaultException<OrganizationServiceFault>>(() => SetState(host, checked1, 0));

            Assert.Equal(Failed, sync.Detail.Message);
            Assert.Equal(0, host.Organization.Find(Solution, unchecked0).GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(1, host.Organization.Find(Solution, checked1).GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Single(host.Trace, t => t.StartsWith("PowerScore RegisterStep"));
        }

        [Fact]
        public void ASolutionWithStepsCannotBeDeleted()
        {
            var host = Host.Start();
            var netSuite = Rule(host, "NetSuite");
            var telriNia = Rule(host, "TelriNia");
            var other = Rule(host, "Rules");

            var counted = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete(Solution, netSuite));
            var blocked = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete(Solution, telriNia));
            host.Organization.Delete(Solution, other);
            host.Organization.Delete(Solution, netSuite);
            var passed = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete(Solution, telriNia));

            Assert.Equal(Hidden(26537), counted.Detail.Message);
            Assert.Equal("Solution' TelriNia' Prior to Production remove its plugin steps. " + Environment.NewLine + "Clear the Flyout Checkbox  and try again.", blocked.Detail.Message);
            // With no other solution record left, RemoveSolution lets it go; RegisterStep's cleanup ends at a hidden string.
            Assert.Equal(Failed, passed.Detail.Message);
            Assert.Equal(new[] { telriNia }, host.Organization.Rows(Solution).Select(r => r.Id));
        }

        [Theory]
        [InlineData("BaseCRM", "Create", "contact")]
        [InlineData("Email", "Create", "email")]
        [InlineData("MailChimp", "Update", "activitypointer")]
        [InlineData("PowerShare", "Update", "pops_powershareattachment")]
        [InlineData("WebForm", "Create", "msdyn_quickformaction")]
        [InlineData("WebTraffic", "Create", "po_webtraffic")]
        public void ScoringEndsAtAHiddenStringBeforeTheLicence(string plugin, string message, string entity)
        {
            var host = Host.Start();
            // The step as RegisterStep makes it: the plug-in type registered by the part, the rules in the secure configuration.
            host.Register(XElement.Parse("<register><step plugin='TelriNia.Xrm.PowerPack.PowerScore.Plugins." + plugin + "' message='" + message
                + "' entity='" + entity + "' stage='40'><secure><![CDATA[<rules />]]></secure></step></register>"), "test");
            var record = host.Organization.Insert(new Entity(entity) { ["subject"] = "Before" });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
            {
                if (message == "Create") host.Service.Create(new Entity(entity) { ["subject"] = "New" });
                else host.Service.Update(new Entity(entity, record) { ["subject"] = "After" });
            });

            Assert.Equal(Hidden(8745), fault.Detail.Message);
            Assert.Equal(new[] { "Before" }, host.Organization.Rows(entity).Select(r => r["subject"]));
        }

        [Fact]
        public void ScoringWithoutRulesDoesNothing()
        {
            var host = Host.Start();
            host.Register(XElement.Parse("<register><step plugin='TelriNia.Xrm.PowerPack.PowerScore.Plugins.BaseCRM' message='Create' entity='contact' stage='40' /></register>"), "test");

            host.Service.Create(new Entity("contact") { ["lastname"] = "Lee" });

            Assert.Single(host.Organization.Rows("contact"));
        }

        [Fact]
        public void TotallingAScoreEndsAtAHiddenStringInItsSystemJob()
        {
            var host = Host.Start();
            var contact = host.Organization.Insert(new Entity("contact"));
            var result = host.Organization.Insert(new Entity("dnc_scorecardresult") { ["dnc_regardingcontactid"] = new EntityReference("contact", contact) });

            host.Service.Update(new Entity("dnc_scorecardresult", result) { ["dnc_score"] = 5 });

            Assert.Equal(5, host.Organization.Find("dnc_scorecardresult", result)["dnc_score"]);
            Assert.Contains("System job failed: " + Hidden(8745), host.Trace);
            Assert.False(host.Organization.Find("contact", contact).Contains("dnc_scorecardscore"));
        }
    }
}
