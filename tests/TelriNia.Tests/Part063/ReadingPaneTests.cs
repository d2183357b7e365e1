using System;
using System.Linq;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.ReadingPane;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part063
{
    /// <summary>The reading pane's view models against the CRM stand-in, through 002's SOAP client as a screen reaches
    /// the server (the settings row is 041's: powerpackconfiguration, po_name "Reading Pane", po_value).</summary>
    public class ReadingPaneTests
    {
        static ConfigurationEntity Settings => new ConfigurationEntity { EntityName = "powerpackconfiguration", POName = "po_name", POValue = "po_value", PONameValue = "Reading Pane" };

        const string TaskConfig = "<ReadingPaneConfiguration><task><subject>subject</subject><title>regardingobjectid</title><description>description</description>"
            + "<appendNote>true</appendNote><attributes><attribute label=\"Priority\">prioritycode</attribute></attributes></task></ReadingPaneConfiguration>";

        [Fact]
        public void TheConfigurationIsSavedInOneSettingsRowAndReadBack()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var screen = new ReadingPaneConfigViewModel(Settings);
                screen.LoadConfig(TaskConfig);
                screen.SaveConfig();
                Screen.Until(() => !screen.Processing);
                screen.EntityReadingPaneConfig["task"].AppendNote = false;
                screen.SaveConfig();
                Screen.Until(() => !screen.Processing);

                var row = host.Service.RetrieveMultiple(new Sdk.Query.QueryExpression("powerpackconfiguration") { ColumnSet = new Sdk.Query.ColumnSet(true) }).Entities.Single();
                Assert.Equal("Reading Pane", row["po_name"]);
                Assert.Equal(TaskConfig.Replace(">true<", ">false<"), row["po_value"]);

                var reader = new ReadingPaneConfigViewModel(Settings);
                var loaded = false;
                reader.ConfigLoaded += sender => loaded = true;
                reader.LoadConfig();
                Screen.Until(() => loaded);
                var task = reader.EntityReadingPaneConfig.Single();
                Assert.Equal("task", task.Key);
                Assert.Equal(new[] { "subject", "regardingobjectid", "description" }, new[] { task.Value.Subject, task.Value.RegardingTitle, task.Value.Description }.Select(a => a.Single().Name));
                Assert.False(task.Value.AppendNote);
                Assert.Equal("Priority prioritycode", task.Value.Attributes.Select(a => a.Label + " " + a.Name).Single());

                // A cleared row loads as no configuration; a row that does not parse ends the load, and the pane is no longer busy.
                host.Service.Update(new Sdk.Entity("powerpackconfiguration", row.Id) { ["po_value"] = null });
                var cleared = new ReadingPaneConfigViewModel(Settings);
                string message = null;
                cleared.ViewModelMessage += (sender, e) => message = e.Message;
                loaded = false;
                cleared.ConfigLoaded += sender => loaded = true;
                cleared.LoadConfig();
                Screen.Until(() => loaded);
                Assert.Null(message);
                Assert.Empty(cleared.EntityReadingPaneConfig);
                host.Service.Update(new Sdk.Entity("powerpackconfiguration", row.Id) { ["po_value"] = "<ReadingPaneConfiguration>" });
                var pane = new ReadingPaneViewModel(Settings);
                pane.RetrieveConfig();
                Screen.Until(() => !pane.Processing);
                Assert.False(pane.ConfigHasData);
            }
        }

        [Fact]
        public void TheReadingPaneShowsTheConfiguredFieldsOfARecordAndItsNotes()
        {
            var host = Host.Start();
            host.Service.Create(new Sdk.Entity("powerpackconfiguration") { ["po_name"] = "Reading Pane", ["po_value"] = TaskConfig });
            var account = host.Service.Create(new Sdk.Entity("account") { ["name"] = "Contoso" });
            var task = host.Service.Create(new Sdk.Entity("task") { ["subject"] = "Call <back>", ["regardingobjectid"] = new Sdk.EntityReference("account", account), ["description"] = "Line 1" + Environment.NewLine + "A & B", ["prioritycode"] = new Sdk.OptionSetValue(2) });
            var user = new Sdk.EntityReference("systemuser", host.Organization.UserId);
            var attachment = new Sdk.Entity("annotation") { ["objectid"] = new Sdk.EntityReference("task", task), ["subject"] = "Scan", ["notetext"] = "See 'file'", ["isdocument"] = true, ["filename"] = "scan.pdf", ["filesize"] = 1024,
                ["createdon"] = new DateTime(2024, 1, 31, 9, 0, 0), ["modifiedon"] = new DateTime(2024, 1, 31, 9, 0, 0), ["ownerid"] = user, ["modifiedby"] = user };
            attachment.FormattedValues["createdon"] = attachment.FormattedValues["modifiedon"] = "1/31/2024 9:00 AM";
            attachment.FormattedValues["filesize"] = "1 KB";
            var note = host.Organization.Insert(attachment);
            using (new Screen(host))
            {
                var pane = new ReadingPaneViewModel(Settings);
                string message = null;
                pane.ViewModelMessage += (sender, e) => message = e.Message;
                pane.RetrieveConfig();
                Screen.Until(() => pane.ConfigHasData);
                pane.RetrieveRecord(new Request { EntityName = "task", ObjectId = task });
                Screen.Until(() => pane.CurrentRecord != null);

                var record = pane.CurrentRecord;
                Assert.Null(message);
                Assert.Equal("Call <back>", record.Subject);
                Assert.Equal(new object[] { account, "account", "Contoso" }, new object[] { record.Regarding.ID, record.Regarding.TypeName, record.Regarding.Name });
                Assert.Equal("Priority 2", record.Labels.Select(l => l.Name + " " + l.Value).Single());
                Assert.StartsWith("<html><body style='font-size: 12px; font-family:Segoe UI'>Line 1<br />A &amp; B</body></html>Notes:<br /><br />", record.Body);
                Assert.Contains("Subject:&nbsp;<span style='font-weight: normal'>Scan</span>", record.Body);
                Assert.Contains("Created on:&nbsp;<span style='font-weight: normal'>1/31/2024 9:00 AM</span></div><div style='font-weight: bold'>Created by:&nbsp;<span style='font-weight: normal'>Host User</span>", record.Body);
                Assert.Contains("/Activities/Attachment/download.aspx?AttachmentType=5&AttachmentId=" + note + "' target='_blank'>scan.pdf</a> 1 KB</div>", record.Body);
                Assert.Contains(">See &apos;file&apos;</div>", record.Body);

                pane.RetrieveRecord(new Request { EntityName = "task", ObjectId = task });
                Assert.Same(record, pane.CurrentRecord);
                // A record that is gone is reported, and the pane is no longer busy.
                pane.RetrieveRecord(new Request { EntityName = "task", ObjectId = Guid.NewGuid() });
                Screen.Until(() => message != null && !pane.Processing);
                message = null;
                pane.RetrieveRecord(new Request { EntityName = "contact", ObjectId = account });
                Screen.Until(() => message != null);
                Assert.Equal("Unable to find configuration for contact.  Please check the configuration to ensure it is set up for this entity.", message);
            }
        }

        [Fact]
        public void TheEntityAndAttributeListsEndAtTheHiddenPropertyNamesOfTheExecuteRequest()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var screen = new ReadingPaneConfigViewModel(Settings);
                string message = null;
                screen.ViewModelMessage += (sender, e) => message = e.Message;
                screen.LoadEntities();
                Screen.Until(() => message != null && !screen.Processing);
                Assert.Empty(screen.Entities);
                Assert.Contains("not in the source", message);
            }
        }
    }
}
