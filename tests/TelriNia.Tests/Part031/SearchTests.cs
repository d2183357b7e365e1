using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Browser;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.OrganizationService;
using TelriNia.Xrm.PowerPack.PowerSearch;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part031
{
    /// <summary>PowerSearch's search of one record type (SearchItem) against the CRM stand-in, through 002's SOAP client
    /// as the screen reaches the server (Part063's Screen); the view model and its page need WPF and are followed
    /// through the code.</summary>
    public class SearchTests
    {
        static void Account(CrmHost.Organization organization, string name, int state, int employees = 0) =>
            organization.Insert(new Sdk.Entity("account") { ["name"] = name, ["telephone1"] = "555-" + name.Length, ["numberofemployees"] = employees, ["statecode"] = new Sdk.OptionSetValue(state) });

        static SearchItem Item(ObservableCollection<ResultItem> rows, params SearchAttribute[] attributes) =>
            new SearchItem("account", "name", "telephone1", true, attributes.ToList(), 2, rows);

        static readonly SearchAttribute Name = new SearchAttribute { Name = "name", Type = AttributeTypeCode.String };

        [Fact]
        public void ARecordTypeIsSearchedPageByPageInTheGridsOrderAndItsRowsAddedToTheResults()
        {
            var host = Host.Start();
            foreach (var name in new[] { "Contoso", "Contour", "Conway", "Fabrikam" }) Account(host.Organization, name, 0);
            Account(host.Organization, "Condor", 1);
            using (new Screen(host))
            {
                var rows = new ObservableCollection<ResultItem>();
                var item = Item(rows, Name);
                var completed = 0;
                item.OnSearchCompleted += () => completed++;
                Assert.True(item.Search("con", 0, new SortDescriptionCollection { new SortDescription("Name", ListSortDirection.Descending) }));
                Screen.Until(() => completed == 1);
                Assert.Equal(new[] { "Conway", "Contour" }, rows.Select(r => r.Name));
                Assert.True(item.MoreRecords);

                Assert.True(item.Search());
                Screen.Until(() => completed == 2);
                Assert.Equal(new[] { "Conway", "Contour", "Contoso" }, rows.Select(r => r.Name));
                Assert.Equal(new object[] { "account", "555-7" }, new object[] { rows[2].Type, rows[2].Detail });
                Assert.False(item.MoreRecords);
                Assert.False(item.Search());
            }
        }

        [Fact]
        public void EachFieldTakesTheTextItsTypeCanHoldAndTheStatusFiltersOpenOrClosedRecords()
        {
            var host = Host.Start();
            Account(host.Organization, "12 Monkeys", 0);
            Account(host.Organization, "Acme", 1, 12);
            Account(host.Organization, "Acme Open", 0, 5);
            Account(host.Organization, "50% Off", 0);
            Account(host.Organization, "500 Club", 0);
            using (new Screen(host))
            {
                var rows = new ObservableCollection<ResultItem>();
                var item = Item(rows, Name, new SearchAttribute { Name = "numberofemployees", Type = AttributeTypeCode.Integer });
                string message = null;
                item.ViewModelMessage += (sender, e) => message = e.Message;
                Func<string, int, string[]> search = (text, status) =>
                {
                    rows.Clear();
                    var done = false;
                    SearchItem.OnSearchCompletedHandler handler = () => done = true;
                    item.OnSearchCompleted += handler;
                    Assert.True(item.Search(text, status, null));
                    Screen.Until(() => done);
                    item.OnSearchCompleted -= handler;
                    return rows.Select(r => r.Name).OrderBy(n => n).ToArray();
                };
                Assert.Equal(new[] { "12 Monkeys", "Acme" }, search("12", -1));
                Assert.Equal(new[] { "Acme" }, search("acme", 1));
                Assert.Equal(new[] { "Acme Open" }, search("a*n", 0));
                // A typed % is taken as itself, not as a wildcard.
                Assert.Equal(new[] { "50% Off" }, search("50%", -1));
                Assert.Null(message);

                // A text no field can take sends nothing, nor does a type left out of the search.
                Assert.False(Item(rows, new SearchAttribute { Name = "numberofemployees", Type = AttributeTypeCode.Integer }).Search("abc", -1, null));
                item.IncludeInSearch = false;
                Assert.False(item.Search("acme", -1, null));

                // The type's metadata (RetrieveEntity) ends at 002's hidden property names: rows keep an empty id.
                item.Initialize();
                Screen.Until(() => message != null);
                Assert.Contains("not in the source", message);
                Assert.Null(item.TypeName);
                Assert.Equal(Guid.Empty, rows.Single().ID);
            }
        }

        [Fact]
        public void AnActivityFormOpensThroughTheFormScriptOrElseTheEditPage()
        {
            var opened = new List<object[]>();
            var utility = new ScriptObject();
            utility.SetProperty("openEntityForm", new Func<object[], object>(args => { opened.Add(args); return null; }));
            var xrm = new ScriptObject();
            xrm.SetProperty("Utility", utility);
            HtmlPage.Window.SetProperty("Xrm", xrm);
            HtmlPage.Window.SetProperty("eval", new Func<object[], object>(args => new ScriptObject()));
            HtmlPage.Window.SetProperty("openWindow", new Func<object[], object>(args => { opened.Add(args); return null; }));
            HtmlPage.Window.SetProperty("openObj", new Func<object[], object>(args => { opened.Add(args); return null; }));
            try
            {
                var id = Guid.NewGuid();
                Assert.True(Helper.OpenEntityFrom("phonecall", null, new Dictionary<string, object> { ["ID"] = id, ["Name"] = "A&B" }));
                var parameters = (ScriptObject)opened.Single()[2];
                Assert.Equal(new object[] { "phonecall", null, id, "A&B" }, new[] { opened[0][0], opened[0][1], parameters.GetProperty("ID"), parameters.GetProperty("Name") });

                HtmlPage.Window.SetProperty("Xrm", null);
                Assert.False(Helper.OpenEntityFrom("phonecall", null, null));
                Helper.CreateActivity("phonecall", 4210, id, "A&B", 1, "subject=Hi");
                Assert.Equal(new object[] { "userdefined/edit.aspx?etn=phonecall&extraqs=" + Uri.EscapeDataString("&customer=" + id + "&customeridname=A%26B&customeridtype=1&subject=Hi") + "&panelmode=create", 4210 }, opened[1]);
                Helper.OpenForm(4210, id);
                Assert.Equal(new object[] { 4210, id }, opened[2]);
            }
            finally
            {
                HtmlPage.Window.SetProperty("Xrm", null);
                HtmlPage.Window.SetProperty("eval", null);
                HtmlPage.Window.SetProperty("openWindow", null);
                HtmlPage.Window.SetProperty("openObj", null);
            }
        }
    }
}
