using System.Collections;
using System;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerWebForm.Extensions;
using Xunit;

namespace TelriNia.Tests.Part045
{
    public class PowerWebFormExtensionTests
    {
        // The image and web-form services are the product's cloud services, not rebuilt: their addresses point at this
        // machine, where nothing listens.
        const string Service = "https://127.0.0.1:1/";

        /// <summary>Runs an extension as the PowerWebForm front ends do: a FetchXML query of the portal settings whose
        /// name condition names the extension and whose value condition carries its input.</summary>
        static string Run(CrmHost.CrmServer host, string name, string input)
        {
            var fetch = "<fetch><entity name='pp_portalsetting'><attribute name='pp_value' /><filter>"
                + "<condition attribute='pp_name' operator='eq' value='" + SecurityElement.Escape(name) + "' />"
                + "<condition attribute='pp_value' operator='eq' value='" + SecurityElement.Escape(input) + "' /></filter></entity></fetch>";
            return host.Service.RetrieveMultiple(new FetchExpression(fetch)).Entities.Single().GetAttributeValue<string>("pp_value");
        }

        static CrmHost.CrmServer Start(bool theme = true)
        {
            var host = Host.Start();
            if (theme) host.Organization.Insert(new Entity("pp_portalsetting") { ["pp_name"] = "BUILDER:THEME:DEFAULT", ["pp_value"] = Service });
            return host;
        }

        [Fact]
        public void DesignerCreatesALandingPageWithItsBulletsAndFootersAndReadsItBack()
        {
            var host = Start();
            var webForm = Guid.NewGuid();
            var page = "{\"Id\":\"00000000-0000-0000-0000-000000000000\",\"Name\":\"Spring\",\"Title\":\"Join us\",\"WebFormId\":\"" + webForm
                + "\",\"BulletList\":[{\"Bullet\":\"Free\"},{\"Bullet\":\"Fast\"}],\"FooterList\":[{\"FooterLinkText\":\"Home\",\"FooterLinkUrl\":\"https://example.com\"}]}";

            var created = Json.Parse(Run(host, "DesignerExtension", "NEW|" + page));
            var read = Json.Parse(Run(host, "DesignerExtension", "READ|" + created["PageId"]));

            Assert.Equal(true, created["Success"]);
            var landingPage = (IDictionary)((object[])read["LandingPage"])[0];
            Assert.Equal("Join us", landingPage["Title"]);
            Assert.Equal(webForm.ToString(), landingPage["WebFormId"]);
            Assert.Equal(new[] { "Fast", "Free" }, ((object[])read["LandingPageBullet"]).Cast<IDictionary>().Select(b => (string)b["Bullet"]).OrderBy(b => b));
            Assert.Equal("https://example.com", ((IDictionary)((object[])read["LandingPageFooter"])[0])["FooterLinkUrl"]);

            // A page without a web form is saved unlinked and read back with an empty web form id.
            var bare = (string)Json.Parse(Run(host, "DesignerExtension", "NEW|{\"Name\":\"Bare\",\"BulletList\":[],\"FooterList\":[]}"))["PageId"];
            Assert.Null(host.Organization.Find("pp_landingpage", new Guid(bare)).GetAttributeValue<EntityReference>("pp_webformid"));
            read = Json.Parse(Run(host, "DesignerExtension", "READ|" + bare));
            Assert.Equal(true, read["Success"]);
            Assert.Equal(Guid.Empty.ToString(), ((IDictionary)((object[])read["LandingPage"])[0])["WebFormId"]);
        }

        [Fact]
        public void DesignerSavesDeletesOrphansAndNeedsItsTheme()
        {
            Assert.Equal("You need to setup the configuration settings", Run(Start(theme: false), "DesignerExtension", "READ|" + Guid.NewGuid()));
            var host = Start(theme: false);
            host.Organization.Insert(new Entity("pp_portalsetting") { ["pp_name"] = "BUILDER:THEME:DEFAULT" });
            Assert.Equal("You need to setup the configuration settings", Run(host, "DesignerExtension", "READ|" + Guid.NewGuid()));

            host = Start();
            var pageId = host.Organization.Insert(new Entity("pp_landingpage") { ["pp_name"] = "Old", ["pp_webformid"] = new EntityReference("pp_webform", Guid.NewGuid()) });
            var kept = host.Organization.Insert(new Entity("pp_landingpagebullet") { ["pp_name"] = "Kept", ["pp_landingpageid"] = new EntityReference("pp_landingpage", pageId) });
            host.Organization.Insert(new Entity("pp_landingpagebullet") { ["pp_name"] = "Dropped", ["pp_landingpageid"] = new EntityReference("pp_landingpage", pageId) });
            var page = "{\"Id\":\"" + pageId + "\",\"Name\":\"New\",\"WebFormId\":\"" + Guid.NewGuid() + "\",\"BulletList\":[{\"BulletId\":\"" + kept
                + "\",\"Bullet\":\"Kept!\"},{\"Bullet\":\"Added\"}],\"FooterList\":[]}";

            Assert.Equal(true, Json.Parse(Run(host, "DesignerExtension", "SAVING|" + page))["Success"]);
            Assert.Equal("New", host.Organization.Find("pp_landingpage", pageId)["pp_name"]);
            Assert.Equal(new[] { "Added", "Kept!" }, host.Organization.Rows("pp_landingpagebullet").Select(b => (string)b["pp_name"]).OrderBy(b => b));

            Assert.Equal(true, Json.Parse(Run(host, "DesignerExtension", "DELETE|" + pageId))["Success"]);
            Assert.Empty(host.Organization.Rows("pp_landingpage"));

            // A photo upload is read as directory|filter|record and reaches the image service under the theme's address.
            var upload = Json.Parse(Run(host, "DesignerExtension", "UPLOAD|photos|*.png|{\"Record\":{\"FileName\":\"a.png\",\"Image\":\"AA==\"}}"));
            Assert.Equal(false, upload["Success"]);
            Assert.DoesNotContain("deserializ", (string)upload["ErrorMessage"]);

            // The image service's error log fails the gallery, the upload and the delete.
            using (var images = new WebFormService { Parts = "<Errorlog>Refused</Errorlog>" })
            {
                host = Start(theme: false);
                host.Organization.Insert(new Entity("pp_portalsetting") { ["pp_name"] = "BUILDER:THEME:DEFAULT", ["pp_value"] = images.Url });
                foreach (var input in new[] { "PHOTOS|photos|*.png", "UPLOAD|photos|*.png|{\"Record\":{\"FileName\":\"a.png\",\"Image\":\"AA==\"}}", "DELETEPHOTO|photos|*.png|a.png" })
                {
                    var reply = Json.Parse(Run(host, "DesignerExtension", input));
                    Assert.Equal(new object[] { false, "Refused" }, new[] { reply["Success"], reply["ErrorMessage"] });
                }
                Assert.Equal(new[] { "Retrieve", "Save", "Delete" }, images.Requests.Select(r => r.Split(' ')[1]));
            }
        }

