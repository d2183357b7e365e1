/*
 * Removes an auto-number sequence from the external numbering service when a configuration record
 * is deleted, using the pre-delete values. DeleteAutoNumber reads the sequence and code, builds an
 * operation from the organisation details and a token, and calls the client's Delete. GetToken
 * supplies that token from a single lookup row.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

namespace Plugins
{
    internal class AutoNumberDeleter
    {
        public AutoNumberDeleter()
        {
        }

        public static void DeleteAutoNumber(IPluginExecutionContext context, IOrganizationService service, Entity preEntity)
        {
            
                // This placeholder is replaced by the stored id further down; when the id is
                // missing the method returns before the placeholder is used.
                var seqId = Guid.NewGuid();
                                  
                string attribute = "";
                string code = "";

                string access = preEntity.GetAttributeValue<string>(StringPool.ReadString(2223)).ToString();
                string[] splitCode = access.Split('|');
                // A sequence value that does not split into exactly two parts on '|' means there
                // is nothing to remove.
                if (splitCode.Length != 2) return;
                
                attribute = splitCode[1];
                code = preEntity.GetAttributeValue<string>(StringPool.ReadString(2349)).ToString();
                if (!preEntity.Contains(StringPool.ReadString(1340))) return;
                seqId = (Guid)preEntity[StringPool.ReadString(1340)];
                // The operation identifies the caller by organisation id and name plus the token,
                // so the token lookup must succeed first.
                OperationId op = new OperationId();                
                op.Code = StringPool.ReadString(683);
                op.OrgId = context.OrganizationId.ToString();
                op.OrgName = context.OrganizationName;
                op.Token = GetToken(service);
                // A service reply that is not successful passes its own message on; any other
                // failure is reported as the number being in use.
                try
                {
                    AutoNumberClient svc = EntityQueries.CreateAutoNumberClient();
                    ResultOfint ret = svc.Delete(op, seqId.ToString());
                    if (!ret.Success)
                    {
                        throw new InvalidPluginExecutionException(ret.Message);
                    }
                }
                catch (InvalidPluginExecutionException)
                {
                    // Rethrown as is so the service's own message reaches the user instead of the
                    // generic one below.
                    throw;
                }
                catch
                {
                    throw new InvalidPluginExecutionException("This Number is used in current environment");
                }
                         
        }        

        #region Helper fonctions

        /// <summary>
        /// Requires exactly one matching row; none or several raise an error rather than guessing
        /// which token to use.
        /// </summary>
        public static string GetToken(IOrganizationService service)
        {
            EntityCollection powerLockRows = EntityQueries.RetrieveByFixedPair(service);
            
            if (powerLockRows.Entities.Count != 1)
                throw new Exception("Could not retrieve the Power Lock Resource");

            string token = powerLockRows.Entities[0].Attributes[StringPool.ReadString(1203)].ToString();

            return token;
        }
        #endregion //Helper fonctions
    }
}
