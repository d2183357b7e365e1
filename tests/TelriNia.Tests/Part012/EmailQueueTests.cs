using System;
using System.Linq;
using System.ServiceModel;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue;
using Xunit;

namespace TelriNia.Tests.Part012
{
    public class EmailQueueTests
    {
        const int QueueTypeToEmail = 253040005;

        [Fact]
        public void ANewAttachmentHandlerIsNotQueuedWithoutALicence()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("pacode_ppattachmentconfig") { ["pacode_name"] = "keyxml", ["pacode_ppattachmentsetting"] = "a2V5LTE=" });

            var handler = host.Service.Create(new Entity("pacode_ppattachmenthandler") { ["pacode_name"] = "Handler" });

            Assert.NotNull(host.Organization.Find("pacode_ppattachmenthandler", handler));
            Assert.Contains(host.Trace, t => t.Contains("TypeInitializationException") && t.Contains("RSA modulus is even"));
            Assert.Empty(host.Organization.Rows("pacode_externalqueue"));
        }

        /// <summary>An e-mail with one attachment, and its queue item changed to the e-mail queue type.</summary>
        static (CrmServer, Guid, Action) QueueItem(string secureConfiguration)
        {
            var host = Host.Start();
            if (secureConfiguration != null)
            {
                var step = host.Organization.Rows("sdkmessageprocessingstep").Single(s => ((string)s["name"]).StartsWith(typeof(PreProcessEmailQueueForUpdate).FullName));
                step["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig",
                    host.Organization.Insert(new Entity("sdkmessageprocessingstepsecureconfig") { ["secureconfig"] = secureConfiguration }));
            }
            host.Organization.Insert(new Entity("poa_poaconfiguration") { ["poa_name"] = "LICENSE - PowerAttachment SMB Edition", ["poa_configvalue"] = "a2V5LTE=" });
            host.Organization.Insert(new Entity("popat_powerattachmentconfiguration") { ["popat_supportedextensions"] = "pdf,docx" });
            var email = host.Organization.Insert(new Entity("email") { ["subject"] = "Offer" });
            host.Organization.Insert(new Entity("activitymimeattachment") { ["objectid"] = new EntityReference("email", email), ["filename"] = "offer.pdf", ["filesize"] = 100, ["attachmentnumber"] = 1 });
            var item = host.Organization.Insert(new Entity("poa_poitemqueue") { ["poa_name"] = email.ToString(), ["poa_parentlogicalname"] = "account", ["poa_queuetype"] = new OptionSetValue(QueueTypeToEmail + 1) });
            return (host, item, () => host.Service.Update(new Entity("poa_poitemqueue", item) { ["poa_queuetype"] = new OptionSetValue(QueueTypeToEmail) }));
        }

        [Fact]
        public void AQueueItemForEmailEndsAtTheLicence()
        {
            var (host, item, update) = QueueItem(null);

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(update);

            Assert.Contains("RSA modulus is even", fault.Detail.Message);
            Assert.Equal(QueueTypeToEmail + 1, host.Organization.Find("poa_poitemqueue", item).GetAttributeValue<OptionSetValue>("poa_queuetype").Value);
            Assert.Empty(host.Organization.Rows("popat_powerattachmentprocessqueueemail"));
        }

        [Theory]
        [InlineData("<settings attribute1=\"1\" />", true)]
        [InlineData("<settings attribute1=\"0\" />", false)]
        [InlineData("<?xml version=\"1.0\"?><settings attribute1=\"1\" />", true)]
        public void TheSecureConfigurationMakesTheLicenceErrorOnlyTraced(string secureConfiguration, bool silent)
        {
            var (host, item, update) = QueueItem(secureConfiguration);

            var fault = Record.Exception(update);

            Assert.Equal(silent, fault == null);
            Assert.Contains(host.Trace, t => t.StartsWith("PreProcessEmailQueueForUpdate: ex.ToString() >> ") && t.Contains("RSA modulus is even"));
            Assert.Equal(silent ? QueueTypeToEmail : QueueTypeToEmail + 1, host.Organization.Find("poa_poitemqueue", item).GetAttributeValue<OptionSetValue>("poa_queuetype").Value);
            Assert.Empty(host.Organization.Rows("popat_powerattachmentprocessqueueemail"));
        }
    }
}
