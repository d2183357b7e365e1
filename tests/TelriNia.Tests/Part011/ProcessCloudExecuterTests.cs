using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part011
{
    public class ProcessCloudExecuterTests
    {
        /// <summary>The PowerAttachment cloud service (the product's, not rebuilt) answered on this machine: each request
        /// ("METHOD path body") is added to Requests and gets Reply.</summary>
        sealed class Cloud : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            public string Reply = "{}";
            public readonly string Url;

            public Cloud()
            {
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
                port.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                        using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(Reply);
                    }
                });
            }

            public void Dispose() => listener.Stop();
        }

        static Guid Setting(CrmServer host, string name, string value) =>
            host.Service.Create(new Entity("pa_configuration") { ["pa_name"] = name, ["pa_value"] = value });

        static string Value(CrmServer host, Guid id) => (string)host.Organization.Find("pa_configuration", id)["pa_value"];

        [Fact]
        public void DefaultSettingsArePostedToTheUsersCloudAndItsAnswerIsSaved()
        {
            var host = Host.Start();
            using (var cloud = new Cloud { Reply = "{\"Data\":\"saved\"}" })
            {
                host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAUser", ["pa_value"] = cloud.Url });

                var id = Setting(host, "PAUriDefaultSettings", "{\"notes\":true}");

                var orgId = host.Organization.OrganizationId;
                Assert.Equal("POST /po_projectrequest/scriptevent {\"Data\":\"{\\\"notes\\\":true}\",\"OrgId\":\"" + orgId + "\"}", cloud.Requests[0]);
                Assert.Equal("saved", Value(host, id));
                // The answer written back is an update of the setting, which posts it once more, then stops: the value is unchanged.
                Assert.Equal(new[] { "POST /po_projectrequest/scriptevent {\"Data\":\"saved\",\"OrgId\":\"" + orgId + "\"}" }, cloud.Requests.Skip(1));
            }
        }

        [Fact]
        public void DefaultSettingsUpdatesPostOnlyAChangedValueAndKeepItOnABlankAnswer()
        {
            var host = Host.Start();
            using (var cloud = new Cloud { Reply = "{\"Data\":\"\"}" })
            {
                host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAUser", ["pa_value"] = cloud.Url });
                var id = host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAUriDefaultSettings", ["pa_value"] = "a" });

                host.Service.Update(new Entity("pa_configuration", id) { ["pa_value"] = "a" });
                Assert.Empty(cloud.Requests);

                host.Service.Update(new Entity("pa_configuration", id) { ["pa_value"] = "b" });
                Assert.StartsWith("POST /po_projectrequest/scriptevent {\"Data\":\"b\"", cloud.Requests.Single());
                Assert.Equal("b", Value(host, id));
            }
        }

        [Fact]
        public void AKeyTipServerIsAskedForItsEventHandlers()
        {
            var host = Host.Start();
            using (var cloud = new Cloud())
            {
                Setting(host, "PAKeyTip", cloud.Url);

                // The server is not in the access-key table, so the key segment is empty.
                Assert.Equal("GET /po_projectrequest/api/userright/GetEventHandlers//" + host.Organization.OrganizationId + "/TelriNiaOrg/1 ", cloud.Requests.Single());
            }
        }

        [Fact]
        public void AChangedKeyTipServerUnregistersTheOldServerThenRegistersTheNewOne()
        {
            var host = Host.Start();
            using (var cloud = new Cloud())
            {
                var id = host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAKeyTip", ["pa_value"] = cloud.Url + "old/" });

                host.Service.Update(new Entity("pa_configuration", id) { ["pa_value"] = cloud.Url + "new/" });

                var org = "/" + host.Organization.OrganizationId + "/TelriNiaOrg/";
                Assert.Equal(new[] { "GET /old/po_projectrequest/api/userright/UpdateEventHandlers/" + org + "0 ", "GET /new/po_projectrequest/api/userright/UpdateEventHandlers/" + org + "1 " }, cloud.Requests);

                // A key tip without a previous server only registers the new one.
                var blank = host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAKeyTip" });
                host.Service.Update(new Entity("pa_configuration", blank) { ["pa_value"] = cloud.Url + "new/" });
                Assert.Equal("GET /new/po_projectrequest/api/userright/UpdateEventHandlers/" + org + "1 ", cloud.Requests.Skip(2).Single());
            }
        }

        [Fact]
        public void OtherSettingsAreNotSentAndAFailedCallUndoesTheChange()
        {
            var host = Host.Start();
            using (var cloud = new Cloud())
            {
                host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAUser", ["pa_value"] = cloud.Url });
                Setting(host, "PALicenseKey", "a2V5");
                Assert.Empty(cloud.Requests);
            }

            // The old server does not answer: the service's message comes back and the new server is not saved.
            var id = host.Organization.Insert(new Entity("pa_configuration") { ["pa_name"] = "PAKeyTip", ["pa_value"] = "http://127.0.0.1:1/" });
            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Update(new Entity("pa_configuration", id) { ["pa_value"] = "http://127.0.0.1:2/" }));
            Assert.Equal(-2147220891, fault.Detail.ErrorCode);
            Assert.Equal("http://127.0.0.1:1/", Value(host, id));
        }
    }
}
