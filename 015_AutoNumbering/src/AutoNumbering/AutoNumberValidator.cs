/*
 * Checks an update to an autonumber control record against its pre-image and throws to block the
 * change. It takes new_entity and new_format from the Target when present and otherwise from the
 * pre-image. It refuses an empty entity, and it refuses a format that already contains that entity
 * followed by an AN or EN marker. It then looks up records that match the old format and the
 * entity, and rejects the change when the first match is a different record.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace AutoNumbering
{
    internal class AutoNumberValidator
    {
        public static void ValidateAutoNumberChange(IPluginExecutionContext context, IOrganizationService service, Entity controlPreEntity)
        {
            Entity target = (Entity)context.InputParameters["Target"];
            string newEntity = "";
            string newPostfix = "";
            string targetFormat = "";

            string Format = controlPreEntity.GetAttributeValue<string>("new_format").ToString();
            string[] FormatPart = Format.Split('|');
            // When the pre-image format does not split into exactly two parts, all of the checks
            // below are skipped.
            if (FormatPart.Length != 2)
                return;
            newPostfix = FormatPart[1];
            if (target.Contains("new_entity"))
                newEntity = target.GetAttributeValue<string>("new_entity");
            else
                newEntity = controlPreEntity.GetAttributeValue<string>("new_entity");

            if (newEntity == "" || newEntity == null)
                throw new Exception("New entity can not be null");

            if (target.Contains("new_format"))
                targetFormat = target.GetAttributeValue<string>("new_format");
            else
                targetFormat = controlPreEntity.GetAttributeValue<string>("new_format");


            string SchemaTemp = "|" + newEntity;

            // For example, the entity "account" gives "|account", so any format containing
            // "|account|AN" or "|account|EN" is refused.
            if (targetFormat.Contains(SchemaTemp + "|AN") || targetFormat.Contains(SchemaTemp + "|EN"))
                throw new Exception("An entity definition already exists with the same entity name and symbol. Duplicate entity definition is not allowed.");

            EntityCollection countDuplicate = QueryHelper.RetrieveByTwoKeys(service, Format, newEntity);
            // Only the first match is compared. Because new_autonumberid is read from the Target,
            // the Target must include that attribute.
            if ((countDuplicate.Entities.Count > 0) && (countDuplicate.Entities[0]["new_autonumberid"].ToString() != target["new_autonumberid"].ToString()))
                throw new Exception("Hey there! You seem to be trying to modify an already existing entity and this is not allowed.");
        }


    }
}
