using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Web;
using System.Net;
using System.IO;

using TelriNia.PowerCharge.EncryptCreditCard;
using TelriNia.PowerCharge.EncryptCreditCard.Functions;
using TelriNia.PowerCharge.EncryptCreditCard.Models;

namespace CreditCardEncryption
{
    /// <summary>
    /// Sends card data to the gateway to get a token, then writes the outcome onto
    /// localSettings.Entity. Every stage catches its own exceptions and records an abort instead of
    /// throwing to the caller.
    /// </summary>
    class EpnCardEncryptor
    {
        StringHandling StringHandling = new StringHandling();

        public EpnCardEncryptor()
        {
        }

        public void EncryptCard(CreditCard card, LocalSettings localSettings, Functions Functions, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("ENCRYPTING", new object[0]);
            //We can wrap the entire thing in a try/catch so we can still return the credit card and log one error per transaction.
            try
            {
                // ExecuteWebRequest returns null when a step has already logged and aborted. It
                // returns a plain message when settings are missing, and otherwise the raw gateway
                // response. All three cases reach the checks below.
                card.resultString = ExecuteWebRequest(card, localSettings, Functions, service, tracingService);
                tracingService.Trace("SUCCESSFUL ENCRYPTION", new object[0]);

                if (string.IsNullOrWhiteSpace(card.resultString))
                { 
                    var msg = "Processing was aborted for an unhandled exception, and no encryption was performed. The gateway request returned an empty string which indicates no processing occurred.";
                    Functions.fncLog_Forced(msg, localSettings);
                    return;
                }

                // A failed parse aborts with its text. Any other message result falls through to
                // updateCSVBasic.
                if (card.resultString.StartsWith("Parse Token Method Failed"))
                {
                    Functions.fncEncryptionAborted(card.resultString, localSettings.Entity);
                    return;
                }
                if (card.resultString.Contains("<xml>"))
                {
                    updateXMLBasic(card, localSettings, Functions, service, tracingService);
                    tracingService.Trace("JAO INITIATING XML TRNSFM", new object[0]);
                    return;
                }

                updateCSVBasic(card, localSettings, Functions, service, tracingService);
                tracingService.Trace("END POST EXEC", new object[0]);

            }
        
            catch (Exception ex)
            {
                // The outer catch handles anything the inner stages let through, so each
                // transaction logs and aborts at most once at this level.
                var msg = Functions.fncLog_Exception(ex, localSettings);
                Functions.fncEncryptionAborted(msg, localSettings.Entity);
                tracingService.Trace("ERROR POST EXEC", new object[0]);

            }
        }

        //-----------------------------------------------------------------------------
        // This section will set the Web Request.
        //----------------------------------------------------------------------------- 

