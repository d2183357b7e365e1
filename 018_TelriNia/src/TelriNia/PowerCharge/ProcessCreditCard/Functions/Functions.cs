/*
 * Helpers for credit-card transaction processing on CRM. They read configuration rows by name,
 * write log records linked to the cached record being processed, mark that record as failed, load
 * the order that a return points to, build post strings, and encrypt or decrypt text with a
 * caller-supplied key and IV. Most methods read LocalSettings for the organization service, the
 * current Entity and the order number or log reference, so those must be set before any of them is
 * called. Failures take one path: fncAssignFailedStatus changes Settings.Entity in memory, then
 * fncLog_Forced creates a log row. fncLog writes the same row only when Settings.debug is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.IO;

// Microsoft
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using System.Security.Cryptography;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using System.Web;
using System.Web.Configuration;
using System.Xml.Serialization;
using System.Diagnostics;
using TelriNia.Xrm.PowerCharge.Plugins;
using LocalSettings = TelriNia.Xrm.PowerCharge.Plugins.LocalSettings;



namespace TelriNia.PowerCharge.ProcessCreditCard.Functions
{
    /// <summary>
    /// Holds no state of its own, so one instance can be shared. Several methods take a Functions
    /// argument and call through it instead of through this.
    /// </summary>
    public class Functions
    {
        // The values of the "ServiceMode" parameter.
        public const string ServiceMode_Live = "Live";
        public const string ServiceMode_Test = "Test";

        public Functions()
        {
        }
        /// <summary>
        /// Worked cases for the stored value: "TRUE" gives true, "1" gives true, "0" gives false,
        /// and "yes" gives false. Two or more matching rows make fncGetParameter return "0", so the
        /// result is false. No row at all takes the create branch and gives true.
        /// </summary>
        public bool fncGetDebugValue(LocalSettings Settings, ITracingService tracingService)
        {
            tracingService.Trace("Get the Debug value");

            // Store return value
            bool ReturnValue = false;

            // Store the Debug value
            String strDebug = string.Empty;

            // Stora a Dummy Value of the parameter
            String strDummyValue = string.Empty;

            // Query the Configuration
            strDebug = fncGetParameter("Debug", Settings, tracingService);

            // Check the value of the debug parameter
            if (strDebug.ToLower() == "1" || strDebug.ToLower() == "true")
            {
                // Set the Return value
                ReturnValue = true;
            }
            else
            {
                // It is not debug mode
                ReturnValue = false;
            }

            // Check whether the debug value is empty
            if (strDebug == "")
            {
                // Create a new Entity
                Entity DebugParameter = new Entity("powobj_powercharge_configuration");

                // Create attributes to hold the debug mode
                DebugParameter["powobj_name"] = "Debug";
                // Creating the row with "true" means that after the first miss, debug mode stays
                // on until someone edits this configuration row.
                DebugParameter["powobj_value"] = "true";

                // Assign a value
                strDebug = "true";

                // Set the return value to true
                ReturnValue = true;

                // Put the record in CRM
                Guid DebugParameterID = Settings.service.Create(DebugParameter);

                // Create a new Dummy Value to be stored at the debug log
                strDummyValue = "The Debug Configuration parameter has been created";

                // Finished the forced log
                fncLog_Forced(strDummyValue, Settings, tracingService);
            }

            // Check the value from the parameter
            if (strDebug == "1" || strDebug == "true")
            {
                // Set the return value to true
                ReturnValue = true;
            }

            // Finished the execution of this method
            tracingService.Trace("The debug value was retrieved");

            // return the value of the parameter
            return ReturnValue;
        }
        /// <summary>
        /// Changes Card as well as returning a flag. Card.transactionType ends up as either "ind"
        /// or an empty string. For example "IND" or "0" gives "ind" and true, while "1" gives ""
        /// and false.
        /// </summary>
        public bool fncIsReturn(Entity entity, CreditCard Card, ITracingService tracingService)
        {
            tracingService.Trace("Check whether transaction is a return");

            // Store local value
            bool ReturnValue = false;

            //** FIND OUT IF WE CAN MATCH TYPE OF SALE **/
            Card.transactionType = entity["powobj_transactiontype"].ToString();

            // Detect the type of transaction
            if (Card.transactionType.ToLower() == "ind" || Card.transactionType == "0")
                {
                // it is a return operation
                Card.transactionType = "ind";

                // Set the return value
                ReturnValue = true;
            }
            else
            {
                // Set the transaction type to empty
                Card.transactionType = "";
            }

            // Finished the method execution
            tracingService.Trace("Check operation finished");

            return ReturnValue;
        }
        /// <summary>
        /// Log rows written before an order number existed carry the record id's string form as
        /// their reference, because fncLog_Forced falls back to logReference. This method re-points
        /// each such row to the new value, with one Update call per row.
        /// </summary>
        public void MatchLogsReferenceToOrderNumber(Guid recordId, string newReferenceValue, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("MatchLogReferenceToOrderNumber");

            // A blank new value skips the query, so existing references are never overwritten with
            // empty text.
            if (!string.IsNullOrWhiteSpace(newReferenceValue))
            {

                QueryExpression query = new QueryExpression("powobj_processcreditcardlog");
                query.ColumnSet = new ColumnSet("powobj_name", "powobj_referenceid");
                FilterExpression filter = new FilterExpression(LogicalOperator.And);
                filter.AddCondition(new ConditionExpression("powobj_referenceid", ConditionOperator.Equal, recordId.ToString()));
                query.Criteria.AddFilter(filter);
                EntityCollection logEntries = service.RetrieveMultiple(query);

                foreach (Entity log in logEntries.Entities)
                {
                    log["powobj_referenceid"] = newReferenceValue;
                    service.Update(log);
                }


            }

            tracingService.Trace("MatchLogReferenceToOrderNumber Finished execution");

        }

        /// <summary>
        /// Appends the name and the value only when the value has visible characters. For example
        /// ("x?", "&amp;amt=", "5") gives "x?&amp;amt=5", while a value of " " returns "x?"
        /// unchanged. The value is appended exactly as given.
        /// </summary>
        public string fncAppendPostURL(string strPostURL, String strPropertyName, String strValue)
        {
            if (!String.IsNullOrWhiteSpace(strValue) && strValue != "")
            {
                strPostURL = strPostURL + strPropertyName + strValue;
            }

            return strPostURL;
        }
        
        // Handle here the helcim configuration
        public string fncAppendPostURL_Helcim(string strPostURL, String strPropertyName, String strValue)
        {
            // Unlike fncAppendPostURL, this always appends. A null or empty value still adds the
            // property name, for example "&amt=".
            strPostURL = strPostURL + strPropertyName + strValue;
            return strPostURL;
        }

        /// <summary>
        /// Only fills attributes on Settings.Entity; nothing is sent to the service here. The
        /// caller must save the entity for the failed status to reach CRM.
        /// </summary>
        public void fncAssignFailedStatus(string message, LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Assigning failed status to transaction");

            try
            {
                message = "Error in Plugin: " + message;

                // After the prefix is added, any message longer than 450 characters is cut to its
                // first 448.
                if (message.Length > 450)
                {
                    message = message.Substring(0, 448);
                }

                // One timestamp is taken so the transaction time and the end time match exactly.
                // It is local server time.
                DateTime now = DateTime.Now;
                
                Settings.objStatusCode.Value = (int)Order_StatusCode.Cancelled;
                // For returns, the transaction type field is overwritten with the order number of
                // the original order, replacing the "ind" marker.
                if (Settings.IsReturn) Settings.Entity["powobj_transactiontype"] = Convert.ToString(Settings.returnOrderNum);

                Settings.Entity["powobj_result"] = message;
                Settings.Entity["powobj_crmordernumber"] = Settings.CRMOrderNumber.ToString();
                Settings.Entity["powobj_transactiondateandtime"] = now;
                Settings.Entity["powobj_processingenddatetime"] = now;
                Settings.Entity["statecode"] = Settings.objStateCode;
                Settings.Entity["statuscode"] = Settings.objStatusCode;

            }
            catch (Exception ex)
            {
                // Logged directly: fncLog_Exception would call back into this method.
                fncLog_Forced("Exception in fncAssignFailedStatus Method: " + ex.Message, Settings, tracingService);
                return;
            }

            tracingService.Trace("Assigning failed status to transaction finished");
        }

        /// <summary>
        /// Counterpart of EncryptString: Base64 text in, UTF-8 text out. It only round-trips when
        /// given the same IV and key strings. SymmetricAlgorithm.Create() returns the platform's
        /// default symmetric algorithm.
        /// </summary>
        public String DecryptString(String EncryptedText, string strRGB, string strKey, ITracingService tracingService)
        {
            tracingService.Trace("Start DecryptString");

            byte[] CipherText = Convert.FromBase64String(EncryptedText);

            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm crypt = SymmetricAlgorithm.Create();

            // IV and key are the ASCII bytes of the given strings. Their lengths must be valid for
            // the algorithm, or CreateDecryptor throws.
            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);

            CryptoStream cs = new CryptoStream(ms, crypt.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);

            cs.Write(CipherText, 0, CipherText.Length);
            // Closing the CryptoStream flushes the final block and removes padding. ms therefore
            // holds the complete plaintext only after this call.
            cs.Close();

            tracingService.Trace("Finish DecryptString");

            // return Value
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// UTF-8 bytes are encrypted with the default symmetric algorithm and returned as Base64.
        /// Pass the same IV and key strings to DecryptString to get the text back.
        /// </summary>
        public String EncryptString(String ClearText, string strRGB, string strKey, ITracingService tracingService)
        {
            tracingService.Trace("Start EncryptString");

            byte[] ClearBytes = Encoding.UTF8.GetBytes(ClearText);

            SymmetricAlgorithm crypt = SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();

            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);

            CryptoStream cs = new CryptoStream(ms, crypt.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);

            cs.Write(ClearBytes, 0, ClearBytes.Length);
            cs.Close();

            tracingService.Trace("Finish EncryptString");

            // return Value
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Return values mean: "" for no matching row or an empty value, "0" for two or more rows,
        /// otherwise the row's stored value. Callers cannot tell a stored "0" apart from duplicate
        /// rows.
        /// </summary>
        public string fncGetParameter(String strParameter, LocalSettings Settings, ITracingService tracingService)
        {
            tracingService.Trace("Function fncGetParameter Start Execution");

            string value = string.Empty;

            // Make the parameter lower case
            strParameter = strParameter.ToLower();

            QueryByAttribute queryConfig = new QueryByAttribute("powobj_powercharge_configuration");
            queryConfig.ColumnSet = new ColumnSet("powobj_name", "powobj_value");
            queryConfig.Attributes.AddRange("powobj_name");
            queryConfig.Values.AddRange(strParameter.ToString());
            EntityCollection enColl = Settings.service.RetrieveMultiple(queryConfig);

            if (enColl.Entities.Count() == 0)
            {
                value = "";
                // fncLog_Forced needs Settings.Entity and the service to be set, so a missing
                // parameter creates a log row even outside debug mode.
                fncLog_Forced("No rows for " + strParameter, Settings, tracingService); //force log no config
            }
            else if (enColl.Entities.Count() > 1)
            {
                value = "0"; //set a manageable return value so log doesn't error out
                fncLog_Forced("More than one row returned for " + strParameter, Settings, tracingService); //force log too many rows
            }
            else
            {
                value = enColl.Entities[0].GetAttributeValue<string>("powobj_value") ?? ""; // a row without a value reads as no rows
            }

            tracingService.Trace("Function fncGetParameter Finished Execution");
            return value;

        }

        /// <summary>
        /// Builds two messages from the exception. The short one becomes the record's result
        /// through fncAssignFailedStatus. The longer one, which adds the source, goes into a forced
        /// log row.
        /// </summary>
        public void fncLog_Exception(Exception ex, LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Function fncLog_Exception Start");

            try
            {
                // get error data
                string exceptionSrc = ex.Source.ToString();
                string exceptionMessage = ex.Message.ToString();
                string exceptionType = ex.GetType().ToString();
                string message = "Exception: Message: ";

                message += " | ";
                message = message + "Type: " + exceptionType + " | ";
                message = message + "Message: " + exceptionMessage;

                // Runs before the log write, so the entity is marked failed even if creating the
                // log row then throws.
                fncAssignFailedStatus(message, Settings, objFunctions, tracingService);

                string innerExceptionMessage = string.Empty;

                message = "Exception: ";
                message += " | ";
                message = message + "Type: " + exceptionType + " | ";
                message = message + "Source: " + exceptionSrc + " | ";
                message = message + "Inner: " + innerExceptionMessage + " | ";
                message = message + "Message: " + exceptionMessage;

                fncLog_Forced(message, Settings, tracingService);
                tracingService.Trace("Function fncLog_Exception Finished");
            }
            catch (Exception loggerEx)//something bad happened in the logger itself
            {
                // Get Method throwing the Exception
                MethodBase failingMethod = loggerEx.GetBaseException().TargetSite;

                string message = "Exception in fncLog_Exception Method: ";
                message = message + "Type: " + loggerEx.GetType().ToString();
                message = message + " | Source: " + loggerEx.Source.ToString();
                message = message + " | Message: " + loggerEx.Message.ToString();
                fncLog_Forced(message, Settings, tracingService);
                tracingService.Trace("Function fncLog_Exception Finished with exception");
            }
        }

        /// <summary>
        /// The message is first cut to 449 characters. fncAssignFailedStatus then prefixes it and
        /// cuts it to 448. The log copy gets its own prefix, and fncLog_Forced cuts it to 449.
        /// </summary>
        public void fncFailThisTransaction(string message, LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("FailThisTransaction Starts");

            // Fail the processing
            if (message.Length > 450) message = message.Substring(0, 449);
            fncAssignFailedStatus(message, Settings, objFunctions, tracingService);

            // Log Message into CRM
            message = "To fail this CC and stop processing: " + message;
            fncLog_Forced(message, Settings, tracingService);

            tracingService.Trace("FailThisTransaction Finished");
        }

        /// <summary>
        /// Returns null when the return is not allowed or any step throws. In both cases the
        /// transaction has already been marked failed, so callers should stop on null. Without a
        /// powobj_returnfororderid reference, Settings comes back unchanged.
        /// </summary>
        public LocalSettings fncGetOrderToReturn(LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Function fncGetOrderToReturn Starts");

            try
            {
                if (Settings.Entity.Contains("powobj_returnfororderid"))
                {
                    // Local Storage
                    String orderNum = "";

                    EntityReference orderRef = (EntityReference)Settings.Entity["powobj_returnfororderid"];

                    // Create the Query
                    Microsoft.Xrm.Sdk.Query.ColumnSet cols = new Microsoft.Xrm.Sdk.Query.ColumnSet("powobj_returnaction", "powobj_total", "powobj_crmordernumber", "powobj_transactionid", "powobj_name");

                    // Retrieve Order to Return infor
                    Entity orderToReturn = Settings.service.Retrieve("powobj_processccacheddata", orderRef.Id, cols);

                    // Reading the return order number
                    if (orderToReturn.Contains("powobj_name")) { orderNum = orderToReturn["powobj_name"].ToString(); }

                    // Read the Return Action
                    if (orderToReturn.Contains("powobj_returnaction")) Settings.returnAction = Convert.ToBoolean(orderToReturn["powobj_returnaction"]);

                    // Each field is copied only if present. A missing attribute leaves whatever
                    // value Settings already held.
                    if (orderToReturn.Contains("powobj_total")) Settings.returnTotal = orderToReturn["powobj_total"].ToString();
                    if (orderToReturn.Contains("powobj_crmordernumber")) Settings.returnOrderNum = orderToReturn["powobj_crmordernumber"].ToString();
                    if (orderToReturn.Contains("powobj_transactionid")) Settings.returnTransID = orderToReturn["powobj_transactionid"].ToString();

                    // Validate Return Action
                    if (!Settings.returnAction)
                    {
                        String message = "The selected order to be returned " + orderNum + ", does not allow a return operation";
                        objFunctions.fncFailThisTransaction(message, Settings, objFunctions, tracingService);
                        return null;
                    }

                    // Save Order Cached Info to Settings
                    Settings.returnOrderGuid = orderRef.Id;

                    // The stored transaction id may or may not be encrypted. A failed decryption
                    // leaves it as read.
                    try
                    {
                        Settings.returnTransID = objFunctions.DecryptString(Settings.returnTransID, Settings.rgb, Settings.key, tracingService);
                    }
                    catch (Exception)
                    { 
                            //do nothing, is unencrypted	
                    }

                    // Keeps only the text after the first "|". For example "abc|12345" becomes
                    // "12345", and "a|b|c" becomes "b|c".
                    if (Settings.returnTransID.Contains("|"))
                    {
                        int idx = Settings.returnTransID.IndexOf("|");
                        idx++;
                        Settings.returnTransID = Settings.returnTransID.Substring(idx);
                    }
                }

                tracingService.Trace("Function fncGetOrderToReturn Finished");
                return Settings;
            }
            catch (Exception ex)
            {
                objFunctions.fncLog_Exception(ex, Settings, objFunctions, tracingService);
                tracingService.Trace("Function fncGetOrderToReturn Finished");
                return null;
            }
        }


        /// <summary>
        /// Writes a log row whatever the debug setting. The reference is the CRM order number when
        /// one exists, otherwise logReference. The row is linked to Settings.Entity through
        /// powobj_parentid.
        /// </summary>
        public void fncLog_Forced(string message, LocalSettings Settings, ITracingService tracingService)
        {
            tracingService.Trace("Function fncLog_Forced Start");
            string strReference = string.Empty;
            if (string.IsNullOrWhiteSpace(Settings.CRMOrderNumber)) strReference = Settings.logReference.ToString();
            else strReference = Settings.CRMOrderNumber.ToString();

            // Messages over 450 characters are stored as their first 449.
            if (message.Length > 450)
            {
                message = message.Substring(0, 449);
            }

            Entity logEntity = new Entity("powobj_processcreditcardlog");
            logEntity["powobj_referenceid"] = strReference;
            logEntity["powobj_name"] = message;
            logEntity["powobj_parentid"] = new EntityReference("powobj_processccacheddata", Settings.Entity.Id);

            tracingService.Trace("Function fncLog_Forced Start Insert");
            Guid logID = Settings.service.Create(logEntity);
        }

        /// <summary>
        /// Same row layout and truncation as fncLog_Forced, but returns without writing anything
        /// unless Settings.debug is true.
        /// </summary>
        public void fncLog(string message, LocalSettings Settings, ITracingService tracingService)
        {
            tracingService.Trace("Function fncLog Start");

            // Make sure we are in debug mode
            if (!Settings.debug) return;

            string strReference = string.Empty;
            if (string.IsNullOrWhiteSpace(Settings.CRMOrderNumber)) strReference = Settings.logReference.ToString();
            else strReference = Settings.CRMOrderNumber.ToString();

            if (message.Length > 450)
            {
                message = message.Substring(0, 449);
            }

            Entity logEntity = new Entity("powobj_processcreditcardlog");
            logEntity["powobj_referenceid"] = strReference;
            logEntity["powobj_name"] = message;
            logEntity["powobj_parentid"] = new EntityReference("powobj_processccacheddata", Settings.Entity.Id);

            tracingService.Trace("Function fncLog Start Insert");
            Guid logID = Settings.service.Create(logEntity);
        }
    }
}
