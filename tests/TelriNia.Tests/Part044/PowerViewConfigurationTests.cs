using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TelriNia.Tests.Part063;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration.ViewModels;
using Xunit;

namespace TelriNia.Tests.Part044
{
    /// <summary>The PowerView configuration screen's data layer against the CRM stand-in, through 002's SOAP client as the
    /// screen reaches the server (the views are "configuration" rows: name "view_" + entity, value the layout XML).</summary>
    public class PowerViewConfigurationTests
    {
        static EntityMeta Entity(string name, int code) => new EntityMeta { LogicalName = name, DisplayName = name, ObjectTypeCode = code, ImageUrl = "/_imgs/ico_16_" + code + ".gif",
            Attributes = new List<AttributeMeta> { new AttributeMeta { LogicalName = "name", DisplayName = "Name" } }, OneToManyRelationships = new List<OneToManyRelationshipMeta>() };

        /// <summary>The tree the editor builds: account, with contacts by parentcustomerid, its notes and the task activity.</summary>
        static (DataHandler, List<RecordConfig>, ParentItem, List<EntityConfig>) Tree()
        {
            var account = Entity("account", 1);
            var contact = Entity("contact", 2);
            var task = Entity("task", 4212);
            var metadata = new Metadata { Entities = new List<EntityMeta> { account, contact }, Activities = new List<EntityMeta> { task }, Note = Entity("annotation", 5) };
            var parent = new ParentItem { EntityMeta = account };
            parent.Children.Add(new ChildItem { Parent = parent, EntityMeta = contact, OneToManyRelationshipMeta = new OneToManyRelationshipMeta { EntityLogicalName = "contact", AttributeLogicalName = "parentcustomerid" } });
            var entities = new List<EntityConfig> { new EntityConfig { Entity = account, IncludeNotes = true, RollupActivities = true, NameAttribute = account.Attributes[0] }, new EntityConfig { Entity = contact } };
            var activities = new List<ActivityConfig> { new ActivityConfig { IsSelected = true, Activity = new EntityConfig { Entity = task } } };
            var records = new List<RecordConfig> { new RecordConfig { Flag = RecordConfigFlag.Create, Name = "account", ParentItem = parent } };
            return (new DataHandler(metadata, new ObservableCollection<ParentItem> { parent }, entities, activities, records), records, parent, entities);
        }

        static void Save(DataHandler data)
        {
            var done = false;
            data.SaveCompleted += (sender, e) => done = true;
            Assert.True(data.Save());
            Screen.Until(() => done);
        }

        [Fact]
        public void TheTreeIsSavedAsTheViewRowOfItsParent()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var (data, records, _, _) = Tree();
                Save(data);

                var row = host.Organization.Rows("configuration").Single();
                Assert.Equal("view_account", row["name"]);
                Assert.Equal("<layout name=\"account\" rollupactivities=\"1\" includenotes=\"1\"><Items><oneToMany entityName=\"contact\" lookupName=\"parentcustomerid\" /></Items>"
                    + "<children><child name=\"contact\" viewname=\"contact\" typecode=\"2\" nameattribute=\"\" detailattribute=\"\" imageurl=\"/_imgs/ico_16_2.gif\" privilegereadid=\"00000000-0000-0000-0000-000000000000\" withstatecode=\"0\" rollupactivities=\"1\" /></children>"
                    + "<rollupactivities><child name=\"task\" viewname=\"task\" typecode=\"4212\" nameattribute=\"\" detailattribute=\"\" imageurl=\"/_imgs/ico_16_4212.gif\" privilegereadid=\"00000000-0000-0000-0000-000000000000\" /></rollupactivities>"
                    + "<includenotes><child name=\"annotation\" viewname=\"annotation\" typecode=\"5\" nameattribute=\"subject\" detailattribute=\"notetext\" imageurl=\"/_imgs/ico_16_5.gif\" privilegereadid=\"00000000-0000-0000-0000-000000000000\" /></includenotes></layout>", row["value"]);
                Assert.Equal(new object[] { row.Id, RecordConfigFlag.Ignore }, new object[] { records.Single().Id, records.Single().Flag });
            }
        }

        [Fact]
        public void AnUnchangedViewIsNotWrittenAChangedOneIsUpdatedInItsRowADeletedOneIsRemoved()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var (data, records, parent, entities) = Tree();
                Save(data);
                var modified = host.Organization.Rows("configuration").Single()["modifiedon"];

                Assert.False(data.Save());
                Assert.Equal(modified, host.Organization.Rows("configuration").Single()["modifiedon"]);

                parent.Children.Clear();
                entities[0].IncludeNotes = false;
                Save(data);
                var row = host.Organization.Rows("configuration").Single();
                Assert.Equal(new object[] { "view_account", RecordConfigFlag.Update }, new object[] { row["name"], records.Single().Flag });
                Assert.StartsWith("<layout name=\"account\" rollupactivities=\"1\" includenotes=\"0\"><rollupactivities>", (string)row["value"]);

                records.Single().Flag = RecordConfigFlag.Delete;
                Save(data);
                Assert.Empty(host.Organization.Rows("configuration"));
                Assert.Empty(records);
            }
        }

        [Fact]
        public void TheLoadEndsAtTheHiddenPropertyNamesOfTheMetadataAndWritesTheDefaultViews()
        {
            var host = Host.Start();
            using (new Screen(host))
            {
                var records = new List<RecordConfig>();
                var parents = new ObservableCollection<ParentItem>();
                var data = new DataHandler(new Metadata(), parents, new List<EntityConfig>(), new List<ActivityConfig>(), records);
                var loaded = false;
                data.LoadCompleted += (sender, e) => loaded = true;
                data.Load();
                Screen.Until(() => loaded);

                Assert.Contains("RetrieveEntities: ", data.ErrorMessage);
                Assert.Contains("not in the source", data.ErrorMessage);
                var rows = host.Organization.Rows("configuration").OrderBy(r => r["name"]).ToList();
                Assert.Equal(new[] { "view_account", "view_contact", "view_incident", "view_lead", "view_opportunity" }, rows.Select(r => (string)r["name"]));
                Assert.Equal("<layout name=\"lead\" rollupactivities=\"0\" includenotes=\"0\" />", rows[3]["value"]);
                // Without metadata no view names a known entity: each is kept for deletion and the tree stays empty.
                Assert.Empty(parents);
                Assert.Equal(rows.Select(r => r.Id).OrderBy(i => i), records.Where(r => r.Flag == RecordConfigFlag.Delete).Select(r => r.Id).OrderBy(i => i));
            }
        }

        [Fact]
        public void TheScreenEndsAtTheHiddenStringTableBeforeAnyCall()
        {
            var host = Host.Start();
            var error = Assert.Throws<NotSupportedException>(() => new MainPageViewModel());
            Assert.Contains("not in the source", error.Message);
            Assert.Empty(host.Organization.Rows("configuration"));
        }
    }
}
