/*
 * Sends card data to a payment gateway and turns the gateway's name-value reply into a short
 * status string. EncryptCardData is the main path. It returns early unless the gateway setting is
 * payflowpro, picks an operation code with GetOperationFromMap and loads credentials. It then
 * builds the request with BuildPostString, posts it through GetHTTPResponse and passes the reply
 * to ResetCCardArgumentsFromResult, which may resend once and then parses, masks and logs the
 * fields. The passed-in CreditCard and LocalSettings carry the shared state: token, request and
 * reply strings, credentials, the success flag and the stored encrypted token.
 * ReprocessStoredToken is a second entry point that decrypts a stored token and posts a request
 * that carries the token but no card details.
 */
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using TelriNia.PowerCharge.EncryptCreditCard.Functions;

#region

using System;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;
using System.Web;

#endregion

namespace CreditCardEncryption
{
    /// <summary>
    /// Keeps no state of its own except the string helper; every method reads and writes the
    /// CreditCard and LocalSettings objects it is given.
    /// </summary>
    internal class CreditCardEncryptor
    {
        /// <summary>
        /// Used for masking sensitive values in log text and for decoding percent-escapes in
        /// gateway replies.
        /// </summary>
        private TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling strHandling = new TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling();
        /// <summary>
        /// Returns the display string made by ResetCCardArgumentsFromResult, or an empty string
        /// when the gateway does not match or any step throws.
        /// </summary>
        public string EncryptCardData(IOrganizationService service, Entity preImage, CreditCard ccard, LocalSettings lclSettings, Functions pcFunction, ITracingService tracer)
        {
            tracer.Trace("Starting ExecuteEncryption Function", new object[0]);
            try
            {
                // Exact, case-sensitive match, so a setting such as "PayflowPro" takes the
                // early-exit branch.
                if (lclSettings.gatewayName == "payflowpro")
                {
                    pcFunction.fncLog("Gateway is PayflowPro", lclSettings, tracer);
                }
                else
                {
                    pcFunction.fncLog("Gateway is not PayflowPro", lclSettings, tracer);
                    tracer.Trace("Exiting ExecuteEncryption Function..because no PayflowPro-gw", new object[0]);
                    // This exit leaves isSuccessfulEncryption untouched and does not call
                    // fncEncryptionAborted, unlike the exception path.
                    return "";
                }
                //Maps Operation
                OperationStatus map = GetOperationFromMap(lclSettings.operation.ToLower(),
                    ccard.token);

                // Both credentials must be loaded before BuildPostString, which appends them, and
                // before MaskPOST, which needs their values to hide them.
                lclSettings.accountNumber = pcFunction.fncGetParameter("AccountNumber", lclSettings,
                    tracer); 
                lclSettings.apiPasskey = pcFunction.fncGetParameter("ApiPasskey", lclSettings,
                    tracer); 

                //Get Final POST String
                ccard.postString = BuildPostString(map, pcFunction, ccard, lclSettings, tracer);

                //Masks all private data and writes check of Variables to log
                if (lclSettings.debug)
                {
                    // Only a masked copy is logged; ccard.postString keeps the real values because
                    // it is what gets sent.
                    string result = MaskPOST(ccard.postString, ccard, lclSettings, pcFunction, tracer);
                    pcFunction.fncLog("Request POST String: " + result, lclSettings, tracer);
                }

                //------------------------------------------------------------------------------------------------
                // Send the HTTP Request and Handle Response
                //------------------------------------------------------------------------------------------------

                //Get the Response to the POST
                ccard.resultString = GetHTTPResponse(ccard.postString, lclSettings, pcFunction, tracer);


                //Reset the arguments from the gateway result to protect sensitive data.
                ccard.resultString = ResetCCardArgumentsFromResult(ccard, lclSettings, pcFunction, service, tracer);

                tracer.Trace("Exiting ExecuteEncryption Function", new object[0]);

                // On success this is the short summary, not the raw gateway reply.
                return ccard.resultString;
            }
            catch (Exception ex)
            {
                // Any exception, including nulls from the card or settings and network failures,
                // marks the run as unsuccessful and reports the abort against the settings entity.
                lclSettings.isSuccessfulEncryption = false;
                pcFunction.fncEncryptionAborted(pcFunction.fncLog_Exception(ex, lclSettings), lclSettings.Entity);
                tracer.Trace("Exiting ExecuteEncryption Function with error", new object[0]);
                return "";
            }
        }
        /// <summary>
        /// Each MaskData call replaces one known secret in the running copy, so a value that is
        /// blank or absent simply has nothing to match. The CCV is masked only when the string
        /// carries a CardSecurityCode field, which BuildPostString adds only for a non-blank CCV.
        /// </summary>
        private string MaskPOST(string postString, CreditCard ccard, LocalSettings lclSettings, Functions pcFunction, ITracingService tracer)
        {
            tracer.Trace("Starting MaskPOST", new object[0]);


            var masked = postString;

            //Mask Card Number - If there
            masked = strHandling.MaskData(ccard.cardNum, masked, true, true);

            //Mask Account Number - if there
            masked = strHandling.MaskData(lclSettings.accountNumber, masked, true, true);

            //Mask API Passkey - if there
            masked = strHandling.MaskData(lclSettings.apiPasskey, masked, true, true);

            //Mask Token - if there
            if (!string.IsNullOrWhiteSpace(ccard.token))
                masked = strHandling.MaskData(ccard.token, masked, true, true);

            //Mask CCV
            if (masked.Contains("CardSecurityCode") && !string.IsNullOrWhiteSpace(ccard.ccv))
                masked = strHandling.MaskData(ccard.ccv, masked, true, true);

            // Returns the masked copy; the input string is not modified.
            tracer.Trace("Finishing MaskPOST", new object[0]);
            return masked;
        }