        private string ExecuteWebRequest(CreditCard card, LocalSettings localSettings, Functions Functions, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("ENTERING EXEC", new object[0]);

            // This will set up the Web Request.
            try
            {
                bool debugme = localSettings.debug;
                card.postString = string.Empty;
                StringHandling stringHandling = new StringHandling();
                if (localSettings.gatewayName.ToLower() == "calroza")
                {
                    var msg = "CalroZa gateway detected.";
                    Functions.fncLog(msg, localSettings, tracingService);
                }
                else
                {
                    var msg = "CalroZa not detected. Are you sure you spelled the gateway name correctly? Processing will continue assuming you are using Authorize.net. If not, the encryption will fail.";
                    Functions.fncLog(msg, localSettings, tracingService);
                    tracingService.Trace("EXITING EXEC", new object[0]);
                    // Any gateway name other than "calroza" (compared case-insensitively) stops
                    // before any request is sent. This message string, not null, goes back to
                    // EncryptCard.
                    return "Gateway not set up. See Advanced Credit Card Encryption Field Settings.";
                }

                //The following section takes gateway settings that were sent in and places them into variables. Also, collect the account password.
                localSettings.accountNumber = Functions.fncGetParameter("po_clientid", localSettings, tracingService);

                // The not-found value means the setting is not configured.
                if (localSettings.accountNumber == StringHandling.notFoundVal)
                {
                    // This creates placeholder settings records and returns placeholder values.
                    // The password and restrict key are read again just below, but accountNumber
                    // stays "xxxxLOGINxxxx". updateCSVBasic checks for that value to report that
                    // no tokenization was attempted.
                    localSettings = fncReadGatewayFieldsFromConfig(localSettings, service, Functions, tracingService);
                }

                localSettings.password = Functions.fncGetParameter("po_passwordapikey", localSettings, tracingService);
                localSettings.restrictKey = Functions.fncGetParameter("po_portalkey", localSettings, tracingService);

                // These checks run after the config fallback, so they only fail when a value is
                // still not found.
                if (localSettings.accountNumber == StringHandling.notFoundVal)
                    return "Gateway Account Number not configured. Please set up the gateway under Advanced Credit Card > Encryption Gateway Fields.";

                if (localSettings.restrictKey == StringHandling.notFoundVal)
                    return "Gateway Restrict Key needed. Set up key in gateway settings in Advanced Credit Card > Encryption Gateway Fields. Shared Key needed.";

                if (localSettings.password == StringHandling.notFoundVal)
                    return "Gateway Password needed. Set up password in gateway settings under Advanced Credit Card > Encryption Gateway Fields. API Password needed.";

                card.postString = fncSetNameValuePairs(card.postString, localSettings, card, Functions, tracingService);

                // A null here means fncSetNameValuePairs has already logged and aborted. Returning
                // null avoids logging a second time.
                if (card.postString == null)
                    return null;

                // The string is cleaned before it is logged or sent, so the debug log shows
                // exactly what goes to the gateway.
                card.postString = stringHandling.fncCleanPostString(card.postString, localSettings.gatewayValue);

                if (localSettings.debug)
                    fncLog(card.postString, card, localSettings, stringHandling, Functions, service, tracingService);

                card.resultString = fncOpenHTTPConnection(card.postString, localSettings, Functions, tracingService);

                // A null here means the HTTP call has already logged and aborted.
                if (card.resultString == null)
                    return null;
                card.resultString = fncParseResult(card.resultString, Functions, localSettings, stringHandling, tracingService);

                tracingService.Trace("EXITING EXEC", new object[0]);
                return card.resultString;
            }
            catch (Exception ex)
            {
                var abortmsg = Functions.fncLog_Exception(ex,localSettings);
                Functions.fncEncryptionAborted(abortmsg, localSettings.Entity);

                tracingService.Trace("FAIL EXEC", new object[0]);
                return null;
            }
        }



