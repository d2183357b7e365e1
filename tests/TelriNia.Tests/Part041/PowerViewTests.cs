using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Browser;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.PowerView.Models;
using TelriNia.Xrm.PowerPack.PowerView.Utils;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part041
{
    /// <summary>PowerView's data layer (DataHandler, OneToManyQuery) against the CRM stand-in through 002's SOAP client,
    /// as MainPageViewModel drives it (its screen and view model are WPF types, followed through the code), and the
    /// page script calls of its toolbar.</summary>
    public class PowerViewTests
    {
        static readonly Guid ReadContact = Guid.NewGuid(), ReadTask = Guid.NewGuid(), ReadLead = Guid.NewGuid();

        static readonly string Configuration = "<powerview dopostactivityrelationships='1' doactivitypartyrelationships='0'><entities>"
            + "<entity logicalname='contact' displayname='Contact' code='2' mappingname='fullname' mappingdetail='emailaddress1' imageurl='' privilegereadid='" + ReadContact + "' staterequired='1' canbeedited='1'/>"
            + "<entity logicalname='lead' displayname='Lead' code='4' mappingname='fullname' mappingdetail='' imageurl='' privilegereadid='" + ReadLead + "' staterequired='0' canbeedited='0'/></entities>"
            + "<activities><activity logicalname='task' displayname='Task' code='4212' mappingname='subject' mappingdetail='' imageurl='' privilegereadid='" + ReadTask + "'/></activities>"
            + "<relationships><relationship typename='contact' refattributename='parentcustomerid'/><relationship typename='lead' refattributename='parentaccountid'/></relationships></powerview>";

        class View
        {
            public readonly List<OneToManyQuery> Queries = new List<OneToManyQuery>();
            public readonly Dictionary<Guid, ViewItem> Items = new Dictionary<Guid, ViewItem>();
            public readonly List<FilterTypeItem> Types = new List<FilterTypeItem>();
            public readonly List<FilterStatusItem> Statuses = new List<FilterStatusItem>();
            public readonly List<string> Messages = new List<string>();
            public readonly DataHandler Data;
            public volatile bool Loaded;
            public int Answered;

            public View()
            {
                Data = new DataHandler(Queries, Items);
                Data.ViewModelMessage += (sender, e) => Messages.Add(e.Level + ": " + e.Message);
                Data.LoadCompleted += (sender, e) => Loaded = true;
            }

            /// <summary>Retrieves as the view model does; each query, at any depth, counts its answer.</summary>
            public void Retrieve(Guid root, DateRange range, Include include)
            {
                foreach (var query in Flatten(Queries)) query.ExecuteCompleted += (sender, e) => System.Threading.Interlocked.Increment(ref Answered);
                Data.Retrieve(root, range, range, include, Types, Statuses);
            }

            static IEnumerable<OneToManyQuery> Flatten(IEnumerable<OneToManyQuery> queries) => queries.SelectMany(q => new[] { q }.Concat(Flatten(q.Children)));

            public string Tree(IEnumerable<OneToManyQuery> queries) => string.Join(", ", queries.Select(q => q.EntityMeta.LogicalName + (q.Children.Count > 0 ? "(" + Tree(q.Children) + ")" : "")));
        }

        static Guid Task(CrmHost.CrmServer host, string subject, Sdk.EntityReference party, DateTime modifiedOn)
        {
            var id = Guid.NewGuid();
            host.Organization.Insert(new Sdk.Entity("task", id) { ["activityid"] = id, ["subject"] = subject, ["regardingobjectid"] = party, ["createdon"] = modifiedOn, ["modifiedon"] = modifiedOn, ["statuscode"] = new Sdk.OptionSetValue(2) });
            host.Organization.Insert(new Sdk.Entity("activityparty") { ["activityid"] = id, ["partyid"] = party });
            return id;
        }

        [Fact]
        public void TheViewListsTheRecordsRelatedToTheRootAndTheirActivities()
        {
            var host = Host.Start();
            host.Organization.Insert(new Sdk.Entity("entity") { ["name"] = "power_settingsaccount", ["configurationxml"] = Configuration });
            var account = host.Service.Create(new Sdk.Entity("account") { ["name"] = "Contoso" });
            var ann = new Sdk.EntityReference("contact", host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Ann Lee", ["emailaddress1"] = "ann@example.com", ["parentcustomerid"] = new Sdk.EntityReference("account", account) }));
            var bob = new Sdk.EntityReference("contact", host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Bob Ray", ["parentcustomerid"] = new Sdk.EntityReference("account", account) }));
            host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Cy Other" });
            Task(host, "Call Ann", ann, DateTime.UtcNow.AddDays(-3));
            Task(host, "Old call", bob, DateTime.UtcNow.AddYears(-2));
            Task(host, "Quote for Contoso", new Sdk.EntityReference("account", account), DateTime.UtcNow.AddDays(-1));
            using (new Screen(host))
            {
                var view = new View();
                view.Data.Load("account", new List<Guid> { ReadContact, ReadTask });
                Screen.Until(() => view.Loaded);
                Assert.Equal("contact(task), task", view.Tree(view.Queries));

                view.Retrieve(account, DateRange.Last6Months, Include.RelatedChildRecords);
                Screen.Until(() => view.Answered == 3);
                Assert.Equal(new[] { "Ann Lee ann@example.com Contoso 1", "Bob Ray  Contoso 1", "Call Ann  Ann Lee 2", "Quote for Contoso  Contoso 2" },
                    view.Items.Values.Select(i => i.Name + " " + i.Detail + " " + i.Regarding + " " + i.Status).OrderBy(s => s));
                Assert.Equal(new[] { "contact", "task" }, view.Types.Select(t => t.EntityMeta.LogicalName).OrderBy(n => n));
                Assert.Equal(new[] { "1", "2" }, view.Statuses.Select(s => s.Status).OrderBy(s => s));
                Assert.DoesNotContain(view.Messages, m => !m.StartsWith("Information"));
            }
        }

        [Fact]
        public void OnlyTheRecordsOwnActivitiesAreListedForThisRecordOnly()
        {
            var host = Host.Start();
            host.Organization.Insert(new Sdk.Entity("entity") { ["name"] = "power_settingsaccount", ["configurationxml"] = Configuration });
            var account = host.Service.Create(new Sdk.Entity("account") { ["name"] = "Contoso" });
            var ann = new Sdk.EntityReference("contact", host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Ann Lee", ["parentcustomerid"] = new Sdk.EntityReference("account", account) }));
            Task(host, "Call Ann", ann, DateTime.UtcNow);
            Task(host, "Quote for Contoso", new Sdk.EntityReference("account", account), DateTime.UtcNow);
            using (new Screen(host))
            {
                var view = new View();
                view.Data.Load("account", new List<Guid> { ReadContact, ReadTask });
                Screen.Until(() => view.Loaded);
                view.Retrieve(account, DateRange.All, Include.ThisRecordOnly);
                Screen.Until(() => view.Answered == 2);
                Assert.Equal(new[] { "Ann Lee", "Quote for Contoso" }, view.Items.Values.Select(i => i.Name).OrderBy(s => s));
            }
        }

        [Fact]
        public void WithoutAConfigurationOrReadPrivilegesNoQueryIsBuilt()
        {
            var host = Host.Start();
            host.Organization.Insert(new Sdk.Entity("entity") { ["name"] = "power_settingsaccount", ["configurationxml"] = Configuration });
            using (new Screen(host))
            {
                var missing = new View();
                missing.Data.Load("contact", new List<Guid> { ReadContact });
                Screen.Until(() => missing.Loaded && missing.Messages.Count == 2);
                Assert.Empty(missing.Queries);
                Assert.Equal("NonFatalError: Could not retrieve view metadata. Please check the view configuration. The entity may not have a corresponding view.", missing.Messages[1]);

                var unread = new View();
                unread.Data.Load("account", new List<Guid> { ReadLead });
                Screen.Until(() => unread.Loaded);
                Assert.Equal("lead", unread.Tree(unread.Queries));

                // An empty or unreadable configuration is reported, and the load completes with no query.
                host.Organization.Insert(new Sdk.Entity("entity") { ["name"] = "power_settingslead", ["configurationxml"] = "" });
                host.Organization.Insert(new Sdk.Entity("entity") { ["name"] = "power_settingsincident", ["configurationxml"] = "<powerview/>" });
                var empty = new View();
                empty.Data.Load("lead", new List<Guid> { ReadContact });
                Screen.Until(() => empty.Loaded && empty.Messages.Count == 2);
                Assert.Empty(empty.Queries);
                Assert.Equal("NonFatalError: Current entity has no relationships so no configuration xml exists for that entity.", empty.Messages[1]);
                var unreadable = new View();
                unreadable.Data.Load("incident", new List<Guid> { ReadContact });
                Screen.Until(() => unreadable.Loaded && unreadable.Messages.Count == 2);
                Assert.Empty(unreadable.Queries);
                Assert.StartsWith("Error: ", unreadable.Messages[1]);
            }
        }

        [Fact]
        public void TheUserPrivilegesRequestEndsAtTheHiddenPropertyNamesOfTheExecuteRequest()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var view = new View();
                var privileges = false;
                view.Data.RetrieveUserPrivilegesCompleted += (sender, e) => privileges = true;
                view.Data.RetrieveUserPrivileges(host.Organization.BusinessUnitId);
                Screen.Until(() => view.Messages.Count > 0);
                Assert.StartsWith("Error: ", view.Messages.Single());
                Assert.Contains("not in the source", view.Messages.Single());
                Assert.False(privileges);
            }
        }

        [Fact]
        public void TheToolbarOpensFormsThroughThePageScript()
        {
            var calls = new List<object[]>();
            var openEntity = new ScriptObject();
            Func<object[], object> open = args => { calls.Add(args); return null; };
            // As a script function: apply takes this and an array of the arguments, call takes this and the arguments.
            openEntity.SetProperty("apply", new Func<object[], object>(args => open((object[])args[1] ?? new object[0])));
            openEntity.SetProperty("call", new Func<object[], object>(args => open(args.Skip(1).ToArray())));
            var resourcePath = new ScriptObject();
            resourcePath.SetProperty("openEntity", openEntity);
            HtmlPage.Window.SetProperty("openWindow", new Func<object[], object>(args => { calls.Add(args); return null; }));
            HtmlPage.Window.SetProperty("eval", new Func<object[], object>(args => args[0]));
            try
            {
                var id = new Guid("11111111-2222-3333-4444-555555555555");
                Assert.False(Helper.OpenEntityFrom("task", null, new Dictionary<string, object> { ["regardingid"] = id }));
                Helper.CreateActivity("task", 4212, id, "Ann Lee", 2, "subject=Hi");
                Helper.CreateNote(id, 2);

                HtmlPage.Window.SetProperty("resourcePath", resourcePath);
                Assert.True(Helper.OpenEntityFrom("task", null, new Dictionary<string, object> { ["regardingid"] = id, ["regardingtypecode"] = 2 }));

                Assert.Equal(new object[] { "/task/edit.aspx?extraqs=%3Fregardingobjectid%3D11111111-2222-3333-4444-555555555555%26regardingobjectidname%3DAnn+Lee%26regardingobjecttypecode%3D2%26subject%3DHi&userdefaultchart=0", 4212 }, calls[0]);
                Assert.Equal(new object[] { "/work/quickcreate.aspx?etc=5&id=" + id + "&typename=2", 5 }, calls[1]);
                Assert.Equal(new object[] { "task", null }, calls[2].Take(2));
                var feature = (ScriptObject)calls[2][2];
                Assert.Equal(new object[] { id, 2 }, new[] { feature.GetProperty("regardingid"), feature.GetProperty("regardingtypecode") });
            }
            finally
            {
                HtmlPage.Window.SetProperty("resourcePath", null);
                HtmlPage.Window.SetProperty("openWindow", null);
                HtmlPage.Window.SetProperty("eval", null);
            }
        }
    }
}
