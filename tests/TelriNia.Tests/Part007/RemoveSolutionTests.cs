using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part007
{
    public class RemoveSolutionTests
    {
        static (CrmHost.CrmServer, Guid) Solution(string uniqueName, string historyResult)
        {
            var host = Host.Start();
            // Another solution's history, with the other result, and a row of this one without comments or result, do not decide.
            host.Organization.Insert(new Entity("solutionhistory") { ["msdyn_name"] = "PAOther", ["msdyn_action"] = "0", ["comments"] = "1", ["msdyn_result"] = historyResult == "2" ? "1" : "2" });
            host.Organization.Insert(new Entity("solutionhistory") { ["msdyn_name"] = uniqueName, ["msdyn_action"] = "0" });
            host.Organization.Insert(new Entity("solutionhistory") { ["msdyn_name"] = uniqueName, ["msdyn_action"] = "0", ["comments"] = "1", ["msdyn_result"] = historyResult });
            return (host, host.Service.Create(new Entity("solution") { ["uniquename"] = uniqueName, ["ismanaged"] = false }));
        }

        [Fact]
        public void AnUnmanagedPaSolutionNeedsTheManagedVersion()
        {
            var (host, id) = Solution("PALastActivity", "1");

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete("solution", id));

            Assert.Equal("PA Plugin Error:Managed version of solution is required for use.", fault.Detail.Message);
            Assert.NotNull(host.Organization.Find("solution", id));
        }

        [Theory]
        [InlineData("PALastActivity", "2")]
        [InlineData("Other", "1")]
        public void OtherSolutionsAreDeleted(string uniqueName, string historyResult)
        {
            // 047's RemoveSolution also runs on a solution's removal; its web-form service answers here.
            using (var webForms = new WebFormService())
            {
                var (host, id) = Solution(uniqueName, historyResult);
                host.Organization.Insert(new Entity("powerpackwebformserviceurl") { ["powerwebforms_serviceurl"] = webForms.Url });

                host.Service.Delete("solution", id);

                Assert.Empty(host.Organization.Rows("solution"));
            }
        }
    }
}
