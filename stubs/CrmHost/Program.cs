// Stand-in for the CRM server's front end: runs a plain script of actions as the organization's user would, each
// through the plug-in pipeline, and prints each result or fault. Usage: CrmHost.exe <repo folder> <script>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CrmHost.exe <repo folder> <script>");
                return 2;
            }
            var server = new CrmServer(args[0]);
            var script = new Script(server, Console.Out);
            foreach (var line in File.ReadAllLines(args[1])) script.Run(line);
            return script.Faults == 0 ? 0 : 1;
        }
    }

    /// <summary>The script: one action a line (create, update, delete, retrieve, query, fetch, associate, disassociate,
    /// execute); values are typed by a prefix (int: dec: money: bool: opt: date: guid: ref:entity:id party: entity:), $name is
    /// the id a create saved "as name", $user the calling user's and $organization the organization's.</summary>
    public class Script
    {
        readonly CrmServer server;
        readonly TextWriter output;
        readonly Dictionary<string, Guid> names = new Dictionary<string, Guid>();
        public int Faults { get; private set; }

        public Script(CrmServer server, TextWriter output)
        {
            this.server = server;
            this.output = output;
            names["user"] = server.Organization.UserId;
            names["organization"] = server.Organization.OrganizationId;
        }

        static List<string> Words(string line) =>
            Regex.Matches(line, @"(?:[^\s""']+|""[^""]*""|'[^']*')+").Cast<Match>()
                 .Select(m => Regex.Replace(m.Value, @"""([^""]*)""|'([^']*)'", x => x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value)).ToList();

        string Names(string text) => Regex.Replace(text, @"\$(\w+)", m => names.TryGetValue(m.Groups[1].Value, out var id) ? id.ToString() : m.Value);

        Guid Id(string word) => Guid.Parse(Names(word));

        object Value(string text)
        {
            text = Names(text);
            var i = text.IndexOf(':');
            var rest = i < 0 ? null : text.Substring(i + 1);
            switch (i < 0 ? "" : text.Substring(0, i))
            {
                case "int": return int.Parse(rest, CultureInfo.InvariantCulture);
                case "dec": return decimal.Parse(rest, CultureInfo.InvariantCulture);
                case "money": return new Money(decimal.Parse(rest, CultureInfo.InvariantCulture));
                case "bool": return bool.Parse(rest);
                case "opt": return new OptionSetValue(int.Parse(rest, CultureInfo.InvariantCulture));
                case "date": return DateTime.Parse(rest, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "guid": return Guid.Parse(rest);
                case "ref": var p = rest.Split(':'); return new EntityReference(p[0], Guid.Parse(p[1]));
                // An activity party list: records by ENTITY:ID, a bare address as the party's addressused.
                case "party": return new EntityCollection(rest.Split(',').Select(a => a.Contains(":")
                    ? new Entity("activityparty") { ["partyid"] = Value("ref:" + a) } : new Entity("activityparty") { ["addressused"] = a }).ToList());
                // An Entity argument: entity:ENTITY:attr=value;attr=value
                case "entity": var e = rest.Split(new[] { ':' }, 2); return Record(e[0], Guid.Empty, e.Skip(1).SelectMany(x => x.Split(';')));
                case "null": return null;
            }
            return text;
        }

        Entity Record(string entity, Guid id, IEnumerable<string> pairs)
        {
            var e = new Entity(entity, id);
            foreach (var pair in pairs)
            {
                var i = pair.IndexOf('=');
                e[pair.Substring(0, i)] = Value(pair.Substring(i + 1));
            }
            return e;
        }

        public static string Show(object v)
        {
            switch (v)
            {
                case null: return "null";
                case EntityReference r: return r.LogicalName + ":" + r.Id + (r.Name == null ? "" : " (" + r.Name + ")");
                case OptionSetValue o: return "opt:" + o.Value;
                case Money m: return "money:" + m.Value.ToString(CultureInfo.InvariantCulture);
                case AliasedValue a: return Show(a.Value);
                case DateTime d: return d.ToString("s", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return v.ToString();
        }

        void Print(Entity e)
        {
            output.WriteLine("  " + e.LogicalName + " " + e.Id);
            foreach (var a in e.Attributes.Where(a => a.Key != e.LogicalName + "id").OrderBy(a => a.Key))
                output.WriteLine("    " + a.Key + " = " + Show(a.Value));
        }

        /// <summary>Runs one line of the script and prints what came back.</summary>
        public void Run(string line)
        {
            var w = Words(line.Trim());
            if (w.Count == 0 || w[0].StartsWith("#")) return;
            output.WriteLine("> " + line.Trim());
            var svc = server.Service;
            try
            {
                switch (w[0])
                {
                    case "create":
                        var alias = w.Count > 3 && w[w.Count - 2] == "as" ? w[w.Count - 1] : null;
                        var id = svc.Create(Record(w[1], Guid.Empty, w.Skip(2).Take(w.Count - 2 - (alias == null ? 0 : 2))));
                        if (alias != null) names[alias] = id;
                        output.WriteLine("  created " + w[1] + " " + id + (alias == null ? "" : " as $" + alias));
                        break;
                    case "update":
                        svc.Update(Record(w[1], Id(w[2]), w.Skip(3)));
                        output.WriteLine("  updated");
                        break;
                    case "delete":
                        svc.Delete(w[1], Id(w[2]));
                        output.WriteLine("  deleted");
                        break;
                    case "retrieve":
                        Print(svc.Retrieve(w[1], Id(w[2]), w.Count > 3 ? new ColumnSet(w[3].Split(',')) : new ColumnSet(true)));
                        break;
                    case "fetch":
                    case "query":
                        var first = w.Count > 3 && w[w.Count - 2] == "as" ? w[w.Count - 1] : null;
                        if (first != null) w.RemoveRange(w.Count - 2, 2);
                        var q = new QueryExpression(w[1]) { ColumnSet = new ColumnSet(true) };
                        foreach (var c in w.Skip(2))
                        {
                            var m = Regex.Match(c, @"^(\w+)(!=|=|~)(.*)$", RegexOptions.Singleline);
                            if (m.Groups[1].Value == "columns") q.ColumnSet = new ColumnSet(m.Groups[3].Value.Split(','));
                            else if (m.Groups[3].Value == "null") q.Criteria.AddCondition(m.Groups[1].Value, m.Groups[2].Value == "=" ? ConditionOperator.Null : ConditionOperator.NotNull);
                            else q.Criteria.AddCondition(m.Groups[1].Value, m.Groups[2].Value == "=" ? ConditionOperator.Equal : m.Groups[2].Value == "~" ? ConditionOperator.Like : ConditionOperator.NotEqual, Value(m.Groups[3].Value));
                        }
                        var rows = svc.RetrieveMultiple(w[0] == "fetch" ? new FetchExpression(Names(w[1])) : (QueryBase)q);
                        output.WriteLine("  " + rows.Entities.Count + " row(s)");
                        foreach (var e in rows.Entities) Print(e);
                        if (first != null && rows.Entities.Count > 0) names[first] = rows.Entities[0].Id;
                        break;
                    case "associate":
                    case "disassociate":
                        var related = new EntityReferenceCollection { new EntityReference(w[4], Id(w[5])) };
                        if (w[0] == "associate") svc.Associate(w[1], Id(w[2]), new Relationship(w[3]), related);
                        else svc.Disassociate(w[1], Id(w[2]), new Relationship(w[3]), related);
                        output.WriteLine("  " + w[0] + "d");
                        break;
                    case "execute":
                        var request = new OrganizationRequest(w[1]);
                        foreach (var pair in w.Skip(2))
                        {
                            var i = pair.IndexOf('=');
                            request[pair.Substring(0, i)] = Value(pair.Substring(i + 1));
                        }
                        var response = svc.Execute(request);
                        foreach (var r in response.Results) output.WriteLine("  " + r.Key + " = " + Show(r.Value));
                        break;
                    default:
                        throw new InvalidOperationException("unknown action " + w[0]);
                }
            }
            catch (Exception e)
            {
                Faults++;
                output.WriteLine("  FAULT: " + ((e as FaultException<OrganizationServiceFault>)?.Detail.Message ?? e.Message));
            }
            foreach (var t in server.Trace) output.WriteLine("  trace: " + t);
            server.Trace.Clear();
        }
    }
}
