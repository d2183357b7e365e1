using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part059
{
    public class GetAccountWebTrafficTests
    {
        [Fact]
        public void AnswersOnePageOfTheAccountsWebTraffic()
        {
            var host = Host.Start();
            foreach (var page in new[] { "/a", "/b", "/c" })
                host.Service.Create(new Entity("po_webtraffic") { ["po_isp"] = "Contoso", ["po_page"] = page });
            host.Service.Create(new Entity("po_webtraffic") { ["po_isp"] = "Fabrikam", ["po_page"] = "/x" });

            var reply = Json.Parse(host.Extension("po_powerwebtrafficconfiguration", "po_name", "po_value", "GetAccountWebTraffic",
                "{\"AccountName\":\"Contoso\",\"PageNumber\":2,\"PageSize\":2,\"SortColumn\":\"po_page\",\"Descending\":false}"));

            var rows = (object[])reply["entityCollection"];
            var paging = (Dictionary<string, object>)reply["pagingDetail"];
            Assert.Equal("/c", ((Dictionary<string, object>)rows[0])["Page"]);
            Assert.Single(rows);
            Assert.Equal(3, paging["TotalRecords"]);
            Assert.Equal(false, paging["MoreRecords"]);
        }
    }
}
