using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerWebForm;
using Xunit;

namespace TelriNia.Tests.Part051
{
    public class ProcessWebinarRegistrationTests
    {
        static (CrmHost.CrmServer, Guid) Post(string logLevel)
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poc_configuration") { ["poc_name"] = "LogLevel", ["poc_value"] = logLevel });
            host.Organization.Insert(new Entity("poc_configuration") { ["poc_name"] = "GoTo Webinar Access Token", ["poc_value"] = "token-1" });
            return (host, host.Organization.Insert(new Entity("poc_webformpost")));
        }

        static string[] Log(CrmHost.CrmServer host) =>
            host.Organization.Rows("poc_plugintracelogbase").Select(l => l["poc_loglevel"] + " " + l["poc_message"]).ToArray();

        [Fact]
        public void ARegistrationEndsAtAHiddenColumnName()
        {
            var (host, post) = Post("info");
            var form = new EntityReference("poc_activitydetail", host.Organization.Insert(new Entity("poc_activitydetail") { ["poc_name"] = "Webinar" }));

            host.Service.Update(new Entity("poc_webformpost", post) { ["poc_activitydetailid"] = form });

            var log = Log(host);
            Assert.Equal("Info Generic:objActivityDetail != null linked activity detail record found ID:" + form.Id, log[0]);
            Assert.StartsWith("Error Generic: - Exception:\nUnexpected Exception\nMessage: Hidden string 1465: ", log[1]);
            Assert.Equal(2, log.Length);
            Assert.Equal("token-1", host.Organization.Rows("poc_configuration").Single(c => (string)c["poc_name"] != "LogLevel")["poc_value"]);
            Assert.DoesNotContain(host.Trace, t => t.Contains("GoTo") || t.Contains("Registrant"));
        }

        [Fact]
        public void APostWithoutItsActivityDetailOnlyWarns()
        {
            var (host, post) = Post("warn");

            host.Service.Update(new Entity("poc_webformpost", post) { ["poc_name"] = "Sent" });

            Assert.Equal(new[] { "Warn TelriNiaWebFormDataExporttoExcel1.3.50542.679 - objActivityDetail == null" }, Log(host));
        }

        [Fact]
        public void AStoredPasswordReadsBackWithItsKeyAndRgb()
        {
            string key = ProcessWebinarRegistration.CreateEncryptionKey(), rgb = ProcessWebinarRegistration.CreateEncryptionRGB();

            var stored = ProcessWebinarRegistration.EncryptString("s3cret & more", rgb, key);

            Assert.Matches("^[A-Z]{32}$", key);
            Assert.Matches("^[A-Z]{16}$", rgb);
            Assert.Equal("s3cret & more", ProcessWebinarRegistration.DecryptString(stored, rgb, key));
            string otherKey = ProcessWebinarRegistration.CreateEncryptionKey(), read;
            try { read = ProcessWebinarRegistration.DecryptString(stored, rgb, otherKey); }
            catch (System.Security.Cryptography.CryptographicException) { read = null; }
            Assert.NotEqual("s3cret & more", read);
        }
    }
}
