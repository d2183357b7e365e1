// Stand-in for the CRM server's RetrieveMetadataChanges message: the entities of metadata.xml that meet the query's
// criteria (property conditions, Equals, NotEquals and In, on a property named in any case; a managed property by its
// Value), whole but for the attribute properties an attribute query does not name.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnRetrieveMetadataChanges(OrganizationRequest r, Guid userId)
        {
            var criteria = ((EntityQueryExpression)r["Query"]).Criteria;
            bool Meets(EntityMetadata m, MetadataConditionExpression c)
            {
                var value = typeof(EntityMetadata).GetProperty(c.PropertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(m)
                    ?? throw Fault("No metadata property " + c.PropertyName + ".");
                if (value is BooleanManagedProperty managed) value = managed.Value;
                if (c.ConditionOperator == MetadataConditionOperator.Equals) return Equals(value, c.Value);
                if (c.ConditionOperator == MetadataConditionOperator.NotEquals) return !Equals(value, c.Value);
                if (c.ConditionOperator == MetadataConditionOperator.In) return ((System.Collections.IEnumerable)c.Value).Cast<object>().Contains(value);
                throw Fault("The CRM stand-in does not answer the metadata condition operator " + c.ConditionOperator + ".");
            }
            var entities = Metadata.EntityNames.Select(Metadata.Entity).Where(m => criteria == null || criteria.Conditions.Count == 0
                || (criteria.FilterOperator == Microsoft.Xrm.Sdk.Query.LogicalOperator.And ? criteria.Conditions.All(c => Meets(m, c)) : criteria.Conditions.Any(c => Meets(m, c))));
            var collection = new EntityMetadataCollection();
            collection.AddRange(entities);
            // Of each attribute only its id, its name and the properties the attribute query names come back, unless it asks for all.
            var names = ((EntityQueryExpression)r["Query"]).AttributeQuery?.Properties;
            if (names != null && !names.AllProperties)
                foreach (var a in collection.SelectMany(m => m.Attributes ?? new AttributeMetadata[0]))
                    foreach (var p in a.GetType().GetProperties().Where(p => p.CanWrite && p.Name != "MetadataId" && p.Name != "LogicalName" && !names.PropertyNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)
                        && (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null)))
                        p.SetValue(a, null);
            return Response<RetrieveMetadataChangesResponse>(("EntityMetadata", collection), ("ServerVersionStamp", DateTime.UtcNow.Ticks.ToString()));
        }
    }
}
