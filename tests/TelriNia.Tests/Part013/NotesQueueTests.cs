using System;
using System.Linq;
using System.ServiceModel;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAttachment.ProcessNotesQueue;
using Xunit;

namespace TelriNia.Tests.Part013
{
    public class NotesQueueTests
    {
        const int Reinitialized = 253040005;

        [Fact]
        public void ANewNoteIsNotQueuedWithoutALicence()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pa_attachmentnotesconfiguration") { ["pa_name"] = "PowerAttachment", ["pa_configurationdescription"] = "a2V5LTE=" });
            var account = host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });

            var note = host.Service.Create(new Entity("annotation") { ["subject"] = "Offer", ["objectid"] = new EntityReference("account", account), ["objecttypecode"] = "account" });

            Assert.NotNull(host.Organization.Find("annotation", note));
            Assert.Contains(host.Trace, t => t.StartsWith("System job failed: ") && t.Contains("RSA modulus is even"));
            Assert.Empty(host.Organization.Rows("pa_attachmentnotesqueue"));
        }

        /// <summary>A notes queue record whose name is changed; the secure configuration, if any, is given to the step.</summary>
        static (CrmServer, Guid, Action) QueueRecord(string secureConfiguration)
        {
            var host = Host.Start();
            if (secureConfiguration != null)
            {
                var step = host.Organization.Rows("sdkmessageprocessingstep").Single(s => (string)s["name"] == typeof(PreProcessNotesQueue).FullName + ": Update of popat_powerattachmentprocessqueuenotes");
                step["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig",
                    host.Organization.Insert(new Entity("sdkmessageprocessingstepsecureconfig") { ["secureconfig"] = secureConfiguration }));
            }
            host.Organization.Insert(new Entity("popat_powerattachmentconfiguration") { ["popat_name"] = "Notes_RegKey_v8", ["popat_value"] = "a2V5LTE=" });
            var record = host.Organization.Insert(new Entity("popat_powerattachmentprocessqueuenotes") { ["popat_name"] = "old.pdf", ["popat_statusreason"] = new OptionSetValue(Reinitialized) });
            return (host, record, () => host.Service.Update(new Entity("popat_powerattachmentprocessqueuenotes", record) { ["popat_name"] = "", ["popat_statusreason"] = new OptionSetValue(Reinitialized) }));
        }

        [Fact]
        public void AChangedNotesQueueRecordEndsAtTheLicence()
        {
            var (host, record, update) = QueueRecord(null);

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(update);

            Assert.Contains("RSA modulus is even", fault.Detail.Message);
            Assert.Equal("old.pdf", host.Organization.Find("popat_powerattachmentprocessqueuenotes", record).GetAttributeValue<string>("popat_name"));
        }

        [Fact]
        public void TheSecureConfigurationMakesTheLicenceErrorOnlyTraced()
        {
            var (host, record, update) = QueueRecord("<settings attribute1=\"1\" />");

            update();

            Assert.Contains(host.Trace, t => t.StartsWith("Exception: ") && t.Contains("RSA modulus is even"));
            Assert.Equal("", host.Organization.Find("popat_powerattachmentprocessqueuenotes", record).GetAttributeValue<string>("popat_name"));
        }
    }
}
