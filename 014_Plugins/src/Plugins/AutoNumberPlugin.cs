/*
 * Checks an incoming record's settings before an auto-number registration, then registers a new
 * counter with an external auto-number client. ApplyAutoNumber reads a pipe-separated access value
 * (a number and an attribute name), a mask, a minimum and a type string from the input record, and
 * checks them against records found through EntityQueries. A failed check either returns without
 * changes or throws InvalidPluginExecutionException. When every check passes, it writes a fresh
 * Guid onto the record and sends that Guid and the minimum to the client, using a token from
 * RetrieveToken.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

namespace Plugins
{
    internal class AutoNumberPlugin
    {
        public static void ApplyAutoNumber(IPluginExecutionContext context, IOrganizationService service)
        {
            EntityCollection entCol;
            // The record comes from the plugin's input parameters under a pooled key, and later
            // steps read and write this same object.
            Entity entity = (Entity)context.InputParameters[StringPool.ReadString(446)];
            Guid guid = Guid.NewGuid();
            string updateAttr = "";
            string mask = "";
            int min = 0;
            string autoType = "";
            string[] words;
            int interval;
            Guid configID;
            string prefixedMask;
            OperationId operationId;
            AutoNumberClient client;
            ResultOfint result;

            #region Define
            // min stays 0 and autoType stays empty when the record lacks these attributes.
            if (entity.Contains(StringPool.ReadString(6920))) { min = entity.GetAttributeValue<int>(StringPool.ReadString(6920)); }
            if (entity.Contains(StringPool.ReadString(3969))) { autoType = entity.GetAttributeValue<string>(StringPool.ReadString(3969)); }
            var access = entity.GetAttributeValue<string>(StringPool.ReadString(2223)).ToString();

            // The access value must split into exactly two pipe-separated parts; for example
            // "5|name" gives interval 5 and updateAttr "name", while any other part count returns
            // without changes.
            words = access.Split('|');
            if (words.Length != 2) return;
            
            updateAttr = words[1];

            // A non-numeric first part throws instead of returning quietly.
            if (!Int32.TryParse(words[0], out interval))
                throw new InvalidPluginExecutionException(StringPool.ReadString(6963));

            mask = entity.GetAttributeValue<string>(StringPool.ReadString(2349)).ToString();

            // Exactly one configuration record must match; zero or several end the method without
            // changes.
            entCol = EntityQueries.RetrieveByFixedCodeOne(service);
            if (entCol.Entities.Count != 1)
                return;
            
            configID = entCol.Entities[0].Id;

            // The second lookup combines the configuration id with the interval and must also find
            // exactly one record, otherwise it throws.
            entCol = EntityQueries.RetrieveByIdAndNumber(service, configID, interval);
            if (entCol.Entities.Count != 1)
                throw new InvalidPluginExecutionException(StringPool.ReadString(7016));

            prefixedMask = StringPool.ReadString(5639) + mask;

            // Rejects a type string that contains the prefixed mask followed by either of two
            // pooled suffixes.
            if (autoType.Contains(prefixedMask + StringPool.ReadString(5646)) || autoType.Contains(prefixedMask + StringPool.ReadString(5649)))
                throw new InvalidPluginExecutionException(StringPool.ReadString(7087));

            // Any existing record matching both the access value and the mask counts as a
            // duplicate and stops the operation.
            entCol = EntityQueries.RetrieveByTwoStrings(service, access, mask);
            if (entCol.Entities.Count > 0)
                throw new InvalidPluginExecutionException(StringPool.ReadString(5818));
            #endregion 

            // The Guid is written into the record before the remote call, so the record and the
            // client's counter use the same key.
            entity[StringPool.ReadString(1340)] = guid; //set reg. guid

            // Plugin exceptions pass through the inner catch unchanged, and any other failure
            // becomes one with a pooled message. The outer catch rethrows a new exception with the
            // same message, so callers get only the message.
            try
            {
                operationId = new OperationId();
                operationId.Code = StringPool.ReadString(683);
                operationId.OrgId = context.OrganizationId.ToString();
                operationId.OrgName = context.OrganizationName;
                operationId.Token = RetrieveToken(service);

                try
                {
                    client = EntityQueries.CreateAutoNumberClient();
                    // A result whose Success is false is turned into an exception carrying its
                    // Message.
                    result = client.Create(operationId, guid.ToString(), min);
                    if (!result.Success)
                    {
                        throw new InvalidPluginExecutionException(result.Message);
                    }
                }
                catch (InvalidPluginExecutionException)
                {
                    throw;
                }
                catch
                {
                    throw new InvalidPluginExecutionException(StringPool.ReadString(1943));
                }
            }
            catch (InvalidPluginExecutionException exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }

        /// <summary>
        /// Returns the token attribute of the single record from a fixed-pair query; zero or
        /// several records throw, and an absent attribute makes the indexer throw.
        /// </summary>
        public static string RetrieveToken(IOrganizationService service)
        {
            EntityCollection entityCollection = EntityQueries.RetrieveByFixedPair(service);
            if (entityCollection.Entities.Count != 1)
                throw new InvalidPluginExecutionException(StringPool.ReadString(4595));
            string token = entityCollection.Entities[0].Attributes[StringPool.ReadString(1203)].ToString();
            return token;
        }
    }
}
