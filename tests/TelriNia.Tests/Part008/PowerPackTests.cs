using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Browser;
using System.Xml.Linq;
using TelriNia.Xrm.PowerPack;
using Xunit;

namespace TelriNia.Tests.Part008
{
    /// <summary>The add-ons' shared library as the host page reaches it: the page's Xrm context and script engine are
    /// the HtmlPage stand-in's properties.</summary>
    public class PowerPackTests : IDisposable
    {
        readonly List<string> _scripts = new List<string>();
        readonly Dictionary<string, object> _answers = new Dictionary<string, object>();

        public PowerPackTests()
        {
            var context = new ScriptObject();
            context.SetProperty("getOrgUniqueName", new Func<object[], object>(args => "org1"));
            context.SetProperty("getClientUrl", new Func<object[], object>(args => "http://127.0.0.1/org1"));
            context.SetProperty("getUserId", new Func<object[], object>(args => "{6a1b0000-0000-4000-8000-000000000002}"));
            var page = new ScriptObject();
            page.SetProperty("context", context);
            var xrm = new ScriptObject();
            xrm.SetProperty("Page", page);
            HtmlPage.Window.SetProperty("Xrm", xrm);
            HtmlPage.Window.SetProperty("eval", new Func<object[], object>(args =>
            {
                _scripts.Add((string)args[0]);
                foreach (var answer in _answers)
                    if (((string)args[0]).Contains(answer.Key)) return answer.Value;
                return null;
            }));
            var organization = new ScriptObject();
            organization.SetProperty("organizationId", "2b1c5a7e-0000-4000-8000-000000000001");
            organization.SetProperty("organizationName", "Org One");
            _answers["_getOrganizationData()"] = organization;
            _answers["_CreateFromType"] = "25";
        }

        public void Dispose()
        {
            foreach (var name in new[] { "Xrm", "eval", "SERVER_URL", "TelriNia_Soap_Proxy" })
                HtmlPage.Window.SetProperty(name, null);
        }

        class PowerPack : IPowerPack, TelriNia.Xrm.PowerPack.IRegistration
        {
            public string PowerPackCode => "PWT";
            public ConfigurationEntity ConfigKey => new ConfigurationEntity { EntityName = "poc_pocsolutionSet", POName = "poc_solutionid", PONameValue = "License", POValue = "poc_value" };
            public PowerPackConfig PowerPackConfig { get; set; }
            public List<string> Messages = new List<string>();
            public void PowerPackLoaded(bool success, string message) => Messages.Add(success + ": " + message);
            public void PowerPackMessage(string message) => Messages.Add(message);
            public void RegistrationResponse(bool success, string message) => Messages.Add(success + ": " + message);
            public void RegistrationMessage(string message) => Messages.Add(message);
        }

        [Fact]
        public void LoadingAnAddOnEndsAtTheLicenceAndLeavesItLocked()
        {
            string query = null;
            var record = new ScriptObject();
            record.SetProperty("type", "string");
            record.SetProperty("poc_value", "bGljZW5jZQ==");
            record.SetProperty("value", false);
            var proxy = new ScriptObject();
            proxy.SetProperty("RetrieveMultipleSync", new Func<object[], object>(args => { query = (string)args[0]; return record; }));
            HtmlPage.Window.SetProperty("TelriNia_Soap_Proxy", proxy);
            var powerPack = new PowerPack();

            new PowerPackLoader().Load(powerPack);

            Assert.Equal("poc_pocsolutionSet", XElement.Parse(query).Element("entity").Attribute("name").Value);
            Assert.Equal(new[] { "False: Project Online Power Pack: activation issue - The licence key that decrypts the PowerPack licence is not in the source." }, powerPack.Messages);
            Assert.True(powerPack.PowerPackConfig.Expired);
            Assert.False(powerPack.PowerPackConfig.Registered);
        }

        [Fact]
        public void RegistrationSavesEndAtTheServicesPublicKeyBeforeAnythingIsSent()
        {
            var powerPack = new PowerPack();
            var registration = new PowerPackRegistration(powerPack);

            Assert.Throws<NotSupportedException>(() => registration.Unsubscribe());
            Assert.Throws<NotSupportedException>(() => registration.CheckIn());
            Assert.Equal(new[] { "Unsubscribing...", "Checking in..." }, powerPack.Messages);
            // Without the page's organization data the registration says so, and still opens.
            _answers.Clear();
            new PowerPackRegistration(powerPack);
            Assert.Equal("False: Issue with registration: could not retrieve the organization unique name and Id", powerPack.Messages.Last());
        }

        [Fact]
        public void TheOrganizationAndServerAddressComeFromTheHostPage()
        {
            var organization = ServerUtility.GetOrganizationData(true);

            Assert.Equal(new Guid("2b1c5a7e-0000-4000-8000-000000000001"), organization.Id);
            Assert.Equal("Org One", organization.Name);
            Assert.Equal("org1", organization.UniqueName);
            Assert.Equal(25, organization.NumberOfUsers);
            Assert.Equal("http://127.0.0.1/org1", ServerUtility.GetServerUrl());
            HtmlPage.Window.SetProperty("SERVER_URL", "http://127.0.0.1:5555");
            Assert.Equal("http://127.0.0.1:5555", ServerUtility.GetServerUrl());
            _answers["maxrecords"] = 50.0;
            Assert.Equal(50, ServerUtility.GetPageSize());
            Assert.EndsWith("maxrecords;", _scripts.Last());
            _answers.Clear();
            Assert.Null(ServerUtility.GetOrganizationData(true));
            Assert.Equal(25, ServerUtility.GetPageSize());
        }

        [Fact]
        public void TheRegistrationPluginsJsonReplyIsReadAsDataOrAsItsError()
        {
            Assert.Equal("abc", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString("{\"Success\":true,\"Data\":\"abc\"}").Data);
            Assert.Equal("There was no data in the response", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString("{\"Success\":true}").ErrorMessage);
            Assert.Equal("Plugin Error: no licence", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString("{\"Success\":false,\"ErrMsg\":\"no licence\"}").ErrorMessage);
            Assert.Equal("No data in response", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString("{}").ErrorMessage);
            Assert.Equal("The response was empty", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString(null).ErrorMessage);
            Assert.StartsWith("Could not parse the JSON.", TelriNia.Xrm.PowerPack.RegistrationClient.ResponseObject.FromJSONString("{").ErrorMessage);
        }
    }
}
