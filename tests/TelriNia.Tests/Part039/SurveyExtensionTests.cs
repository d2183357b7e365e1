using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part039
{
    public class SurveyExtensionTests
    {
        // The survey product's cloud services are not rebuilt: their addresses point at this machine, where nothing listens.
        const string Service = "https://127.0.0.1:1";

        /// <summary>Runs an extension as the survey's front ends do, through the extension configuration entity.</summary>
        static string Run(CrmHost.CrmServer host, string name, string input) =>
            host.Extension("carbon_extensionconfig", "carbon_name", "carbon_value", name, input);

        [Fact]
        public void DesignerCreatesAPageAndListsASurveysPages()
        {
            var host = Host.Start();
            var survey = Guid.NewGuid();
            host.Organization.Insert(new Entity("pps_page") { ["pps_survey"] = new EntityReference("pps_survey", survey), ["statuscode"] = new OptionSetValue(1), ["powersurvey_name"] = "Intro" });
            host.Organization.Insert(new Entity("pps_page") { ["pps_survey"] = new EntityReference("pps_survey", Guid.NewGuid()), ["statuscode"] = new OptionSetValue(1) });

            var created = Run(host, "DesignerExtension", "create/powersurvey_page/%%set clause{\"Name\":\"Welcome\",\"Header\":\"Hi\"}");
            var all = Run(host, "DesignerExtension", "getAll/" + survey + "/%%set clause");

            Assert.Contains("\"ErrorMessage\":\"Page created\"", created);
            Assert.Equal("Hi", host.Organization.Rows("powersurvey_page").Single()["powersurvey_header"]);
            Assert.Contains("\"Success\":true", all);
            Assert.Single(all.Split(new[] { "\"Survey\":" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("\"Survey\":\"" + survey + "\"", all);
            Assert.Contains("\"Name\":\"Intro\"", all);
        }

        [Fact]
        public void DesignerReportsAFailedReorderOrSaveAndDeletesAnswers()
        {
            var host = Host.Start();
            var question = host.Organization.Insert(new Entity("pps_question"));
            var expression = host.Organization.Insert(new Entity("pps_actionexpression"));
            var answer = host.Organization.Insert(new Entity("pps_answer"));

            // One of the ids is gone, and so is the question saved after its expression is deleted.
            var reorder = Json.Parse(Run(host, "DesignerExtension", "reorder/pps_dt/%%set clause{\"EntityName\":\"question\",\"Ids\":[\"" + question + "\",\"" + Guid.NewGuid() + "\"]}"));
            var save = Json.Parse(Run(host, "DesignerExtension", "delete2/pps_dt/%%set clause{\"Id\":\"" + Guid.NewGuid() + "\",\"DeleteActions\":[\"" + expression + "\"]}"));
            var delete = Json.Parse(Run(host, "DesignerExtension", "delete/pps_dt/%%set clause{\"EntityName\":\"answers\",\"Id\":\"" + answer + "\"}"));

            Assert.Equal(false, reorder["Success"]);
            Assert.Equal(0, host.Organization.Find("pps_question", question)["powersurvey_displayorder"]);
            Assert.Equal(false, save["Success"]);
            Assert.Empty(host.Organization.Rows("pps_actionexpression"));
            Assert.Equal(true, delete["Success"]);
            Assert.Empty(host.Organization.Rows("pps_answer"));

            // A question saved with an answer to delete keeps its own id for the reply and its expressions.
            var saved = host.Organization.Insert(new Entity("pps_question"));
            var dropped = host.Organization.Insert(new Entity("pps_answer"));
            var reply = Json.Parse(Run(host, "DesignerExtension", "delete2/pps_dt/%%set clause{\"Id\":\"" + saved + "\",\"DeleteAnswers\":[\"" + dropped + "\"],\"ActionExpressions\":[{\"Operator\":\"equals\"}]}"));

            Assert.Equal(saved.ToString(), reply["ItemId"]);
            Assert.Empty(host.Organization.Rows("pps_answer"));
            Assert.Equal(saved, ((EntityReference)host.Organization.Rows("pps_actionexpression").Single()["powersurvey_surveyquestion"]).Id);
        }

        [Fact]
        public void ConfigExtensionSeedsItsRowsOnceAndValidatesTheKeyAtTheService()
        {
            var host = Host.Start();
            var key = host.Organization.Insert(new Entity("carbon_extensionconfig") { ["carbon_name"] = "API-KEY", ["carbon_value"] = "mine", ["carbon_secured"] = "false" });

            Assert.Contains("\"Success\":true", Run(host, "ConfigExtension", "refreshconfigs"));
            Run(host, "ConfigExtension", "refreshconfigs");

            var rows = host.Organization.Rows("carbon_extensionconfig").ToDictionary(r => (string)r["carbon_name"]);
            Assert.Equal(new[] { "API-KEY", "CLICKONCE-URL", "SERVICE-URL" }, rows.Keys.OrderBy(k => k));
            Assert.Equal("mine", rows["API-KEY"]["carbon_value"]);
            Assert.Equal("YOUR-API-KEY", rows["API-KEY"]["carbon_value2"]);
            Assert.Equal("false", rows["API-KEY"]["carbon_secured"]);
            Assert.Equal("http://service.vendor.example/carbon/CRM.svc/Credential", rows["SERVICE-URL"]["carbon_value"]);

            // The credential service's address is the SERVICE-URL row's base address.
            rows["SERVICE-URL"]["carbon_value2"] = Service + "/";
            var validated = Json.Parse(Run(host, "ConfigExtension", "validatekey"));
            Assert.Equal(false, validated["Success"]);
            Assert.NotEqual("", validated["ErrorMessage"]);
        }

        [Fact]
        public void ImageUploaderBuildsTheUploaderAddressAndAsksTheImageService()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("bsp_license") { ["bsp_url"] = Service });

            var page = Json.Parse(Run(host, "ImageUploaderExtension", "GET_PAGE:org|web"));
            var signIn = Json.Parse(Run(host, "ImageUploaderExtension", "GET_PAGE:org|web|ann&co|p=1"));
            var photos = Json.Parse(Run(host, "ImageUploaderExtension", "RETRIEVE_ALL:org|web"));

            var url = (string)page["Base64URL"];
            Assert.StartsWith(Service + "/Uploader?p=", url);
            Assert.Equal("OrgId=" + host.Organization.OrganizationId + "&Context=org&Web=web",
                Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(url.Substring(url.IndexOf("p=") + 2)))));
            url = (string)signIn["Base64URL"];
            Assert.EndsWith("&Usr=ann%26co&Pwd=p%3D1",
                Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(url.Substring(url.IndexOf("p=") + 2)))));
            Assert.Equal(true, photos["RegError"]);
            Assert.Contains("ConnectFailure", (string)photos["ErrorMsg"]);
            Assert.Equal("N", Run(Host.Start(), "ImageUploaderExtension", "GET_PAGE:org|web"));
            host.Organization.Rows("bsp_license").Single().Attributes.Remove("bsp_url");
            Assert.Equal("N", Run(host, "ImageUploaderExtension", "GET_PAGE:org|web"));
        }

        [Fact]
        public void FormExtensionReturnsTheMappedNameAndEmailOnly()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("ps_entityconfiguration") { ["ps_entitylogicalname"] = "contact", ["ps_nameattribute"] = "fullname", ["ps_emailaddressattribute"] = "emailaddress1" });
            var ann = host.Organization.Insert(new Entity("contact") { ["fullname"] = "Ann Lee", ["emailaddress1"] = "ann@example.com" });
            var acme = host.Organization.Insert(new Entity("account") { ["name"] = "Acme", ["emailaddress1"] = "info@acme.example" });
            host.Organization.Insert(new Entity("ps_entityconfiguration") { ["ps_entitylogicalname"] = "lead", ["ps_nameattribute"] = "fullname" });
            var bo = host.Organization.Insert(new Entity("lead") { ["fullname"] = "Bo Ray", ["emailaddress1"] = "bo@example.com" });

            var contact = Json.Parse(Run(host, "FormExtension", "ps_ImageFileUploadControlFn" + ann + "|contact"));
            var account = Json.Parse(Run(host, "FormExtension", "ps_ImageFileUploadControlFn" + acme + "|account"));
            var lead = Json.Parse(Run(host, "FormExtension", "ps_ImageFileUploadControlFn" + bo + "|lead"));

            Assert.Equal("Ann Lee", contact["RecordName"]);
            Assert.Equal("ann@example.com", contact["RecordEmailAddress"]);
            Assert.Equal(true, account["Success"]);
            Assert.Equal("", account["RecordName"]);
            // With no e-mail column configured, only the name is returned.
            Assert.Equal("Bo Ray", lead["RecordName"]);
            Assert.Equal("", lead["RecordEmailAddress"]);
        }

        [Fact]
        public void CloudMigrationEndsAtTheHiddenStringOfItsMessage()
        {
            var host = Host.Start();

            var reply = Json.Parse(Run(host, "CloudDBMigrationExtension", "ss"));

            Assert.Equal(false, reply["Success"]);
            Assert.Equal("Exception has been thrown by the target of an invocation.", reply["ErrorMessage"]);
            Assert.DoesNotContain(host.Trace, t => t.Contains("strParams"));
        }
    }
}
