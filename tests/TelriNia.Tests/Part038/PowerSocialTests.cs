using System;
using System.Linq;
using System.ServiceModel;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;

namespace TelriNia.Tests.Part038
{
    public class PowerSocialTests
    {
        const int Scheduled = 363980000, Completed = 363980001;

        /// <summary>The stand-in with the user in a field security profile that may set send-now (or only read it), or in none.</summary>
        static CrmServer Start(bool approver, int canUpdate = 4)
        {
            var host = Host.Start();
            if (approver)
            {
                var profile = host.Organization.Insert(new Entity("fieldsecurityprofile") { ["name"] = "Social approvers" });
                host.Organization.Insert(new Entity("systemuserprofiles") { ["systemuserid"] = host.Organization.UserId, ["fieldsecurityprofileid"] = profile });
                host.Organization.Insert(new Entity("fieldpermission")
                {
                    ["fieldsecurityprofileid"] = new EntityReference("fieldsecurityprofile", profile), ["entityname"] = "posoc_socialpost",
                    ["attributelogicalname"] = "posoc_sendmessagenow", ["cancreate"] = new OptionSetValue(4), ["canupdate"] = new OptionSetValue(canUpdate),
                });
            }
            return host;
        }

        static Entity Post(CrmServer host, Guid id) => host.Organization.Find("posoc_socialpost", id);

        [Fact]
        public void APostSentNowByAnApproverIsCompleted()
        {
            var host = Start(true);
            var id = host.Service.Create(new Entity("posoc_socialpost") { ["posoc_message"] = "Hello", ["posoc_sendmessagenow"] = true });

            Assert.Equal(Completed, Post(host, id).GetAttributeValue<OptionSetValue>("posoc_poststatus").Value);
            Assert.True(Post(host, id).GetAttributeValue<bool>("posoc_sendmessagenow"));
        }

        [Theory]
        [InlineData(true, null, true, Completed)]
        [InlineData(false, true, false, Scheduled)]
        [InlineData(false, null, null, null)]
        [InlineData(true, true, false, Scheduled, 0)]
        public void ANewPostsStatusFollowsTheSendNowPermission(bool approver, bool? sendNow, bool? storedSendNow, int? status, int canUpdate = 4)
        {
            var host = Start(approver, canUpdate);
            var post = new Entity("posoc_socialpost") { ["posoc_message"] = "Hello" };
            if (sendNow != null) post["posoc_sendmessagenow"] = sendNow.Value;

            var stored = Post(host, host.Service.Create(post));

            Assert.Equal(storedSendNow, stored.GetAttributeValue<bool?>("posoc_sendmessagenow"));
            Assert.Equal(status, stored.GetAttributeValue<OptionSetValue>("posoc_poststatus")?.Value);
        }

        [Theory]
        [InlineData(true, Completed)]
        [InlineData(false, Scheduled)]
        public void ChangingSendNowSetsTheStatus(bool sendNow, int status)
        {
            var host = Start(false);
            var id = host.Service.Create(new Entity("posoc_socialpost") { ["posoc_message"] = "Hello" });

            host.Service.Update(new Entity("posoc_socialpost", id) { ["posoc_sendmessagenow"] = sendNow });

            Assert.Equal(status, Post(host, id).GetAttributeValue<OptionSetValue>("posoc_poststatus").Value);
        }

        [Fact]
        public void ASentPostCannotBeChanged()
        {
            var host = Start(true);
            var id = host.Service.Create(new Entity("posoc_socialpost") { ["posoc_message"] = "Hello", ["posoc_sent"] = true });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Update(new Entity("posoc_socialpost", id) { ["posoc_message"] = "Changed" }));

            Assert.Equal("This has already been sent out and cannot be modified, please create a new one.", fault.Detail.Message);
            Assert.Equal("Hello", Post(host, id)["posoc_message"]);
        }

        [Fact]
        public void PublishingAPostsLinksEndsAtTheHiddenStrings()
        {
            var host = Start(true);
            var id = host.Service.Create(new Entity("posoc_socialpost") { ["posoc_message"] = "Read http://bit.ly/abc" });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
                host.Service.Update(new Entity("posoc_socialpost", id) { ["posoc_publish"] = new OptionSetValue(363980002) }));

            Assert.Contains("Hidden string 3776: the obfuscator's string table is not in the source.", fault.Detail.Message);
            Assert.Empty(host.Organization.Rows("posoc_url"));
            Assert.False(Post(host, id).Contains("posoc_publish"));
        }

        [Fact]
        public void TheLicenceLibraryRefusesItsKeyWhenItLoads()
        {
            var host = Start(false);
            var info = new ConfigEntityInfo { EntityName = "posoc_powersocialconfiguration", NameField = "posoc_name", ValueField = "posoc_value", NameFieldValue = "wp_integration" };
            foreach (var key in new[] { "a2V5LTE=", "a2V5LTI=" })
                host.Organization.Insert(new Entity(info.EntityName) { [info.NameField] = info.NameFieldValue, [info.ValueField] = key });

            var e = Assert.Throws<TypeInitializationException>(() => LicenseKeyStatus.ConfirmRegistration(info, "PowerSocial",
                host.Organization.OrganizationId, host.Organization.OrganizationName, host.Service));

            Assert.StartsWith("RSA modulus is even", e.InnerException.Message);
            Assert.Equal(2, host.Organization.Rows(info.EntityName).Count());
        }
    }
}
