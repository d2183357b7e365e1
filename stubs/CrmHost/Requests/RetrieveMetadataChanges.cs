// Stand-in for the CRM server's RetrieveMetadataChanges message: the entities of metadata.xml that meet the query's
// criteria (property conditions, Equals, NotEquals and In, on a property named in any case; a managed property by its
// Value), whole.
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
            return Response<RetrieveMetadataChangesResponse>(("EntityMetadata", collection), ("ServerVersionStamp", DateTime.UtcNow.Ticks.ToString()));
        }
    }
}
