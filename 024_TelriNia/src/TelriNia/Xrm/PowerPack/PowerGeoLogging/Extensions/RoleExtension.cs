/*
 * Links every non-default team whose teamtype isn't 0 to one role, found by its fixed name,
 * through the teamroles_association relationship. Execute ignores strParams and pvdr and returns a
 * status string instead of throwing: either the success message or the message of whatever
 * exception occurred.
 */
namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization.Json;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.Common;

    public class RoleExtension : DrariVan
    {
        public RoleExtension()
        {

        }

        override public string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                var roleQry = new QueryExpression("role");
                roleQry.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, "OExpress Default Test Role"));
                // First() throws if no role has this name, and the caller then gets that
                // exception's message back.
                Guid roleId = svc.RetrieveMultiple(roleQry).Entities.First().Id;

                var teamsQry = new QueryExpression("team");
                teamsQry.Criteria.AddCondition(new ConditionExpression("isdefault", ConditionOperator.Equal, false));
                teamsQry.Criteria.AddCondition(new ConditionExpression("teamtype", ConditionOperator.NotEqual, 0));

                DataCollection<Entity> dcEntities = svc.RetrieveMultiple(teamsQry).Entities;

                EntityReferenceCollection erCollection = new EntityReferenceCollection();
                foreach (Entity entity in dcEntities)
                {
                    erCollection.Add(new EntityReference(entity.LogicalName, entity.Id));
                }

                // Removing the links first means the Associate call that follows starts with none
                // of these team-role pairs in place.
                svc.Disassociate("role", roleId, new Relationship("teamroles_association"), erCollection);
                svc.Associate("role", roleId, new Relationship("teamroles_association"), erCollection);               
            }
            catch (Exception e)
            {
                
                return e.Message;
            }
            return "Success! Teams are mapped to this role! You may need to refresh to clear local cache!";
        }
    }

}
