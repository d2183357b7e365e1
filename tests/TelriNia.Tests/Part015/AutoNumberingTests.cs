using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace TelriNia.Tests.Part015
{
    public class AutoNumberingTests
    {
        [Theory]
        [InlineData("PowerAutoNumber", "Hidden string 7807")]
        [InlineData("Keywords", "Hidden string 7807")]
        [InlineData("RegisterStep", "Hidden string 7807")]
        [InlineData("RetrieveData", "Hidden string 1121")]
        public void EachJobEndsAtAHiddenString(string job, string fault)
        {
            var host = Host.Start();
            foreach (var step in host.Organization.Rows("sdkmessageprocessingstep").Where(s => ((string)s["name"]).EndsWith(" of salesorder")))
                step["statecode"] = new OptionSetValue(0);
            var id = host.Organization.Insert(new Entity("new_autonumber") { ["new_format"] = "1|ordernumber" });

            var e = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
            {
                if (job == "PowerAutoNumber") host.Service.Create(new Entity("salesorder") { ["name"] = "Order" });
                if (job == "Keywords") host.Service.Execute(new OrganizationRequest("new_PowerAutoNumberKeywords"));
                if (job == "RegisterStep") host.Service.Create(new Entity("new_autonumber") { ["new_format"] = "2|ordernumber" });
                if (job == "RetrieveData") host.Service.Retrieve("new_autonumber", id, new ColumnSet(true));
            });

            Assert.Contains(fault, e.Detail.Message);
            Assert.Empty(host.Organization.Rows("salesorder"));
            Assert.Single(host.Organization.Rows("new_autonumber"));
        }
    }
}