        /// <summary>
        /// Parses the gateway reply into fields, masks secrets in the logged copy, stores an
        /// encrypted token on approval and returns either a short summary or an "ERROR: " message.
        /// </summary>
        string ResetCCardArgumentsFromResult(CreditCard ccard, LocalSettings lclSettings, Functions pcFunction, IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("Starting ResetCCardArgumentsFromResult", new object[0]);

            var isValid = false;
            string tokenStr = string.Empty;

            var result = ccard.resultString;
            var postString = ccard.postString;

            // Runs before the approval check because an approved first reply is replaced by the
            // reply to a second request.
            result = ResetQueryStringReturned(result, postString, pcFunction, ccard, lclSettings, service, tracer);

            // Approval is judged only by this substring in the final reply.
            if (result.Contains("RESPMSG=Approved"))
                isValid = true;

            int index = 0;
            string[] resultParts;
            var cardStr = "";
            var displayStr = "";
            var logStr = "";
            var pnrefStr = "";
            var hostCodeStr = "";
            var authCodeStr = "";
            var resultCodeStr = "";
            var resultMsgStr = "";

            displayStr = result;
            // Decodes percent-escapes, then turns any remaining '+', %20 and %0A into spaces so
            // fields read as plain text in logs.
            displayStr = strHandling.HexStrip_BeanStream("%", displayStr);
            if (displayStr.Contains('+'))
                displayStr = displayStr.Replace('+', ' ');
            if (displayStr.Contains("%20"))
                displayStr = displayStr.Replace("%20", " ");
            if (displayStr.Contains("%0A"))
                displayStr = displayStr.Replace("%0A", " ");

            logStr = displayStr;
            // Pairs are separated by '&', so a reply "RESULT=0&PNREF=V1&RESPMSG=Approved" yields
            // three parts, each still "NAME=value".
            resultParts = displayStr.Split('&');

            lclSettings.test++;

            if (isValid)
            {
                // Each lookup returns the whole "NAME=value" part, or an empty string when the
                // name is absent.
                cardStr = GetQueryStringSubString("ACCT=", resultParts, tracer);
                tokenStr = GetQueryStringSubString("BILLINGVALUE1=", resultParts, tracer);
                pnrefStr = GetQueryStringSubString("PNREF=", resultParts, tracer);
                hostCodeStr = GetQueryStringSubString("HOSTCODE=", resultParts, tracer);
                authCodeStr = GetQueryStringSubString("AUTHCODE=", resultParts, tracer);
                resultCodeStr = GetQueryStringSubString("RESULT=", resultParts, tracer);
                resultMsgStr = GetQueryStringSubString("RESPMSG=", resultParts, tracer);

                displayStr = resultCodeStr + " " + resultMsgStr;

                // When the part is missing, IndexOf returns -1 and Substring(0) returns the empty
                // string, so the token becomes empty instead of throwing.
                index = tokenStr.IndexOf('=');
                ccard.token = tokenStr.Substring(index + 1);
                logStr = strHandling.MaskData(ccard.token, logStr, true, true);

                index = cardStr.IndexOf('=');
                cardStr = cardStr.Substring(index + 1);
                logStr = strHandling.MaskData(cardStr, logStr, true, true);

                if (logStr.Contains("AUTHCODE="))
                {
                    index = authCodeStr.IndexOf('=');
                    authCodeStr = authCodeStr.Substring(index + 1);
                    logStr = strHandling.MaskData(authCodeStr, logStr, true, true);
                }

                // A payment always stores the token encrypted in evdafen_token; a validation
                // stores it only when the card is not flagged as holding a valid token, which
                // ResetQueryStringReturned clears after a resend.
                if (lclSettings.operation.ToLower() == "payment")
                {
                    ccard.tokenEncrypted = pcFunction.fncEncryptString(ccard.token, lclSettings.rgb, lclSettings.key);
                    lclSettings.Entity["evdafen_token"] = ccard.tokenEncrypted.ToString();
                }
                else if (lclSettings.operation.ToLower() == "validation" && !ccard.isValidToken)
                {
                    ccard.tokenEncrypted = pcFunction.fncEncryptString(ccard.token, lclSettings.rgb, lclSettings.key);
                    lclSettings.Entity["evdafen_token"] = ccard.tokenEncrypted.ToString();
                }

                pcFunction.fncLog("Result POST String: " + logStr, lclSettings, tracer);
                // For the example reply above this is "RESULT=0 RESPMSG=Approved", because each
                // looked-up part still carries its name.
                result = displayStr;
                lclSettings.isSuccessfulEncryption = true;
            }
            else
            {
                tokenStr = GetQueryStringSubString("BILLINGVALUE1=", resultParts, tracer);
                pnrefStr = GetQueryStringSubString("PNREF=", resultParts, tracer);
                hostCodeStr = GetQueryStringSubString("HOSTCODE=", resultParts, tracer);
                authCodeStr = GetQueryStringSubString("AUTHCODE=", resultParts, tracer);
                resultCodeStr = GetQueryStringSubString("RESULT=", resultParts, tracer);
                resultMsgStr = GetQueryStringSubString("RESPMSG=", resultParts, tracer);

                // Host code and PNREF are added on failure so the caller sees enough detail to
                // trace the declined request.
                displayStr = resultCodeStr + " " + resultMsgStr + " " + hostCodeStr + " " + pnrefStr;

                index = tokenStr.IndexOf('=');
                ccard.token = tokenStr.Substring(index + 1);

                if (displayStr.Contains(ccard.token))
                    displayStr = strHandling.MaskData(ccard.token, displayStr, true, true);

                if (displayStr.Contains("AUTHCODE="))
                {
                    index = authCodeStr.IndexOf('=');
                    authCodeStr = authCodeStr.Substring(index + 1);
                    displayStr = strHandling.MaskData(authCodeStr, displayStr, true, true);
                }

                if (logStr.Contains(tokenStr))
                    logStr = strHandling.MaskData(tokenStr, logStr, true, true);

                if (logStr.Contains("AUTHCODE="))
                {
                    index = authCodeStr.IndexOf('=');
                    authCodeStr = authCodeStr.Substring(index + 1);
                    logStr = strHandling.MaskData(authCodeStr, logStr, true, true);
                }

                // A final pass that masks the token value in the log text, whether or not the
                // earlier checks matched.
                logStr = strHandling.MaskData(ccard.token, logStr, true, true);

                pcFunction.fncLog("Result POST String: " + logStr, lclSettings, tracer);
                result = "ERROR: " + displayStr;
                // A message longer than 450 characters is cut to its first 449.
                if (result.Length > 450)
                    result = result.Substring(0, 449);
            }

            // Applies to both branches, so '+' never reaches the caller.
            if (result.Contains('+'))
                result = result.Replace('+', ' ');

            tracer.Trace("Finishing ResetCCardArgumentsFromResult", new object[0]);

            return result;
        }

