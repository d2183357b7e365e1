/*
 * Plugin that, when it runs for a pw_pofile target and at least one "fixenv" setting row exists,
 * saves that file record again with its own pw_blobdata and then deletes every "fixenv" row, so
 * the extra save happens once per flag. With no flag row it does nothing.
 */
using Microsoft.Xrm.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Config
{
    public class PostCreateExecuteFile : PluginBase
    {
        public PostCreateExecuteFile()
            : base(typeof(PostCreateExecuteFile))
        {
        }

        /// <summary>
        /// The else branch throws for any Target that is missing, not an Entity, or of another
        /// entity type, so registering this plugin elsewhere makes those operations fail.
        /// </summary>
        protected override void ExecuteCrmPlugin(LocalPluginContext localcontext)
        {
            //Fires only when an attachment is created
            if (localcontext.PluginExecutionContext.InputParameters.Contains("Target")
                && (localcontext.PluginExecutionContext.InputParameters["Target"].GetType().Equals(typeof(Entity)))
                && ((Entity)localcontext.PluginExecutionContext.InputParameters["Target"]).LogicalName == "pw_pofile") // Validate if I've created it based on the entity type
            {
                //Check if this should trigger
                IOrganizationService svc = localcontext.OrganizationService;

                //Validate if there's already an entry:
                QueryExpression qry = new QueryExpression();
                qry.EntityName = "pw_poapplicationconfiguration";
                qry.ColumnSet = new ColumnSet(new string[] { "pw_name", "pw_value" });
                // Any number of "fixenv" rows acts as one signal.
                qry.Criteria.AddCondition(new ConditionExpression() { AttributeName = "pw_name", Operator = ConditionOperator.Equal, Values = { "fixenv" } });
                EntityCollection entities = svc.RetrieveMultiple(qry);

                if (entities != null && entities.Entities != null && entities.Entities.Count != 0)
                {
                    //Entity workaround
                    QueryExpression fileQuery = new QueryExpression();
                    fileQuery.EntityName = "pw_pofile";
                    fileQuery.ColumnSet = new ColumnSet(new string[] { "pw_blobdata" });
                    // PrimaryEntityId picks the record this run is for; only pw_blobdata is
                    // fetched.
                    fileQuery.Criteria.AddCondition(new ConditionExpression() { AttributeName = "pw_pofileid", Operator = ConditionOperator.Equal, Values = { localcontext.PluginExecutionContext.PrimaryEntityId } });
                    EntityCollection files = svc.RetrieveMultiple(fileQuery);

                    if (files != null && files.Entities != null && files.Entities.Count == 1) // Should always be the case
                    {
                        Entity eState = files.Entities[0];
                        // The retrieved entity goes back unchanged, so the update writes the
                        // current pw_blobdata value onto the same record.
                        svc.Update(eState);
                    }

                    //Delete anyway:
                    foreach (Entity e in entities.Entities)
                    {
                        // Every flag row is deleted even when the file was not found, so the next
                        // pw_pofile run sees no flag and skips the update.
                        svc.Delete("pw_poapplicationconfiguration", e.Id);
                    }
                }
            }
            else
                throw new InvalidPluginExecutionException("Problem fixing porecord");
        }
    }
}
