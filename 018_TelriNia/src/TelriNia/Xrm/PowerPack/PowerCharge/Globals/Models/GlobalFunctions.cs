/*
 * Reads and seeds key/value settings in the po_parameter table, works out which payment gateway a
 * record uses, and wraps string encryption and an Authorize.Net customer profile delete.
 * GetParameter is the base lookup: it returns the stored value or one of two sentinels, "Error"
 * for no row or an empty value and "Duplicates" for several rows, and the other methods branch on
 * those strings. When a setting is missing, GetDebugValue, GetCrmSettings and
 * ResolveDefaultGateway create the row so later calls find it. The encryption key and IV come from
 * those parameters, so text must be decrypted with the same stored pair that encrypted it.
 * Messages go through the single Logger built in the constructor.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Logging;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.ANET;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models
{
    public class GlobalFunctions
    {
        /// <summary>
        /// Shared by all methods; DeleteCustomerProfile_AuthorizeNet overwrites its LogReference,
        /// and the new value stays for later calls on this instance.
        /// </summary>
        public Logger Logger;

        public GlobalFunctions(string logReference, string process)
        {
            Logger = new Logger(logReference, process);
        }

        /// <summary>
        /// Returns true only for the stored text "True" or "true", so "TRUE", "1" or the
        /// "Duplicates" sentinel all give false. A missing Debug row is created with "true", and
        /// true is returned.
        /// </summary>
        public bool GetDebugValue(EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var debug = false;
            var strDebug = string.Empty;
            var strLog = string.Empty;

            //Check Debug Value
            strDebug = GetParameter("Debug", debug, logList, service);
            if (strDebug == "Error")
            {
                //Handle Case where Parameter is undefined
                var newParam = new Entity("po_parameter");
                newParam["po_key"] = "Debug";
                newParam["po_value"] = "true";

                strDebug = "true";
                debug = true;

                var paramId = service.Create(newParam);
                strLog = "Created and Defaulted 'Debug' Parameter";
                Logger.Log_Forced(strLog, logList, service);

            }
            if (strDebug == "True" || strDebug == "true")
                debug = true;


            return debug;
        }
        /// <summary>
        /// Lowercases the key, queries it, and maps the result to the value or a sentinel, so
        /// callers must compare against "Error" and "Duplicates" before using the string as data.
        /// </summary>
        public string GetParameter(string strParameter, bool debug, EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var strReturn = "";
            strParameter = strParameter.ToLower();
            //Function to retrieve parameter value from po_parameter
            var parameterQuery = new QueryByAttribute("po_parameter");
            parameterQuery.ColumnSet = new ColumnSet("po_key", "po_value");
            parameterQuery.Attributes.AddRange("po_key");
            parameterQuery.Values.AddRange(strParameter.ToString());

            var results = service.RetrieveMultiple(parameterQuery);
            if (results.Entities.Count() == 0)
            {
                strReturn = "Error";
                var strLog = "No Results found for Parameter: ";
                Logger.Log(strLog + strParameter, debug, logList, service);
            }
            else if (results.Entities.Count() > 1)
            {
                strReturn = "Duplicates";
                var strLog = "More than 1 Result found for Parameter: " + strParameter;
                Logger.Log(strLog, debug, logList, service);
            }
            else
            {
                // A row without a value reads as not found.
                strReturn = results.Entities[0].GetAttributeValue<string>("po_value") ?? "Error";
            }

            return strReturn;
        }

        /// <summary>
        /// Loads the debug flag, the IV text and the key text. A missing IV or key is generated and
        /// stored, so later runs read the same pair back and earlier ciphertext stays decryptable.
        /// </summary>
        public CRMSettings GetCrmSettings(EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var CurrentDebugValue = GetDebugValue(logList, service);
            //Get Enc. RGB
            var strEncryptionRGB = GetParameter("EncryptionRGB", CurrentDebugValue, logList, service);

            //Get Enc. Key
            var strEncryptionKey = GetParameter("EncryptionKey", CurrentDebugValue, logList, service);


            //Sensor if RGB or Key do not exist we need to create them
            if (strEncryptionRGB == "Error") strEncryptionRGB = BuildRGB(logList, service);

            if (strEncryptionKey == "Error") strEncryptionKey = BuildKEY(logList, service);

            var crmSettings = new CRMSettings
            {
                Debug = CurrentDebugValue,
                EncryptionRGB = strEncryptionRGB,
                EncryptionKey = strEncryptionKey
            };
            return crmSettings;
        }
        /// <summary>
        /// Returns the first row the fetch yields for the key, or null when none matches. The fetch
        /// sets no sort order, and the key is XML-escaped before it goes into the condition.
        /// </summary>
        public Entity GetOldestConfigurationRecord(string recordName, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var entityCollection = new EntityCollection();
            var oldestEntity = new Entity();
            var strFetch = string.Format("<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"false\"> " +
                           "<entity name=\"po_parameter\"> " +
                           "<attribute name=\"po_key\" /> " +
                           "<attribute name=\"po_value\" /> " +
                           "<attribute name=\"createdon\" /> " +
                           "<filter type=\"and\"> " +
                           "<condition attribute=\"po_key\" operator=\"eq\" value=\"{0}\" /> " +
                           "</filter> " +
                           "</entity> </fetch>", System.Security.SecurityElement.Escape(recordName));
            entityCollection = service.RetrieveMultiple(new FetchExpression(strFetch));
            if (entityCollection.Entities.Count == 0) return null;
            return entityCollection.Entities[0];
        }
        /// <summary>
        /// Scans linearly for the earliest createdon, so it needs at least one entity and a
        /// createdon value on each. On a tie the comparison is strict, so the entity that comes
        /// earlier in the collection is kept.
        /// </summary>
        public Entity GetOldestConfigurationRecord(EntityCollection ec)
        {
            var oldest = ec.Entities[0];
            foreach (var e in ec.Entities)
                if ((DateTime)e["createdon"] < (DateTime)oldest["createdon"])
                    oldest = e;
            return oldest;
        }
        /// <summary>
        /// Returns the DefaultProccess value. With duplicates it takes the value from the row
        /// GetOldestConfigurationRecord returns. When the setting is absent, it derives a name from
        /// the stored Authorize.Net credential keys and saves that name as a new DefaultProccess
        /// row.
        /// </summary>
        public string ResolveDefaultGateway(bool debug, EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var strDefaultProccess = GetParameter("DefaultProccess", debug, logList, service);
            if (strDefaultProccess == "Duplicates")
            {
                var oldest = GetOldestConfigurationRecord("DefaultProccess", service);
                strDefaultProccess = (string)oldest["po_value"];
            }
            else if (strDefaultProccess == "Error")
            {
                var ecCred = new EntityCollection();
                var oldestApiLogin = GetOldestConfigurationRecord("AuthorizeNet_ApiLogin", service);
                var oldestTransactionKey = GetOldestConfigurationRecord("AuthorizeNet_TransactionKey", service);
                var oldestApiLoginAgain = GetOldestConfigurationRecord("AuthorizeNet_ApiLogin", service);

                if (oldestApiLogin != null)
                    ecCred.Entities.Add(oldestApiLogin);
                if (oldestTransactionKey != null)
                    ecCred.Entities.Add(oldestTransactionKey);
                if (oldestApiLoginAgain != null)
                    ecCred.Entities.Add(oldestApiLoginAgain);

                // At least one credential row must exist at this point; with none, Entities[0] has
                // nothing to return.
                Entity oldestCred;
                if (ecCred.Entities.Count > 1)
                    oldestCred = GetOldestConfigurationRecord(ecCred);
                else
                    oldestCred = ecCred.Entities[0];

                // Worked case: po_key "AuthorizeNet_ApiLogin" splits into "AuthorizeNet" and
                // "ApiLogin", so the stored default becomes "authorizenet", which
                // ResolveFormGateway accepts.
                var keyParts = ((string)oldestCred["po_key"]).Split('_');

                strDefaultProccess = keyParts[0].ToLower();


                var newParam = new Entity("po_parameter");
                newParam["po_key"] = "DefaultProccess";
                newParam["po_value"] = strDefaultProccess;

                var paramId = service.Create(newParam);
                var strLog = "Created parameter 'DefaultProccess' from Credentials";
                Logger.Log_Forced(strLog, logList, service);

            }
            return strDefaultProccess;
        }
        /// <summary>
        /// Deletes the Authorize.Net customer profile whose ID is the first '|'-separated field of
        /// the decrypted rsip_datastoragefield. A record without that field is logged and skipped,
        /// and any exception is logged instead of thrown.
        /// </summary>
        public void DeleteCustomerProfile_AuthorizeNet(Entity entity, EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            Logger.LogReference = "DeleteCustomerProfile_AuthorizeNet";
            try
            {
                if (!entity.Contains("rsip_datastoragefield"))
                {
                    //No Xml in field
                    var strLog = "Actual 'Data' field is not populated in Feeder record - ";
                    strLog = strLog + entity["po_key"] +
                             ". This is where the Customer ProfileID Is stored. Profile does not exist";
                    strLog = strLog + " or is not tethered to this record";
                    Logger.Log_Forced(strLog, logList, service);
                    return;
                }

                //Get CRM Settings
                var crmSettings = new CRMSettings();
                crmSettings.Debug = GetDebugValue(logList, service);
                crmSettings.EncryptionRGB = GetParameter("EncryptionRGB", true, logList, service);
                crmSettings.EncryptionKey = GetParameter("EncryptionKey", true, logList, service);

                //ANet Credentials
                var AnetCredentials = new AnetCredentials();
                AnetCredentials.ApiLogin = GetParameter("AuthorizeNet_ApiLogin", crmSettings.Debug, logList, service);
                AnetCredentials.TransactionKey = GetParameter("AuthorizeNet_TransactionKey", crmSettings.Debug, logList, service);

                //Setup Gateway
                AuthorizeNet.CustomerGateway cgw;
                var strANetConnection = GetParameter("AuthorizeNet_ServiceMode", crmSettings.Debug, logList, service);

                // Any value other than "live" in any casing, including the "Error" sentinel,
                // selects the test endpoint.
                if (strANetConnection.ToLower() == "live")
                    cgw = new AuthorizeNet.CustomerGateway(AnetCredentials.ApiLogin, AnetCredentials.TransactionKey, AuthorizeNet.ServiceMode.Live);
                else
                    cgw = new AuthorizeNet.CustomerGateway(AnetCredentials.ApiLogin, AnetCredentials.TransactionKey, AuthorizeNet.ServiceMode.Test);

                //Get CustomerProfileId
                var strEncryptedText = (string)entity["rsip_datastoragefield"];
                var strDecryptedText = DecryptString(strEncryptedText, crmSettings.EncryptionRGB, crmSettings.EncryptionKey);
                // Example: decrypted text "12345|678" gives customer ID "12345"; text without a
                // '|' is used whole.
                var strSplit = strDecryptedText.Split('|');

                if (cgw.DeleteCustomer(strSplit[0]))
                    Logger.Log_Forced("Customer Profile has been Deleted", logList, service);
                else
                    Logger.Log_Forced("Customer Profile Delete Was Not Successful", logList, service);
            }
            catch (Exception ex)
            {
                var strReturn = Logger.Log_Exception(ex, null, logList, service);
            }

        }
        /// <summary>
        /// Maps the form's gateway choice to a concrete gateway. AuthorizeNet passes through,
        /// Default resolves the DefaultProccess parameter, and any other value is logged and
        /// returns Invalid.
        /// </summary>
        public Gateways_ACH ResolveFormGateway(Entity entity, Gateways_ACH ACHGateway, bool debug, ProcessName process, EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            switch (ACHGateway)
            {
                case Gateways_ACH.AuthorizeNet:
                    // Leaves the switch and falls through to the final return, which yields
                    // AuthorizeNet.
                    break;
                case Gateways_ACH.Default:
                    var gatewaySetting = ResolveDefaultGateway(debug, logList, service);
                    switch (gatewaySetting.ToLower())
                    {
                        case "authorizenet":
                        case "auth.net":
                        case "anet":
                            var strLog = "Default Gateway setting: " + gatewaySetting;
                            strLog = strLog + ". Proccess Configured for Authorize.Net";
                            strLog = strLog + ". Default can be adjusted by creating PowerCharge Parameter ";
                            strLog = strLog + "called 'DefaultProccess'. Set the value of the parameter to AuthorizeNet";
                            Logger.Log_Forced(strLog, logList, service);
                            // Only the encrypt and update processes stamp the resolved choice on
                            // the passed entity. The attribute is set in memory only, and nothing
                            // here saves it.
                            if (process == ProcessName.EncryptACH || process == ProcessName.UpdateACH)
                            {
                                var optionsetValue = new OptionSetValue((int)Gateways_ACH.AuthorizeNet);
                                entity["po_aba_gateway"] = optionsetValue;
                            }
                            return Gateways_ACH.AuthorizeNet;
                        // An "embedded" setting resolves to AuthorizeNet in the same way, but
                        // writes no log entry.
                        case "embedded":
                            if (process == ProcessName.EncryptACH || process == ProcessName.UpdateACH)
                            {
                                var optionsetValue = new OptionSetValue((int)Gateways_ACH.AuthorizeNet);
                                entity["po_aba_gateway"] = optionsetValue;
                            }
                            return Gateways_ACH.AuthorizeNet;
                        default:
                            var strMessage = "'DefaultProccess' Parameter setting [";
                            strMessage = strMessage + "] Is Not Supported. Only 'AuthorizeNet'";
                            // Any other setting stops processing by throwing.
                            throw new Exception(strMessage);
                    }
                default:
                    Logger.Log_Forced("ACH Gateway Cannot Be Resolved", logList, service);
                    return Gateways_ACH.Invalid;
            }
            return Gateways_ACH.AuthorizeNet;
        }
        /// <summary>
        /// Rewrites po_reference on every log row whose po_recordid equals the record's GUID text,
        /// with one Update call per row. A blank new reference leaves the logs untouched.
        /// </summary>
        public void MatchLogsReferenceToOrderNumber(Guid recordId, string newReferenceValue, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            if (string.IsNullOrWhiteSpace(newReferenceValue))
                return;
            //Retrive Log Entities that are tied to this record
            var query = new QueryExpression("po_log");
            query.ColumnSet = new ColumnSet("po_reference", "po_recordid");
            var qef = new FilterExpression(LogicalOperator.And);
            // po_recordid is compared as text, so the GUID is matched in its default ToString form
            // (lowercase and hyphenated).
            qef.AddCondition(new ConditionExpression("po_recordid", ConditionOperator.Equal, recordId.ToString()));
            query.Criteria.AddFilter(qef);
            var logEntities = service.RetrieveMultiple(query);

            //Update the Log Entity
            foreach (var entity in logEntities.Entities)
            {
                entity["po_reference"] = newReferenceValue;
                service.Update(entity);
            }
        }

        /// <summary>
        /// Encrypts UTF-8 text with the platform's default symmetric algorithm and returns Base64.
        /// The IV and key strings become one byte per ASCII character, so the generated
        /// 16-character IV and 32-character key give 16 and 32 bytes.
        /// </summary>
        public string EncryptString(string ClearText, string strRGB, string strKey)
        {

            var clearBytes = Encoding.UTF8.GetBytes(ClearText);
            var cryptography = System.Security.Cryptography.SymmetricAlgorithm.Create();
            var ms = new System.IO.MemoryStream();

            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            //Use  Specific Key
            var rgbKey = Encoding.ASCII.GetBytes(strKey);

            var ces = new System.Security.Cryptography.CryptoStream(ms,
              cryptography.CreateEncryptor(rgbKey, rgbIV), System.Security.Cryptography.CryptoStreamMode.Write);

            ces.Write(clearBytes, 0, clearBytes.Length);
            // Closing flushes the final padded block into the memory stream; reading ms before
            // this would drop the tail.
            ces.Close();

            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Reverses EncryptString: it Base64-decodes the text, decrypts it with the same key and IV
        /// bytes, and reads the result as UTF-8.
        /// </summary>
        public string DecryptString(string EncryptedText, string strRGB, string strKey)
        {

            var encryptedBytes = Convert.FromBase64String(EncryptedText);
            var ms = new System.IO.MemoryStream();
            var cryptography = System.Security.Cryptography.SymmetricAlgorithm.Create();

            //Use IV
            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            //Use  Specific Key
            var rgbKey = Encoding.ASCII.GetBytes(strKey);

            var cryptoStream = new System.Security.Cryptography.CryptoStream(ms,
                cryptography.CreateDecryptor(rgbKey, rgbIV), System.Security.Cryptography.CryptoStreamMode.Write);
            cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
            // As in EncryptString, the close must come before ToArray so the last block is written
            // and its padding removed.
            cryptoStream.Close();

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Creates the EncryptionRGB parameter with 16 random uppercase letters and returns the
        /// value, so the caller can use it without a second lookup.
        /// </summary>
        public string BuildRGB(EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var strLog = "";
            var strValue = "";

            var newParam = new Entity("po_parameter");
            newParam["po_key"] = "EncryptionRGB";
            strValue = RandomString(16, false).ToUpper();
            newParam["po_value"] = strValue.ToString();
            var paramId = service.Create(newParam);
            strLog = "Created Paramater 'EncryptionRGB'";

            Logger.Log_Forced(strLog, logList, service);
            return strValue;
        }

        /// <summary>
        /// Works like BuildRGB, but creates the EncryptionKey parameter with 32 letters.
        /// </summary>
        public string BuildKEY(EntityCollection logList, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var strLog = "";
            var strValue = "";

            var newParam = new Entity("po_parameter");
            newParam["po_key"] = "EncryptionKey";
            strValue = RandomString(32, false).ToUpper();
            newParam["po_value"] = strValue.ToString();
            var paramId = service.Create(newParam);
            strLog = "Created Paramater 'EncryptionKey'";

            Logger.Log_Forced(strLog, logList, service);
            return strValue;
        }
        /// <summary>
        /// Builds a string of random letters A–Z from a cryptographic generator, uppercase unless
        /// lowerCase is set.
        /// </summary>
        private string RandomString(int number, bool lowerCase)
        {
            var randomString = new StringBuilder();
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                var buffer = new byte[1];
                for (var i = 0; i < number; i++)
                {
                    // Bytes 234–255 are redrawn. Since 234 is 9 × 26, the remaining values 0–233
                    // split evenly over the 26 letters and no letter is favored.
                    do random.GetBytes(buffer); while (buffer[0] >= 234);
                    // Example: byte 70 gives 70 % 26 = 18, and 65 + 18 is 'S'.
                    var ch = Convert.ToChar(65 + buffer[0] % 26);
                    randomString.Append(ch);
                }
            }
            if (lowerCase)
                return randomString.ToString().ToLower();
            return randomString.ToString();
        }
    }
}