        /// <summary>
        /// Builds a request from operation, credentials, status and token only, with no card or
        /// billing fields; used by ReprocessStoredToken.
        /// </summary>
        string ResetCCardArguments_StdPayment(OperationStatus map, Functions pcFunction, CreditCard ccard, LocalSettings lclSettings)
        {
            var postString = ccard.postString;

            postString = pcFunction.fncAppendPostURL(postString, "Currency", map.DefaultTextTwo);
            postString = pcFunction.fncAppendPostURL(postString, "TotalAmount", map.DefaultTextOne);
            postString = pcFunction.fncAppendPostURL(postString, "Operation", map.OperationType);

            postString = pcFunction.fncAppendPostURL(postString, "AccountNumber", lclSettings.accountNumber);
            postString = pcFunction.fncAppendPostURL(postString, "ApiPasskey", lclSettings.apiPasskey);
            postString = pcFunction.fncAppendPostURL(postString, "Status", map.Status);

            postString = pcFunction.fncAppendPostURL(postString, "Token", ccard.token);

            return postString;
        }

        /// <summary>
        /// Posts the name-value string and returns the whole reply body; failures throw to the
        /// caller's catch.
        /// </summary>
        string GetHTTPResponse(string postString, LocalSettings lclSettings, Functions pcFunction, ITracingService tracer)
        {
            tracer.Trace("Starting GetHTTPResponse", new object[0]);
            var result = "";
            // ServicePointManager is process-wide, so this forces TLS 1.2 for other outgoing
            // connections in the same process too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var strUrl = "https://secure.payflow.com";

            var req = (HttpWebRequest)WebRequest.Create(strUrl);
            req.Method = "POST";
            req.ContentType = "text/namevalue";
            // 180000 ms, a three-minute limit for the request.
            req.Timeout = 180000;
            req.KeepAlive = false;

            // encode the parameters as form data:
            byte[] formItems;
            using (var os = req.GetRequestStream())
            {
                // ASCII encoding turns any non-ASCII character in the card or billing data into
                // '?'.
                formItems = Encoding.ASCII.GetBytes(postString);
                os.Write(formItems, 0, formItems.Length);
                os.Close();
            }

            using (var response = req.GetResponse())
            {
                var responseStream = response.GetResponseStream();
                var encoding = Encoding.UTF8;
                var readStream = new System.IO.StreamReader(responseStream, encoding);
                var read = new Char[256];
                // Reads the body in 256-character chunks until Read returns 0 and appends each
                // chunk to the result.
                var count = readStream.Read(read, 0, 256);
                result = "";
                while (count > 0)
                {
                    var str = new String(read, 0, count);
                    result = result + str;  // append on the previous.
                    count = readStream.Read(read, 0, 256);
                }
            }

            tracer.Trace("Finishing GetHTTPResponse", new object[0]);
            return result;
        }

