// Stand-in for the CRM server's organization database: an in-memory store of records that answers the
// organization service's core messages. It is not the CRM server; it does the server's part for this program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    /// <summary>The stored records of one organization and the core operation of each message.</summary>
    public partial class Organization
    {
        readonly Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>(StringComparer.OrdinalIgnoreCase);
        public Metadata Metadata { get; }
        public Guid OrganizationId { get; } = Guid.NewGuid();
        public Guid UserId { get; } = Guid.NewGuid();
        public Guid BusinessUnitId { get; } = Guid.NewGuid();
        public string OrganizationName { get; } = "TelriNiaOrg";

        public Organization(Metadata metadata)
        {
            Metadata = metadata;
            Insert(new Entity("businessunit", BusinessUnitId) { ["name"] = OrganizationName });
            Insert(new Entity("organization", OrganizationId) { ["name"] = OrganizationName });
            Insert(new Entity("systemuser", UserId)
            {
                ["fullname"] = "Host User", ["firstname"] = "Host", ["lastname"] = "User",
                ["domainname"] = "host\\user", ["internalemailaddress"] = "user@example.com",
                ["businessunitid"] = new EntityReference("businessunit", BusinessUnitId),
            });
            // The user's settings (their id is the user's, as on the server) and the time zone they name: UTC.
            Insert(new Entity("usersettings", UserId) { ["systemuserid"] = UserId, ["timezonecode"] = 92 });
            Insert(new Entity("timezonedefinition") { ["timezonecode"] = 92, ["standardname"] = "UTC", ["bias"] = 0 });
        }

        public static FaultException<OrganizationServiceFault> Fault(string message, int code = -2147220891)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { ErrorCode = code, Message = message }, new FaultReason(message));
        }

        Dictionary<Guid, Entity> Table(string name)
        {
            if (string.IsNullOrEmpty(name)) throw Fault("The entity name is missing.");
            if (!tables.TryGetValue(name, out var t)) tables[name] = t = new Dictionary<Guid, Entity>();
            return t;
        }

        public IEnumerable<Entity> Rows(string entity) => Table(entity).Values;

        public static Entity Copy(Entity e)
        {
            var c = new Entity(e.LogicalName, e.Id);
            foreach (var a in e.Attributes) c[a.Key] = a.Value;
            return c;
        }

        /// <summary>Stores a record as it is (seed data, no pipeline).</summary>
        public Guid Insert(Entity e)
        {
            if (e.Id == Guid.Empty) e.Id = Guid.NewGuid();
            e[e.LogicalName + "id"] = e.Id;
            Table(e.LogicalName)[e.Id] = e;
            return e.Id;
        }

        public Dictionary<string, Dictionary<Guid, Entity>> Snapshot()
        {
            return tables.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => Copy(r.Value)), StringComparer.OrdinalIgnoreCase);
        }

        public void Restore(Dictionary<string, Dictionary<Guid, Entity>> snapshot)
        {
            tables.Clear();
            foreach (var t in snapshot) tables[t.Key] = t.Value;
        }

        public Entity Find(string entity, Guid id)
        {
            if (!Table(entity).TryGetValue(id, out var e))
                throw Fault(entity + " With Id = " + id + " Does Not Exist", -2147220969);
            return e;
        }

        public Guid Create(Entity target, Guid userId)
        {
            var id = target.Id != Guid.Empty ? target.Id : target.GetAttributeValue<Guid?>(target.LogicalName + "id") ?? Guid.NewGuid();
            if (Table(target.LogicalName).ContainsKey(id)) throw Fault("Cannot insert duplicate key.", -2147220937);
            var e = Copy(target);
            e.Id = id;
            var now = DateTime.UtcNow;
            var user = new EntityReference("systemuser", userId) { Name = Find("systemuser", UserId).GetAttributeValue<string>("fullname") };
            foreach (var pair in new Dictionary<string, object> {
                ["createdon"] = now, ["modifiedon"] = now, ["createdby"] = user, ["modifiedby"] = user,
                ["ownerid"] = user, ["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(1) })
                if (!e.Contains(pair.Key)) e[pair.Key] = pair.Value;
            Insert(e);
            target.Id = id;
            return id;
        }

        public Entity Retrieve(string entity, Guid id, ColumnSet columns)
        {
            return Named(Project(Find(entity, id), columns));
        }

        public static Entity Project(Entity e, ColumnSet columns)
        {
            var r = new Entity(e.LogicalName, e.Id);
            foreach (var a in e.Attributes)
                if (columns == null || columns.AllColumns || columns.Columns.Contains(a.Key, StringComparer.OrdinalIgnoreCase) || a.Key == e.LogicalName + "id")
                    if (a.Value != null) r[a.Key] = a.Value;
            foreach (var f in e.FormattedValues) if (r.Contains(f.Key)) r.FormattedValues[f.Key] = f.Value;
            return r;
        }

        public void Update(Entity target, Guid userId)
        {
            var id = target.Id != Guid.Empty ? target.Id : target.GetAttributeValue<Guid?>(target.LogicalName + "id") ?? Guid.Empty;
            var e = Find(target.LogicalName, id);
            foreach (var a in target.Attributes) e[a.Key] = a.Value;
            e["modifiedon"] = DateTime.UtcNow;
            e["modifiedby"] = new EntityReference("systemuser", userId);
        }

        public void Delete(string entity, Guid id)
        {
            Find(entity, id);
            Table(entity).Remove(id);
        }

        public void Associate(string entity, Guid id, Relationship relationship, EntityReferenceCollection related, bool associate)
        {
            var rel = Metadata.Relationship(relationship.SchemaName);
            foreach (var other in related)
            {
                if (rel.Intersect == null)
                {
                    // One-to-many: the lookup on the referencing record points at the referenced one.
                    var (child, parent) = string.Equals(entity, rel.Referenced, StringComparison.OrdinalIgnoreCase)
                        ? (other, new EntityReference(entity, id)) : (new EntityReference(entity, id), other);
                    Find(child.LogicalName, child.Id)[rel.Attribute] = associate ? parent : null;
                    continue;
                }
                // Many-to-many: a row of the intersect entity holds both ids.
                var (first, second) = string.Equals(entity, rel.Entity1, StringComparison.OrdinalIgnoreCase) ? (id, other.Id) : (other.Id, id);
                var existing = Rows(rel.Intersect).Where(r => Equals(r[rel.Attribute1], first) && Equals(r[rel.Attribute2], second)).ToList();
                if (associate && existing.Count == 0)
                    Insert(new Entity(rel.Intersect) { [rel.Attribute1] = first, [rel.Attribute2] = second });
                if (!associate)
                    foreach (var r in existing) Table(rel.Intersect).Remove(r.Id);
            }
        }

        /// <summary>Answers a request through a method named On + the request's name in a file of
        /// stubs/CrmHost/Requests; a request no job sends is refused.</summary>
        public OrganizationResponse Execute(OrganizationRequest request, Guid userId)
        {
            var m = GetType().GetMethod("On" + request.RequestName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m == null) throw Fault("The CRM stand-in does not answer the request '" + request.RequestName + "'.");
            try
            {
                return (OrganizationResponse)m.Invoke(this, new object[] { request, userId });
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static T Response<T>(params (string, object)[] results) where T : OrganizationResponse, new()
        {
            var r = new T();
            foreach (var (k, v) in results) r.Results[k] = v;
            return r;
        }

        OrganizationResponse OnWhoAmI(OrganizationRequest r, Guid userId) =>
            Response<Microsoft.Crm.Sdk.Messages.WhoAmIResponse>(("UserId", userId), ("BusinessUnitId", BusinessUnitId), ("OrganizationId", OrganizationId));

        OrganizationResponse OnSetState(OrganizationRequest r, Guid userId)
        {
            var target = (EntityReference)r["EntityMoniker"];
            Update(new Entity(target.LogicalName, target.Id) { ["statecode"] = r["State"], ["statuscode"] = r["Status"] }, userId);
            return new Microsoft.Crm.Sdk.Messages.SetStateResponse();
        }
    }
}
