using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part050
{
    public class WebFormPostTests
    {
        internal const int New = 311060000, Processing = 311060001, DetailsSelected = 311060002, Denied = 311060005, Failed = 311060006;

        /// <summary>A web form with one field, and the details JSON of a post of it: a value of that field and an attachment;
        /// the processor's cleanup setting (053) holds the given flag, or is absent.</summary>
        internal static (CrmServer, Guid, string) WebForm(bool? cleanupFlag = false)
        {
            var host = Host.Start();
            if (cleanupFlag != null) host.Organization.Insert(new Entity("powr_setting") { ["powr_name"] = "2.0.19.3 Solution Cleanup - Core (managed)", ["powr_value"] = "{\"AnyExist\":" + cleanupFlag.ToString().ToLower() + "}" });
            var form = host.Organization.Insert(new Entity("ppfm_webform") { ["ppfm_name"] = "Contact us" });
            var field = host.Organization.Insert(new Entity("powerf_webformfield") { ["ppfm_webform"] = new EntityReference("ppfm_webform", form) });
            var json = "{\"WebFormId\":\"" + form + "\",\"Subject\":\"Contact us 2024\",\"OverriddenCreatedOn\":\"\\/Date(1704067200000)\\/\",\"ActivityDetails\":["
                + "{\"FormFieldId\":\"" + field + "\",\"Name\":\"email\",\"Value\":\"ann@example.com\",\"OverriddenCreatedOn\":\"\\/Date(1704067200000)\\/\"},"
                + "{\"FormFieldId\":\"" + Guid.NewGuid() + "\",\"Name\":\"cv\",\"Value\":\"cv.pdf\",\"OverriddenCreatedOn\":\"\\/Date(1704067200000)\\/\"}]}";
            return (host, field, json);
        }

        static void AssertDetailsLinked(CrmServer host, Guid post, Guid field)
        {
            var details = host.Organization.Rows("ppfm_webformpostdetail").ToList();
            Assert.All(details, d => Assert.Equal(post, d.GetAttributeValue<EntityReference>("ppfm_activityid").Id));
            var email = details.Single(d => (string)d["ppfm_name"] == "email");
            Assert.Equal("ann@example.com", email["ppfm_value"]);
            Assert.Equal(field, email.GetAttributeValue<EntityReference>("ppfm_webformfield").Id);
            Assert.Equal("cv.pdf", details.Single(d => (string)d["ppfm_name"] == "_Attachment")["ppfm_value"]);
            var saved = host.Organization.Find("ppfm_webformpost", post);
            Assert.Equal("Contact us", saved["ppfm_name"]);
            Assert.Equal("Contact us 2024", saved["subject"]);
            Assert.Equal(new DateTime(2024, 1, 1), saved.GetAttributeValue<DateTime>("createdon"));
        }

        static int State(CrmServer host, Guid post) => host.Organization.Find("ppfm_webformpost", post).GetAttributeValue<OptionSetValue>("ppfm_state").Value;

        [Fact]
        public void ANewPostGetsItsDetailsAndIsHandedToTheProcessor()
        {
            var (host, field, json) = WebForm();

            var post = host.Service.Create(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(New), ["ppfm_name"] = json });

            AssertDetailsLinked(host, post, field);
            // State 311060001 hands the post to the processor (053), which ends at a hidden string: the post is denied.
            Assert.Contains(host.Trace, t => t.Contains("Hidden string 900"));
            Assert.Equal(Failed, State(host, post));
        }

        [Fact]
        public void APostSetToDetailsSelectedGetsItsDetails()
        {
            var (host, field, json) = WebForm();
            var post = host.Organization.Insert(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(New), ["ppfm_name"] = json });

            host.Service.Update(new Entity("ppfm_webformpost", post) { ["ppfm_state"] = new OptionSetValue(DetailsSelected) });

            AssertDetailsLinked(host, post, field);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APostWithoutDetailsOrOfAFormWithoutFieldsIsStillHandedToTheProcessor(bool withoutDetails)
        {
            var (host, field, json) = WebForm();
            if (withoutDetails) json = json.Substring(0, json.IndexOf(",\"ActivityDetails\"")) + "}";
            else host.Organization.Delete("powerf_webformfield", field);

            var post = host.Service.Create(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(New), ["ppfm_name"] = json });

            Assert.Equal(withoutDetails ? new string[0] : new[] { "_Attachment", "_Attachment" }, host.Organization.Rows("ppfm_webformpostdetail").Select(d => (string)d["ppfm_name"]));
            Assert.Equal("Contact us 2024", host.Organization.Find("ppfm_webformpost", post)["subject"]);
            Assert.Equal(Failed, State(host, post));
        }

        [Theory]
        [InlineData(New, true)]
        [InlineData(DetailsSelected, false)]
        public void ANewPostWhoseDetailsCanNotBeLinkedIsDenied(int state, bool unknownWebForm)
        {
            var (host, _, json) = WebForm();
            if (unknownWebForm) json = json.Replace(host.Organization.Rows("ppfm_webform").Single().Id.ToString(), Guid.NewGuid().ToString());

            var post = host.Service.Create(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(state), ["ppfm_name"] = json });

            Assert.Equal(Denied, State(host, post));
            // Only the state is written: no lookup to an unknown web form, which the server refuses.
            Assert.False(host.Organization.Find("ppfm_webformpost", post).Contains("ppfm_webform"));
        }

        [Fact]
        public void APostInAnotherStateIsLeftAsItIs()
        {
            var (host, _, json) = WebForm();
            var post = host.Organization.Insert(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(New), ["ppfm_name"] = json });

            host.Service.Update(new Entity("ppfm_webformpost", post) { ["ppfm_state"] = new OptionSetValue(311060004) });

            Assert.Equal(311060004, State(host, post));
            Assert.Empty(host.Organization.Rows("ppfm_webformpostdetail"));
        }

        [Theory]
        [InlineData(311060000, 311060002)]
        [InlineData(1, 1)]
        public void OnlyAPendingActivityDetailsAttachmentIsFetchedAndItEndsAtAHiddenString(int status, int after)
        {
            var host = Host.Start();

            var detail = host.Service.Create(new Entity("powf_webformactivitydetail") { ["statuscode"] = new OptionSetValue(status), ["powf_value"] = "{}" });

            Assert.Equal(after, host.Organization.Find("powf_webformactivitydetail", detail).GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(status == 311060000, host.Trace.Any(t => t.Contains("Hidden string 180")));
            Assert.Empty(host.Organization.Rows("annotation"));
        }
    }
}
