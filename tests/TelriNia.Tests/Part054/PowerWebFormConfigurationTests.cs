using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Browser;
using CrmHost;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.PowerPack.PowerWebFormConfiguration;
using TelriNia.Xrm.PowerPack.PowerWebFormConfiguration.Models;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part054
{
    /// <summary>The web-form configuration screen's view model and its upgrade task against the CRM stand-in, as the
    /// screen reaches the server: the SOAP organization service (063's Screen) and the page's OData proxy.</summary>
    public class PowerWebFormConfigurationTests : IDisposable
    {
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>The host page of the screen: its organization data, and CrmODataService's OData proxy answered from
        /// the CRM stand-in as OrganizationData.svc answers (a set is its entity, a property its attribute in lower case).</summary>
        static void Page(CrmServer host)
        {
            var context = (ScriptObject)((ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("Xrm")).GetProperty("Page")).GetProperty("context");
            context.SetProperty("getOrgUniqueName", new Func<object[], object>(args => "org1"));
            var organization = new ScriptObject();
            organization.SetProperty("organizationId", host.Organization.OrganizationId.ToString());
            HtmlPage.Window.SetProperty("eval", new Func<object[], object>(args => ((string)args[0]).Contains("_getOrganizationData()") ? organization : (object)"1"));
            var proxy = new ScriptObject();
            HtmlPage.Window.SetProperty("TelriNia_Soap_Proxy", proxy);
            proxy.SetProperty("RetrieveMultiple", new Func<object[], object>(args =>
            {
                var url = Regex.Match((string)args[0], @"^/(\w+)Set\?\$filter=startswith\((\w+),'(\w*)'\)&\$select=([\w,]+)&\$orderby=(\w+)$");
                var query = new Sdk.Query.QueryExpression(url.Groups[1].Value.ToLower()) { ColumnSet = new Sdk.Query.ColumnSet(true) };
                query.Criteria.AddCondition(url.Groups[2].Value.ToLower(), Sdk.Query.ConditionOperator.BeginsWith, url.Groups[3].Value);
                query.AddOrder(url.Groups[5].Value.ToLower(), Sdk.Query.OrderType.Ascending);
                var results = host.Service.RetrieveMultiple(query).Entities.Select(e => url.Groups[4].Value.Split(',').ToDictionary(p => p, p => e.Contains(p.ToLower()) ? e[p.ToLower()] : null));
                ((Delegate)args[1]).DynamicInvoke(Serializer.Serialize(new { d = new { results } }), true, null);
                return null;
            }));
            proxy.SetProperty("CreateSync", new Func<object[], object>(args =>
            {
                var entity = Entity((string)args[0], (string)args[1]);
                var id = host.Service.Create(entity);
                return Reply(new Dictionary<string, object> { ["d"] = new Dictionary<string, object> { [((string)args[0]).Replace("Set", "Id")] = id } });
            }));
            proxy.SetProperty("UpdateSync", new Func<object[], object>(args =>
            {
                var entity = Entity((string)args[1], (string)args[2]);
                entity.Id = new Guid((string)args[0]);
                host.Service.Update(entity);
                return Reply(null);
            }));
        }

        public void Dispose()
        {
            HtmlPage.Window.SetProperty("eval", null);
            HtmlPage.Window.SetProperty("TelriNia_Soap_Proxy", null);
        }

        static Sdk.Entity Entity(string set, string json)
        {
            var entity = new Sdk.Entity(set.Replace("Set", "").ToLower());
            foreach (var property in Serializer.Deserialize<Dictionary<string, object>>(json)) entity[property.Key.ToLower()] = property.Value;
            return entity;
        }

        static ScriptObject Reply(object json)
        {
            var reply = new ScriptObject();
            reply.SetProperty("success", true);
            reply.SetProperty("json", json == null ? "" : Serializer.Serialize(json));
            return reply;
        }

        [Fact]
        public void TheSetupTabMakesItsDefaultRowSavesItAndReadsItBackByItsName()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                Page(host);
                var screen = new PowerWebFormConfigurationViewModel();
                var setup = screen.SetupProperties.Single();
                Assert.Equal("Delimiter Separator", setup.Name);
                setup.Value = ";";
                screen.SaveSetup();

                var row = host.Organization.Rows("powf_powerwebformconfiguration").Single();
                Assert.Equal(new object[] { "setup_Delimiter Separator", ";" }, new[] { row["powf_name"], row["powf_value"] });
                host.Service.Create(new Sdk.Entity("powf_powerwebformconfiguration") { ["powf_name"] = "License", ["powf_value"] = "key" });
                setup = new PowerWebFormConfigurationViewModel().SetupProperties.Single();
                Assert.Equal(new object[] { row.Id, "Delimiter Separator", ";", ";" }, new object[] { setup.Id, setup.Name, setup.Value, setup.OValue });
                Assert.Equal(2, host.Organization.Rows("powf_powerwebformconfiguration").Count());
            }
        }

        [Fact]
        public void TheRegistrationTabsUnsubscribeEndsAtTheRegistrationServicesPublicKey()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                Page(host);
                var screen = new PowerWebFormConfigurationViewModel();
                Assert.Throws<NotSupportedException>(() => screen.Unsubscribe());
                Assert.Equal("Unsubscribing...", screen.Progress);
                Assert.Equal("Status: Unregistered", screen.Status);
                Assert.True(screen.ShowPaymentSection);
            }
        }

        [Fact]
        public void TheUpgradeFlagsEveryWebFormAndItsFieldsThatHaveNoSyncValue()
        {
            var host = Host.Start();
            var form = host.Service.Create(new Sdk.Entity("powf_webform") { ["powf_name"] = "Contact us" });
            var synced = host.Service.Create(new Sdk.Entity("powf_webform") { ["powf_name"] = "Newsletter", ["powf_synctostaging"] = "sync 2024/01/31" });
            var field = host.Service.Create(new Sdk.Entity("powf_formfield") { ["powf_name"] = "Email", ["powf_webform"] = new Sdk.EntityReference("powf_webform", form) });
            var syncedField = host.Service.Create(new Sdk.Entity("powf_formfield") { ["powf_name"] = "Name", ["powf_webform"] = new Sdk.EntityReference("powf_webform", synced), ["powf_synctostaging"] = "sync 2024/01/31" });
            var other = host.Service.Create(new Sdk.Entity("powf_formfield") { ["powf_name"] = "Phone" });
            using (new Screen(host))
            {
                var task = new DataUpgradeTask();
                var progress = new List<string>();
                var finished = false;
                task.PropertyChanged += (sender, e) => progress.Add(task.Progress);
                task.Finished += (sender, e) => finished = true;
                task.Start();
                Screen.Until(() => finished);

                Assert.True(task.ErrorMessage == null, task.ErrorMessage);
                Assert.Equal(new[] { "Processing the data upgrade...", "Processing record 1 of 2...", "Processing record 2 of 2..." }, progress);
                Func<string, Guid, object> flag = (entity, id) => host.Organization.Find(entity, id).GetAttributeValue<string>("powf_synctostaging");
                Assert.Equal(new object[] { "*upgrade*", "sync 2024/01/31", "*upgrade*", "sync 2024/01/31", null },
                    new[] { flag("powf_webform", form), flag("powf_webform", synced), flag("powf_formfield", field), flag("powf_formfield", syncedField), flag("powf_formfield", other) });
            }
        }
    }
}
