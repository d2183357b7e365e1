using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part010
{
    public class PowerAttachmentTests
    {
        static System.Collections.Generic.Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("cwp_setting", "cwp_name", "cwp_value", extension, input));

        static Entity[] Settings(CrmServer host, string name) =>
            host.Organization.Rows("cwp_setting").Where(s => (string)s["cwp_name"] == name).ToArray();

        [Fact]
        public void GetAttachmentPathListsTheEntitiesAndCreatesTheDownloadSettingOnce()
        {
            var host = Host.Start();

            var first = Run(host, "DrariVanEntities", "Action=GetAttachmentPath");
            var second = Run(host, "DrariVanEntities", "Action=GetAttachmentPath");

            Assert.Equal(true, first["Success"]);
            Assert.Contains("Contact", ((object[])first["Entities"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(e => e["DisplayName"]));
            var setting = Settings(host, "Galvivia-Attachment-Download").Single();
            Assert.Equal(setting.Id.ToString(), first["RecordID"]);
            Assert.Equal(true, second["Success"]);
            Assert.Equal(first["RecordID"], second["RecordID"]);
        }

        [Fact]
        public void IsCurrentUserHasMetadataPrivilegesWritesTheAnswerIntoTheSetting()
        {
            var host = Host.Start();
            var id = host.Organization.Insert(new Entity("cwp_setting") { ["cwp_name"] = "Galvivia-Attachment-Download", ["cwp_value"] = "old" });

            var reply = Run(host, "DrariVanEntities", "IsCurrentUserHasMetadataPrivileges=1&LicenseKey=" + id + "&retVal=true");

            Assert.Equal(true, reply["Success"]);
            Assert.EndsWith("higher" + "true", (string)host.Organization.Find("cwp_setting", id)["cwp_value"]);
        }

        [Fact]
        public void RetriveUseCloudListsTheCloudAttachmentAndCloudRegistrationItsQuotesAttachments()
        {
            var host = Host.Start();
            var file = host.Organization.Insert(new Entity("cwp_attachment") { ["cwp_name"] = "a.pdf", ["cwp_url"] = "https://files/a.pdf", ["cwp_filesize"] = 12, ["createdon"] = new DateTime(2024, 1, 31) });

            var cloud = Run(host, "DrariVanEntities", "RetriveUseCloud=1&UseCloud=" + file);

            Assert.Equal(true, cloud["Success"]);
            var attachment = (System.Collections.Generic.Dictionary<string, object>)((object[])cloud["EmailAttachments"]).Single();
            Assert.Equal(new object[] { "a.pdf", "https://files/a.pdf", 12, "2024-01-31" }, new[] { attachment["Name"], attachment["URL"], attachment["Filesize"], attachment["CreatedOn"] });

            // A quote with an activity: the attachments that carry a note are listed from the related-attachments fetch.
            var quote = host.Organization.Insert(new Entity("quote"));
            var activity = Guid.NewGuid();
            host.Organization.Insert(new Entity("activitypointer", activity) { ["activityid"] = activity, ["regardingobjectid"] = new EntityReference("quote", quote) });
            host.Organization.Insert(new Entity("annotation") { ["objectid"] = new EntityReference("cwp_attachment", file), ["mimetype"] = "application/pdf" });
            // An attachment created by the quote's activity is listed too.
            var fromActivity = host.Organization.Insert(new Entity("cwp_attachment") { ["cwp_name"] = "b.pdf", ["cwp_createdbyemail"] = activity.ToString() });
            host.Organization.Insert(new Entity("annotation") { ["objectid"] = new EntityReference("cwp_attachment", fromActivity), ["mimetype"] = "application/pdf" });
            var related = Run(host, "DrariVanEntities", "RetriveUseCloud=1&CloudRegistration=" + quote);

            Assert.Equal("", related["ErrorMessage"]);
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, ((object[])related["EmailAttachments"]).Select(a => (string)((System.Collections.Generic.Dictionary<string, object>)a)["Name"]).OrderBy(n => n));

            // CloudRegistration with the attachment's own id lists it from its note-linked record.
            var own = Run(host, "DrariVanEntities", "RetriveUseCloud=1&CloudRegistration=" + file);
            attachment = (System.Collections.Generic.Dictionary<string, object>)((object[])own["EmailAttachments"]).Single();
            Assert.Equal(new object[] { "a.pdf", "https://files/a.pdf", 12, "2024-01-31" }, new[] { attachment["Name"], attachment["URL"], attachment["Filesize"], attachment["CreatedOn"] });
        }

        [Fact]
        public void GetLicenseValidCopiesTheLicenceKeyRowsAndDeletesTheOriginals()
        {
            var host = Host.Start();
            var original = host.Organization.Insert(new Entity("cwp_setting") { ["cwp_name"] = "Galvivia-License-Key", ["cwp_value"] = "a2V5LTE=" });

            var reply = Run(host, "DrariVanEntities", "GetLicenseValid=1");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(true, reply["IsLicenseExist"]);
            var copy = Settings(host, "Galvivia-License-Key").Single();
            Assert.NotEqual(original, copy.Id);
            Assert.Equal("a2V5LTE=", copy["cwp_value"]);
        }

        [Fact]
        public void MailsenderGeneratePassAndTheSharePointDownloadEndAtTheHiddenSiteAddress()
        {
            var host = Host.Start();

            var reply = Run(host, "DrariVanEntities", "MailsenderGeneratePass=1");
            var download = Run(host, "SPAttachmentExtension", "SPURL=https://sp/lib/a.pdf");

            Assert.Equal(false, reply["Success"]);
            Assert.StartsWith("Hidden string 6901", (string)reply["ErrorMessage"]);
            Assert.StartsWith("Hidden string 6901", (string)download["ErrorMessage"]);
            Assert.Equal("a.pdf", download["FileName"]);
            Assert.Null(download["SPFileContent"]);
        }

        [Fact]
        public void SPAttachmentListsTheRecordsNoteAttachmentsInTheUsersTimeZone()
        {
            var host = Host.Start();
            host.Organization.Find("usersettings", host.Organization.UserId)["timezonecode"] = 35;
            host.Organization.Insert(new Entity("timezonedefinition") { ["timezonecode"] = 35, ["bias"] = 300 });
            var account = host.Organization.Insert(new Entity("account") { ["name"] = "Contoso" });
            var note = host.Organization.Insert(new Entity("annotation")
            {
                ["objectid"] = new EntityReference("account", account), ["subject"] = "Contract", ["notetext"] = "signed",
                ["modifiedby"] = new EntityReference("systemuser", host.Organization.UserId) { Name = "Host User" }, ["modifiedon"] = new DateTime(2024, 1, 31, 15, 0, 0, DateTimeKind.Utc),
            });
            host.Organization.Insert(new Entity("cwp_attachment") { ["cwp_annotationid"] = note, ["cwp_name"] = "c.pdf", ["cwp_url"] = "https://sp/lib/c.pdf", ["cwp_filesize"] = 7 });

            var reply = Run(host, "SPAttachmentExtension", "entityid=" + account);

            var attachment = (System.Collections.Generic.Dictionary<string, object>)((object[])reply["SPAttachments"]).Single();
            Assert.Equal(new object[] { "Notes", note.ToString(), "Contract", "signed", "Host User", "01/31/2024 10:00 AM", "c.pdf", "https://sp/lib/c.pdf", 7 },
                new[] { "AttachmentParent", "RecordId", "Subject", "Description", "ModifiedBy", "ModifiedOn", "FileName", "FileURL", "FileSize" }.Select(k => attachment[k]));
        }

        [Fact]
        public void SharePointExtensionPostsTheSharePointCredentialsToTheCloud()
        {
            var host = Host.Start();
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var cloud = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(cloud);
            listener.Start();
            var served = Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write("true");
                return context.Request.Url.AbsolutePath + " " + body;
            });

            try
            {
                var reply = Run(host, "SharePointExtension", "{\"url\":\"https://sp\",\"userId\":\"ann\",\"pwd\":\"secret\",\"library\":\"Docs\",\"domain\":\"corp\",\"cloud\":\"" + cloud.TrimEnd('/') + "\",\"passwordEncrypted\":\"NO\"}");

                Assert.Equal(true, reply["Success"]);
                Assert.Equal("/_vti_bin/PowerAttachmentFiles.svc/UploadFile {\"Domain\":\"corp\",\"Library\":\"Docs\",\"Pwd\":\"secret\",\"Url\":\"https:\\/\\/sp\",\"UserId\":\"ann\"}", served.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TheCleanupExtensionHasNothingToRemove()
        {
            var reply = Run(Host.Start(), "PowerAttachmentCleanupExtension", "Delete");

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(false, reply["AnyExist"]);
        }
    }
}
