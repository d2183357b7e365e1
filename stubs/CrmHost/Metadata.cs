// Stand-in for the CRM server's metadata: the entities, attributes and relationships that this program's jobs
// use, read from the plain file metadata.xml beside this file, answered as the SDK's metadata classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmHost
{
    public class Metadata
    {
        public class RelationshipInfo
        {
            public string Name, Referenced, Referencing, Attribute, Intersect, Entity1, Attribute1, Entity2, Attribute2;
        }

        readonly XElement root;

        public Metadata(string file)
        {
            root = XElement.Load(file);
        }

        public IEnumerable<string> EntityNames => root.Elements("entity").Select(e => (string)e.Attribute("name"));

        XElement EntityElement(string name) =>
            root.Elements("entity").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))
            ?? throw Organization.Fault("Could not find an entity with the name " + name + ".", -2147217150);

        public RelationshipInfo Relationship(string name)
        {
            var r = root.Elements("relationship").FirstOrDefault(e => (string)e.Attribute("name") == name)
                ?? throw Organization.Fault("Could not find a relationship with the name " + name + ".", -2147217150);
            string A(string n) => (string)r.Attribute(n);
            return new RelationshipInfo { Name = name, Referenced = A("referenced"), Referencing = A("referencing"), Attribute = A("attribute"),
                Intersect = A("intersect"), Entity1 = A("entity1"), Attribute1 = A("attribute1"), Entity2 = A("entity2"), Attribute2 = A("attribute2") };
        }

        static void Set(object o, string property, object value)
        {
            o.GetType().GetProperty(property).SetValue(o, value);
        }

        // The user's language is the organization's (1033), so each label is also the user's label.
        static Label Label(string text)
        {
            var label = new LocalizedLabel(text ?? "", 1033);
            return new Label(label, new[] { label });
        }

        public EntityMetadata Entity(string name)
        {
            var x = EntityElement(name);
            var m = new EntityMetadata { LogicalName = (string)x.Attribute("name"), DisplayName = Label((string)x.Attribute("display")),
                DisplayCollectionName = Label((string)x.Attribute("plural")), SchemaName = (string)x.Attribute("name") };
            // Every entity has a type code on the server; one the file doesn't give is a custom entity's (10000 on).
            Set(m, "ObjectTypeCode", (int?)x.Attribute("typecode") ?? 10000 + x.ElementsBeforeSelf("entity").Count());
            Set(m, "PrimaryIdAttribute", (string)x.Attribute("primaryid") ?? m.LogicalName + "id");
            Set(m, "PrimaryNameAttribute", (string)x.Attribute("primaryname"));
            Set(m, "IsActivity", (bool?)x.Attribute("activity") ?? false);
            Set(m, "IsValidForAdvancedFind", (bool?)x.Attribute("advancedfind") ?? true);
            Set(m, "HasActivities", (bool?)x.Attribute("hasactivities") ?? false);
            Set(m, "IsCustomEntity", m.LogicalName.Contains("_"));   // a custom entity's name carries its publisher's prefix
            m.IsCustomizable = new BooleanManagedProperty(true);
            Set(m, "Attributes", x.Elements("attribute").Select(a => Attribute(m.LogicalName, a)).ToArray());
            var relationships = root.Elements("relationship").Select(r => Relationship((string)r.Attribute("name"))).ToList();
            Set(m, "OneToManyRelationships", relationships.Where(r => r.Referenced == m.LogicalName).Select(OneToMany).ToArray());
            Set(m, "ManyToOneRelationships", relationships.Where(r => r.Referencing == m.LogicalName).Select(OneToMany).ToArray());
            Set(m, "ManyToManyRelationships", relationships.Where(r => r.Intersect != null && (r.Entity1 == m.LogicalName || r.Entity2 == m.LogicalName))
                .Select(r => new ManyToManyRelationshipMetadata { SchemaName = r.Name, IntersectEntityName = r.Intersect, Entity1LogicalName = r.Entity1,
                    Entity1IntersectAttribute = r.Attribute1, Entity2LogicalName = r.Entity2, Entity2IntersectAttribute = r.Attribute2 }).ToArray());
            return m;
        }

        OneToManyRelationshipMetadata OneToMany(RelationshipInfo r) => new OneToManyRelationshipMetadata { SchemaName = r.Name,
            ReferencedEntity = r.Referenced, ReferencedAttribute = r.Referenced + "id", ReferencingEntity = r.Referencing, ReferencingAttribute = r.Attribute };

        public AttributeMetadata Attribute(string entity, string name)
        {
            var x = EntityElement(entity).Elements("attribute").FirstOrDefault(a => string.Equals((string)a.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))
                ?? throw Organization.Fault("Could not find an attribute with the name " + name + " on " + entity + ".", -2147217149);
            return Attribute(entity, x);
        }

        /// <summary>The label of an option-set or two-option value (two options: 0 and 1), or null.</summary>
        public string Label(string entity, string attribute, object value) =>
            (string)root.Elements("entity").Where(e => string.Equals((string)e.Attribute("name"), entity, StringComparison.OrdinalIgnoreCase)).Elements("attribute")
                .Where(a => string.Equals((string)a.Attribute("name"), attribute, StringComparison.OrdinalIgnoreCase)).Elements("option")
                .FirstOrDefault(o => (int)o.Attribute("value") == (value is bool b ? (b ? 1 : 0) : ((OptionSetValue)value).Value))?.Attribute("label");

        static AttributeMetadata Attribute(string entity, XElement x)
        {
            AttributeMetadata a;
            var options = new OptionSetMetadata(new OptionMetadataCollection(x.Elements("option")
                .Select(o => new OptionMetadata(Label((string)o.Attribute("label")), (int)o.Attribute("value"))).ToList()));
            switch ((string)x.Attribute("type"))
            {
                case "Picklist": a = new PicklistAttributeMetadata { OptionSet = options }; break;
                case "State": a = new StateAttributeMetadata { OptionSet = options }; break;
                case "Status": a = new StatusAttributeMetadata { OptionSet = options }; break;
                case "Boolean": a = new BooleanAttributeMetadata(); break;
                case "Lookup": a = new LookupAttributeMetadata { Targets = ((string)x.Attribute("targets") ?? "").Split(',') }; break;
                case "Integer": a = new IntegerAttributeMetadata(); break;
                case "Decimal": a = new DecimalAttributeMetadata(); break;
                case "Money": a = new MoneyAttributeMetadata(); break;
                case "DateTime": a = new DateTimeAttributeMetadata(); break;
                case "Memo": a = new MemoAttributeMetadata(); break;
                case "Uniqueidentifier": a = new AttributeMetadata(); Set(a, "AttributeType", AttributeTypeCode.Uniqueidentifier); break;
                default: a = new StringAttributeMetadata(); break;
            }
            a.LogicalName = (string)x.Attribute("name");
            a.SchemaName = a.LogicalName;
            a.MetadataId = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(entity + "." + a.LogicalName)));
            Set(a, "EntityLogicalName", entity);
            a.DisplayName = Label((string)x.Attribute("display"));
            a.IsValidForAdvancedFind = new BooleanManagedProperty((bool?)x.Attribute("advancedfind") ?? true);
            return a;
        }
    }

    public partial class Organization
    {
        OrganizationResponse OnRetrieveEntity(OrganizationRequest r, Guid userId) =>
            Response<RetrieveEntityResponse>(("EntityMetadata", Metadata.Entity((string)r["LogicalName"])));

        OrganizationResponse OnRetrieveAttribute(OrganizationRequest r, Guid userId) =>
            Response<RetrieveAttributeResponse>(("AttributeMetadata", Metadata.Attribute((string)r["EntityLogicalName"], (string)r["LogicalName"])));

        OrganizationResponse OnRetrieveAllEntities(OrganizationRequest r, Guid userId) =>
            Response<RetrieveAllEntitiesResponse>(("EntityMetadata", Metadata.EntityNames.Select(Metadata.Entity).ToArray()));
    }
}
