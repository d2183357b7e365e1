using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Service;
using Xunit;

namespace TelriNia.Tests.Part056
{
    public class RegistrationTests
    {
        static Entity Relay(CrmHost.CrmServer host, string payload)
        {
            var query = new QueryExpression("poc_pocsolution") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("poc_solutionid", ConditionOperator.Equal, "{p}||{/po}");
            query.Criteria.AddCondition("00000000-0000-0000-0000-000000000000", ConditionOperator.Equal, payload);
            return host.Service.RetrieveMultiple(query).Entities.Single();
        }

        [Fact]
        public void ARetrieveIsRelayedToTheCloudServiceWhoseFailureComesBackAsAnErrorRow()
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("poc_pocsolution") { ["poc_solutionid"] = "{p}||{/po}" });
            var ms = new MemoryStream();
            new DataContractSerializer(typeof(object[]), new[] { typeof(OperationId) }).WriteObject(ms, new object[] { new OperationId { OrgName = "TelriNiaOrg" } });

            var row = Relay(host, "{r}" + Convert.ToBase64String(ms.ToArray()));

            Assert.Equal("{/po}", row["poc_solutionid"]);
            Assert.Contains("at RegistrationClient.Retrieve", (string)row["00000000-0000-0000-0000-000000000000"]);
        }
    }
}
