/*
 * Checks an auto-number configuration before it is saved, taking each value from the incoming
 * Target when present and otherwise from the supplied entity. It splits the stored sequence value
 * on '|', requires a non-empty code, rejects formats that embed that code with either of two
 * markers, and then queries for another configuration already using the same sequence and code.
 */
using System;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Plugins
{
    internal class AutoNumberCreateValidator
    {
        public AutoNumberCreateValidator()
        {
        }

        public static void ValidateUniqueNumber(IPluginExecutionContext context, IOrganizationService service, Entity entity)
        {
            EntityCollection existingRecords;
            Entity target = (Entity)context.InputParameters["Target"];
            string attribute = "";
            string code = "";
            string format = "";
            string access = entity.GetAttributeValue<string>(StringPool.ReadString(2223)).ToString();

            string[] splitCode = access.Split('|');
            // A sequence value must split into exactly two parts: "a|b" continues, while "a" or
            // "a|b|c" ends validation without error.
            if (splitCode.Length != 2) return;
            attribute = splitCode[1];

            //prefer the value being saved over the stored one
            if (target.Contains(StringPool.ReadString(2349)))
                code = target.GetAttributeValue<string>(StringPool.ReadString(2349));
            else
                code = entity.GetAttributeValue<string>(StringPool.ReadString(2349));

            if (code == "" || code == null) throw new Exception(StringPool.ReadString(5586));

            if (target.Contains(StringPool.ReadString(3969)))
                format = target.GetAttributeValue<string>(StringPool.ReadString(3969));
            else
                format = entity.GetAttributeValue<string>(StringPool.ReadString(3969));

            string prefix = StringPool.ReadString(5639) + code;

            // The prefix followed by either marker rejects the save, so the format may not refer
            // to its own code this way.
            if (format.Contains(prefix + StringPool.ReadString(5646)) || format.Contains(prefix + StringPool.ReadString(5649)))
                throw new Exception(StringPool.ReadString(5652));

            //another configuration record may not use the same values
            existingRecords = EntityQueries.RetrieveByTwoStrings(service, access, code);

            // Only the first match is compared; a match whose id equals the Target's id is the
            // record itself and is allowed.
            if (existingRecords.Entities.Count > 0 && existingRecords.Entities[0].Attributes[StringPool.ReadString(1340)].ToString() != target[StringPool.ReadString(1340)].ToString())
                throw new Exception(StringPool.ReadString(5818));
        }
    }
}
