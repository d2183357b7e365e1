// Part of the CRM server stand-in: the server answers each lookup of a record it reads back with the primary name
// of the record the lookup points at (from metadata.xml), whatever name the caller stored with it, and each option-set
// or two-option value with its label from metadata.xml as a formatted value; so are a plug-in step's images.
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        internal Entity Named(Entity e)
        {
            foreach (var a in e.Attributes.ToList())
                if (a.Value is EntityReference r) e[a.Key] = Named(r);
                else if ((a.Value is OptionSetValue || a.Value is bool) && Metadata.Label(e.LogicalName, a.Key, a.Value) is string label) e.FormattedValues[a.Key] = label;
                else if (a.Value is AliasedValue v && v.Value is EntityReference lookup)
                    e[a.Key] = new AliasedValue(v.EntityLogicalName, v.AttributeLogicalName, Named(lookup));
            return e;
        }

        EntityReference Named(EntityReference r)
        {
            if (r.LogicalName == null || !Metadata.EntityNames.Contains(r.LogicalName) || !Table(r.LogicalName).TryGetValue(r.Id, out var target)) return r;
            return new EntityReference(r.LogicalName, r.Id) { Name = target.GetAttributeValue<string>(Metadata.Entity(r.LogicalName).PrimaryNameAttribute) };
        }
    }
}