        /// <summary>
        /// Checks the first reply for a result code; on RESULT=0 it sends a changed request and
        /// returns that reply instead, otherwise it only logs and returns the reply unchanged.
        /// </summary>
        string ResetQueryStringReturned(string result, string postString, Functions pcFunction, CreditCard ccard, LocalSettings lclSettings, IOrganizationService service, ITracingService tracer)
        {
            tracer.Trace("Starting ResetQueryStringReturned", new object[0]);
            // A substring test, so any reply containing "RESULT=0", such as "RESULT=0&...", takes
            // this branch.
            if (result.Contains("RESULT=0"))
            {
                pcFunction.fncLog_Forced("RESULT = 0 - The transaction is approved, resets values so an encryption abort does not occur.", lclSettings);
                // Removes the token pair and switches account type 2 to 1 in a local copy only;
                // ccard.postString keeps the original request.
                postString = postString.Replace("&BILLINGVALUE1=" + ccard.token, "");         //reset ccard.Token
                postString = postString.Replace("&ACCTTYPE=2", "&ACCTTYPE=1");  //reset ccard.accountType.
                // Cleared so a validation stores the newly returned token in
                // ResetCCardArgumentsFromResult.
                ccard.isValidToken = false;

                // A second network call; its reply replaces the first for all later parsing.
                result = GetHTTPResponse(postString, lclSettings, pcFunction, tracer);
            }
            else if (result.Contains("RESULT=1"))
            {
                pcFunction.fncLog_Forced("RESULT = 1 - Bad login. Your Payflow account `alias` field might be the issue.", lclSettings);
            }
            else if (result.Contains("RESULT=12"))
            {
                pcFunction.fncLog_Forced("RESULT = 12 - Card is declined - full speed ahead.", lclSettings);
            }
            tracer.Trace("Finishing ResetQueryStringReturned", new object[0]);
            return result;
        }

