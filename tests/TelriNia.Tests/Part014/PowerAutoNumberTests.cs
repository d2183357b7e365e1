using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Service;
using Xunit;

namespace TelriNia.Tests.Part014
{
    public class PowerAutoNumberTests
    {
        static string Number(CrmHost.CrmServer host, Guid id) => host.Organization.Find("quote", id).GetAttributeValue<string>("quotenumber");

        [Fact]
        public void AQuoteGetsTheDefaultWhileTheNumberingServiceCannotBeReachedAndKeepsAGivenNumber()
        {
            var host = Host.Start();

            Assert.Equal("PENDING", Number(host, host.Service.Create(new Entity("quote") { ["name"] = "Q" })));
            Assert.Equal("Q-7", Number(host, host.Service.Create(new Entity("quote") { ["quotenumber"] = "Q-7" })));
        }

        [Theory]
        [InlineData("PENDING", "PENDING")]
        [InlineData("Q-1", "ABC")]
        public void AnUpdateRenumbersOnlyAFieldThatHeldTheDefault(string before, string after)
        {
            var host = Host.Start();
            var id = host.Organization.Insert(new Entity("quote") { ["quotenumber"] = before });

            host.Service.Update(new Entity("quote", id) { ["quotenumber"] = "ABC" });

            Assert.Equal(after, Number(host, id));
        }

        [Fact]
        public void TheDefaultIsCutToTheLengthAndSkippedFieldsAreLeft()
        {
            var host = Host.Start();
            host.Register(XElement.Parse("<register><step plugin='TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.PowerAutoNumber' message='Create' entity='quote' stage='20'><secure>"
                + "&lt;autonumber entity='quote' token=''&gt;&lt;!-- quote numbers --&gt;&lt;field entity='N' field='name' default='PENDING' length='4' /&gt;&lt;field entity='T' field='title' default='PENDING' /&gt;"
                + "&lt;field entity='D' field='description' default='X' length='5' skipmodify='true' /&gt;&lt;field entity='R' field='revisionnumber' default='X' length='5' condition='true' /&gt;&lt;/autonumber&gt;"
                + "</secure></step></register>"), "test");

            var quote = host.Organization.Find("quote", host.Service.Create(new Entity("quote")));

            Assert.Equal("PEND", quote["name"]);
            Assert.Equal("PENDING", quote["title"]);
            Assert.False(quote.Contains("description") || quote.Contains("revisionnumber"));
        }

        [Theory]
        [InlineData("Create", "Hidden string 2223")]
        [InlineData("Update", "Hidden string 2223")]
        [InlineData("Delete", "The pre-image lacks the first required attribute.")]
        [InlineData("Retrieve", "Hidden string 1117")]
        public void TheDefinitionJobsEndAtTheHiddenStrings(string message, string fault)
        {
            var host = Host.Start();
            var id = host.Organization.Insert(new Entity("poa_powerautonumber") { ["poa_name"] = "Invoice" });

            var e = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
            {
                if (message == "Create") host.Service.Create(new Entity("poa_powerautonumber") { ["poa_name"] = "Order" });
                if (message == "Update") host.Service.Update(new Entity("poa_powerautonumber", id) { ["poa_name"] = "Order" });
                if (message == "Delete") host.Service.Delete("poa_powerautonumber", id);
                if (message == "Retrieve") host.Service.Retrieve("poa_powerautonumber", id, new ColumnSet(true));
            });

            Assert.Contains(fault, e.Detail.Message);
            Assert.Equal("Invoice", host.Organization.Rows("poa_powerautonumber").Single()["poa_name"]);
        }

        [Fact]
        public void TheSolutionRowIsNotRemovedWhileDefinitionsExist()
        {
            var host = Host.Start();
            var id = host.Organization.Insert(new Entity("poa_powerautonumber") { ["poa_name"] = "PowerAutoNumber" });

            var e = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Delete("poa_powerautonumber", id));

            Assert.StartsWith("The PowerAutoNumber solution cannot be removed while auto number records exist.<br/><br/>", e.Detail.Message);
            Assert.NotNull(host.Organization.Find("poa_powerautonumber", id));
        }

        [Fact]
        public void ARegistrationRetrieveIsRelayedToTheCloudServiceWhoseFailureComesBackAsAnErrorRow()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poa_powerautonumber") { ["poa_name"] = "{p}||{/po}" });
            var ms = new MemoryStream();
            new DataContractSerializer(typeof(object[]), new[] { typeof(OperationId) }).WriteObject(ms, new object[] { new OperationId { OrgName = "TelriNiaOrg" } });
            var query = new QueryExpression("poa_powerautonumber") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("poa_name", ConditionOperator.Equal, "{p}||{/po}");
            query.Criteria.AddCondition("poa_value", ConditionOperator.Equal, "{r}" + Convert.ToBase64String(ms.ToArray()));

            var row = host.Service.RetrieveMultiple(query).Entities.Single();

            Assert.Equal("{/po}", row["poa_name"]);
            Assert.Contains("at RegistrationClient.Retrieve", (string)row["poa_value"]);
        }
    }
}
