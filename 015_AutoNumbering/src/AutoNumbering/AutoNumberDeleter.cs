/*
 * Deletes an autonumber held by the external autonumber service, using the control record's
 * new_autonumberid as the key. It only proceeds when the record's new_format splits on '|' into
 * exactly two parts. The operation id sent with the delete combines the organization's id and name
 * with the one configuration value that GetAutoNumberConfig reads. Every failure reaches the
 * caller as one generic plugin error.
 */
using System;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

namespace AutoNumbering
{
    internal class AutoNumberDeleter
    {
        public static void DeleteAutoNumber(IPluginExecutionContext context, IOrganizationService service, Entity controlEntity)
        {
            Guid autoNumberId = Guid.NewGuid();
            string SchemaPostfix = "";
            string tableName = "";

            string Format = controlEntity.GetAttributeValue<string>("new_format").ToString();
            string[] FormatPart = Format.Split('|');
            // A format such as "prefix|suffix" gives two parts and continues; "a|b|c", or a format
            // with no '|', returns without deleting anything.
            if (FormatPart.Length != 2)
                return;
            SchemaPostfix=FormatPart[1];
            tableName=controlEntity.GetAttributeValue<string>("new_entity").ToString();
            autoNumberId = (Guid)controlEntity["new_autonumberid"];

            OperationId operationId = QueryHelper.CreateOperationId(context.OrganizationId, context.OrganizationName, GetAutoNumberConfig(service));
            try
            {
                bool bHasLicense = false;
                // The license flag this returns is not checked before the delete.
                AutoNumberClient autoNumberClient = QueryHelper.CreateAutoNumberClient(service, out bHasLicense);

                ResultOfint resultDel = autoNumberClient.Delete(operationId, autoNumberId.ToString());
                if (!resultDel.Success)
                {
                    throw new InvalidPluginExecutionException();
                }
            }
            catch
            {
                // This bare catch also catches the exception thrown above for an unsuccessful
                // result, so every failure ends with this one message and the original detail is
                // lost.
                throw new InvalidPluginExecutionException("The autonumber could not be deleted.");
            }

        }
            

        public static string GetAutoNumberConfig(IOrganizationService service)
        {
            EntityCollection ResultCollection = QueryHelper.RetrieveConfigEntries(service);
            // Zero entries and several entries both throw, so exactly one configuration entry must
            // exist.
            if (ResultCollection.Entities.Count != 1) throw new Exception("Autonumber Service setting are not correct");
            string configValue = ResultCollection.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();
            return configValue;
        }
    }
}