        /// <summary>
        /// Returns the first part that contains the search text, whole, or an empty string when
        /// none does.
        /// </summary>
        private string GetQueryStringSubString(string search, string[] resultParts, ITracingService tracer)
        {
            tracer.Trace("Starting GetQueryStringSubString", new object[0]);
            var outstring = "";

            // Uses Contains rather than a prefix test, so the search text can match anywhere in a
            // part; earlier parts win.
            foreach (var resultPart in resultParts)
                if (resultPart.Contains(search))
                {
                    return resultPart;
                }

            tracer.Trace("Finishing GetQueryStringSubString", new object[0]);

            return outstring;
        }

        //Enc Functions
        OperationStatus GetOperationFromMap(string operation, string token)
        {
            // Status is "100" in every case. Payment maps to A; validation maps to CR with a
            // non-blank token and to A without one; any other operation falls through to CR.
            if(operation == "payment")
            {
                return new OperationStatus()
                {
                    Status = "100",
                    OperationType = "A"
                };
            }
            
            if (operation == "validation" && !string.IsNullOrWhiteSpace(token))
            {
                return new OperationStatus()
                {
                    Status = "100",
                    OperationType = "CR"
                };
            }
            if (operation == "validation" && string.IsNullOrWhiteSpace(token))
            {
                return new OperationStatus()
                {
                    Status = "100",
                    OperationType = "A"
                };
            }

            //If there is an operation that is not matched this is the last return.
            return new OperationStatus()
            {
                Status = "100",
                OperationType = "CR"
            };
        }

        /// <summary>
        /// Appends fields onto whatever ccard.postString already holds, then returns the combined
        /// string; the card's own postString is set by the caller.
        /// </summary>
        private string BuildPostString(OperationStatus operationMap, Functions pcFunction, CreditCard ccard, LocalSettings lclSettings, ITracingService tracer)
        {
            tracer.Trace("Starting BuildPostString", new object[0]);
            var postString = ccard.postString;
            var nameOnCCard = ccard.firstname + " " + ccard.lastName;

            // Uppercases state and country on the card itself, so the caller's object changes; a
            // null state or country throws here.
            ccard.state = ccard.state.ToUpper();
            ccard.country = ccard.country.ToUpper();

            // Currency and amount come from the operation map, which GetOperationFromMap fills
            // with only Status and OperationType.
            postString = pcFunction.fncAppendPostURL(postString, "Currency", operationMap.DefaultTextTwo);
            postString = pcFunction.fncAppendPostURL(postString, "TotalAmount", operationMap.DefaultTextOne);
            postString = pcFunction.fncAppendPostURL(postString, "Operation", operationMap.OperationType);

            postString = pcFunction.fncAppendPostURL(postString, "AccountNumber", lclSettings.accountNumber);
            postString = pcFunction.fncAppendPostURL(postString, "ApiPasskey", lclSettings.apiPasskey);
            postString = pcFunction.fncAppendPostURL(postString, "Status", operationMap.Status);

            postString = pcFunction.fncAppendPostURL(postString, "CardName", ccard.nameOnCard);
            postString = pcFunction.fncAppendPostURL(postString, "CardNumber", ccard.cardNum);
            postString = pcFunction.fncAppendPostURL(postString, "CardExpMonth", ccard.expMonth);
            postString = pcFunction.fncAppendPostURL(postString, "CardExpYear", ccard.expYear);
            postString = pcFunction.fncAppendPostURL(postString, "CardName", nameOnCCard);
            postString = pcFunction.fncAppendPostURL(postString, "BillingName", ccard.address1);
            postString = pcFunction.fncAppendPostURL(postString, "BillingCity", ccard.city);
            postString = pcFunction.fncAppendPostURL(postString, "BillingState", ccard.state);
            postString = pcFunction.fncAppendPostURL(postString, "BillingZip", ccard.zip);
            postString = pcFunction.fncAppendPostURL(postString, "BillingCountry", ccard.country);
            postString = pcFunction.fncAppendPostURL(postString, "BillingPhone", ccard.phoneNumber);
            postString = pcFunction.fncAppendPostURL(postString, "BillingEmail", ccard.email);

            // Optional fields are appended only when non-blank, which is why MaskPOST checks for
            // CardSecurityCode before masking the CCV.
            if (!string.IsNullOrWhiteSpace(ccard.address2))
                postString = pcFunction.fncAppendPostURL(postString, "BillingAddr2", ccard.address2);
            if (!string.IsNullOrWhiteSpace(ccard.ccv))
                postString = pcFunction.fncAppendPostURL(postString, "CardSecurityCode", ccard.ccv);
            // The token is sent only for validation, matching the CR operation chosen in
            // GetOperationFromMap when a token is present.
            if (lclSettings.operation.ToLower() == "validation" && !string.IsNullOrWhiteSpace(ccard.token))
                postString = pcFunction.fncAppendPostURL(postString, "Token", ccard.token);

            tracer.Trace("Finishing BuildPostString: " + operationMap.OperationType, new object[0]);

            return postString;
        }