        //-----------------------------------------------------------------------------
        // This section will map all of the encryption service name value pairs.
        //-----------------------------------------------------------------------------
        private string fncSetNameValuePairs(string postString, LocalSettings localSettings, CreditCard card, Functions Functions, ITracingService tracingService)
        {
            //The following section sets up an address variable.
            try
            {
                tracingService.Trace("CALL NVP", new object[0]);
                string nextch = "&";
                string delimData = "False";
                string address = string.Empty;
                if (!string.IsNullOrWhiteSpace(card.address2))
                {
                    // Address lines are joined with one space and trimmed. If address2 is blank
                    // and address1 is null, Trim throws, the catch below handles it, and the
                    // method returns null.
                    address = (card.address1 + " " + card.address2).Trim();
                }
                else
                    address = card.address1.Trim();

                //The following section maps the desired fields to prepare the specified encryption service.
                postString = Functions.fncAppendPostURL(postString, "x_type", "TOKEN");
                postString = Functions.fncAppendPostURL(postString, "x_delim_data", delimData);
                postString = Functions.fncAppendPostURL(postString, "x_login", localSettings.accountNumber);
                if (!string.IsNullOrWhiteSpace(localSettings.password))
                    postString = Functions.fncAppendPostURL(postString, "x_tran_key", localSettings.password);
                if (!string.IsNullOrWhiteSpace(localSettings.restrictKey))
                    postString = Functions.fncAppendPostURL(postString, "x_restrict_key", localSettings.restrictKey);


                // With an existing token, the token is sent and the amount is left empty.
                // Otherwise the card is sent with a nominal amount of 0.01.
                if (card.isValidToken)
                {

                    postString = Functions.fncAppendPostURL(postString, "x_token", card.token);
                    postString = Functions.fncAppendPostURL(postString, "x_invoice_num", card.cardNum);
                    card.total = "";
                }
                else
                {
                    postString = Functions.fncAppendPostURL(postString, "x_invoice_num", card.cardNum);
                    card.total = "0.01";
                }
                postString = Functions.fncAppendPostURL(postString, "x_amount", card.total);

                if (!string.IsNullOrWhiteSpace(card.ccv))
                {
                    // nextch is always "," at this point, so the delimiter and card code are sent
                    // together, and only when a CCV is present.
                    nextch = ",";
                    if (nextch == ",")
                    {
                        postString = Functions.fncAppendPostURL(postString, "x_delim_char", nextch);
                        postString = Functions.fncAppendPostURL(postString, "x_card_code", card.ccv);
                    }
                }
                // delimData is the non-blank literal "False", so this field is always appended.
                if (!string.IsNullOrWhiteSpace(delimData))
                {
                    postString = Functions.fncAppendPostURL(postString, "x_customer_ip", "000.000.000.001");
                }
                postString = Functions.fncAppendPostURL(postString, "x_exp_month", card.expMonth);
                postString = Functions.fncAppendPostURL(postString, "x_exp_year", card.expYear);
                postString = Functions.fncAppendPostURL(postString, "x_address", address);
                postString = Functions.fncAppendPostURL(postString, "x_zip", card.zip);
                tracingService.Trace("RETURN NVP", new object[0]);
                return postString;
            }

            //Catch any exceptions and log the error.
            catch (Exception ex)
            {
                var msg = Functions.fncLog_Exception(ex, localSettings);
                Functions.fncEncryptionAborted(msg, localSettings.Entity);
                tracingService.Trace("FAIL NVP", new object[0]);
                return null;
            }
        }



       
        /// <summary>
        /// Writes three po_advancedsetting records holding placeholder values and returns the same
        /// placeholders in localSettings. It does not read any existing configuration.
        /// </summary>
        private LocalSettings fncReadGatewayFieldsFromConfig(LocalSettings localSettings, IOrganizationService service, Functions Functions, ITracingService tracingService)
        {
            tracingService.Trace("CALL READ GATEWAY FIELDS FROM CONFIG", new object[0]);

            //Make sure you are using the correct field names.
            //If reading from config is being attempted but gateway field settings not configured, it will return an error
            //stating that API login needed.
            localSettings.accountNumber = "xxxxLOGINxxxx";
            localSettings.password = "xxxxPASSWORDxxxx";
            localSettings.restrictKey = "xxxxKEYxxxx";
            Entity clientIdSetting = new Entity("po_advancedsetting");
            clientIdSetting["po_name"] = "po_clientid";
            clientIdSetting["po_stringvalue"] = localSettings.accountNumber;
            service.Create(clientIdSetting);

            Entity passwordSetting = new Entity("po_advancedsetting");
            passwordSetting["po_name"] = "po_passwordapikey";
            passwordSetting["po_stringvalue"] = localSettings.password;
            service.Create(passwordSetting);

            Entity portalKeySetting = new Entity("po_advancedsetting");
            portalKeySetting["po_name"] = "po_portalkey";
            portalKeySetting["po_stringvalue"] = localSettings.restrictKey;
            service.Create(portalKeySetting);
            tracingService.Trace("RETURN READ GATEWAY FIELDS FROM CONFIG", new object[0]);

            return localSettings;
        }
        /// <summary>
        /// Expects exactly five comma-separated fields from the gateway, with the token in the
        /// fifth. Commas inside a quoted field change the count and send the response down the
        /// failure branch.
        /// </summary>
        private string fncParseResult(string result, Functions Functions, LocalSettings localSettings, StringHandling StringHandling, ITracingService tracingService)
        {
            tracingService.Trace("CALL PARSE RESULT", new object[0]);

            //This will take the resultString nad set it equal to the array delimited by , and counted.
            String[] responseFields;
            string lastFour = string.Empty;
            string maskedToken = string.Empty;


            //Then the function will break the XML of the result that is returned from Authorize.Net.
            responseFields = result.Split(',');
            // Any count other than five returns the whole unmasked response inside the error text.
            if (responseFields.Count() != 5)
            {
                tracingService.Trace("RETURN PARSE RESULT", new object[0]);

                return "Parse Token Method Failed. Error:" + result;
            }
            else if (responseFields.Count() == 5 && responseFields[0].Substring(1, 1).ToUpper() != "1")
            {
                lastFour = responseFields[4];
                //this line removes extra quotation marks
                lastFour = StringHandling.RemoveQuotes(lastFour);
                // Only the last four characters are kept. For example, a token ending in 3456
                // becomes "xxxxxxxxxxxx3456". Values shorter than four characters throw.
                lastFour = "xxxxxxxxxxxx" + lastFour.Substring(lastFour.Length - 4);
                maskedToken = responseFields[0] + "," + responseFields[1] + "," + responseFields[2] + "," + responseFields[3] + ",\"" + lastFour + "\",";
                tracingService.Trace("RETURN PARSE RESULT", new object[0]);

                return "Parse Token Method Failed. Error:" + maskedToken;
            }
            else
            {
                lastFour = responseFields[4];
                //this line removes extra quotation marks
                lastFour = StringHandling.RemoveQuotes(lastFour);
                lastFour = "xxxxxxxxxxxx" + lastFour.Substring(lastFour.Length - 4);
                maskedToken = responseFields[0] + "," + responseFields[1] + "," + responseFields[2] + "," + responseFields[3] + ",\"" + lastFour + "\",";
                // The masked form is used only in the log. The caller still receives the raw
                // result below.
                Functions.fncLog("PARSE TOKEN RESPONSE:" + maskedToken, localSettings, tracingService);

                tracingService.Trace("RETURN PARSE TOKEN", new object[0]);
                return result;
            }
        }
        private void fncLog(string postString, CreditCard card, LocalSettings localSettings, StringHandling StringHandling, Functions Functions, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("CALL DEBUG LOG", new object[0]);

            //This function will log the credit card data and send it over to the Functions dll to mask the data.
            string maskedPost = postString;
            // Credentials, token and card number are masked before the post string is written to
            // the log.
            maskedPost = StringHandling.MaskData(localSettings.password, maskedPost, true, true);
            maskedPost = StringHandling.MaskData(localSettings.accountNumber, maskedPost, true, true);
            maskedPost = StringHandling.MaskData(card.token, maskedPost, true, true);
            maskedPost = StringHandling.MaskData(card.cardNum, maskedPost, true, true);

            //Mask CCV
            if (!string.IsNullOrWhiteSpace(card.ccv))
            {
                string CCVString = "x_card_code" + card.ccv;
                maskedPost = maskedPost.Replace(CCVString, "-CCV-");
            }

            // The "(empty)" guard keeps that literal text in the log from being replaced.
            if (!string.IsNullOrWhiteSpace(localSettings.restrictKey) && localSettings.restrictKey != "(empty)")
            {
                if (maskedPost.Contains(localSettings.restrictKey))
                    maskedPost = maskedPost.Replace(localSettings.restrictKey, "xxxxxxxxxxxx");
            }

            var msg = "POST STRING:" + maskedPost.ToString();

            Functions.fncLog(msg, localSettings, tracingService);

            tracingService.Trace("RETURN DEBUG LOG", new object[0]);
        }

