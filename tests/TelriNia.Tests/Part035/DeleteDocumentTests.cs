using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part035
{
    public class DeleteDocumentTests
    {
        static (CrmHost.CrmServer, Guid, Guid) Document()
        {
            var host = Host.Start();
            var document = host.Service.Create(new Entity("pops_powersharedocument") { ["pops_name"] = "Offer" });
            var note = host.Service.Create(new Entity("annotation") { ["subject"] = "Price list", ["objectid"] = new EntityReference("pops_powersharedocument", document) });
            return (host, document, note);
        }

        [Fact]
        public void DeletingANoteDeletesItsUnopenedAttachmentsAndUnlinksTheOpenedOnes()
        {
            var (host, _, note) = Document();
            host.Service.Create(new Entity("pops_powershareattachment") { ["pops_documentguid"] = note.ToString(), ["pops_openedcount"] = 0 });
            host.Service.Create(new Entity("pops_powershareattachment") { ["pops_documentguid"] = note.ToString() });
            var opened = host.Service.Create(new Entity("pops_powershareattachment") { ["pops_documentguid"] = note.ToString(), ["pops_openedcount"] = 2 });
            var other = host.Service.Create(new Entity("pops_powershareattachment") { ["pops_documentguid"] = Guid.NewGuid().ToString() });

            host.Service.Delete("annotation", note);

            var left = host.Organization.Rows("pops_powershareattachment").ToDictionary(a => a.Id);
            Assert.Equal(new[] { opened, other }.OrderBy(k => k), left.Keys.OrderBy(k => k));
            Assert.Equal("", left[opened]["pops_documentguid"]);
        }

        [Fact]
        public void ADocumentWithNotesIsNotDeletedAndTheFaultNamesTheNotes()
        {
            var (host, document, _) = Document();
            host.Service.Create(new Entity("annotation") { ["filename"] = "terms.pdf", ["objectid"] = new EntityReference("pops_powersharedocument", document) });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete("pops_powersharedocument", document));

            Assert.Contains("remove the following notes from the PowerShare Document named 'Offer'", fault.Message);
            Assert.Contains("Price list", fault.Message);
            Assert.Contains("terms.pdf", fault.Message);
            Assert.DoesNotContain("unknown error", fault.Message);
            Assert.Single(host.Organization.Rows("pops_powersharedocument"));
        }

        [Fact]
        public void ADocumentWithoutNotesAndANoteOfAnotherRecordAreDeleted()
        {
            var (host, document, note) = Document();
            var account = host.Service.Create(new Entity("account") { ["name"] = "Contoso" });
            host.Service.Update(new Entity("annotation", note) { ["objectid"] = new EntityReference("account", account) });
            var attachment = host.Service.Create(new Entity("pops_powershareattachment") { ["pops_documentguid"] = note.ToString() });

            host.Service.Delete("annotation", note);
            host.Service.Delete("pops_powersharedocument", document);

            Assert.Empty(host.Organization.Rows("pops_powersharedocument"));
            Assert.Equal(attachment, host.Organization.Rows("pops_powershareattachment").Single().Id);
        }
    }
}
