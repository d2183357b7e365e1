using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Service;
using Xunit;

namespace TelriNia.Tests.Part043
{
    // 043's RegistrationHandler is built from 056's copy; its relay is reached through 014's Registration step.
    public class RegistrationHandlerTests
    {
        [Fact]
        public void OnlyTokenQueriesAreRelayedAndASaveGoesToTheServicesSave()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poa_powerautonumber") { ["poa_name"] = "Quote", ["poa_value"] = "QUO" });
            var plain = new QueryExpression("poa_powerautonumber") { ColumnSet = new ColumnSet(true) };
            Assert.Equal("QUO", host.Service.RetrieveMultiple(plain).Entities.Single()["poa_value"]);

            var ms = new MemoryStream();
            new DataContractSerializer(typeof(object[]), new[] { typeof(OperationId), typeof(Data) })
                .WriteObject(ms, new object[] { new OperationId { OrgName = "TelriNiaOrg" }, new Data { Name = "PowerAutoNumber" } });
            var save = new QueryExpression("poa_powerautonumber") { ColumnSet = new ColumnSet(true) };
            save.Criteria.AddCondition("poa_name", ConditionOperator.Equal, "{p}||{/po}");
            save.Criteria.AddCondition("poa_value", ConditionOperator.Equal, "{s}" + Convert.ToBase64String(ms.ToArray()));

            var row = host.Service.RetrieveMultiple(save).Entities.Single();

            Assert.Equal("{/po}", row["poa_name"]);
            Assert.Contains("at RegistrationClient.Save", (string)row["poa_value"]);
        }
    }
}
