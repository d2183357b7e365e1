/*
 * Refreshes a stored card payment from Stripe. Execute checks the PaymentInformation input, loads
 * the matching pwrcore_paymentinformation row when it sits at one given stage, decrypts the stored
 * payment intent id and posts to the Stripe payment_intents endpoint through sendStripePOST.
 * JsonParser turns the reply into a StripePaymentIntent. buildTransactionResponse maps its status
 * to a TransactionResponse whose message holds fixed phrases, and Execute matches those phrases to
 * choose which row attributes to overwrite before updating the row. handleStripeLogs then writes
 * the entries gathered in the shared Logs object as log rows, so it runs last.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using Models = TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using Helpers = TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    /// <summary>
    /// Plugin driven by an EntityReference input named PaymentInformation. Only a wrong entity type
    /// or null InputParameters escapes to the caller as an exception; failures after validation are
    /// traced and swallowed.
    /// </summary>
    public class ConfirmStripeAuthentication : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Data calls run under the identity of the user who triggered the plugin, not as the
            // system.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            Models.Logs log = new Models.Logs();
            log.setTracer(tracingService);

            // These defaults are replaced by buildTransactionResponse once a row is found; if no
            // row matches, tr is never used.
            Models.TransactionResponse tr = new Models.TransactionResponse();
            tr.isSuccessful = false;
            tr.actualEnd = DateTime.Now;
            tr.transactionDate = DateTime.Now;

            log.Trace("Entered Confirm Stripe Authentication Plugin");

            EntityReference targetEntityReference = new EntityReference();
            // Both throws sit outside the try below, so they reach the caller instead of being
            // caught and traced.
            if (context.InputParameters != null)
            {
                targetEntityReference = (EntityReference)context.InputParameters["PaymentInformation"];
                log.Trace(string.Format("Inputparameters[PaymentInformation] was of type {0} with id {1}", targetEntityReference.LogicalName, targetEntityReference.Id));
                if (targetEntityReference.LogicalName != "pwrcore_paymentinformation")
                {
                    throw new InvalidPluginExecutionException("Supplied Parameter[PaymentInformation] needs to be of Entity Type pwrcore_paymentinformation");
                }
            }
            else
            { throw new InvalidPluginExecutionException("Inputparameters[PaymentInformation] not found. Supplied paymentID is nullreference"); }

            try
            {
                // Holds the decryption routine; config supplies the Rgb and Key values it needs.
                CreditCardHelper helper = new CreditCardHelper();
                Models.Configuration config = helper.getConfig(service, log);
                string url = "https://api.stripe.com/v1/payment_intents/";//c_Payment_Intent url
                // The secret key becomes the Basic auth user name in sendStripePOST.
                string apikey = Utility.getParameter("Stripe_Secret_Key", service, log);

                #region Retrieve Payment information row

                QueryExpression qe = new QueryExpression("pwrcore_paymentinformation");
                qe.ColumnSet = new ColumnSet(
                        "pwrcore_paymentinformationid"
                      , "pwrcore_paymentstage"
                      , "pwrcore_paymentstatus"
                      , "pwrcore_paymentperformedbycustomerdetail"
                      , "pwrcore_transactionid"
                      , "pwrcore_internalstatus"
                      , "pwrcore_paymentstage"
                      , "pwrcore_lastcompletionreport"
                      , "pwrcore_actualstatusupdated"
                      , "pwrcore_updateinternaldetails"
                      , "pwrcore_paymentreceivedamount"
                  );
                FilterExpression fe = new FilterExpression(LogicalOperator.And);
                // The stage filter means a row at any other stage yields an empty collection and
                // nothing is updated.
                fe.AddCondition("pwrcore_paymentstage", ConditionOperator.Equal, 936710003);
                fe.AddCondition("pwrcore_paymentinformationid", ConditionOperator.Equal, targetEntityReference.Id);
                qe.Criteria.AddFilter(fe);

                EntityCollection collection = service.RetrieveMultiple(qe);
                #endregion Retrieve Payment information row

                if (collection.Entities.Count > 0)
                {
                    Entity payInfo = collection.Entities[0];

                    #region Retrieve current payment intend status

                    log.Trace("Start pulling transaction from database at " + DateTime.Now.ToString() + ".");
                    // The stored customer detail is an encrypted payment intent id; decrypted, it
                    // is appended to the endpoint, giving a URL of the form payment_intents/{id}.
                    string encryptedTransactionID = payInfo.GetAttributeValue<string>("pwrcore_paymentperformedbycustomerdetail");
                    string decryptedTransactionID = helper.decryptString(encryptedTransactionID, config.Rgb, config.Key);
                    string fullURL = url + decryptedTransactionID;
                    // An empty body still goes out as a POST, and the reply is read as the
                    // intent's current state. A null return from sendStripePOST makes the parse
                    // throw, so the outer catch traces it and the row stays unchanged.
                    string transactionResponse = sendStripePOST("", fullURL, apikey, log);

                    StripePaymentIntent pi = JsonParser<StripePaymentIntent>(transactionResponse);
                    tr = buildTransactionResponse(pi, log);
                    #endregion Retrieve current payment intend status

                    #region Handle Transaction Response //A PaymentIntent transitions through multiple statuses throughout its lifetime, as it interfaces with Stripe.js to perform authentication flows and ultimately creates at most one successful charge.

                    // Internal status defaults to 1 in every branch; only the stage value differs
                    // between branches.
                    OptionSetValue ostatus = new OptionSetValue();
                    ostatus.Value = 1;
                    OptionSetValue oStage = new OptionSetValue();

                    // Keeps the message within the column length CRM accepts, keeping the first
                    // 249 characters.
                    if (tr.message.Length > 250)
                        tr.message = tr.message.Substring(0, 249); // trim the message of length not allowed in CRM

                    // These Contains checks depend on the exact phrases written by
                    // buildTransactionResponse; rewording either side silently changes which
                    // branch runs. A failure message such as "Update Failed: ..." matches none of
                    // them, so the attributes keep their retrieved values and the Update below
                    // writes them back.
                    if (tr.message.Contains("Payment Information Row updated."))
                    {
                        oStage.Value = 936710000;
                        ostatus.Value = 1; //This should cause an update to the row, which should cause a subsequent update event to the underlying invoices/ entities this transaction applies to. 
                        payInfo["pwrcore_internalstatus"] = ostatus;
                        payInfo["pwrcore_paymentstage"] = oStage;
                        payInfo["pwrcore_lastcompletionreport"] = tr.message;
                        payInfo["pwrcore_transactionid"] = tr.transactionID;
                        payInfo["pwrcore_actualstatusupdated"] = tr.transactionDate;
                        payInfo["pwrcore_updateinternaldetails"] = tr.actualEnd;
                    }
                    else if (tr.message.Contains("Payment Information Row did not need to be updated. (no change to internal status)"))
                    {
                        //This should cause no update to the row - which makes sense, since we shouldn't repoll the transaction details in rapid succession
                        payInfo["pwrcore_lastcompletionreport"] = tr.message;
                    }
                    else if (tr.message.Contains("Payment Information Row was deleted, since the last record has been over 24 hours old."))
                    {
                        oStage.Value = 936710001;
                        ostatus.Value = 1; // set to active, so updates in other related plugins work as expected on delete.
                        payInfo["pwrcore_internalstatus"] = ostatus;
                        payInfo["pwrcore_paymentstage"] = oStage;
                        payInfo["pwrcore_lastcompletionreport"] = tr.message;
                        payInfo["pwrcore_transactionid"] = tr.transactionID;
                        payInfo["pwrcore_actualstatusupdated"] = tr.transactionDate;
                        payInfo["pwrcore_updateinternaldetails"] = tr.actualEnd;
                    }

                    log.Trace("Preparing posting results to custom table, payload as follows:");
                    log.Trace("tr.message " + tr.message);
                    log.Trace("tr.transactionID " + tr.transactionID);
                    log.Trace("tr.transactionDate" + tr.transactionDate.ToString());
                    #endregion Handle Transaction Response //A PaymentIntent transitions through multiple statuses throughout its lifetime, as it interfaces with Stripe.js to perform authentication flows and ultimately creates at most one successful charge.

                    // payInfo holds only the retrieved columns plus any assigned here, so Update
                    // sends just those attributes.
                    service.Update(payInfo);
                    // Runs after Update so the log rows use the transaction id just assigned to
                    // payInfo in memory.
                    handleStripeLogs(payInfo, service, log);
                }
                else
                {
                    log.Trace("Could not find a corresponding Payment Information row, this should not be possible - aborting.");
                }
            }
            catch (Exception ex)
            {
                log.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// A strPost of "delete" sends a request with method "delete" and an empty body; any other
        /// value is posted as a form-encoded body. On failure it returns either an "Error: " string
        /// or null, and never throws.
        /// </summary>
        public string sendStripePOST(string strPost, string url, string key, Models.Logs log)
        {
            try
            {
                string ResponseFromServer = string.Empty;
                // This setting is process-wide, so it also affects other HTTP requests made in the
                // same sandbox process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (strPost == "delete")
                {
                    request.Method = "delete";
                    strPost = string.Empty;
                }
                else request.Method = "POST";

                request.ContentType = "application/x-www-form-urlencoded";

                // Basic auth of "key:" gives the secret key as the user name with an empty
                // password, Base64 encoded.
                string headerEncoded = Convert.ToBase64String(Encoding.Default.GetBytes(key + ":"));
                request.Headers["Authorization"] = "Basic " + headerEncoded;

                // Timeout is in milliseconds, so 30000 means 30 seconds for the request and
                // response together.
                request.Timeout = 30000;
                request.KeepAlive = false;

                // The request stream is opened even for an empty body, so Content-Length is 0 and
                // not omitted.
                using (Stream dataStream = request.GetRequestStream())
                {
                    byte[] byteArray = Encoding.ASCII.GetBytes(strPost);
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }

                using (WebResponse response = request.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    Encoding encode = Encoding.UTF8;
                    StreamReader readResponseStream = new StreamReader(responseStream, encode);
                    ResponseFromServer = readResponseStream.ReadToEnd();
                }
                return ResponseFromServer;
            }
            catch (Exception exception)
            {
                // When the exception text carries "Error: ", two fixed markers are stripped, the
                // second becoming a newline. Only the text before the first newline is kept and
                // returned with an "Error: " prefix. Any other exception is force-logged and
                // yields null.
                if (exception.ToString().Contains("Error: "))
                {
                    string ResponseFromServer = exception.ToString().Replace("<script>h='", "").Replace("secret;k=2;", "\n");

                    int end = ResponseFromServer.IndexOf("\n");

                    ResponseFromServer = ResponseFromServer.Substring(0, end);

                    return "Error: " + ResponseFromServer;
                }
                log.Forced("Unknown error: " + exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Maps the intent status to a TransactionResponse. "succeeded" gives messageID 936710000
        /// and success. "requires_action" gives 936710001 and also success, meaning nothing
        /// changed. Any other status reports last_payment_error. An exception, for example a null
        /// last_payment_error or a null charges list, is turned into a failed response by
        /// Utility.failTransaction.
        /// </summary>
        private Models.TransactionResponse buildTransactionResponse(StripePaymentIntent payment, Models.Logs log)
        {
            log.Trace("Start processing transaction response");
            Models.TransactionResponse response = new Models.TransactionResponse();
            response.isSuccessful = false;
            response.transactionDate = DateTime.Now;
            response.actualEnd = DateTime.Now;

            try
            {
                // One timestamp is shared so the message prefix, transactionDate and actualEnd
                // agree, until transactionDate is replaced by the Stripe creation time.
                DateTime now = DateTime.Now;
                response.transactionDate = now;
                response.actualEnd = now;

                if (payment.status == "succeeded")
                {
                    response.message = now.ToString() + " - Payment Information Row updated.";
                    response.messageID = "936710000";
                    response.isSuccessful = true;
                    log.Forced("success: " + payment.id);
                    // created is Unix seconds; for example 86400 becomes 1970-01-02 00:00 UTC.
                    response.transactionDate = UnixTimeStampToDateTime(payment.created);
                    List<StripeCharge> charges = payment.charges.data;
                    // With no charges, the default StripeCharge is kept, so transactionID is
                    // whatever that new object's id holds.
                    StripeCharge _charge = new StripeCharge();
                    if (charges.Count > 0)
                        _charge = charges[0];

                    response.transactionID = _charge.id;
                }
                else if (payment.status == "requires_action")
                {
                    response.message = now.ToString() + " - Payment Information Row did not need to be updated. (no change to internal status)";
                    response.messageID = "936710001";
                    response.isSuccessful = true;
                    log.Trace("did nothing, waiting for another update");
                }
                else
                {
                    StripeLastPaymentError lpe = payment.last_payment_error;
                    // messageID takes Stripe's error code here, not one of the numeric option
                    // values used by the other branches.
                    response.messageID = lpe.code;
                    response.isSuccessful = false;
                    log.Forced("Error: " + lpe.message);
                    response.message = now.ToString() + " - Update Failed: " + lpe.message;
                    response.isSuccessful = false;
                    response.transactionDate = UnixTimeStampToDateTime(payment.created);
                }

                return response;
            }
            catch (Exception exception)
            {
                return Utility.failTransaction("Unknown error: " + exception.ToString(), log);
            }
        }

        /// <summary>
        /// Turns each collected log entry into a pwrcore_transactionlogentry row tied to the
        /// payment row. A row is created only when the entry's type is "forced" or the configured
        /// transactionLogLevel is "forced", compared without regard to case.
        /// </summary>
        private void handleStripeLogs(Entity paymentInformation, IOrganizationService service, Models.Logs log)
        {
            log.Trace("Trying to commit some XrmTracer logs to [pwrcore_transactionlogentry] with [pwrcore_from]= 'Stripe'");
            string logLevel = Utility.getParameter("transactionLogLevel", service, log);
            foreach (KeyValuePair<string, string> localLogEntry in log.getLogs())
            {
                // Keys are split on ']'. For a key like "[a] [Trace] text", the pieces are "[a", "
                // [Trace" and " text", giving level "Trace" and message "text". A key with fewer
                // than two ']' makes the index below throw.
                string[] splitData = localLogEntry.Key.Split(']');
                string type = localLogEntry.Value;
                string level = splitData[1];
                while (level.Contains('['))
                {
                    int index = level.IndexOf('[');
                    level = level.Remove(index, 1);
                }
                level = level.Trim();
                string message = splitData[2].Trim();
                Entity newEntry = new Entity();
                // Descriptions are cut to at most 450 characters before they are stored.
                if (message.Length > 450)
                    message = message.Substring(0, 450);
                newEntry.LogicalName = "pwrcore_transactionlogentry";
                newEntry["pwrcore_description"] = message;
                newEntry["pwrcore_transactionid"] = paymentInformation.GetAttributeValue<string>("pwrcore_transactionid");
                newEntry["pwrcore_paymentinformationentry"] = new EntityReference("pwrcore_paymentinformation", paymentInformation.Id);
                if (type.ToLower() == "forced" || logLevel.ToLower() == "forced")
                {
                    Guid transactionLogEntryId = service.Create(newEntry);
                }
            }
        }

        /// <summary>
        /// Counts seconds from the Unix epoch and returns a UTC DateTime; negative values give
        /// dates before 1970.
        /// </summary>
        private DateTime UnixTimeStampToDateTime(int unixTimeStamp)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dateTime.AddSeconds(unixTimeStamp);
        }

        /// <summary>
        /// Deserializes JSON into T with DataContractJsonSerializer; the string is turned into
        /// UTF-16 bytes first. The finally block disposes the stream whether or not ReadObject
        /// throws.
        /// </summary>
        private T JsonParser<T>(string json)
        {
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
            try
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }
    }
}
