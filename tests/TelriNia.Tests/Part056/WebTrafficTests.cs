using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part056
{
    public class WebTrafficTests
    {
        [Fact]
        public void ADataRecordLendsItsPageViewAndUserToQueryStringsStillMissingThem()
        {
            var host = Host.Start();
            var page = new EntityReference("ppds_pwt_pageview", Guid.NewGuid());
            var user = new EntityReference("systemuser", host.Organization.UserId);
            var other = new EntityReference("ppds_pwt_pageview", Guid.NewGuid());
            var empty = host.Organization.Insert(new Entity("ppds_pwt_querystring") { ["ppds_pwt_name"] = "a=1&b=2" });
            var half = host.Organization.Insert(new Entity("ppds_pwt_querystring") { ["ppds_pwt_name"] = "a=1&b=2", ["ppds_pwt_pageviewid"] = other });
            var full = host.Organization.Insert(new Entity("ppds_pwt_querystring") { ["ppds_pwt_name"] = "a=1&b=2", ["ppds_pwt_pageviewid"] = other, ["ppds_pwt_userid"] = user });
            var elsewhere = host.Organization.Insert(new Entity("ppds_pwt_querystring") { ["ppds_pwt_name"] = "c=3" });

            host.Service.Create(new Entity("ppds_pwt_data") { ["ppds_pwt_pageviewid"] = page, ["ppds_pwt_userid"] = user, ["ppds_pwt_querystring"] = "a=1&b=2" });

            Entity Row(Guid id) => host.Organization.Find("ppds_pwt_querystring", id);
            Assert.Equal(page.Id, Row(empty).GetAttributeValue<EntityReference>("ppds_pwt_pageviewid").Id);
            Assert.Equal(user.Id, Row(empty).GetAttributeValue<EntityReference>("ppds_pwt_userid").Id);
            Assert.Equal(page.Id, Row(half).GetAttributeValue<EntityReference>("ppds_pwt_pageviewid").Id);
            Assert.Equal(other.Id, Row(full).GetAttributeValue<EntityReference>("ppds_pwt_pageviewid").Id);
            Assert.False(Row(elsewhere).Contains("ppds_pwt_userid"));
        }

        [Theory]
        [InlineData(true, 95)]
        [InlineData(false, 0)]
        public void AWebTrafficUpdateSetsTheSessionsLastVisitDuration(bool stored, int seconds)
        {
            var host = Host.Start();
            var start = new DateTime(2024, 3, 7, 10, 0, 0, DateTimeKind.Utc);
            var session = host.Organization.Insert(new Entity("cri_websession") { ["cri_name"] = "S-1", ["cri_lastvisitstimestamp"] = stored ? start : (object)null });
            var traffic = host.Organization.Insert(new Entity("webtraffic"));

            host.Service.Update(new Entity("webtraffic", traffic) { ["sessionid"] = "S-1", ["cri_lastvisitstimestamp"] = start.AddSeconds(95) });

            Assert.Equal(seconds, host.Organization.Find("cri_websession", session)["cri_lastvisitduration"]);
            Assert.Equal(false, host.Organization.Find("cri_websession", session)["cri_updatecontactprofile"]);
            Assert.Equal(false, host.Organization.Find("webtraffic", traffic)["cri_updatecontactprofile"]);
        }
    }
}