        // This function will execute the web request.
        private string fncOpenHTTPConnection(string postString, LocalSettings localSettings, Functions Functions, ITracingService tracingService)
        {
            tracingService.Trace("CALL OPEN HTTP", new object[0]);

            try
            {
                //This line states the variable to store the end result from the Web Request.
                String strResult = String.Empty;
                // This sets the protocol for the whole process, not just this request, and allows
                // TLS 1.2 only.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                //This line must contain the URL of the encryption service.
                string strServerName = "https://gateway.example/gateway/transact.dll";
                //this will be a string the the receiving end sees as a URL
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strServerName);
                //in this case we use POST
                objRequest.Method = "POST";
                //similar to the way a browser would submit a form using POST
                objRequest.ContentType = "application/x-www-form-urlencoded";
                //set time to out at 180 seconds
                objRequest.Timeout = 180000;
                //need to close the connection once the response has been received
                objRequest.KeepAlive = false;
                //Open stream for writing POST data

                using (Stream objStream = objRequest.GetRequestStream())
                {
                    //encode our data
                    byte[] bytes = System.Text.ASCIIEncoding.ASCII.GetBytes(postString);
                    //and send it
                    objStream.Write(bytes, 0, bytes.Length);
                    // The stream is closed before GetResponse so the request body is complete when
                    // the response is read.
                    objStream.Close();
                }

                //Now send data get response
                using (WebResponse objResponse = objRequest.GetResponse())
                {
                    Stream strmResponse = objResponse.GetResponseStream();
                    Encoding ec = System.Text.Encoding.UTF8;

                    //set up our stream reader, convert the response if need arises
                    StreamReader srResponseReader = new System.IO.StreamReader(strmResponse, ec);
                    //set up a buffer for receiving large amounts of responses, in this case up to 256 bytes - though we're expecting 253 minus CC number length
                    char[] cbBuffer = new char[256];
                    // read the response into the buffer
                    int cbBytes = srResponseReader.Read(cbBuffer, 0, 256);
                    strResult = "";

                    // Reading continues until Read returns 0, so responses longer than the
                    // 256-character buffer are joined in order.
                    while (cbBytes > 0)
                    {
                        //pile it all into our result variable
                        strResult = strResult + new String(cbBuffer, 0, cbBytes);
                        cbBytes = srResponseReader.Read(cbBuffer, 0, 256);
                    }
                }
                tracingService.Trace("RETURN OPEN HTTP", new object[0]);

                return strResult;
            }
            catch (Exception ex)
            {
                var msg = Functions.fncLog_Exception(ex, localSettings);
                Functions.fncEncryptionAborted(msg, localSettings.Entity);
                tracingService.Trace("FAIL OPEN HTTP", new object[0]);
                return null;
            }
        }

