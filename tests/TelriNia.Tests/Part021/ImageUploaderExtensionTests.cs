using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part021
{
    public class ImageUploaderExtensionTests
    {
        // The image service is the product's cloud service, not rebuilt: the web role points at this machine, where
        // nothing listens, so a command that reaches the service answers with the service error.
        const string Service = "https://127.0.0.1:1";

        static CrmHost.CrmServer Start(bool webRole = true)
        {
            var host = Host.Start();
            if (webRole) host.Organization.Insert(new Entity("mspp_webrole") { ["mspp_name"] = "PowerPack Service", ["mspp_publicurl"] = Service });
            return host;
        }

        static string Upload(CrmHost.CrmServer host, string input) =>
            host.Extension("pe_powerpackemaillicensing", "pe_name", "pe_value", "ImageUploaderExtension", input);

        [Fact]
        public void GetCallsTheImageServiceOfThePowerPackServiceWebRole()
        {
            var host = Start();

            var reply = Json.Parse(Upload(host, "getphotos" + "3F2504E0-4F89-11D3-9A0C-0305E82C3301"));

            Assert.Equal(Service + "/PowerPackService.svc/Image", host.Trace.First());
            Assert.Equal(false, reply["Success"]);
            Assert.Equal(true, reply["RegError"]);
            Assert.Null(reply["Photos"]);
            Assert.StartsWith("Error Message: POST was not created due to a service error.", (string)reply["ErrorMsg"]);
        }

        [Fact]
        public void MissingWebRoleBadPhotoJsonAndSavedbTakeTheirOwnPaths()
        {
            Assert.Equal("PowerPack Service URI not found.", Upload(Start(webRole: false), "getphotos1"));

            var host = Start();
            var bad = Json.Parse(Upload(host, "save|id1|notjson"));
            Assert.Contains("error deserializing the object of type " + typeof(TelriNia.Xrm.PowerPack.PowerEmail.ImageUploaderExtensions.SavePhoto).FullName, (string)bad["ErrorMsg"]);
            Assert.Contains("Method 'Save Photo' start.", host.Trace);

            // "savedb" takes its own branch (the organization's record), not the photo save; a source row without a
            // value is sent as an empty source.
            host = Start();
            host.Organization.Insert(new Entity("source_entity") { ["source_filter_attribute"] = "source_filter_value" });
            var savedb = Json.Parse(Upload(host, "savedb|orgid|type"));
            Assert.Equal(true, savedb["RegError"]);
            Assert.DoesNotContain("deserializing", (string)savedb["ErrorMsg"]);
            Assert.DoesNotContain("source_value", (string)savedb["ErrorMsg"]);
            Assert.DoesNotContain("Method 'Save Photo' start.", host.Trace);
        }
    }
}
