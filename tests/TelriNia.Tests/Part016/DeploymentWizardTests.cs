using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part016
{
    public class DeploymentWizardTests
    {
        // The stages' action names and the settings' names and marker, as the code holds them (not decoded).
        const string Registration = "ðngxªbdu", Count = "ÔÄÂÑÆ¥É", Recreate = "Ͻ·Ìƹº·¹È¼¹Â´Â©·¥", Delete = "ØÂÚÆ", Attributes = "Ũº»¸ÏŨÆ¹ÂÆåÏ";
        const string Primary = "Ђ¾ØºÂ«¯Ûń®", Second = "êâäÿǎ", Marker = "¯ñóï";

        static Dictionary<string, object> Wizard(CrmHost.CrmServer host, string action, string more = "") =>
            Json.Parse(host.Extension("jp_configuration", "jp_name", "jp_value", "DeploymentWizard", "{\"ActionName\":\"" + action + "\"" + more + "}"));

        static Dictionary<string, object> Detail(Dictionary<string, object> reply) => (Dictionary<string, object>)reply["ParameterDetail"];

        static Guid Setting(CrmHost.CrmServer host, string name, string value) =>
            host.Organization.Insert(new Entity("jp_configuration") { ["jp_name"] = name, ["jp_value"] = value });

        static Guid Definition(CrmHost.CrmServer host) => host.Organization.Insert(new Entity("jp_autonumber")
        {
            ["jp_name"] = "Account number", ["jp_attributetype"] = new OptionSetValue(1), ["jp_fieldformat"] = "AC-{0}", ["jp_fieldlength"] = 6,
            ["jp_entitylogicalname"] = "account", ["jp_attributelogicalname"] = "accountnumber",
        });

        /// <summary>The numbering service (the product's cloud service, not rebuilt) answered on this machine: each
        /// RetrieveCurrent gets the number; the requests it received are added to the list.</summary>
        static string Cloud(int lastNumber, List<string> requests)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var text = "";
                        var buffer = new byte[8192];
                        while (!text.Contains("</s:Envelope>")) text += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                        lock (requests) requests.Add(text);
                        var body = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\"><s:Header>"
                            + "<a:Action s:mustUnderstand=\"1\">http://tempuri.org/IAutoNumber/RetrieveCurrentResponse</a:Action></s:Header><s:Body>"
                            + "<RetrieveCurrentResponse xmlns=\"http://tempuri.org/\"><RetrieveCurrentResult xmlns:b=\"http://schemas.datacontract.org/2004/07/"
                            + "TelriNia.Xrm.PowerPack.PowerAutoNumber.Library\"><b:Data>" + lastNumber + "</b:Data><b:Success>true</b:Success>"
                            + "</RetrieveCurrentResult></RetrieveCurrentResponse></s:Body></s:Envelope>";
                        var reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/soap+xml; charset=utf-8\r\nContent-Length: "
                            + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                        stream.Write(reply, 0, reply.Length);
                    }
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>A plug-in step as the earlier deployment left it: its name, its message filter's entity, an image.</summary>
        static Guid Step(CrmHost.CrmServer host, string name, string entity)
        {
            var filter = host.Organization.Insert(new Entity("sdkmessagefilter") { ["primaryobjecttypecode"] = entity });
            var step = host.Organization.Insert(new Entity("sdkmessageprocessingstep") { ["name"] = name, ["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", filter) });
            host.Organization.Insert(new Entity("sdkmessageprocessingstepimage") { ["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", step), ["entityalias"] = "PAN_Image_1" });
            return step;
        }

        /// <summary>Two auto-number steps, one on another entity and one of another name.</summary>
        static Guid[] Steps(CrmHost.CrmServer host) => new[]
        {
            Step(host, "PowerPack: AUTONUMBER: account.accountnumber", "jp_attachment"), Step(host, "PowerPack: AUTONUMBER: quote.quotenumber", "jp_attachment"),
            Step(host, "PowerPack: AUTONUMBER: lead.subject", "lead"), Step(host, "PowerPack: NUMBERING : order.ordernumber", "jp_attachment"),
        };

        [Fact]
        public void RegistrationReadsTheSettingsAndDefinitionsAndAsksTheCloudForTheLastNumbers()
        {
            var host = Host.Start();
            var requests = new List<string>();
            var url = Cloud(41, requests);
            var setting = Setting(host, Primary, url);
            var definition = Definition(host);

            var reply = Wizard(host, Registration);

            Assert.Equal(setting.ToString(), Detail(reply)["CofigurationId"]);
            var last = (Dictionary<string, object>)Assert.Single((object[])reply["CloudLastNumbers"]);
            Assert.Equal(definition.ToString(), last["AutoNumberId"]);
            Assert.Equal(41, last["LastNumber"]);
            Assert.Equal(41, ((Dictionary<string, object>)Assert.Single((object[])reply["AutoNumberDefinition"]))["LastNumber"]);
            Assert.Contains("<autoNumberId>" + definition + "</autoNumberId>", Assert.Single(requests));
            Assert.Contains("<d4p1:OrgName>TelriNiaOrg</d4p1:OrgName><d4p1:Token>" + url + "</d4p1:Token>", requests[0]);
            Assert.Null(reply["Message"]);
        }

        [Fact]
        public void TheTokenSettingGivesTheServiceAddressAndADefaultIsStoredWhenThereIsNone()
        {
            // The marker in the primary setting: the address and the configuration id come from the second setting.
            var host = Host.Start();
            var requests = new List<string>();
            Setting(host, Primary, Marker);
            var second = Setting(host, Second, Cloud(7, requests));
            Definition(host);
            Assert.Equal(second.ToString(), Detail(Wizard(host, Registration))["CofigurationId"]);
            Assert.Contains("<d4p1:Token>" + Marker + "</d4p1:Token>", Assert.Single(requests));

            // Settings without a primary one: the default token is stored, and it is no service address.
            host = Host.Start();
            Setting(host, Second, "http://127.0.0.1:1");
            Definition(host);
            var reply = Wizard(host, Registration);
            Assert.Equal("ptQKNPbrgmA2PR8QOCWy", host.Organization.Rows("jp_configuration").Single(c => (string)c["jp_name"] == Primary)["jp_value"]);
            Assert.StartsWith(" Please check ", (string)reply["Message"]);

            // No settings: nothing is stored and the cloud is not asked.
            host = Host.Start();
            Definition(host);
            reply = Wizard(host, Registration);
            Assert.Empty(host.Organization.Rows("jp_configuration"));
            Assert.Null(reply["CloudLastNumbers"]);
            Assert.Null(reply["Message"]);
        }

        [Fact]
        public void RecreateCopiesEachDefinitionWithItsCloudLastNumber()
        {
            var host = Host.Start();
            var setting = Setting(host, Primary, Cloud(41, new List<string>()));
            var definition = Definition(host);

            var reply = Wizard(host, Recreate);

            Assert.Equal(Delete, Detail(reply)["ActionName"]);
            Assert.Equal(setting.ToString(), Detail(reply)["CofigurationId"]);
            var copy = host.Organization.Rows("jp_autonumber").Single(a => a.Id != definition);
            Assert.Equal(41, copy["jp_lastnumber"]);
            Assert.Equal(1, copy.GetAttributeValue<OptionSetValue>("jp_attributetype").Value);
            Assert.Equal(new object[] { "Account number", "AC-{0}", 6, "account", "accountnumber" },
                new[] { "jp_name", "jp_fieldformat", "jp_fieldlength", "jp_entitylogicalname", "jp_attributelogicalname" }.Select(a => copy[a]));
            Assert.Null(reply["Message"]);

            // The marker in the primary setting: the configuration id is the second setting's, as in registration.
            host = Host.Start();
            Setting(host, Primary, Marker);
            var second = Setting(host, Second, Cloud(41, new List<string>()));
            Definition(host);
            Assert.Equal(second.ToString(), Detail(Wizard(host, Recreate))["CofigurationId"]);

            // The server refuses a copy: the run says so and does not pass on to the next stage.
            host = Host.Start();
            host.Register(XElement.Parse("<register><step plugin='" + typeof(Refused).FullName + "' message='Create' entity='jp_autonumber' stage='20' /></register>"), "test");
            Definition(host);
            reply = Wizard(host, Recreate);
            Assert.Equal(Recreate, Detail(reply)["ActionName"]);
            Assert.StartsWith(" Please check ", (string)reply["Message"]);
        }

        [Fact]
        public void RecreateSendsTheLastBatchOfMoreThan900()
        {
            var host = Host.Start();
            for (int i = 0; i < 902; i++) Definition(host);

            Wizard(host, Recreate);

            Assert.Equal(1804, host.Organization.Rows("jp_autonumber").Count());
        }

        [Fact]
        public void CountCountsTheAutoNumberStepsOnTheirEntityWithTheirImage()
        {
            var host = Host.Start();
            Steps(host);

            Assert.Equal(2, Wizard(host, Count)["PANDefinitionsCount"]);
        }

        [Fact]
        public void DeleteRemovesTheAutoNumberStepsOrMovesTheCloudAddress()
        {
            var host = Host.Start();
            var steps = Steps(host);
            var reply = Wizard(host, Delete);
            Assert.Equal(Attributes, Detail(reply)["ActionName"]);
            Assert.Equal(steps.Skip(2), host.Organization.Rows("sdkmessageprocessingstep").Select(s => s.Id).Intersect(steps));

            // A new address updates the setting the stages named and keeps the steps.
            host = Host.Start();
            steps = Steps(host);
            var setting = Setting(host, Primary, "http://127.0.0.1:1");
            Wizard(host, Delete, ",\"NewCloudURL\":\"http://127.0.0.1:2\",\"CofigurationId\":\"" + setting + "\"");
            Assert.Equal("http://127.0.0.1:2", host.Organization.Find("jp_configuration", setting)["jp_value"]);
            Assert.Equal(4, host.Organization.Rows("sdkmessageprocessingstep").Select(s => s.Id).Intersect(steps).Count());
        }

        /// <summary>Stands for the plug-in of the new deployment that takes up each recreated attribute row.</summary>
        public class AttributeCreated : IPlugin
        {
            public void Execute(IServiceProvider provider)
            {
                var target = (Entity)((IPluginExecutionContext)provider.GetService(typeof(IPluginExecutionContext))).InputParameters["Target"];
                ((ITracingService)provider.GetService(typeof(ITracingService))).Trace("created " + target.GetAttributeValue<OptionSetValue>("jp_attributetype").Value);
            }
        }

        /// <summary>Stands for a plug-in of the organization that refuses the record.</summary>
        public class Refused : IPlugin
        {
            public void Execute(IServiceProvider provider) => throw new InvalidPluginExecutionException("Refused.");
        }

        [Fact]
        public void AttributesRecreatesTheAttributeRowsThenDeletesTheOldOnes()
        {
            var host = Host.Start();
            host.Register(XElement.Parse("<register><step plugin='" + typeof(AttributeCreated).FullName + "' message='Create' entity='jp_attribute' stage='40' /></register>"), "test");
            var first = host.Organization.Insert(new Entity("jp_attribute") { ["jp_attributetype"] = 13 });
            var second = host.Organization.Insert(new Entity("jp_attribute") { ["jp_attributetype"] = 14 });

            var reply = Wizard(host, Attributes);

            Assert.Equal("ÁÆåÏ", Detail(reply)["ActionName"]);
            Assert.Equal(new[] { "created 13", "created 14" }, host.Trace.Where(t => t.StartsWith("created")).OrderBy(t => t));
            // The copies stay, with the type as an option; the rows they were made from are gone.
            var rows = host.Organization.Rows("jp_attribute").ToList();
            Assert.Equal(new[] { 13, 14 }, rows.Select(r => r.GetAttributeValue<OptionSetValue>("jp_attributetype").Value).OrderBy(v => v));
            Assert.DoesNotContain(rows, r => r.Id == first || r.Id == second);

            // The server refuses a copy: the row it was to replace stays, and the run says so.
            host = Host.Start();
            host.Register(XElement.Parse("<register><step plugin='" + typeof(Refused).FullName + "' message='Create' entity='jp_attribute' stage='20' /></register>"), "test");
            first = host.Organization.Insert(new Entity("jp_attribute") { ["jp_attributetype"] = 13 });
            reply = Wizard(host, Attributes);
            Assert.Equal(first, Assert.Single(host.Organization.Rows("jp_attribute")).Id);
            Assert.StartsWith(" Please check ", (string)reply["Message"]);
        }
    }
}
