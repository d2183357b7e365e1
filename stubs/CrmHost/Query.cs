// Stand-in for the CRM server's query engine: RetrieveMultiple over the in-memory store for QueryExpression,
// QueryByAttribute and FetchXML (filters, link-entities, orders, paging, as far as this program's jobs use them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public partial class Organization
    {
        public EntityCollection RetrieveMultiple(QueryBase query, Guid userId)
        {
            switch (query)
            {
                case QueryExpression qe: return Run(qe, userId);
                case FetchExpression fe:
                    return (string)XElement.Parse(fe.Query).Attribute("aggregate") == "true" ? Aggregate(fe.Query, userId) : Run(FetchXml.Parse(fe.Query), userId);
                case QueryByAttribute qa:
                    var q = new QueryExpression(qa.EntityName) { ColumnSet = qa.ColumnSet, TopCount = qa.TopCount, PageInfo = qa.PageInfo };
                    for (int i = 0; i < qa.Attributes.Count; i++) q.Criteria.AddCondition(qa.Attributes[i], ConditionOperator.Equal, qa.Values[i]);
                    foreach (var o in qa.Orders) q.Orders.Add(o);
                    return Run(q, userId);
            }
            throw Fault("Unknown query type " + query?.GetType().Name);
        }

        /// <summary>An aggregate FetchXML query: the matching rows grouped by the groupby attributes (one group when
        /// there are none), one row a group with each alias as an AliasedValue (count, countcolumn [distinct], avg).</summary>
        EntityCollection Aggregate(string fetch, Guid userId)
        {
            var q = FetchXml.Parse(fetch);
            q.ColumnSet = new ColumnSet(true);
            var rows = Run(q, userId).Entities;
            var attributes = XElement.Parse(fetch).Element("entity").Elements("attribute").ToList();
            var keys = attributes.Where(a => (string)a.Attribute("groupby") == "true").Select(a => (string)a.Attribute("name")).ToList();
            var groups = keys.Count == 0 ? new[] { rows.AsEnumerable() }
                : rows.GroupBy(r => string.Join("|", keys.Select(k => Comparable(r.GetAttributeValue<object>(k))))).Select(g => g.AsEnumerable()).ToArray();
            var result = new EntityCollection { EntityName = q.EntityName };
            foreach (var g in groups)
            {
                var row = new Entity(q.EntityName);
                foreach (var a in attributes)
                {
                    var name = (string)a.Attribute("name");
                    var values = g.Select(r => r.GetAttributeValue<object>(name)).Where(v => v != null).ToList();
                    object value;
                    switch ((string)a.Attribute("aggregate"))
                    {
                        case null: value = (string)a.Attribute("groupby") == "true" ? values.FirstOrDefault() : null; break;
                        case "count": value = g.Count(); break;
                        case "countcolumn": value = (string)a.Attribute("distinct") == "true" ? values.Select(Comparable).Distinct().Count() : values.Count; break;
                        case "avg":
                            var avg = values.Count == 0 ? (decimal?)null : values.Average(v => (decimal)Comparable(v));
                            value = avg == null ? null : values[0] is int ? (object)(int)avg.Value : avg.Value;
                            break;
                        default: throw Fault("The CRM stand-in does not answer the FetchXML aggregate " + (string)a.Attribute("aggregate") + ".");
                    }
                    if (value != null) row[(string)a.Attribute("alias") ?? name] = new AliasedValue(q.EntityName, name, value);
                }
                result.Entities.Add(row);
            }
            return result;
        }

        /// <summary>A row while joining: the main record and, per alias, the linked records.</summary>
        class Row
        {
            public Entity Main;
            public Dictionary<string, Entity> Linked = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
            public Row With(string alias, Entity e)
            {
                var r = new Row { Main = Main, Linked = new Dictionary<string, Entity>(Linked, StringComparer.OrdinalIgnoreCase) };
                r.Linked[alias] = e;
                return r;
            }
        }

        static void CheckIds(string entity, FilterExpression f)
        {
            if (f == null) return; // a query without criteria (the server reads all rows)
            foreach (var c in f.Conditions.Where(c => string.Equals(c.AttributeName, entity + "id", StringComparison.OrdinalIgnoreCase)))
                foreach (var v in c.Values)
                    if (v is string s && !Guid.TryParse(s, out _)) throw Fault("Guid should contain 32 digits with 4 dashes (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).");
            foreach (var sub in f.Filters) CheckIds(entity, sub);
        }

        EntityCollection Run(QueryExpression q, Guid userId)
        {
            CheckIds(q.EntityName, q.Criteria);
            var rows = Rows(q.EntityName).Select(e => new Row { Main = e }).ToList();
            int n = 0;
            rows = Join(rows, null, q.EntityName, q.LinkEntities, ref n, userId);
            rows = rows.Where(r => Match(r, null, q.Criteria, userId)).ToList();
            IEnumerable<Row> sorted = rows;
            IOrderedEnumerable<Row> ordered = null;
            foreach (var o in q.Orders)
            {
                Func<Row, object> key = r => Comparable(Value(r, null, o.AttributeName));
                ordered = ordered == null
                    ? (o.OrderType == OrderType.Ascending ? rows.OrderBy(key, ValueComparer.Instance) : rows.OrderByDescending(key, ValueComparer.Instance))
                    : (o.OrderType == OrderType.Ascending ? ordered.ThenBy(key, ValueComparer.Instance) : ordered.ThenByDescending(key, ValueComparer.Instance));
            }
            if (ordered != null) sorted = ordered;
            var result = sorted.Select(r => Output(r, q)).ToList();
            if (q.Distinct)
                result = result.GroupBy(e => string.Join("|", e.Attributes.Where(a => a.Key != q.EntityName + "id").Select(a => a.Key + "=" + Comparable(a.Value))))
                               .Select(g => g.First()).ToList();
            var coll = new EntityCollection { EntityName = q.EntityName, TotalRecordCount = result.Count };
            if (q.TopCount.HasValue) result = result.Take(q.TopCount.Value).ToList();
            if (q.PageInfo != null && q.PageInfo.Count > 0)
            {
                int page = Math.Max(1, q.PageInfo.PageNumber);
                coll.MoreRecords = result.Count > page * q.PageInfo.Count;
                coll.PagingCookie = "<cookie page=\"" + page + "\" />";
                result = result.Skip((page - 1) * q.PageInfo.Count).Take(q.PageInfo.Count).ToList();
            }
            if (q.PageInfo == null || !q.PageInfo.ReturnTotalRecordCount) coll.TotalRecordCount = -1;
            coll.Entities.AddRange(result);
            return coll;
        }

        List<Row> Join(List<Row> rows, string alias, string entity, IEnumerable<LinkEntity> links, ref int n, Guid userId)
        {
            foreach (var link in links)
            {
                var linkAlias = link.EntityAlias ?? link.LinkToEntityName + (++n);
                link.EntityAlias = linkAlias;
                var joined = new List<Row>();
                foreach (var r in rows)
                {
                    var from = Comparable(Value(r, alias, link.LinkFromAttributeName));
                    var matches = Rows(link.LinkToEntityName)
                        .Where(e => from != null && ValueComparer.Instance.Compare(Comparable(e.Contains(link.LinkToAttributeName) ? e[link.LinkToAttributeName] : null), from) == 0)
                        .Select(e => r.With(linkAlias, e))
                        .Where(x => Match(x, linkAlias, link.LinkCriteria, userId)).ToList();
                    if (matches.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter) joined.Add(r);
                    joined.AddRange(matches);
                }
                int m = n;
                rows = Join(joined, linkAlias, link.LinkToEntityName, link.LinkEntities, ref m, userId);
                n = m;
            }
            return rows;
        }

        Entity Output(Row r, QueryExpression q)
        {
            var e = Project(r.Main, q.ColumnSet);
            AddLinked(e, r, q.LinkEntities);
            return Named(e);
        }

        static void AddLinked(Entity e, Row r, IEnumerable<LinkEntity> links)
        {
            foreach (var link in links)
            {
                if (r.Linked.TryGetValue(link.EntityAlias, out var le) && link.Columns != null)
                    foreach (var a in le.Attributes)
                        if (a.Value != null && (link.Columns.AllColumns || link.Columns.Columns.Contains(a.Key, StringComparer.OrdinalIgnoreCase)))
                            e[link.EntityAlias + "." + a.Key] = new AliasedValue(link.LinkToEntityName, a.Key, a.Value);
                AddLinked(e, r, link.LinkEntities);
            }
        }

        static object Value(Row r, string alias, string attribute)
        {
            var e = r.Main;
            if (attribute.Contains('.') && alias == null)
            {
                var parts = attribute.Split('.');
                alias = parts[0];
                attribute = parts[1];
            }
            if (alias != null && !r.Linked.TryGetValue(alias, out e))
            {
                if (!string.Equals(alias, r.Main.LogicalName, StringComparison.OrdinalIgnoreCase)) return null;
                e = r.Main;
            }
            return e.Contains(attribute) ? e[attribute] : null;
        }

        bool Match(Row r, string alias, FilterExpression f, Guid userId)
        {
            if (f == null) return true;
            var results = f.Conditions.Select(c => Test(r, c.EntityName ?? alias, c, userId))
                           .Concat(f.Filters.Select(sub => Match(r, alias, sub, userId)));
            return f.FilterOperator == LogicalOperator.And ? results.All(x => x) : !results.Any() || results.Any(x => x);
        }

        static object Comparable(object v)
        {
            switch (v)
            {
                case null: return null;
                case EntityReference er: return er.Id;
                case OptionSetValue o: return (decimal)o.Value;
                case Money m: return m.Value;
                case AliasedValue av: return Comparable(av.Value);
                case bool b: return b;
                case Guid g: return g;
                case DateTime d: return d;
                case string s: return Guid.TryParse(s, out var g2) ? (object)g2 : s;
                case Enum en: return Convert.ToDecimal(en);
                case IConvertible c when !(c is string): return Convert.ToDecimal(c, CultureInfo.InvariantCulture);
            }
            return v.ToString();
        }

        /// <summary>Orders values as the database does: nulls first, strings without regard to case.</summary>
        class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a.GetType() != b.GetType())
                {
                    if (a is decimal && b is string bs && decimal.TryParse(bs, NumberStyles.Any, CultureInfo.InvariantCulture, out var bd)) b = bd;
                    else if (b is decimal && a is string s && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var ad)) a = ad;
                    else if (a is DateTime && b is string ds && DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dd)) b = dd;
                    else if (a is bool && b is decimal bn) b = bn != 0;
                    else if (a is bool && b is string bb && (bb == "0" || bb == "1")) b = bb == "1";
                    else return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
                }
                if (a is string x) return string.Compare(x, (string)b, StringComparison.OrdinalIgnoreCase);
                return ((IComparable)a).CompareTo(b);
            }
        }

        bool Test(Row r, string alias, ConditionExpression c, Guid userId)
        {
            var v = Comparable(Value(r, alias, c.AttributeName));
            var values = c.Values.Select(Comparable).ToList();
            int Cmp(object x) => ValueComparer.Instance.Compare(v, x);
            var text = v as string ?? v?.ToString() ?? "";
            DateTime today = DateTime.UtcNow.Date;
            switch (c.Operator)
            {
                case ConditionOperator.Equal: return v != null && Cmp(values[0]) == 0;
                case ConditionOperator.NotEqual: return v == null || Cmp(values[0]) != 0;
                case ConditionOperator.Null: return v == null;
                case ConditionOperator.NotNull: return v != null;
                case ConditionOperator.In: return v != null && values.Any(x => Cmp(x) == 0);
                case ConditionOperator.NotIn: return v == null || !values.Any(x => Cmp(x) == 0);
                case ConditionOperator.GreaterThan: return v != null && Cmp(values[0]) > 0;
                case ConditionOperator.GreaterEqual: return v != null && Cmp(values[0]) >= 0;
                case ConditionOperator.LessThan: return v != null && Cmp(values[0]) < 0;
                case ConditionOperator.LessEqual: return v != null && Cmp(values[0]) <= 0;
                case ConditionOperator.Between: return v != null && Cmp(values[0]) >= 0 && Cmp(values[1]) <= 0;
                case ConditionOperator.NotBetween: return v == null || Cmp(values[0]) < 0 || Cmp(values[1]) > 0;
                case ConditionOperator.Like: return v != null && Like(text, (string)c.Values[0]);
                case ConditionOperator.NotLike: return v == null || !Like(text, (string)c.Values[0]);
                case ConditionOperator.BeginsWith: return v != null && Like(text, (string)c.Values[0] + "%"); // the database's LIKE 'value%'
                case ConditionOperator.EndsWith: return v != null && text.EndsWith((string)c.Values[0], StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Contains: return v != null && text.IndexOf((string)c.Values[0], StringComparison.OrdinalIgnoreCase) >= 0;
                case ConditionOperator.EqualUserId: return v is Guid g && g == userId;
                case ConditionOperator.NotEqualUserId: return !(v is Guid g2 && g2 == userId);
                case ConditionOperator.EqualBusinessId: return v is Guid b && b == BusinessUnitId;
                case ConditionOperator.Today: return v is DateTime d0 && d0.Date == today;
                case ConditionOperator.On: return v is DateTime d1 && d1.Date == ToDate(c.Values[0]).Date;
                case ConditionOperator.OnOrAfter: return v is DateTime d2 && d2.Date >= ToDate(c.Values[0]).Date;
                case ConditionOperator.OnOrBefore: return v is DateTime d3 && d3.Date <= ToDate(c.Values[0]).Date;
                case ConditionOperator.LastXDays: return v is DateTime d4 && d4 >= today.AddDays(-Convert.ToInt32(c.Values[0])) && d4 <= DateTime.UtcNow;
                case ConditionOperator.LastXMonths: return v is DateTime d8 && d8 >= today.AddMonths(-Convert.ToInt32(c.Values[0])) && d8 <= DateTime.UtcNow;
                case ConditionOperator.Yesterday: return v is DateTime d9 && d9.Date == today.AddDays(-1);
                case ConditionOperator.NextXDays: return v is DateTime d5 && d5 >= DateTime.UtcNow && d5 < today.AddDays(1 + Convert.ToInt32(c.Values[0]));
                case ConditionOperator.OlderThanXDays: return v is DateTime d6 && d6 < today.AddDays(-Convert.ToInt32(c.Values[0]));
            }
            throw Fault("The CRM stand-in does not answer the condition operator " + c.Operator + ".");
        }

        static DateTime ToDate(object v) => v is DateTime d ? d : DateTime.Parse(v.ToString(), CultureInfo.InvariantCulture);

        static bool Like(string text, string pattern)
        {
            // % and _ are wildcards; [...] is a character class, as in the database's LIKE.
            var parts = System.Text.RegularExpressions.Regex.Split(pattern, @"(\[[^\]]*\])");
            var regex = "^" + string.Concat(parts.Select(p => p.StartsWith("[") ? p : System.Text.RegularExpressions.Regex.Escape(p).Replace("%", ".*").Replace("_", "."))) + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        }
    }

    /// <summary>Turns FetchXML into the QueryExpression it stands for.</summary>
    public static class FetchXml
    {
        static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            ["eq"] = ConditionOperator.Equal, ["ne"] = ConditionOperator.NotEqual, ["neq"] = ConditionOperator.NotEqual,
            ["null"] = ConditionOperator.Null, ["not-null"] = ConditionOperator.NotNull, ["in"] = ConditionOperator.In,
            ["not-in"] = ConditionOperator.NotIn, ["gt"] = ConditionOperator.GreaterThan, ["ge"] = ConditionOperator.GreaterEqual,
            ["lt"] = ConditionOperator.LessThan, ["le"] = ConditionOperator.LessEqual, ["like"] = ConditionOperator.Like,
            ["not-like"] = ConditionOperator.NotLike, ["between"] = ConditionOperator.Between, ["eq-userid"] = ConditionOperator.EqualUserId,
            ["ne-userid"] = ConditionOperator.NotEqualUserId, ["eq-businessid"] = ConditionOperator.EqualBusinessId, ["on"] = ConditionOperator.On,
            ["on-or-after"] = ConditionOperator.OnOrAfter, ["on-or-before"] = ConditionOperator.OnOrBefore, ["today"] = ConditionOperator.Today,
            ["last-x-days"] = ConditionOperator.LastXDays, ["next-x-days"] = ConditionOperator.NextXDays, ["olderthan-x-days"] = ConditionOperator.OlderThanXDays,
            ["begins-with"] = ConditionOperator.BeginsWith, ["ends-with"] = ConditionOperator.EndsWith,
        };

        public static QueryExpression Parse(string fetch)
        {
            var root = XElement.Parse(fetch);
            var entity = root.Element("entity");
            // A fetch that names none of the entity's attributes returns them all, as the server does.
            var q = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = entity.Elements("attribute").Any() ? Columns(entity) : new ColumnSet(true), Distinct = (string)root.Attribute("distinct") == "true" };
            if (root.Attribute("count") != null)
                q.PageInfo = new PagingInfo { Count = (int)root.Attribute("count"), PageNumber = (int?)root.Attribute("page") ?? 1, ReturnTotalRecordCount = (string)root.Attribute("returntotalrecordcount") == "true" };
            if (root.Attribute("top") != null) q.TopCount = (int)root.Attribute("top");
            foreach (var o in entity.Elements("order"))
                q.AddOrder((string)o.Attribute("attribute"), (string)o.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending);
            foreach (var f in entity.Elements("filter")) q.Criteria.AddFilter(Filter(f));
            foreach (var l in entity.Elements("link-entity")) q.LinkEntities.Add(Link(l, q.EntityName));
            return q;
        }

        static ColumnSet Columns(XElement e)
        {
            if (e.Element("all-attributes") != null) return new ColumnSet(true);
            return new ColumnSet(e.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
        }

        static FilterExpression Filter(XElement f)
        {
            var filter = new FilterExpression((string)f.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var c in f.Elements("condition"))
            {
                var op = (string)c.Attribute("operator");
                if (!Operators.TryGetValue(op, out var oper)) throw Organization.Fault("The CRM stand-in does not answer the FetchXML operator " + op + ".");
                var values = c.Attribute("value") != null ? new object[] { (string)c.Attribute("value") } : c.Elements("value").Select(v => (object)v.Value).ToArray();
                var cond = new ConditionExpression((string)c.Attribute("attribute"), oper, values);
                if (c.Attribute("entityname") != null) cond.EntityName = (string)c.Attribute("entityname");
                filter.Conditions.Add(cond);
            }
            foreach (var sub in f.Elements("filter")) filter.Filters.Add(Filter(sub));
            return filter;
        }

        static LinkEntity Link(XElement l, string from)
        {
            var link = new LinkEntity(from, (string)l.Attribute("name"), (string)l.Attribute("to"), (string)l.Attribute("from"),
                (string)l.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
            { Columns = Columns(l), EntityAlias = (string)l.Attribute("alias") };
            foreach (var f in l.Elements("filter")) link.LinkCriteria.AddFilter(Filter(f));
            foreach (var sub in l.Elements("link-entity")) link.LinkEntities.Add(Link(sub, link.LinkToEntityName));
            return link;
        }
    }
}
