using System;
using System.Collections.Generic;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part026
{
    public class PowerMapTests
    {
        static Dictionary<string, object> Run(CrmServer host, string extension, string input) =>
            Json.Parse(host.Extension("powerpac_licensecodeconfig", "powerpac_name", "powerpac_value", extension, input));

        [Theory]
        [InlineData("ConfigExtension", "", "Entities")]
        [InlineData("MapDefExtension", "", "MapDefinitions")]
        [InlineData("MapLocExtension", "", "MapLocations")]
        [InlineData("MapTerritoryExtension", "", "MapTerritories")]
        [InlineData("PointFinderExtension", "lat=x&radius=5", "Points")]
        public void EachExtensionEndsAtTheLicenceBeforeItReadsAnything(string extension, string input, string result)
        {
            var host = Host.Start();
            var owner = new EntityReference("systemuser", host.Organization.UserId);
            host.Organization.Insert(new Entity("powerpac_licensecodeconfig") { ["powerpac_licensecode"] = "PowerMap", ["powerpac_name"] = "Bing Key", ["powerpac_value"] = "bing" });
            host.Organization.Insert(new Entity("powr_map") { ["powr_name"] = "Sales", ["ownerid"] = owner, ["powr_isactive"] = true });
            host.Organization.Insert(new Entity("powr_filteredmylocation") { ["powr_name"] = "Home", ["ownerid"] = owner });
            host.Organization.Insert(new Entity("poc_mapterritory") { ["name"] = "North", ["createdby"] = owner,
                ["poc_organization"] = new Guid("dfc9710f-4b8d-e311-97bc-6c3be5a8b200") });

            var reply = Run(host, extension, input);

            Assert.Equal(false, reply["Success"]);
            // The point finder's missing latitude is not reported: its input is read behind the licence.
            Assert.Contains("LicenseKeyStatus", (string)reply["ErrorMessage"]);
            Assert.True(reply[result] == null || ((object[])reply[result]).Length == 0);
            Assert.False(reply.ContainsKey("BingKey") && reply["BingKey"] != null);
        }
    }
}
