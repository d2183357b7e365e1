/*
 * Turns a pipe-delimited key=value string into a dictionary, fetches the named entity's full
 * metadata with one RetrieveEntityRequest, then picks a string result by the action value: the
 * object type code, whether any one-to-many relationship references mobile_formtemplate, or the
 * primary-name value of the record with the given id. Metadata is fetched before the action is
 * checked, so an unrecognised action still costs that call before returning
 * Constants.UnknownAction.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.Providers;
using System;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    /// <summary>
    /// Gets entity information
    /// </summary>
    public class GetEntityInfo : DrariVan
    {
        public GetEntityInfo() { }

        /// <summary>
        /// Executes the extension and returns a value
        /// </summary>
        /// <param name="strParams">pipe-delimited string of key=value input params</param>
        /// <param name="pvdr">IServiceProvider</param>
        /// <param name="svc">IOrganizationService</param>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {


            var strParamsArr = strParams.Split('|');
            // Each segment keeps only the text around its first '='. A segment without '=' throws,
            // a value holding a further '=' is cut there, and a repeated key makes ToDictionary
            // throw; "a=1|b=2" gives a→1, b→2.
            var paramsDict = strParamsArr.Select(str => str.Split('=')).ToDictionary(strArr => strArr[0], strArr => strArr[1]);

            // Indexing throws KeyNotFoundException when the action or entity key is absent.
            var action = paramsDict[Constants.Action];
            var entityName = paramsDict[Constants.Entity];

            var entityMetadata = GetEntityMetadata(svc, entityName);

            if (action == Constants.ActionGetObjectTypeCode)
            {
                return entityMetadata.ObjectTypeCode.ToString();
            }
            else if (action == Constants.ActionGetHasFormTemplates)
            {
                // The bool is returned as "True" or "False".
                return entityMetadata.OneToManyRelationships.Any(t => t.ReferencingEntity == "mobile_formtemplate").ToString();
            }
            else if (action == Constants.ActionGetEntityDisplayName)
            {
                var primaryAttribute = entityMetadata.PrimaryIdAttribute;
                // The id key is required only for this action.
                var id = paramsDict[Constants.Id];

                var nameAttribute = entityMetadata.PrimaryNameAttribute;
                var name = "";
                var qe = new QueryExpression(entityName);
                // The id string is compared with the entity's primary id attribute, and only the
                // primary name column is requested.
                qe.Criteria.AddCondition(primaryAttribute, ConditionOperator.Equal, id);
                qe.ColumnSet = new ColumnSet(nameAttribute);
                var rec = svc.RetrieveMultiple(qe);

                if (rec == null || rec.Entities == null || rec.Entities.Count == 0)
                {
                    throw new Exception("No record found with the given Id");
                }
                try
                {
                    // A record lacking the name attribute yields null, and a non-string value
                    // makes the cast fail, which is rethrown as a plain Exception.
                    name = rec.Entities[0].GetAttributeValue<string>(nameAttribute);
                }
                catch
                {
                    throw new Exception("Failed to parse the name of the retrieved record as a string");
                }
                return name;
            }
            else
            {
                return Constants.UnknownAction;
            }

        }

        public Microsoft.Xrm.Sdk.Metadata.EntityMetadata GetEntityMetadata(IOrganizationService svc, string entityName)
        {

            // EntityFilters.All asks for attributes, relationships and privileges together, and
            // RetrieveAsIfPublished includes unpublished customisations.
            RetrieveEntityRequest _Request = new RetrieveEntityRequest
            {

                EntityFilters = EntityFilters.All,
                LogicalName = entityName,
                RetrieveAsIfPublished = true
            };
            RetrieveEntityResponse _Response = (RetrieveEntityResponse)svc.Execute(_Request);
            return _Response.EntityMetadata;
        }


    }
}
