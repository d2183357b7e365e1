// Stand-in for the CRM server's event pipeline: plug-in steps are sdkmessageprocessingstep records (loaded from
// each part's register.xml, or created by the program's own code), and every message runs its stage 10, 20 and
// 40 steps around the core operation with a real plug-in execution context.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    /// <summary>The server: one organization with its user, the registered steps and the tracing output.</summary>
    public class CrmServer
    {
        public Organization Organization { get; }
        public List<string> Trace { get; } = new List<string>();
        readonly Dictionary<(Guid, string), IPlugin> plugins = new Dictionary<(Guid, string), IPlugin>();
        public static readonly string[] Messages =
        {
            "Create", "Update", "Delete", "Retrieve", "RetrieveMultiple", "Associate", "Disassociate", "SetState",
            "SetStateDynamicEntity", "Assign", "Merge", "Send", "Win", "Lose", "QualifyLead", "AddMember", "AddListMembers",
            "RemoveMember", "Book", "Reschedule", "GrantAccess", "ModifyAccess", "RevokeAccess", "Publish", "PublishAll",
        };

        /// <summary>Starts the organization and loads every NNN_Name/register.xml under the folder.</summary>
        public CrmServer(string folder)
        {
            Organization = new Organization(new Metadata(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metadata.xml")));
            foreach (var m in Messages) Organization.Insert(new Entity("sdkmessage") { ["name"] = m });
            // The Create, Update and Delete filters of the metadata's entities, as on the server (secondary entity "none").
            foreach (var m in Organization.Rows("sdkmessage").Where(m => new[] { "Create", "Update", "Delete" }.Contains((string)m["name"])).ToList())
                foreach (var e in Organization.Metadata.EntityNames)
                    Organization.Insert(new Entity("sdkmessagefilter") { ["sdkmessageid"] = m.ToEntityReference(), ["primaryobjecttypecode"] = e, ["secondaryobjecttypecode"] = "none" });
            foreach (var file in Directory.GetDirectories(folder).OrderBy(d => d).Select(d => Path.Combine(d, "register.xml")).Where(File.Exists))
                Register(XElement.Load(file), file);
        }

        /// <summary>The organization service as the organization's user sees it: every call runs the pipeline.</summary>
        public IOrganizationService Service => new PipelineService(this, Organization.UserId, 1, null);

        EntityReference Lookup(string entity, string attribute, string value, Func<Entity> create)
        {
            var e = Organization.Rows(entity).FirstOrDefault(r => string.Equals(r.GetAttributeValue<string>(attribute), value, StringComparison.OrdinalIgnoreCase));
            if (e == null) Organization.Insert(e = create());
            return new EntityReference(entity, e.Id) { Name = e.GetAttributeValue<string>(attribute) };
        }

        /// <summary>Makes the step records of one register.xml: &lt;register&gt;&lt;step plugin message entity stage
        /// [mode rank filteringattributes]&gt;&lt;unsecure/&gt;&lt;secure/&gt;&lt;image type name attributes/&gt;&lt;/step&gt;,
        /// and &lt;type plugin name/&gt; for a plug-in type registered under a name, whose steps the program makes.</summary>
        public void Register(XElement register, string source)
        {
            foreach (var t in register.Elements("type"))
            {
                var typeName = (string)t.Attribute("plugin");
                if (PluginType(typeName) == null) throw new InvalidOperationException(source + ": no plug-in type " + typeName + " in the program.");
                Lookup("plugintype", "typename", typeName, () => new Entity("plugintype") { ["typename"] = typeName, ["name"] = (string)t.Attribute("name") });
            }
            foreach (var s in register.Elements("step"))
            {
                var typeName = (string)s.Attribute("plugin");
                if (PluginType(typeName) == null) throw new InvalidOperationException(source + ": no plug-in type " + typeName + " in the program.");
                var type = Lookup("plugintype", "typename", typeName, () => new Entity("plugintype") { ["typename"] = typeName, ["name"] = typeName });
                var message = Lookup("sdkmessage", "name", (string)s.Attribute("message"), () => new Entity("sdkmessage") { ["name"] = (string)s.Attribute("message") });
                var step = new Entity("sdkmessageprocessingstep")
                {
                    ["name"] = typeName + ": " + message.Name + " of " + ((string)s.Attribute("entity") ?? "any entity"),
                    ["plugintypeid"] = type, ["eventhandler"] = type, ["sdkmessageid"] = message,
                    ["stage"] = new OptionSetValue((int)s.Attribute("stage")),
                    ["mode"] = new OptionSetValue((int?)s.Attribute("mode") ?? 0),
                    ["rank"] = (int?)s.Attribute("rank") ?? 1,
                    ["configuration"] = s.Element("unsecure")?.Value.Trim(),
                    ["filteringattributes"] = (string)s.Attribute("filteringattributes"),
                    ["statecode"] = new OptionSetValue((int?)s.Attribute("state") ?? 0),
                };
                var entity = (string)s.Attribute("entity");
                if (entity != null)
                    step["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", Organization.Insert(new Entity("sdkmessagefilter")
                        { ["sdkmessageid"] = message, ["primaryobjecttypecode"] = entity }));
                if (s.Element("secure") != null)
                    step["sdkmessageprocessingstepsecureconfigid"] = new EntityReference("sdkmessageprocessingstepsecureconfig",
                        Organization.Insert(new Entity("sdkmessageprocessingstepsecureconfig") { ["secureconfig"] = s.Element("secure").Value.Trim() }));
                var stepId = Organization.Insert(step);
                foreach (var i in s.Elements("image"))
                    Organization.Insert(new Entity("sdkmessageprocessingstepimage")
                    {
                        ["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", stepId),
                        ["imagetype"] = new OptionSetValue((string)i.Attribute("type") == "post" ? 1 : (string)i.Attribute("type") == "both" ? 2 : 0),
                        ["entityalias"] = (string)i.Attribute("name"), ["name"] = (string)i.Attribute("name"),
                        ["attributes"] = (string)i.Attribute("attributes"),
                    });
            }
        }

        public static Type PluginType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
            ?? Type.GetType(name + ", TelriNia.Xrm");

        /// <summary>The enabled steps of a message on an entity and stage, in rank order.</summary>
        public List<Entity> Steps(string message, string entity, int stage, int mode)
        {
            var messageIds = Organization.Rows("sdkmessage").Where(m => string.Equals(m.GetAttributeValue<string>("name"), message, StringComparison.OrdinalIgnoreCase)).Select(m => m.Id).ToList();
            return Organization.Rows("sdkmessageprocessingstep").Where(s =>
                    messageIds.Contains(s.GetAttributeValue<EntityReference>("sdkmessageid")?.Id ?? Guid.Empty)
                    && s.GetAttributeValue<OptionSetValue>("stage")?.Value == stage
                    && (s.GetAttributeValue<OptionSetValue>("mode")?.Value ?? 0) == mode
                    && (s.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? 0) == 0
                    && FilterMatches(s, entity))
                .OrderBy(s => s.GetAttributeValue<int?>("rank") ?? 0).ToList();
        }

        bool FilterMatches(Entity step, string entity)
        {
            var filter = step.GetAttributeValue<EntityReference>("sdkmessagefilterid");
            if (filter == null) return true;
            var code = Organization.Find("sdkmessagefilter", filter.Id)["primaryobjecttypecode"];
            return string.Equals(code as string ?? code?.ToString(), entity, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The plug-in object of a step, made once with its unsecure and secure configuration (again when
        /// the step's configuration changes).</summary>
        public IPlugin Plugin(Entity step)
        {
            var key = (step.Id, step.GetAttributeValue<string>("configuration"));
            if (plugins.TryGetValue(key, out var p)) return p;
            var typeRef = step.GetAttributeValue<EntityReference>("plugintypeid") ?? step.GetAttributeValue<EntityReference>("eventhandler");
            var typeName = Organization.Find("plugintype", typeRef.Id).GetAttributeValue<string>("typename");
            var type = PluginType(typeName) ?? throw Organization.Fault("The plug-in type " + typeName + " is not in the program.");
            var secureRef = step.GetAttributeValue<EntityReference>("sdkmessageprocessingstepsecureconfigid");
            var secure = secureRef == null ? null : Organization.Find("sdkmessageprocessingstepsecureconfig", secureRef.Id).GetAttributeValue<string>("secureconfig");
            var unsecure = step.GetAttributeValue<string>("configuration");
            if (type.GetConstructor(new[] { typeof(string), typeof(string) }) != null) p = (IPlugin)Activator.CreateInstance(type, unsecure, secure);
            else if (type.GetConstructor(new[] { typeof(string) }) != null) p = (IPlugin)Activator.CreateInstance(type, unsecure);
            else p = (IPlugin)Activator.CreateInstance(type);
            return plugins[key] = p;
        }

        public List<Entity> Images(Entity step) =>
            Organization.Rows("sdkmessageprocessingstepimage").Where(i => i.GetAttributeValue<EntityReference>("sdkmessageprocessingstepid")?.Id == step.Id).ToList();
    }

    /// <summary>IOrganizationService for one user at one depth: each call is a message through the pipeline.</summary>
    public class PipelineService : IOrganizationService
    {
        readonly CrmServer server;
        readonly Guid userId;
        readonly int depth;
        readonly RemoteExecutionContext parent;

        public PipelineService(CrmServer server, Guid userId, int depth, RemoteExecutionContext parent)
        {
            this.server = server;
            this.userId = userId;
            this.depth = depth;
            this.parent = parent;
        }

        Organization Org => server.Organization;

        public Guid Create(Entity entity) => (Guid)Run("Create", entity.LogicalName, new ParameterCollection { ["Target"] = entity }).Results["id"];
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            (Entity)Run("Retrieve", entityName, new ParameterCollection { ["Target"] = new EntityReference(entityName, id), ["ColumnSet"] = columnSet }).Results["Entity"];
        public void Update(Entity entity) => Run("Update", entity.LogicalName, new ParameterCollection { ["Target"] = entity });
        public void Delete(string entityName, Guid id) => Run("Delete", entityName, new ParameterCollection { ["Target"] = new EntityReference(entityName, id) });
        public EntityCollection RetrieveMultiple(QueryBase query) =>
            (EntityCollection)Run("RetrieveMultiple", EntityOf(query), new ParameterCollection { ["Query"] = query }).Results["EntityCollection"];
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Run("Associate", entityName, new ParameterCollection { ["Target"] = new EntityReference(entityName, entityId), ["Relationship"] = relationship, ["RelatedEntities"] = relatedEntities });
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Run("Disassociate", entityName, new ParameterCollection { ["Target"] = new EntityReference(entityName, entityId), ["Relationship"] = relationship, ["RelatedEntities"] = relatedEntities });

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request.RequestName == "ExecuteMultiple") return ExecuteMultiple(request);
            var parameters = new ParameterCollection();
            foreach (var p in request.Parameters) parameters[p.Key] = p.Value;
            string entity = null;
            if (parameters.TryGetValue("Target", out var t)) entity = (t as Entity)?.LogicalName ?? (t as EntityReference)?.LogicalName;
            else if (parameters.TryGetValue("EntityMoniker", out var em)) entity = (em as EntityReference)?.LogicalName;
            else if (parameters.TryGetValue("Query", out var q)) entity = EntityOf(q as QueryBase);
            return Run(request.RequestName, entity, parameters);
        }

        OrganizationResponse ExecuteMultiple(OrganizationRequest request)
        {
            var requests = (Microsoft.Xrm.Sdk.OrganizationRequestCollection)request["Requests"];
            var settings = (Microsoft.Xrm.Sdk.ExecuteMultipleSettings)request["Settings"];
            var responses = new Microsoft.Xrm.Sdk.ExecuteMultipleResponseItemCollection();
            for (int i = 0; i < requests.Count; i++)
            {
                var item = new Microsoft.Xrm.Sdk.ExecuteMultipleResponseItem { RequestIndex = i };
                try { item.Response = Execute(requests[i]); }
                catch (FaultException<OrganizationServiceFault> f) { item.Fault = f.Detail; }
                if (item.Fault != null || settings?.ReturnResponses == true) responses.Add(item);
                if (item.Fault != null && settings?.ContinueOnError != true) break;
            }
            var response = new Microsoft.Xrm.Sdk.Messages.ExecuteMultipleResponse();
            response.Results["Responses"] = responses;
            response.Results["IsFaulted"] = responses.Any(r => r.Fault != null);
            return response;
        }

        static string EntityOf(QueryBase query) =>
            query is QueryExpression qe ? qe.EntityName : query is QueryByAttribute qa ? qa.EntityName
            : query is FetchExpression fe ? FetchXml.Parse(fe.Query).EntityName : null;

        static OrganizationResponse Typed(string message)
        {
            var type = typeof(Microsoft.Xrm.Sdk.Messages.CreateResponse).Assembly.GetType("Microsoft.Xrm.Sdk.Messages." + message + "Response");
            var response = type == null ? new OrganizationResponse() : (OrganizationResponse)Activator.CreateInstance(type);
            response.ResponseName = message;
            return response;
        }

        /// <summary>The core operation of a message on the store.</summary>
        OrganizationResponse Core(string message, ParameterCollection input)
        {
            var response = Typed(message);
            switch (message)
            {
                case "Create": response.Results["id"] = Org.Create((Entity)input["Target"], userId); break;
                case "Retrieve":
                    var target = (EntityReference)input["Target"];
                    response.Results["Entity"] = Org.Retrieve(target.LogicalName, target.Id, (ColumnSet)input["ColumnSet"]);
                    break;
                case "Update": Org.Update((Entity)input["Target"], userId); break;
                case "Delete": Org.Delete(((EntityReference)input["Target"]).LogicalName, ((EntityReference)input["Target"]).Id); break;
                case "RetrieveMultiple": response.Results["EntityCollection"] = Org.RetrieveMultiple((QueryBase)input["Query"], userId); break;
                case "Associate":
                case "Disassociate":
                    var t = (EntityReference)input["Target"];
                    Org.Associate(t.LogicalName, t.Id, (Relationship)input["Relationship"], (EntityReferenceCollection)input["RelatedEntities"], message == "Associate");
                    break;
                default:
                    var request = new OrganizationRequest(message);
                    foreach (var p in input) request[p.Key] = p.Value;
                    return Org.Execute(request, userId);
            }
            return response;
        }

        /// <summary>Runs one message: stages 10 and 20, the core operation, stage 40, then the asynchronous steps.
        /// A fault in a synchronous stage rolls the message back and reaches the caller.</summary>
        OrganizationResponse Run(string message, string entity, ParameterCollection input)
        {
            if (depth > 8) throw Organization.Fault("This workflow job was canceled because the workflow that started it included an infinite loop.", -2147180286);
            var snapshot = Org.Snapshot();
            OrganizationResponse core = null;
            var shared = new ParameterCollection();
            var output = new ParameterCollection();
            Guid id = (input.TryGetValue("Target", out var t) ? (t as Entity)?.Id ?? (t as EntityReference)?.Id : null)
                      ?? (input.TryGetValue("EntityMoniker", out var m) ? (m as EntityReference)?.Id : null) ?? Guid.Empty;
            try
            {
                Dictionary<string, Entity> pre = null;
                foreach (var stage in new[] { 10, 20 })
                    foreach (var step in server.Steps(message, entity, stage, 0))
                        if (Filtered(step, message, input))
                            RunStep(step, message, entity, id, stage, input, output, shared, pre ??= PreImages(entity, id, message));
                pre = pre ?? PreImages(entity, id, message);
                core = Core(message, input);
                foreach (var r in core.Results)
                    output[r.Key == "EntityCollection" ? "BusinessEntityCollection" : r.Key == "Entity" ? "BusinessEntity" : r.Key] = r.Value;
                if (message == "Create") id = (Guid)output["id"];
                foreach (var step in server.Steps(message, entity, 40, 0))
                    if (Filtered(step, message, input))
                        RunStep(step, message, entity, id, 40, input, output, shared, pre);
                foreach (var step in server.Steps(message, entity, 40, 1))
                    if (Filtered(step, message, input))
                        try { RunStep(step, message, entity, id, 40, input, output, shared, pre, 1); }
                        catch (Exception e) { server.Trace.Add("System job failed: " + e.Message); }
            }
            catch (Exception)
            {
                Org.Restore(snapshot);
                throw;
            }
            var response = core;
            response.Results.Clear();
            foreach (var o in output)
                response.Results[o.Key == "BusinessEntityCollection" ? "EntityCollection" : o.Key == "BusinessEntity" ? "Entity" : o.Key] = o.Value;
            return response;
        }

        static bool Filtered(Entity step, string message, ParameterCollection input)
        {
            var filtering = step.GetAttributeValue<string>("filteringattributes");
            if (message != "Update" || string.IsNullOrWhiteSpace(filtering) || !(input["Target"] is Entity target)) return true;
            return filtering.Split(',').Any(a => target.Contains(a.Trim()));
        }

        Dictionary<string, Entity> PreImages(string entity, Guid id, string message)
        {
            var images = new Dictionary<string, Entity>();
            if (message == "Create" || entity == null || id == Guid.Empty) return images;
            try { images[""] = Organization.Copy(Org.Find(entity, id)); }
            catch (FaultException<OrganizationServiceFault>) { }
            return images;
        }

        Entity Image(Entity record, string attributes) =>
            Org.Named(Organization.Project(record, string.IsNullOrWhiteSpace(attributes) ? new ColumnSet(true) : new ColumnSet(attributes.Split(',').Select(a => a.Trim()).ToArray())));

        void RunStep(Entity step, string message, string entity, Guid id, int stage, ParameterCollection input, ParameterCollection output,
            ParameterCollection shared, Dictionary<string, Entity> pre, int mode = 0)
        {
            var context = new RemoteExecutionContext
            {
                MessageName = message, PrimaryEntityName = entity ?? "none", PrimaryEntityId = id, Stage = stage, Mode = mode, Depth = depth,
                UserId = userId, InitiatingUserId = userId, BusinessUnitId = Org.BusinessUnitId, OrganizationId = Org.OrganizationId,
                OrganizationName = Org.OrganizationName, ParentContext = parent, IsInTransaction = mode == 0, CorrelationId = Guid.NewGuid(),
                RequestId = Guid.NewGuid(), OperationCreatedOn = DateTime.UtcNow,
            };
            // As on the server, stages 20 and 40 of a Create, Update or Delete run in a child pipeline: their parent
            // context is the outer pipeline's, of the same message.
            if (stage != 10 && (message == "Create" || message == "Update" || message == "Delete"))
                context.ParentContext = new RemoteExecutionContext { MessageName = message, PrimaryEntityName = context.PrimaryEntityName,
                    PrimaryEntityId = id, Stage = 10, Depth = depth, UserId = userId, InitiatingUserId = userId, BusinessUnitId = Org.BusinessUnitId,
                    OrganizationId = Org.OrganizationId, OrganizationName = Org.OrganizationName, ParentContext = parent, CorrelationId = context.CorrelationId };
            foreach (var p in input) context.InputParameters[p.Key] = p.Value;
            foreach (var p in output) context.OutputParameters[p.Key] = p.Value;
            foreach (var p in shared) context.SharedVariables[p.Key] = p.Value;
            foreach (var i in server.Images(step))
            {
                var type = i.GetAttributeValue<OptionSetValue>("imagetype").Value;
                var alias = i.GetAttributeValue<string>("entityalias");
                if (type != 1 && pre.TryGetValue("", out var before)) context.PreEntityImages[alias] = Image(before, i.GetAttributeValue<string>("attributes"));
                if (type != 0 && stage == 40 && message != "Delete" && id != Guid.Empty)
                    context.PostEntityImages[alias] = Image(Org.Find(entity, id), i.GetAttributeValue<string>("attributes"));
            }
            var provider = new Provider(context, server);
            try
            {
                server.Plugin(step).Execute(provider);
            }
            catch (InvalidPluginExecutionException e)
            {
                throw Organization.Fault(e.Message, -2147220891);
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                throw Organization.Fault("Unexpected exception from plug-in (Execute): " + step.GetAttributeValue<string>("name") + ": " + e.GetType().FullName + ": " + e.Message, -2147220956);
            }
            foreach (var p in context.OutputParameters) output[p.Key] = p.Value;
            foreach (var p in context.SharedVariables) shared[p.Key] = p.Value;
            foreach (var p in context.InputParameters) input[p.Key] = p.Value;
        }

        // The services a plug-in asks its service provider for.
        class Provider : IServiceProvider, IOrganizationServiceFactory, ITracingService
        {
            readonly RemoteExecutionContext context;
            readonly CrmServer server;
            public Provider(RemoteExecutionContext context, CrmServer server)
            {
                this.context = context;
                this.server = server;
            }
            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IPluginExecutionContext) || serviceType == typeof(IExecutionContext)) return context;
                if (serviceType == typeof(IOrganizationServiceFactory)) return this;
                if (serviceType == typeof(ITracingService)) return this;
                return null;
            }
            public IOrganizationService CreateOrganizationService(Guid? userId) =>
                new PipelineService(server, userId ?? context.UserId, context.Depth + 1, context);
            public void Trace(string format, params object[] args) => server.Trace.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