        // This section parses the response result string.
        // This will take the result from the fncOpenHTTPConnection function. 

        private void updateXMLBasic(CreditCard card, LocalSettings localSettings, Functions Functions, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("CALL UPDATE XML", new object[0]);

            try
            {
                if (card.isValidToken && localSettings.operation.ToLower() == "update")
                    card.resultString = "<xml>" + card.resultString + "</xml>";
                // The timestamp is added before truncation, so it always survives and the end of
                // the response is what gets cut.
                card.resultString = DateTime.Now.ToString() + "  " + card.resultString;
                //Truncate the result string if over 250 as the field is a single line of text.
                if (card.resultString.Length > 250)
                {
                    // The field holds a single line. Any result over 250 characters is cut to 249.
                    // For example, a 260-character string keeps its first 249.
                    card.resultString = card.resultString.Substring(0, 249);
                }

                string lstFour = card.cardNum.Substring(card.cardNum.Length - 4).ToString();


                //This section will update the Switch Parent with the information.
                localSettings.Entity["po_cardnumberus"] = "XXXXXXXXXXXX" + lstFour;
                localSettings.Entity["po_name"] = string.Empty;
                localSettings.Entity["po_transactionresult"] = card.resultString;
                // The XML path always marks the record as having no valid token.
                card.isValidToken = false;
                localSettings.Entity["po_validtoken"] = card.isValidToken;
                Functions.fncLog("UPDATE: " + card.resultString, localSettings, tracingService);
                tracingService.Trace("RETURN UPDATE XML", new object[0]);

            }
            catch (Exception ex)
            {
                var msg = Functions.fncLog_Exception(ex, localSettings);
                Functions.fncEncryptionAborted(msg, localSettings.Entity);
                tracingService.Trace("FAIL UPDATE XML", new object[0]);

            }
        }

