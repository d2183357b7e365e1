using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations;
using Xunit;

namespace TelriNia.Tests.Part040
{
    public class SurveyPluginTests
    {
        const string LicenceRefused = "System.TypeInitializationException: The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception.";

        [Fact]
        public void SyncPluginsEndAtTheLicenceAndNothingIsSaved()
        {
            var host = Host.Start();
            var page = host.Organization.Insert(new Entity("pps_page") { ["pps_name"] = "Welcome" });
            foreach (var (plugin, entity) in new[] { ("PluginSurvey", "pc_surveyplus"), ("PluginPage", "pps_page"), ("PluginSection", "pp_section"),
                ("PluginQuestion", "pss_question"), ("PluginAnswer", "ppds_answer"), ("PluginExpression", "ppds_expression") })
            {
                var create = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity(entity) { ["name"] = "New" }));
                Assert.EndsWith(plugin + ": Create of " + entity + ": " + LicenceRefused, create.Detail.Message);
                Assert.DoesNotContain(host.Organization.Rows(entity), r => r.GetAttributeValue<string>("name") == "New");
            }
            var update = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity("pps_page", page) { ["pps_name"] = "Hello" }));
            var delete = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete("pps_page", page));

            Assert.EndsWith("PluginPage: Update of pps_page: " + LicenceRefused, update.Detail.Message);
            Assert.EndsWith("PluginDeleteOperation: Delete of pps_page: " + LicenceRefused, delete.Detail.Message);
            Assert.Equal("Welcome", host.Organization.Find("pps_page", page)["pps_name"]);
        }

        [Fact]
        public void TheSurveyLinkOfAnEmailEndsAtTheLicence()
        {
            var host = Host.Start();
            foreach (var step in host.Organization.Rows("sdkmessageprocessingstep").Where(s => ((string)s["name"]).StartsWith(typeof(ProcessEmail).FullName)))
                step["statecode"] = new OptionSetValue(0);

            var create = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity("email") { ["description"] = "Tell us", ["powerpackplus_surveyid"] = "s1" }));

            Assert.EndsWith("ProcessEmail: Create of email: " + LicenceRefused, create.Detail.Message);
            Assert.Empty(host.Organization.Rows("email"));
        }

        [Fact]
        public void RegisteringTheApplicationUrlPushesTheFeatureToTheSurveyService()
        {
            var host = Host.Start();

            // The survey service is the product's cloud service, not rebuilt: the address points at this machine.
            var create = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Create(new Entity("pows_config") { ["pows_name"] = "applicationurl", ["pows_value"] = "https://127.0.0.1:1" }));
            host.Service.Create(new Entity("pows_config") { ["pows_name"] = "other", ["pows_value"] = "https://127.0.0.1:1" });
            // An update of the address alone takes the name from the step's pre-image.
            var saved = host.Organization.Insert(new Entity("pows_config") { ["pows_name"] = "applicationurl", ["pows_value"] = "https://127.0.0.1:1" });
            var update = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity("pows_config", saved) { ["pows_value"] = "https://127.0.0.1:2" }));

            Assert.Contains("ISurveyDesignService.InsertOrgFeatureData", create.Detail.Message);
            Assert.Contains("ConnectFailure", create.Detail.Message);
            Assert.Contains("ISurveyDesignService.UpdateOrgFeatureData", update.Detail.Message);
            Assert.Equal(new[] { "other", "applicationurl" }, host.Organization.Rows("pows_config").Select(r => (string)r["pows_name"]));
            Assert.Equal("https://127.0.0.1:1", host.Organization.Find("pows_config", saved)["pows_value"]);
        }

        [Fact]
        public void ScoreGradesTheAnswersOfAResponse()
        {
            var host = Host.Start();
            Guid response = Guid.NewGuid(), profile = Guid.NewGuid(), colour = Guid.NewGuid(), size = Guid.NewGuid(), comment = Guid.NewGuid(), photo = Guid.NewGuid(), city = Guid.NewGuid(), town = Guid.NewGuid();
            Guid Answer(Guid question, string text, string type = "Choice") => host.Organization.Insert(new Entity("pps_userresponse")
            {
                ["pps_autonumberid"] = new EntityReference("pps_publishedquestionnaire", response), ["pps_questionid"] = new EntityReference("pps_question", question),
                ["pps_questionname"] = "Q", ["pps_questiontype"] = type, ["pps_sectionindex"] = 0, ["pps_responsespacetext"] = text,
            });
            void Rule(Guid question, string value, int score, int type = 1, string op = "equals")
            {
                var rule = new Entity("pps_surveyquestionpair")
                {
                    ["pps_compositesurveycompositepublishedquestionnaire"] = new EntityReference("pps_surveycompositepublishedquestionnaire", profile),
                    ["pps_questionid"] = new EntityReference("pps_question", question), ["pps_variablename"] = "v", ["pps_questionscore"] = score, ["pps_questiontype"] = new OptionSetValue(type),
                    ["pps_requiredcorrect"] = 0, ["pps_scoreoperator"] = op, ["pps_scorevalue"] = value,
                };
                host.Organization.Insert(rule);
            }
            var right = Answer(colour, "Blue");
            var wrong = Answer(size, "Small");
            var unscored = Answer(comment, "Nice");
            Rule(colour, "Blue", 5);
            Rule(size, "Large", 3);
            // Text-box answers that are not numbers are compared as text.
            var named = Answer(city, "Paris", "Text Box");
            var other = Answer(town, "Rome", "Text Box");
            Rule(city, "Paris", 2, 6);
            Rule(town, "Paris", 1, 6, "does not equal");
            // An image question scores by its correct options.
            var picked = Answer(photo, "cat.png", "Image");
            Rule(photo, null, 4, 10);
            host.Organization.Insert(new Entity("pps_questionoption") { ["pps_questionid"] = new EntityReference("pps_question", photo), ["pps_iscorrectanswer"] = true, ["pps_data"] = "cat.png" });
            host.Organization.Insert(new Entity("pps_questionoption") { ["pps_questionid"] = new EntityReference("pps_question", photo), ["pps_iscorrectanswer"] = false, ["pps_data"] = "dog.png" });

            host.Service.Create(new Entity("pps_publishedquestionnaire", response)
            {
                ["pps_publishedquestionnaireid"] = response, ["pps_autonumberid"] = new EntityReference("pps_surveycompositepublishedquestionnaire", profile),
            });

            var scored = host.Organization.Find("pps_publishedquestionnaire", response);
            Assert.Equal(true, scored["pps_scored"]);
            Assert.Equal(12, scored["pps_questionscore"]);
            Assert.Equal(2, host.Organization.Find("pps_userresponse", named)["pps_questionscore"]);
            Assert.Equal(1, host.Organization.Find("pps_userresponse", other)["pps_questionscore"]);
            Assert.Equal(5, host.Organization.Find("pps_userresponse", right)["pps_questionscore"]);
            Assert.Equal(4, host.Organization.Find("pps_userresponse", picked)["pps_questionscore"]);
            Assert.Equal(0, host.Organization.Find("pps_userresponse", wrong)["pps_questionscore"]);
            Assert.False(host.Organization.Find("pps_userresponse", unscored).Contains("pps_questionscore"));

            var empty = Guid.NewGuid();
            host.Service.Create(new Entity("pps_publishedquestionnaire", empty) { ["pps_publishedquestionnaireid"] = empty });
            Assert.Equal(true, host.Organization.Find("pps_publishedquestionnaire", empty)["pps_scored"]);
            Assert.False(host.Organization.Find("pps_publishedquestionnaire", empty).Contains("pps_questionscore"));
        }

        [Fact]
        public void ANewSurveyGetsVoidedPlaceholderInviteAndResponse()
        {
            var host = Host.Start();
            var sentTo = Guid.NewGuid();

            host.Service.Create(new Entity("pspc_survey") { ["pspc_sentto_id"] = sentTo });

            var invite = host.Organization.Rows("pspc_surveyinvite").Single();
            var sent = host.Organization.Rows("pspc_sentresponse").Single();
            Assert.Equal(sentTo, ((EntityReference)invite["pspc_sentresponse"]).Id);
            Assert.Equal(invite.Id, ((EntityReference)sent["pspc_surveyinvite"]).Id);
            Assert.Equal(true, invite["pspc_isvoided"]);
            Assert.Equal(true, sent["pspc_isvoided"]);
        }

        [Fact]
        public void ACompletedSurveyEmailsItsLogToTheResponsesAddresses()
        {
            var host = Host.Start();
            var owner = host.Organization.Insert(new Entity("systemuser") { ["fullname"] = "Sam" });
            var response = host.Organization.Insert(new Entity("pps_response") { ["pps_log"] = "a@example.com;b@example.com", ["ownerid"] = new EntityReference("systemuser", owner) });
            var mail = host.Organization.Insert(new Entity("pps_surveyemail")
            {
                ["regardingobjectid"] = new EntityReference("pps_response", response), ["pps_subject"] = "Done", ["pps_message"] = "Thanks",
                ["ownerid"] = new EntityReference("systemuser", owner),
            });

            host.Service.Update(new Entity("pps_surveyemail", mail) { ["pps_result"] = 2 });
            Assert.Empty(host.Organization.Rows("email"));
            // The e-mail's recipients are the log's addresses, which resolve to no record: the server refuses to send it.
            var send = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity("pps_surveyemail", mail) { ["pps_sentemailstatus"] = true }));

            Assert.Equal("An e-mail must have at least one recipient before it can be sent.", send.Detail.Message);
            Assert.Empty(host.Organization.Rows("email"));
        }

        [Fact]
        public void ACompletedSurveyEmailWithACampaignNamesItInTheLogAndRecordsACampaignResponse()
        {
            var host = Host.Start();
            var owner = host.Organization.Insert(new Entity("systemuser") { ["fullname"] = "Sam" });
            var contact = host.Organization.Insert(new Entity("contact") { ["fullname"] = "Sol Tate", ["emailaddress1"] = "sol@example.com" });
            var response = host.Organization.Insert(new Entity("pps_response")
            {
                ["pps_log"] = "a@example.com", ["ownerid"] = new EntityReference("systemuser", owner), ["pps_sendcopyto"] = new EntityReference("contact", contact),
            });
            var mail = host.Organization.Insert(new Entity("pps_surveyemail")
            {
                ["regardingobjectid"] = new EntityReference("pps_response", response), ["pps_campaignid"] = new EntityReference("contact", contact),
                ["pps_subject"] = "Done", ["pps_message"] = "Thanks", ["ownerid"] = new EntityReference("systemuser", owner),
            });
            host.Service.Update(new Entity("organization", host.Organization.OrganizationId) { ["allowunresolvedpartiesonemailsend"] = true });

            host.Service.Update(new Entity("pps_surveyemail", mail) { ["pps_sentemailstatus"] = true });

            Assert.Contains("Email send to: Sol Tate", host.Organization.Rows("email").Single().GetAttributeValue<string>("description"));
            var campaignResponse = host.Organization.Rows("campaignresponse").Single();
            Assert.Equal(contact, ((EntityReference)campaignResponse["pps_campaignid"]).Id);
            Assert.Equal("Select Account: Thanks", campaignResponse["pps_message"]);

            // Without a campaign the e-mail is sent all the same, and no campaign response is recorded.
            var plain = host.Organization.Insert(new Entity("pps_surveyemail")
            {
                ["regardingobjectid"] = new EntityReference("pps_response", response), ["pps_subject"] = "Done", ["pps_message"] = "Thanks", ["ownerid"] = new EntityReference("systemuser", owner),
            });
            host.Service.Update(new Entity("pps_surveyemail", plain) { ["pps_sentemailstatus"] = true });
            Assert.Equal(2, host.Organization.Rows("email").Count());
            Assert.Single(host.Organization.Rows("campaignresponse"));
        }
    }
}
