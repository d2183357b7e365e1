using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part029
{
    public class PowerPhotoTests
    {
        const string LicenceRefused = "The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception.";

        static string Call(CrmServer host, string extension, string input) =>
            host.Extension("pw_poapplicationconfiguration", "pw_name", "pw_value", extension, input);

        static Dictionary<string, object> Run(CrmServer host, string extension, string input) => Json.Parse(Call(host, extension, input));

        static Dictionary<string, string> Settings(CrmServer host) =>
            host.Organization.Rows("pw_poapplicationconfiguration").ToDictionary(e => (string)e["pw_name"], e => (string)e["pw_value"]);

        static Guid Seed(CrmServer host, string entity, params (string, object)[] values)
        {
            var e = new Entity(entity);
            foreach (var (k, v) in values) e[k] = v;
            return host.Organization.Insert(e);
        }

        [Fact]
        public void ConfigStoresTheTwelveDefaultSettingsOnceWithTheOrganizationsMaximumFileSize()
        {
            var host = Host.Start();
            host.Organization.Find("organization", host.Organization.OrganizationId)["maximumfilesize"] = 5242880;

            Run(host, "ConfigExtension", "Config");
            var reply = Run(host, "ConfigExtension", "Config");

            var config = (Dictionary<string, object>)reply["Params"];
            Assert.Equal(new object[] { true, false, "Add ...", true, 305, 225, "5,120" },
                new[] { reply["Success"], reply["Upgraded"], config["_addText"], config["include_ResizePhoto"], config["_resizeHeight"], config["_resizeWidth"], config["_max"] });
            Assert.Equal(12, host.Organization.Rows("pw_poapplicationconfiguration").Count());
            Assert.Equal(new[] { "1", "0", "Set as Record Image" }, new[] { Settings(host)["resize_photo"], Settings(host)["savelocalfile"], Settings(host)["setrecordimage_text"] });
        }

        [Fact]
        public void ConfigReadsTheNewestRowOfEachSettingAndMarksAnOldPackageAsUpgraded()
        {
            var host = Host.Start();
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "resize_photo"), ("pw_value", "1"), ("createdon", new DateTime(2020, 1, 1)));
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "resize_photo"), ("pw_value", "0"), ("createdon", new DateTime(2021, 1, 1)));
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "view_text"), ("pw_value", "Open"), ("createdon", new DateTime(2021, 1, 1)));
            Seed(host, "customentity", ("objecttypecode", "pw_popackage"));

            var reply = Run(host, "ConfigExtension", "Config");

            var config = (Dictionary<string, object>)reply["Params"];
            Assert.Equal(new object[] { true, false, "Open", "0" }, new[] { reply["Upgraded"], config["include_ResizePhoto"], config["_viewText"], config["_max"] });
            Assert.Equal(13, host.Organization.Rows("pw_poapplicationconfiguration").Count());
        }

        [Fact]
        public void SaveRewritesEverySettingFromTheConfigurationSentBack()
        {
            var host = Host.Start();
            var config = (Dictionary<string, object>)Run(host, "ConfigExtension", "Config")["Params"];
            config["_addText"] = "New photo";
            config["include_ResizePhoto"] = false;
            config["_resizeHeight"] = 100;

            var reply = Run(host, "ConfigExtension", "Save:" + new JavaScriptSerializer().Serialize(config));

            Assert.Equal(false, ((Dictionary<string, object>)reply["Params"])["include_ResizePhoto"]);
            Assert.Equal(12, host.Organization.Rows("pw_poapplicationconfiguration").Count());
            Assert.Equal(new[] { "New photo", "0", "100", "225", "View Record" }, new[] { "add_text", "resize_photo", "resize_height", "resize_width", "view_text" }.Select(n => Settings(host)[n]));
        }

        [Fact]
        public void ResetRewritesTheDefaults()
        {
            var host = Host.Start();
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "add_text"), ("pw_value", "New photo"));
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "resize_height"), ("pw_value", "100"));

            Run(host, "ConfigExtension", "Reset");

            Assert.Equal(12, host.Organization.Rows("pw_poapplicationconfiguration").Count());
            Assert.Equal(new[] { "Add ...", "305", "1" }, new[] { Settings(host)["add_text"], Settings(host)["resize_height"], Settings(host)["resize_photo"] });
        }

        [Fact]
        public void FixDeletesTheOldVersionsEntitiesAndScript()
        {
            var host = Host.Start();
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "picklist&#59;view_text"), ("pw_value", "1"));
            foreach (var name in new[] { "pw_popackage", "pw_pofield", "pw_porecord", "pw_poselectedrecord", "pw_pofile" })
                Seed(host, "customentity", ("objecttypecode", name));
            Seed(host, "webresource", ("name", "pw_CPNPackageList.js"));

            var reply = Run(host, "ConfigExtension", "Fix");

            Assert.Equal(new object[] { true, true }, new[] { reply["Success"], reply["Upgraded"] });
            Assert.Equal(new[] { "osv;view_text" }, Settings(host).Keys);
            Assert.Equal(new[] { "pw_pofile" }, host.Organization.Rows("customentity").Select(e => (string)e["objecttypecode"]));
            Assert.Empty(host.Organization.Rows("webresource"));
        }

        [Fact]
        public void PhotosEndAtTheLicenceBeforeAnySettingIsRead()
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", "Photos&parentid=1&parentEntityName=account&entityId=2");

            Assert.Equal(new object[] { false, LicenceRefused }, new[] { reply["Success"], reply["ErrorMessage"] });
            Assert.Empty(host.Organization.Rows("pw_poapplicationconfiguration"));
        }

        [Theory]
        [InlineData("Save:", "Value cannot be null.")]
        [InlineData("Refresh", "Format of string has been entered wrong.")]
        public void ConfigInputThatNoActionTakesIsRefused(string input, string message)
        {
            var host = Host.Start();

            var reply = Run(host, "ConfigExtension", input);

            Assert.Equal(false, reply["Success"]);
            Assert.StartsWith(message, (string)reply["ErrorMessage"]);
            Assert.Empty(host.Organization.Rows("pw_poapplicationconfiguration"));
        }

        [Theory]
        [InlineData("save:{\"Record\":{\"Image\":\"AAEC\",\"MimeType\":\"image/png\",\"Oid\":\"1\"},\"Config\":{}}")]
        [InlineData("saveuploadedphoto:{\"Id\":\"$id\",\"Entity\":\"contact\",\"Image\":\"data:image/png;base64,AAEC\"}")]
        [InlineData("saveupdatedphotos:[{\"Id\":\"$id\",\"DefaultImage\":true}]")]
        public void SavingAPhotoEndsAtTheLicence(string input)
        {
            var host = Host.Start();
            var contact = Seed(host, "contact", ("fullname", "Ann Lee"));
            var photo = Seed(host, "pw_pofile", ("pw_default", false));

            var reply = Run(host, "PhotoExtension", input.Replace("$id", (input.Contains("contact") ? contact : photo).ToString()));

            Assert.Equal(new object[] { true, false, null }, new[] { reply["RegError"], reply["Success"], reply["SavedPhoto"] });
            Assert.Single(host.Organization.Rows("pw_pofile"));
            Assert.False(host.Organization.Find("contact", contact).Contains("entityimage"));
            Assert.Equal(false, host.Organization.Find("pw_pofile", photo)["pw_default"]);
        }

        [Fact]
        public void DeleteRemovesThePhoto()
        {
            var host = Host.Start();
            var photo = Seed(host, "pw_pofile", ("pw_blobdata", "AAEC"));

            var reply = Run(host, "PhotoExtension", "delete:" + photo);

            Assert.Equal(true, reply["Success"]);
            Assert.Empty(host.Organization.Rows("pw_pofile"));
        }

        [Fact]
        public void TheConfigurationRecordsNoteGivesTheImage()
        {
            var host = Host.Start();
            var config = Seed(host, "pp1_powerphotoconfig", ("name", "Money"));
            Seed(host, "annotation", ("objectid", new EntityReference("pp1_powerphotoconfig", config)), ("documentbody", "AAEC"), ("mimetype", "image/png"));

            var reply = Run(host, "PhotoExtension", "configwithmoneyrecord:" + config);
            var none = Call(host, "PhotoExtension", "configwithmoneyrecord:" + Guid.NewGuid());

            var photo = (Dictionary<string, object>)reply["SavedPhoto"];
            Assert.Equal(new object[] { true, "AAEC", "image/png", true }, new[] { reply["Success"], photo["Image"], photo["MimeType"], photo["DefaultImage"] });
            Assert.Equal("Could not retrieve configuration record", none);
        }

        [Fact]
        public void ANewFileIsSavedAgainWhileAFixenvRowExistsAndTheRowIsRemoved()
        {
            var host = Host.Start();
            Seed(host, "pw_poapplicationconfiguration", ("pw_name", "fixenv"), ("pw_value", "1"));

            var old = new DateTime(2020, 1, 1);

            var first = host.Service.Create(new Entity("pw_pofile") { ["pw_blobdata"] = "AAEC", ["modifiedon"] = old });
            var second = host.Service.Create(new Entity("pw_pofile") { ["pw_blobdata"] = "AAED", ["modifiedon"] = old });

            Assert.Empty(host.Organization.Rows("pw_poapplicationconfiguration"));
            Assert.NotEqual(old, host.Organization.Find("pw_pofile", first)["modifiedon"]);
            Assert.Equal(new object[] { "AAEC", old }, new[] { host.Organization.Find("pw_pofile", first)["pw_blobdata"], host.Organization.Find("pw_pofile", second)["modifiedon"] });
        }

        [Fact]
        public void CleanupReportsAndDeletesTheResizeRecords()
        {
            var host = Host.Start();
            Seed(host, "powercloud_resize", ("powercloud_original", "AAEC"));

            var before = Run(host, "PowerPhotoCleanupExtension", "");
            var after = Run(host, "PowerPhotoCleanupExtension", "Delete");

            Assert.Equal(new object[] { true, true, false }, new[] { before["AnyExist"], after["Success"], after["AnyExist"] });
            Assert.Empty(host.Organization.Rows("powercloud_resize"));
        }
    }
}