        /// <summary>
        /// Treats the fifth comma field as the token. Fewer than five fields throws, and the catch
        /// below records an abort without setting isSuccessfulEncryption.
        /// </summary>
        private void updateCSVBasic(CreditCard card, LocalSettings localSettings, Functions Functions, IOrganizationService service, ITracingService tracingService)
        {
            tracingService.Trace("CALL UPDATE CSV", new object[0]);

            try
            {
                //Make csv into an array
                string[] returnStringArray;
                string theResponseCode;
                string returnToken = string.Empty;
                string returnTokenEncrypted;
                string ccn = card.cardNum;

                returnStringArray = card.resultString.Split(',');
                //This section takes the raw result string from Authorize.net and turns the CSV into an array.
                theResponseCode = returnStringArray[0];
                if (theResponseCode.Contains('"'))
                {
                    theResponseCode = StringHandling.RemoveQuotes(theResponseCode);
                }
                // Quotes and surrounding spaces are removed before encryption, so the stored token
                // is the bare value.
                card.token = StringHandling.RemoveQuotes(returnStringArray[4]).Trim();
                //The token is encrypted for storage in the Power Switch. Within Power Switch, can remove ability to read field to unencrypted within JavaScript	
                returnToken = StringHandling.MaskData(card.token, card.token, false, false);
                // Only the encrypted form goes onto the entity. Encryption uses localSettings.rgb
                // and localSettings.key, so decryption needs the same pair.
                card.tokenEncrypted = Functions.fncEncryptString(card.token, localSettings.rgb, localSettings.key).Trim();
                //The isValidToken is set to true. The truncation of the CC number happens after this since we are still using 
                //CC num for tokenization.
                card.isValidToken = true;
                localSettings.Entity["po_validtoken"] = card.isValidToken;
                localSettings.Entity["po_tokenencrypted"] = card.tokenEncrypted;

                string resultText;


                // This compares against the placeholder written by fncReadGatewayFieldsFromConfig,
                // so a placeholder login is reported as no attempt even though a request was made.
                if (localSettings.accountNumber == "xxxxLOGINxxxx" || localSettings.accountNumber == "(empty)")
                    resultText = "No tokenization attempted with " + localSettings.gatewayName + ". Reponse: " + theResponseCode;
                else
                    resultText = "Tokenization completed with " + localSettings.gatewayName + ". Reponse: " + theResponseCode;

                resultText = DateTime.Now.ToString() + "  " + resultText;
                // This is the same 250 limit as the XML path. Over 250 characters, the message
                // keeps its first 249.
                if (resultText.Length > 250)
                    resultText = resultText.Substring(0, 249);

                localSettings.Entity["po_transactionresult"] = resultText;

                // This is set only after every entity field above has been assigned. Any exception
                // before it leaves the flag unchanged.
                localSettings.isSuccessfulEncryption = true;
                tracingService.Trace("RETURN UPDATE CSV", new object[0]);
            }
            catch (Exception ex)
            {
                var msg = Functions.fncLog_Exception(ex, localSettings);
                Functions.fncEncryptionAborted(msg, localSettings.Entity);
                tracingService.Trace("FAIL UPDATE CSV", new object[0]);

            }

        }
    }
}
