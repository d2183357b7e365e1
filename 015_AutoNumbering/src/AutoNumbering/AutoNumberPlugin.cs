/*
 * Reads the Target entity of a plugin call, checks its "new_format" value of the form
 * "counter|format", and runs three lookups: a first counter record, the numbered counter, and any
 * record with the same format and entity name. If these pass, it stamps a new processing id on the
 * target and registers that id and the seed with an auto number client. The client also gets an
 * operation id built from the organization's id and name and the single settings value. Failures
 * raise InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace AutoNumbering
{
    internal class AutoNumberPlugin
    {
         #region Methods
        public static void Execute(IPluginExecutionContext PluginExecutionContext, IOrganizationService organizationService)
        {
            // The Target parameter is cast straight to Entity, and the organization id and name
            // are passed on only to build the operation id.
            ApplyAutoNumber((Entity) PluginExecutionContext.InputParameters["Target"],
                PluginExecutionContext.OrganizationId, PluginExecutionContext.OrganizationName, organizationService);
        }

        

       public static void ApplyAutoNumber(Entity entity, Guid organizationId, string organizationName, IOrganizationService organizationService)
        {
            // One new guid per call is both written to the target and sent to the client, so the
            // two refer to the same value.
            Guid processorId = Guid.NewGuid();
            string fieldFormat = "";
            string entityName = "";
            int seed = 0;
            string existingFormat = "";

            if (entity.Contains("pow_seed"))
                seed = entity.GetAttributeValue<int>("pow_seed");

            if (entity.Contains("pow_existingformat"))
                existingFormat = entity.GetAttributeValue<string>("pow_existingformat");

            string currentFormat = entity.GetAttributeValue<string>("new_format").ToString();

            // For example, "7|INV" splits into "7" and "INV". A value with no bar or with two bars
            // gives a count other than two, and the method returns without changing the entity.
            string[] formatParts = currentFormat.Split('|');
            if (formatParts.Length != 2)
            {
                return;

            }
            else
                fieldFormat = formatParts[1];

            int autoNumberColId;
            // A non-numeric first part, such as "A|INV", throws instead of returning.
            if (!Int32.TryParse(formatParts[0], out autoNumberColId))
                throw new InvalidPluginExecutionException("Unable to determine the autonumber counter. Format must be in 0|Format.");

            entityName = entity.GetAttributeValue<string>("new_entity").ToString();

            // Anything but exactly one record here ends the method quietly. The id of that one
            // record, with the counter number, keys the next lookup.
            EntityCollection enAutoNumberCol = QueryHelper.RetrieveFirstMatchingEntries(organizationService);
            if (enAutoNumberCol.Entities.Count != 1)
            {
                return;

            }
            Guid key = enAutoNumberCol.Entities[0].Id;
            enAutoNumberCol = QueryHelper.RetrieveByIdAndCount(organizationService, key, autoNumberColId);

            if(enAutoNumberCol.Entities.Count != 1)
                throw new InvalidPluginExecutionException("Too many or few auto number collections returned. TOO Few.");
            var prefixedName = StringResolver.ResolveString(5300) + entityName;

            // When pow_existingformat is absent, existingFormat stays empty and this check passes.
            if (existingFormat.Contains(prefixedName + "C|") || existingFormat.Contains(prefixedName + "T|" ))
                throw new InvalidPluginExecutionException("Record with Same name found.");

            // A match on the full format string and entity name blocks the record.
            enAutoNumberCol = QueryHelper.RetrieveByTwoKeys(organizationService, currentFormat, entityName);

            if (enAutoNumberCol.Entities.Count > 0)
                throw new InvalidPluginExecutionException("Record with same name found.");

            // The processing id is set as the target's own id before the service call. If the call
            // fails, the exception aborts the save, so the id is never stored alone.
            entity["new_autonumberid"] = processorId;

            // The inner catches pass plugin exceptions through unchanged and turn any other
            // exception into a generic message. The outer catch rethrows with the same message.
            try
            {
                try
                {
                    Boolean checkLicense;
                    AutoNumberClient client = QueryHelper.CreateAutoNumberClient(organizationService, out checkLicense);
                    var response =  client.Create(QueryHelper.CreateOperationId(organizationId, organizationName, ReadSingleSettingValue(organizationService)), processorId.ToString(), seed);
                    // A reply with Success false is thrown with the service's own message.
                    if (!response.Success) { throw new InvalidPluginExecutionException(response.Message);}
                }
                catch (InvalidPluginExecutionException)
                {
                    throw;
                }
                catch
                {
                    throw new InvalidPluginExecutionException("Unable to reach the Auto Number Processing Service.");
                }
            }
            catch(InvalidPluginExecutionException retEx)
            {
                throw new InvalidPluginExecutionException(retEx.Message);
            }
        }

       /// <summary>
       /// Exactly one settings record must exist. Its value is returned and goes into the
       /// operation id.
       /// </summary>
       public static String ReadSingleSettingValue(IOrganizationService service)
       {
           EntityCollection col = QueryHelper.RetrieveConfigEntries(service);

           // Zero records or more than one both throw the same error.
           if (col.Entities.Count != 1) { throw new InvalidPluginExecutionException("Too many or too few settings counters returned. TOO Few."); }

           // The value is read by a resolved attribute name and converted with ToString.
           String settingValue = col.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();

           return settingValue;
       }

        #endregion
    }


}
