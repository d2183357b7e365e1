using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Browser;
using ImageTools;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.OrganizationService;
using TelriNia.Xrm.PowerPack.PowerSearchConfiguration;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part033
{
    /// <summary>The PowerSearch configuration screen's view model against the CRM stand-in, through 002's SOAP client as
    /// the screen reaches the server (settings in cps_configuration: cps_type, cps_powersearchconfiguration).</summary>
    public class PowerSearchConfigurationTests
    {
        static PowerSearchConfigurationViewModel Open(CrmHost.CrmServer host, List<string> messages)
        {
            var organization = new ScriptObject();
            organization.SetProperty("organizationId", host.Organization.OrganizationId.ToString());
            organization.SetProperty("organizationName", host.Organization.OrganizationName);
            HtmlPage.Window.SetProperty("eval", new Func<object[], object>(args => ((string)args[0]).Contains("_getOrganizationData()") ? organization : (object)"1"));
            var screen = new PowerSearchConfigurationViewModel();
            screen.ViewModelMessage += (sender, e) => messages.Add(e.Level + ": " + e.Message);
            return screen;
        }

        static string[] Settings(CrmHost.CrmServer host) =>
            host.Service.RetrieveMultiple(new Sdk.Query.QueryExpression("cps_configuration") { ColumnSet = new Sdk.Query.ColumnSet(true) })
                .Entities.Select(e => e["cps_type"] + " " + e["cps_powersearchconfiguration"]).ToArray();

        [Fact]
        public void TheSearchEntitiesAndTheirFieldsAreSavedInOneSettingsRow()
        {
            var host = Host.Start();
            var messages = new List<string>();
            using (new Screen(host))
            {
                var screen = Open(host, messages);
                screen.AddEmptySearchFor();
                screen.SelectedSearchFor = screen.ConfigSearchList.Single();
                screen.SetSelectedEntity(new ConfigEntity { Name = "account", DisplayName = "Account", SchemaName = "Account", Image = new ExtendedImage { UriSource = new Uri("/_imgs/ico_16_1.gif", UriKind.Relative) } });
                screen.AddEmptySearchFor();
                screen.SelectedSearchFor.MappingName = new ConfigAttribute { Name = "name", TypeCode = AttributeTypeCode.String };
                screen.AddEmptySearchField();
                screen.SelectedSearchFor.SelectedAttribute = screen.SelectedSearchFor.SearchAttributes.Single();
                screen.SetSelectedAttribute(new ConfigAttribute { Name = "telephone1", DisplayName = "Main Phone", TypeCode = AttributeTypeCode.String });
                screen.SetSelectedAttribute(new ConfigAttribute { Name = "telephone1", DisplayName = "Main Phone", TypeCode = AttributeTypeCode.String });
                screen.SaveConfig();
                Screen.Until(() => Settings(host).Length == 1);

                const string saved = "PowerSearchConfiguration <configuration><account statecodeenabled=\"0\"><name value=\"name\" valuetype=\"14\" /><detail value=\"\" valuetype=\"\" />"
                    + "<searchattributes><attribute value=\"telephone1\" valuetype=\"14\" /></searchattributes></account></configuration>";
                Assert.Equal(saved, Settings(host).Single());
                Assert.Equal(new[] { "account" }, screen.ReadingPane.Entities.Select(e => e.LogicalName));

                // A second save updates the row; a deleted entity (not the placeholder) leaves the configuration and the reading pane.
                screen.SelectedSearchFor = screen.ConfigSearchList[1];
                screen.DeleteSelectedSearchFor();
                Assert.Equal(new[] { "account", "" }, screen.ConfigSearchList.Select(c => c.SearchEntity.Name));
                screen.SelectedSearchFor = screen.ConfigSearchList[0];
                screen.DeleteSelectedSearchFor();
                Assert.Empty(screen.ReadingPane.Entities);
                screen.SaveConfig();
                Screen.Until(() => Settings(host).Single().EndsWith("<configuration />"));

                // The attributes of an entity come from its metadata (RetrieveEntity), which ends at 002's hidden property names;
                // the error leaves the screen no longer busy, and the reading pane's save keeps it busy until it is done.
                Assert.Equal(new[] { "Warning: Main Phone is already added in the list." }, messages.Where(m => m.StartsWith("Warning")));
                Assert.Contains(messages, m => m.Contains("not in the source"));
                Assert.False(screen.IsBusy);
                screen.ReadingPane.SaveConfig();
                Assert.True(screen.IsBusy);
                Screen.Until(() => !screen.IsBusy && Settings(host).Length == 2);
            }
            HtmlPage.Window.SetProperty("eval", null);
        }

        [Fact]
        public void TheScreenStartsWithTheEntitiesOfTheOrganizationWhichEndAtTheHiddenPropertyNames()
        {
            var host = Host.Start();
            var messages = new List<string>();
            using (new Screen(host))
            {
                var screen = Open(host, messages);
                screen.Initialize();
                Screen.Until(() => messages.Count == 1 && !screen.IsBusy);
                Assert.Contains("not in the source", messages.Single());
                Assert.Empty(screen.AvailableEntities);
                Assert.Empty(Settings(host));
            }
            HtmlPage.Window.SetProperty("eval", null);
        }
    }
}