        [Fact]
        public void WFTokenAndDesignerSessionAnswerTheOrganizationToken()
        {
            var host = Start();
            var token = Run(host, "WFToken", "");

            Assert.Equal(host.Organization.OrganizationId + "_" + host.Organization.OrganizationName, Encoding.UTF8.GetString(Convert.FromBase64String(token)));
            Assert.Equal(token, Json.Parse(Run(host, "DesignerExtension", "SESSION|"))["Base64URL"]);
        }

        [Fact]
        public void SupportFormAnswersOrganizationUserAndFeature()
        {
            var host = Start();
            host.Organization.Insert(new Entity("hntr_featurelicense") { ["hntr_name"] = "PowerWebForm", ["hntr_supporturl"] = "https://support.example.com/pwf" });

            var reply = Json.Parse(Run(host, "SupportFormExtension", ""));

            Assert.Equal(true, reply["Success"]);
            Assert.Equal(host.Organization.OrganizationName, reply["OrgName"]);
            Assert.Equal(1, reply["UserCount"]);
            Assert.Equal("user@example.com", reply["UserEmailAddress"]);
            Assert.Equal("1120", reply["FeatureCode"]);
            Assert.Equal("PowerWebForm", reply["SupportPageUrl"]);
            Assert.Equal("https://support.example.com/pwf", reply["PowerPackVersion"]);
        }

        [Fact]
        public void ConfigExtensionEndsAtItsHiddenString()
        {
            var reply = Json.Parse(Run(Start(), "ConfigExtension", "anything"));

            Assert.Equal(false, reply["Success"]);
            Assert.StartsWith("Hidden string 11814", (string)reply["ErrorMessage"]);
        }

        [Fact]
        public void GoogleCaptchaSendsTheKeysToTheWebFormServiceAndReportsItsRefusal()
        {
            using (var service = new WebFormService { Success = false, Message = "Invalid keys" })
            {
                var host = Start();
                host.Organization.Insert(new Entity("powerpackwebformserviceurl") { ["powerwebforms_serviceurl"] = service.Url });

                var reply = Json.Parse(Run(host, "GoogleCaptchaExtensions", "siteKey=site1, secretKey=secret1"));

                Assert.Equal(false, reply["Success"]);
                Assert.Matches("^/webforminternalservice.svc CreateAndUpdateCaptchaKeys .*>site1<.*>secret1<", Assert.Single(service.Requests));
                Assert.Contains(host.Trace, t => t.StartsWith("Dynamics WebFormService Key Update Failed. StackTrace : Invalid keys"));
                Assert.Equal("Arguments must be provided.", Json.Parse(Run(host, "GoogleCaptchaExtensions", " "))["ErrorMessage"]);
            }
        }

        [Fact]
        public void DispatcherReportsAConfigurationWithoutItsIdField()
        {
            var host = Start();
            var step = host.Organization.Rows("sdkmessageprocessingstep").Single(s => ((string)s["name"]).StartsWith(typeof(DrariVanAction).FullName));
            step["configuration"] = ((string)step["configuration"]).Replace("<entityIdField>pp_portalsettingid</entityIdField>", "");

            var reply = Json.Parse(Run(host, "WFToken", ""));

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("Failed to provide entity name, ID field name, or name / value field name", reply["ErrorMessage"]);
        }

        [Fact]
        public void DispatcherPassesOtherQueriesThrough()
        {
            var host = Start();
            var query = new QueryExpression("pp_portalsetting") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("pp_name", ConditionOperator.Equal, "WFToken");

            Assert.Equal(Service, Run(host, "BUILDER:THEME:DEFAULT", Service));
            Assert.Empty(host.Service.RetrieveMultiple(query).Entities);
        }
    }
}
