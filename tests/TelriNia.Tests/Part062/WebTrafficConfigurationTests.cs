using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Browser;
using CrmHost;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part062
{
    /// <summary>The "Web Traffic Properties" tab's lines, through 008's CrmODataService as the screen reaches the server:
    /// the page's OData script object (TelriNia_Soap_Proxy) answers from the CRM stand-in, the set's fields named by
    /// their schema names (the attribute is the name in lower case).</summary>
    public class WebTrafficConfigurationTests
    {
        static ScriptObject OData(CrmServer host, string primaryKey, string nameField, string valueField)
        {
            var json = new JavaScriptSerializer();
            Func<string, string, Sdk.Entity> entity = (set, body) =>
            {
                var record = new Sdk.Entity(set);
                foreach (var field in json.Deserialize<Dictionary<string, string>>(body)) record[field.Key.ToLower()] = field.Value;
                return record;
            };
            Func<bool, string, ScriptObject> reply = (success, result) =>
            {
                var answer = new ScriptObject();
                answer.SetProperty("success", success);
                answer.SetProperty("result", result);
                return answer;
            };
            var proxy = new ScriptObject();
            proxy.SetProperty("RetrieveMultiple", new Func<object[], object>(args =>
            {
                var query = Uri.UnescapeDataString((string)args[0]).Split('?');
                var expression = new Sdk.Query.QueryExpression(query[0]) { ColumnSet = new Sdk.Query.ColumnSet(true) };
                var filter = query[1].Substring("$filter=".Length).Split(' ');
                expression.Criteria.AddCondition(filter[0].ToLower(), filter[1] == "eq" ? Sdk.Query.ConditionOperator.Equal : Sdk.Query.ConditionOperator.NotEqual, filter[2].Trim('\''));
                var results = host.Service.RetrieveMultiple(expression).Entities.Select(e => new Dictionary<string, object>
                    { [primaryKey] = e.Id.ToString(), [nameField] = e.GetAttributeValue<string>(nameField.ToLower()), [valueField] = e.GetAttributeValue<string>(valueField.ToLower()) });
                ((CrmODataService.RestQueryCallback)args[1])(json.Serialize(new { d = new { results } }), true, null);
                return null;
            }));
            proxy.SetProperty("CreateSync", new Func<object[], object>(args =>
                reply(true, json.Serialize(new { d = new Dictionary<string, object> { [primaryKey] = host.Service.Create(entity((string)args[0], (string)args[1])).ToString() } }))));
            proxy.SetProperty("UpdateSync", new Func<object[], object>(args =>
            {
                var record = entity((string)args[1], (string)args[2]);
                record.Id = new Guid((string)args[0]);
                host.Service.Update(record);
                return reply(true, "");
            }));
            return proxy;
        }

        /// <summary>The host page's script engine, as far as 008's registration reads the organization from it.</summary>
        static Func<object[], object> Eval(CrmServer host)
        {
            var organization = new ScriptObject();
            organization.SetProperty("organizationId", host.Organization.OrganizationId.ToString());
            organization.SetProperty("organizationName", host.Organization.OrganizationName);
            return args => ((string)args[0]).Contains("_getOrganizationData()") ? organization : (object)"1";
        }

        [Fact]
        public void ThePropertyLinesAreReadAddedAndSavedAsSetupRecords()
        {
            var host = Host.Start();
            var key = host.Organization.Insert(new Sdk.Entity("setup_") { ["poname"] = "Key", ["povalue"] = "UA-1" });
            host.Organization.Insert(new Sdk.Entity("setup_") { ["poname"] = "", ["povalue"] = "unnamed" });
            using (new Screen(host))
            {
                HtmlPage.Window.SetProperty("eval", Eval(host));
                HtmlPage.Window.SetProperty("TelriNia_Soap_Proxy", OData(host, "POId", "POName", "POValue"));
                var screen = new PowerWebTrafficConfigurationViewModel();
                var line = screen.SetupProperties.Single();
                Assert.Equal(new object[] { key, "Key", "UA-1", "UA-1" }, new object[] { line.Id, line.Name, line.Value, line.OValue });
                Assert.False(screen.IsBusy);

                screen.addLine();
                line.Value = "UA-2";
                screen.SaveSetup();

                var added = screen.SetupProperties.Last();
                Assert.Equal(new object[] { "Key", "", "" }, new object[] { added.Name, added.Value, added.OValue });
                var rows = host.Service.RetrieveMultiple(new Sdk.Query.QueryExpression("setup_") { ColumnSet = new Sdk.Query.ColumnSet(true) }).Entities;
                Assert.Equal(new[] { "Key=UA-2", "=unnamed", "Key=" }, rows.Select(r => r["poname"] + "=" + r["povalue"]));
                Assert.Equal(added.Id, rows.Last().Id);
                Assert.Equal("UA-2", line.OValue);
                Assert.False(screen.IsBusy);

                // The registration tab's Unsubscribe ends at 008's registration service key, before anything is sent.
                Assert.Throws<NotSupportedException>(() => screen.Unsubscribe());
                Assert.Equal("Unsubscribing...", screen.Progress);
                HtmlPage.Window.SetProperty("TelriNia_Soap_Proxy", null);
                HtmlPage.Window.SetProperty("eval", null);
            }
        }
    }
}