        /// <summary>
        /// Loads credentials and cipher parameters, decrypts the token stored on the entity, and
        /// posts a request built by ResetCCardArguments_StdPayment. The reply is only logged, not
        /// returned.
        /// </summary>
        public void ReprocessStoredToken(LocalSettings lclSettings, Functions pcFunction, ITracingService tracer)
        {
            tracer.Trace("Starting ReturnUnEncryptedCCNumber", new object[0]);

            try
            {
                CreditCard ccard = new CreditCard();
                ccard.postString = string.Empty;

                // The card is new here, so the operation is chosen from whatever token value a new
                // CreditCard holds, not from the stored token.
                OperationStatus map = GetOperationFromMap(lclSettings.operation.ToLower(),
                    ccard.token);

                lclSettings.accountNumber = pcFunction.fncGetParameter("AccountNumber", lclSettings, tracer);
                lclSettings.apiPasskey = pcFunction.fncGetParameter("ApiPasskey", lclSettings, tracer);
                // rgb and key must be loaded before fncDecryptString uses them.
                lclSettings.rgb = pcFunction.fncGetParameter("rgb", lclSettings, tracer);
                lclSettings.key = pcFunction.fncGetParameter("key", lclSettings, tracer);

                //First check to make sure there is an Token available to decrypt.  If it isn't there then 
                //log the fact that the Credit Card is erroring out because it isn't saved.
                if (!lclSettings.Entity.Contains("evdafen_token"))
                {
                    // A missing stored token is logged as a warning and the method returns without
                    // reporting an abort.
                    var log =
                        "WARNING - Cannot decrypt credit card data for prompt response.  Just log this to aid developer with debugging.";
                    log = log + "\r\nContact = " + ccard.nameOnCard + ", credit card is not found.";
                    log += "\r\nDoes this token exist?";
                    pcFunction.fncLog_Forced(log, lclSettings);
                    return;
                }

                // A direct cast, so a non-string value in evdafen_token throws and is handled by
                // the catch below.
                ccard.tokenEncrypted = (string)lclSettings.Entity["evdafen_token"];
                ccard.token = pcFunction.fncDecryptString(ccard.tokenEncrypted, lclSettings.rgb, lclSettings.key);

                ccard.postString = ResetCCardArguments_StdPayment(map, pcFunction, ccard, lclSettings);

                //Mask for log.
                var maskedLog = ccard.postString;
                // Masks credentials and the decrypted token in a copy for the log; the real
                // request is sent unmasked.
                maskedLog = strHandling.MaskData(lclSettings.accountNumber, maskedLog, true, true);
                maskedLog = strHandling.MaskData(lclSettings.apiPasskey, maskedLog, true, true);
                maskedLog = strHandling.MaskData(ccard.token, maskedLog, true, true);
                pcFunction.fncLog("Request POST String: " + maskedLog, lclSettings, tracer);

                // The reply is logged with the token masked and nothing is stored back on the
                // entity.
                ccard.resultString = GetHTTPResponse(ccard.postString, lclSettings, pcFunction, tracer);

                //Mask for log.
                var resultLog = ccard.resultString;
                resultLog = strHandling.MaskData(ccard.token, resultLog, true, true);
                pcFunction.fncLog_Forced("Result POST String from the PowerPay Gateway: " + resultLog, lclSettings);
            }
            catch (Exception ex) //corrupted token or token files do not decrypt back to string w/ provided encryption key and rgb string.
            {
                // Any failure here, such as a token that does not decrypt with the loaded key and
                // rgb, is reported as an aborted encryption against the entity.
                pcFunction.fncEncryptionAborted(pcFunction.fncLog_Exception(ex, lclSettings), lclSettings.Entity);
                tracer.Trace("Exiting ReturnUnEncryptedCCNumber with error", new object[0]);
            }

        }
    }
}
