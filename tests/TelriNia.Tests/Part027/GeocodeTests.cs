using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part027
{
    public class GeocodeTests
    {
        const string Found = "{\"authenticationResultCode\":\"ValidCredentials\",\"resourceSets\":[{\"estimatedTotal\":1,\"resources\":[{\"__type\":"
            + "\"Location:http:\\/\\/schemas.microsoft.com\\/search\\/local\\/ws\\/rest\\/v1\",\"name\":\"1 Main St, Leeds\",\"point\":{\"type\":\"Point\","
            + "\"coordinates\":[53.7997,-1.5492]},\"confidence\":\"High\"}]}],\"statusCode\":200,\"statusDescription\":\"OK\"}";

        /// <summary>Geocoding of accounts configured with all the address fields, latitude and longitude; the Bing
        /// Maps key is set.</summary>
        static (CrmServer, Guid) Configure(bool register = true, string latitudeField = "address1_latitude")
        {
            var host = Host.Start();
            host.Organization.Insert(new Entity("msdyn_configitem") { ["msdyn_name"] = "BingMaps-CRM365MapSettings", ["msdyn_config"] = "test-key", ["statecode"] = new OptionSetValue(0) });
            var config = new Entity("new_pp_pm_geocodeplugin")
            {
                ["new_name"] = "account", ["new_registerpluginsteps"] = register, ["new_addresslinefield"] = "address1_line1",
                ["new_municipalityfield"] = "address1_city", ["new_countrysubdivisionregionfield"] = "address1_stateorprovince",
                ["new_postalcodefield"] = "address1_postalcode", ["new_countryregionfield"] = "address1_country", ["new_longitudefield"] = "address1_longitude",
            };
            if (latitudeField != null) config["new_latitudefield"] = latitudeField;
            return (host, host.Service.Create(config));
        }

        /// <summary>The steps on the plug-in type that carries the manager's name, and their images with those left
        /// without a step.</summary>
        static (Entity[], Entity[]) Steps(CrmServer host)
        {
            var type = host.Organization.Rows("plugintype").Single(t => (string)t["name"] == "PowerPack.PowerMap.Geocode - Plugin Manager");
            var steps = host.Organization.Rows("sdkmessageprocessingstep").Where(s => s.GetAttributeValue<EntityReference>("plugintypeid").Id == type.Id).ToArray();
            var others = host.Organization.Rows("sdkmessageprocessingstep").Except(steps).Select(s => s.Id).ToList();
            return (steps, host.Organization.Rows("sdkmessageprocessingstepimage")
                .Where(i => !others.Contains(i.GetAttributeValue<EntityReference>("sdkmessageprocessingstepid").Id)).ToArray());
        }

        static Entity Leeds() => new Entity("account")
        {
            ["name"] = "Leeds Office", ["address1_line1"] = "1 Main St", ["address1_city"] = "Leeds", ["address1_stateorprovince"] = "West Yorkshire",
            ["address1_postalcode"] = "LS1 1AA", ["address1_country"] = "United Kingdom",
        };

        /// <summary>Runs the action while Bing Maps' Locations service is answered on this machine with the status and
        /// body (the http_proxy setting points HttpClient here); returns the request line it received.</summary>
        static string WithBing(string status, string body, Action action)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var proxy = Environment.GetEnvironmentVariable("http_proxy");
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            var served = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    var request = reader.ReadLine();
                    while (reader.ReadLine() != "") { }
                    var reply = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: "
                        + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(reply, 0, reply.Length);
                    return request;
                }
            });
            try
            {
                action();
                return served.Wait(10000) ? served.Result : null;
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", proxy);
                listener.Stop();
            }
        }

        [Fact]
        public void RegisteringGeocodingForAnEntityMakesItsStepsAndTheyGeocodeItsRecordsOnCreateAndUpdate()
        {
            var (host, _) = Configure();

            var (steps, images) = Steps(host);
            Assert.Equal(new[] { "PowerPack.PowerMap.Geocode - Pre-Create for account", "PowerPack.PowerMap.Geocode - Pre-Update for account" }, steps.Select(s => (string)s["name"]).OrderBy(n => n));
            Assert.All(steps, s => Assert.Equal(20, s.GetAttributeValue<OptionSetValue>("stage").Value));
            Assert.Equal("address1_country,address1_line1,address1_city,address1_stateorprovince,address1_postalcode", steps.Single(s => s.Contains("filteringattributes"))["filteringattributes"]);
            Assert.Equal("address1_country,address1_line1,address1_city,address1_stateorprovince,address1_postalcode,address1_latitude,address1_longitude", Assert.Single(images)["attributes"]);
            Assert.Equal("Target", images[0]["messagepropertyname"]);

            var id = Guid.Empty;
            var request = WithBing("200 OK", Found, () => id = host.Service.Create(Leeds()));
            Assert.Equal("GET http://dev.virtualearth.net/REST/v1/Locations?q=1%20Main%20St%20%2C%20Leeds%2C%20West%20Yorkshire%2C%20LS1%201AA%2C%20United%20Kingdom&key=test-key HTTP/1.1", request);
            Assert.Equal(53.7997, host.Organization.Find("account", id)["address1_latitude"]);
            Assert.Equal(-1.5492, host.Organization.Find("account", id)["address1_longitude"]);

            request = WithBing("200 OK", Found.Replace("53.7997", "53.9599"), () => host.Service.Update(new Entity("account", id) { ["address1_city"] = "York" }));
            Assert.Contains("q=1%20Main%20St%20%2C%20York%2C%20West%20Yorkshire%2C%20LS1%201AA%2C%20United%20Kingdom&", request);
            Assert.Equal(53.9599, host.Organization.Find("account", id)["address1_latitude"]);
        }

        [Fact]
        public void ChangingTheConfigurationUpdatesTheStepsAndUnflaggingOrDeletingItRemovesThem()
        {
            var (host, id) = Configure();
            var ids = Steps(host).Item1.Select(s => s.Id).OrderBy(g => g).ToArray();
            WithBing("200 OK", Found, () => host.Service.Create(Leeds()));

            host.Service.Update(new Entity("new_pp_pm_geocodeplugin", id) { ["new_latitudefield"] = "address2_latitude" });
            var (steps, images) = Steps(host);
            Assert.Equal(ids, steps.Select(s => s.Id).OrderBy(g => g));
            Assert.All(steps, s => Assert.Contains("LatitudeFieldName=\"address2_latitude\"", (string)s["configuration"]));
            Assert.EndsWith(",address2_latitude,address1_longitude", (string)Assert.Single(images)["attributes"]);
            var account = Guid.Empty;
            WithBing("200 OK", Found, () => account = host.Service.Create(Leeds()));
            Assert.Equal(53.7997, host.Organization.Find("account", account)["address2_latitude"]);

            // Steps whose image is gone are made again.
            host.Service.Delete("sdkmessageprocessingstepimage", images[0].Id);
            host.Service.Update(new Entity("new_pp_pm_geocodeplugin", id) { ["new_latitudefield"] = "address2_latitude" });
            Assert.Equal((2, 1), (Steps(host).Item1.Length, Steps(host).Item2.Length));

            host.Service.Update(new Entity("new_pp_pm_geocodeplugin", id) { ["new_registerpluginsteps"] = false });
            Assert.Equal((0, 0), (Steps(host).Item1.Length, Steps(host).Item2.Length));

            host.Service.Update(new Entity("new_pp_pm_geocodeplugin", id) { ["new_registerpluginsteps"] = true });
            Assert.Equal((2, 1), (Steps(host).Item1.Length, Steps(host).Item2.Length));

            host.Service.Delete("new_pp_pm_geocodeplugin", id);
            Assert.Equal((0, 0), (Steps(host).Item1.Length, Steps(host).Item2.Length));
        }

        [Fact]
        public void TheManagerNeedsTheEntityNameRegistersOnlyWhenFlaggedAndOnlyForAnEntityWithMessageFilters()
        {
            var host = Host.Start();
            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity("new_pp_pm_geocodeplugin") { ["new_registerpluginsteps"] = true }));
            Assert.Equal("Please specify a value for new_name.", fault.Detail.Message);

            host.Service.Create(new Entity("new_pp_pm_geocodeplugin") { ["new_name"] = "account" });
            Assert.Empty(Steps(host).Item1);

            fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity("new_pp_pm_geocodeplugin") { ["new_name"] = "new_nothing", ["new_registerpluginsteps"] = true }));
            Assert.Contains("Unable to find message Create bound to entity new_nothing with secondary entity of none", fault.Detail.Message);
            Assert.Single(host.Organization.Rows("new_pp_pm_geocodeplugin"));
        }

        [Fact]
        public void AnAddressBingDoesNotFindIsLeftAloneAndAConfigurationWithoutLatitudeIsRefused()
        {
            var (host, _) = Configure();
            var id = Guid.Empty;
            WithBing("401 Unauthorized", "{\"statusCode\":401,\"resourceSets\":[]}", () => id = host.Service.Create(Leeds()));
            Assert.False(host.Organization.Find("account", id).Contains("address1_latitude"));
            Assert.Contains("The address of account was not found.", host.Trace);

            (host, _) = Configure(latitudeField: null);
            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(Leeds()));
            Assert.Contains("GeocodingException: The step configuration needs the latitude and longitude fields", fault.Detail.Message);
            Assert.Empty(host.Organization.Rows("account"));
        }
    }
}
