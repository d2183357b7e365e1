/*
 * Sends card data to a payment gateway from a CRM plugin and saves the gateway's reply on the
 * record, either as a failure or as an encrypted customer reference. Execute calls
 * fncConnectToGateway, which reads the gateway settings, creates default setting records when they
 * are missing, builds the post string with fncPopulatePostString, sends it with fncMakeXLPCall and
 * reduces the reply through fncCheckResponse. Execute then branches on that string. Null or blank
 * means encryption only. Text containing "ERROR" goes to fncCheckExecVerbiage, which marks the
 * transaction failed, and any other text goes to fncEncryptResponse, which encrypts the returned
 * card value. The methods share state by changing the same cardData and locals objects, and all
 * results reach CRM only through fields set on locals.Entity.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.PowerCharge.EncryptCreditCard;
using TelriNia.PowerCharge.EncryptCreditCard.Functions;
using System;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
namespace CreditCardEncryption
{
    /// <summary>
    /// Holds no per-call state besides the StringHandling field, so every input arrives through the
    /// parameters of Execute and is passed down to each helper.
    /// </summary>
    class CardTokenizer
    {
        /// <summary>
        /// Only fncEncryptResponse uses this shared instance; the other helpers create or receive
        /// their own StringHandling.
        /// </summary>
        TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling stringHandler = new TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling();

        public CardTokenizer()
        {

        }


/**********************************************************************
MelbeDor Plugin
The purpose of this Plugin is to encrypt the credit card information, if present
during Create and also submit the transaction to the gateway.
**********************************************************************/
    public void Execute(TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData,
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            IOrganizationService service, ITracingService tracingService)
        {
            // Entry point. It stores the gateway result in cardData.resultString and routes it,
            // and every outcome ends in fields written on locals.Entity rather than in a return
            // value.
            tracingService.Trace("Starting Process to call gateway and get response or encrypt data only");
            try
            {
                //Logs Start
                functions.fncLog("Get Local Settings Entity", locals, tracingService);//Logs Start

                //Check if data needs to be sent to Gateway or not.
                cardData.resultString = fncConnectToGateway(cardData, locals, functions, service, tracingService);

                // fncConnectToGateway returns null when any step throws, and fncCheckResponse
                // returns an empty string when the reply is empty or cannot be parsed, so both end
                // here without touching the card fields.
                if (String.IsNullOrWhiteSpace(cardData.resultString))
                {
                    //No gateway result: data encryption only.
                    string message = "Data Encryption only:";
                    functions.fncLog_Forced(message, locals);    
                    return;
                }
                tracingService.Trace("Result String: ");

                // fncCheckResponse builds "ERROR-" plus the gateway response code for any code
                // other than "0", so this substring test is what separates failures from
                // successes.
                if (cardData.resultString.Contains("ERROR"))
                {
                    // Writes the masked card number, clears the CVV and sets the success flag to
                    // false on the entity.
                    fncCheckExecVerbiage(cardData, locals, functions, service, tracingService);
                    
                    tracingService.Trace("Canceling plugin operation...");
                    return;
                }else
                {   
                    // Reached for any non-blank result without "ERROR", including the raw gateway
                    // reply returned on success.
                    fncEncryptResponse(cardData, locals, functions, service, tracingService);
                }

                tracingService.Trace("All Done... Exiting Plugin: cydeDor");
            }
            catch (Exception e)
            {  
                // The exception is logged and passed to fncEncryptionAborted with the entity, and
                // is not rethrown, so Execute returns normally to its caller.
                var message = functions.fncLog_Exception(e, locals); 
                functions.fncEncryptionAborted(message, locals.Entity);
                //in case of exceptions, exit immediately
                tracingService.Trace("Canceling plugin operation...");
            }
        }
        /** END MAIN PLUGIN CODE **/

        /**********************************************************************
        fncConnectToGateway
        This function process the data to be sent to gateway and the response received 
        from the gateway.
        **********************************************************************/
        private string fncConnectToGateway(
            TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData, 
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            IOrganizationService service, 
            ITracingService tracingService){
            // Returns the reply string that Execute routes. Null means a step failed, and non-null
            // text comes either from fncCheckResponse or from the unsupported-gateway message.
            tracingService.Trace("Entered fncConnectToGateway");
            try
            {
                //Logs Start
                bool debug = locals.debug;
                functions.fncLog("Get Local Settings Entity", locals, tracingService);//Logs Start
                
                // Resets the post string so fncPopulatePostString builds from empty and no text
                // from an earlier call is carried over.
                cardData.postString = string.Empty;

                TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling stringHandling = new StringHandling();
                // Only the name "snd" passes, compared without regard to case. A null gatewayName
                // throws on ToLower and ends in the catch, which returns null.
                if (locals.gatewayName.ToLower() == "snd")
                {
                    //service is SND. Get appropriate values from locals
                    functions.fncLog("GatewayName is SND.", locals, tracingService);//Logs Start
                }else
                {
                    functions.fncLog("Processing Invoice No: ", locals, tracingService);
                    tracingService.Trace("Exiting fncConnectToGateway");
                    // Returned without contacting the gateway. The text has no "ERROR" in it, so
                    // Execute does not route it to fncCheckExecVerbiage.
                    return "Only SND Gateway is supported at this time.";
                }//gatewayName

                //Get Local Settings/get account/password
                locals.AccountID = functions.fncGetParameter("GatewayAccountID", locals, tracingService);
                // fncGetParameter signals a missing setting with StringHandling.notFoundVal. In
                // that case fncSetupLocalSettings writes default values into locals and creates
                // setting records.
                if (locals.AccountID == StringHandling.notFoundVal){
                    //Unable to find settings, probably not set yet. Automatically set some defaults.
                    locals = fncSetupLocalSettings(locals, service, functions, tracingService);
                }
                // Read again even when the defaults were just set up, so a missing token calls
                // fncSetupLocalSettings a second time, and each call creates two more setting
                // records.
                locals.GatewayToken = functions.fncGetParameter("GatewayToken", locals, tracingService);
                if (locals.GatewayToken == StringHandling.notFoundVal){
                    //Unable to find settings, probably not set yet. Automatically set some defaults.
                    locals = fncSetupLocalSettings(locals, service, functions, tracingService);
                }

//Populate PostString
                cardData.postString = fncPopulatePostString(cardData.postString, locals, cardData, functions, tracingService);
                // Null here means fncPopulatePostString caught an exception and already reported
                // it through fncEncryptionAborted.
                if (cardData.postString == null)
                    return null;
                // Cleanup is done by StringHandling and uses locals.gatewayValue, and the string
                // that results is both the one logged and the one sent.
                cardData.postString = stringHandling.fncCleanPostString(cardData.postString , locals.gatewayValue);

                functions.fncLog("Gateway Value is: ", locals, tracingService);

                // Writes a masked copy of the post string to the log, and only when debug is on.
                // The string that is sent is not changed.
                if (locals.debug) fncMaskToken(cardData.postString, cardData, locals, stringHandling, functions, service, tracingService);

                //Make Post Call to gateway
                functions.fncLog("Make Post Call to gateway.", locals, tracingService);
                // The result is stored on cardData before it is checked, so a null from
                // fncMakeXLPCall also leaves cardData.resultString null.
                cardData.resultString = fncMakeXLPCall(cardData.postString, locals, functions, tracingService);
                // A null result means the call failed and fncMakeXLPCall already passed the error
                // to fncEncryptionAborted.
                if (cardData.resultString == null)
                    return null;
                functions.fncLog("Cleanup response: replace card num with masked version", locals, tracingService);

                // Replaces the raw reply with either "ERROR-code", the unmodified reply, or an
                // empty string.
                cardData.resultString = fncCheckResponse(cardData.resultString, functions, locals, stringHandling, tracingService);

                tracingService.Trace("Exiting fncConnectToGateway");
                return cardData.resultString;
            } catch (Exception ex){
                var message = functions.fncLog_Exception(ex, locals);
                functions.fncEncryptionAborted(message, locals.Entity);

                tracingService.Trace("Exiting with exception: fncConnectToGateway");
                return null;
            }
        }///END fncConnectToGateway



        /**********************************************************************
        fncPopulatePostString(string postString)
        This function populates the post string to send data to gateway.
        **********************************************************************/
        private string fncPopulatePostString(string postString, TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            ITracingService tracingService){

            // Appends the gateway fields in a fixed order with fncAppendPostURL and returns the
            // full string. Any exception is reported and turned into a null return.
            tracingService.Trace("Entered fncPopulatePostString");
            try
            {
                //Logs Start
                functions.fncLog("Get Local Settings Entity", locals, tracingService);//Logs Start

                // Every request carries this literal as its InvoiceNo value.
                string gatewayInvoiceNo = "invoicenumber";
                // Sent as the Zip field, and only on the full-card path.
                string defaultZip = "0";
                string combinedAddress = string.Empty;
                // Puts the two address lines together with a single space only when address2 has
                // text. When address2 is blank, a null address1 throws on Trim and the method
                // returns null.
                if (!string.IsNullOrWhiteSpace(cardData.address2))
                {
                    combinedAddress = (cardData.address1 + " " + cardData.address2).Trim();
                }
                else
                    combinedAddress = cardData.address1.Trim();

                //ADD VALUES

                //Account ID
                postString = functions.fncAppendPostURL(postString, "socketName", locals.AccountID);

                //Gateway Token
                postString = functions.fncAppendPostURL(postString, "transPassword", locals.GatewayToken);

                //Invoice No
                postString = functions.fncAppendPostURL(postString, "InvoiceNo", gatewayInvoiceNo);

                // A valid token replaces the full card data. Only Customerref and the last four
                // digits are sent, with no CVV, Zip or expiry.
                if (cardData.isValidToken) {
                    postString = functions.fncAppendPostURL(postString, "Customerref", cardData.token);
                    postString = functions.fncAppendPostURL(postString, "CCNum", cardData.Last4);                    
                    // Both branches set the total to "0.00", so every request goes out with a zero
                    // amount.
                    cardData.total = "0.00";
                } else {
                    // Full-card path. It sends the number, the default zip, the CVV and the
                    // expiry.
                    postString = functions.fncAppendPostURL(postString, "CCNum", cardData.cardNum);                    
                    cardData.total = "0.00";
                    postString = functions.fncAppendPostURL(postString,"Zip",defaultZip);
                    postString = functions.fncAppendPostURL(postString, "CVVNum", cardData.ccv);
                    // The month is parsed as an integer and padded to two digits, then the year is
                    // appended as is. For example month "3" and year "27" give "0327". A month
                    // that will not convert throws, and the method returns null.
                    string expirationDate = Convert.ToInt32(cardData.expMonth).ToString("00") + cardData.expYear;
                    postString = functions.fncAppendPostURL(postString, "Exp", expirationDate);
                }
                // Appended after either branch, so total always follows the card fields.
                postString = functions.fncAppendPostURL(postString, "total", cardData.total);

                //Add Any trailing operations if required.
                postString = functions.fncAppendPostURL(postString, "Customtext", "&");
                tracingService.Trace("Exiting fncPopulatePostString");
                return postString;
            }catch(Exception ex) {
                var message = functions.fncLog_Exception(ex, locals);
                functions.fncEncryptionAborted(message, locals.Entity);

                tracingService.Trace("Exiting with exception fncPopulatePostString");
                return null;
            }

        }/**END fncPopulatePostString **/

        /**********************************************************************
        fncSetupLocalSettings(locals)
        This function establish default values for locals.
        **********************************************************************/
        private TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings fncSetupLocalSettings(TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals,
            IOrganizationService service, TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            ITracingService tracingService) {
            // Sets the account ID and token on locals in memory and saves the same pairs as
            // telrinia_et_local records, one record per setting. It returns the same locals
            // instance it was given.
            tracingService.Trace("Entered fncSetupLocalSettings");

            /** ADD LOCAL DEFAULTS **/
                locals.AccountID = "teststore";
                // This value and the record value below are the same literal, so the in-memory
                // setting and the stored setting agree.
                locals.GatewayToken = "testfakehash09ljasdf";

                //Primary Account ID
                Entity accountIdSetting = new Entity("telrinia_et_local");
                accountIdSetting["telrinia_nm_local"] = "GatewayAccountID";
                accountIdSetting["telrinia_vl_local"] = "teststore";
                // No check is made for an existing record, so each call adds new records. There is
                // no try block, so a failed Create is caught by fncConnectToGateway.
                service.Create(accountIdSetting);

                //Primary Gateway Token
                Entity gatewayTokenSetting = new Entity("telrinia_et_local");
                gatewayTokenSetting["telrinia_nm_local"] = "GatewayToken";
                gatewayTokenSetting["telrinia_vl_local"] = "testfakehash09ljasdf";
                service.Create(gatewayTokenSetting);
             /** END: ADD LOCAL DEFAULTS **/

            tracingService.Trace("Exiting fncSetupLocalSettings");
            return locals;
        }/**END fncSetupLocalSettings **/

        /**********************************************************************
        fncCheckResponse
        This function parses the response string from the gateway and
        checks its response code
        **********************************************************************/
        private string fncCheckResponse( string responseString, 
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions, 
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling stringHandling,
            ITracingService tracingService)
        {
            // Parses the reply as "&"-separated key=value pairs and decides on the response_code
            // value. Every failure returns an empty string instead of throwing.
            tracingService.Trace("Entered fncCheckResponse");
            functions.fncLog("fncCheckResponse: Response string = ", locals, tracingService);
            Dictionary<string, string> kv = new Dictionary<string, string>();
            try
            {
                // Removes newlines and double quotes before splitting, so a quoted value such as
                // card="123" becomes card=123.
                string responseText = responseString.Replace("\n", string.Empty).Replace("\"","");
                if (!string.IsNullOrEmpty(responseText) && responseText.Length >= 1){
                    // Drops the final character before splitting. For example "a=1&b=2&" becomes
                    // "a=1&b=2".
                    responseText = responseText.Remove(responseText.Length - 1);
                    string[] responsePairs = responseText.Split('&');
                    foreach (string param in responsePairs)
                    {
                        // Splitting on '=' keeps only the text up to a second '=' in a value.
                        // Pairs without '=' are skipped.
                        string[] keyValue = param.Split('=');
                        if (keyValue.Length > 1)
                        {
                            // A duplicate key throws ArgumentException, and the catch then returns
                            // an empty string.
                            kv.Add(keyValue[0], keyValue[1]);
                        }
                    }
                    string result = string.Empty;
                    string card = string.Empty;
                    // A reply without response_code throws KeyNotFoundException, which also
                    // returns an empty string. Any code other than "0" is returned as an error, so
                    // code "5" gives "ERROR-5".
                    if (kv["response_code"] != "0"){
                        functions.fncLog("Response code: " + kv["response_code"].ToString(), locals, tracingService);
                        tracingService.Trace("Exiting fncCheckResponse");
                        return "ERROR-" + kv["response_code"];
                    }else{                           
                            functions.fncLog("fncCheckResponse: Response good. Masking data.", locals, tracingService);
                            //Don't save CVV but do save last four digits

                            // card number masking
                            card = kv["card"];
                            card = stringHandling.RemoveQuotes(card);

                            // Keeps the last four characters behind twelve X's. A card value
                            // shorter than four characters throws, and the method returns an empty
                            // string.
                            card = "XXXXXXXXXXXX" + card.Substring(card.Length - 4);
                            // The masked text is built only for the log line below. The caller
                            // receives the reply unchanged.
                            string mask_message = kv["response"] + "&card=" + card + "&response_code=AA";
                            functions.fncLog("fncCheckResponse: Return string '" + mask_message, locals, tracingService);
                            tracingService.Trace("Exiting fncCheckResponse");

                            // Returns the original reply with its newlines and quotes still in it,
                            // so fncEncryptResponse parses the raw gateway text again.
                            return responseString;    
                    }//if response_code=0 -> Success Response.
                }
            
                // Reached only when the reply is empty after newlines and quotes are removed.
                functions.fncLog("fncCheckResponse: Response was null or vanished.", locals, tracingService);
                tracingService.Trace("Exiting fncCheckResponse");
                return string.Empty;
            }catch (Exception ex){   
                functions.fncLog("fncCheckResponse: Error: " + (ex.InnerException ?? ex).Message, locals, tracingService);
                tracingService.Trace("Exiting with exception: fncCheckResponse");
                return string.Empty;
            }

        }/**END fncCheckResponse**/


        /**********************************************************************
        fncMaskToken
        This function mask sensitive information in the post string
        **********************************************************************/
        private void fncMaskToken(string postString, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData, 
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.StringHandling stringHandling,
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            IOrganizationService service, ITracingService tracingService)
        {   
            // Produces a log-safe copy of the request and changes nothing else. It reads
            // cardData.postString instead of its postString argument, and at the only call site
            // the two hold the same value.
            tracingService.Trace("Entered fncMaskToken");
            string maskResult = cardData.postString; //gets the original string
            // Passes each secret, one after another, through MaskData: account ID, gateway token,
            // card token and card number.
            maskResult = stringHandling.MaskData(locals.AccountID, maskResult, true, true); 
            maskResult = stringHandling.MaskData(locals.GatewayToken, maskResult, true, true);
            maskResult = stringHandling.MaskData(cardData.token, maskResult, true, true);
            maskResult = stringHandling.MaskData(cardData.cardNum, maskResult, true, true);

            //masking for the cvv
            if (!string.IsNullOrWhiteSpace(cardData.ccv))
            {
                // The CVV is hidden by an exact text replace of "CVVNum=" plus the CVV value, so
                // only that exact field text is covered.
                string cvvTagValue = "CVVNum=" + cardData.ccv;
                maskResult = maskResult.Replace(cvvTagValue, "CVVNum=***");
            }

            //Mask the custom restrictive portion that must always be masked on logs as per user settings
            if (!string.IsNullOrWhiteSpace(locals.restrictKey))
            {
                // The extra restricted text set by the user is masked only when it is non-blank
                // and not the not-found sentinel.
                if(locals.restrictKey != StringHandling.notFoundVal)
                    if(maskResult.Contains(locals.restrictKey)) maskResult = maskResult.Replace(locals.restrictKey, "****");
            }

            // This log line is the only output of the method.
            functions.fncLog("Post:  " + maskResult.ToString(), locals, tracingService);
            tracingService.Trace("Exiting fncMaskToken");
        }/**END fncMaskToken**/


        /**********************************************************************
        fncMakeXLPCall : creates the post request and makes a connection to the
         gateway with the transaction command to get an  Encrypted token 
        **********************************************************************/
        private string fncMakeXLPCall(
            string postString, 
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals, 
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            ITracingService tracingService){
            // Sends the post string as the request body and returns the reply text, or null if any
            // step throws.
            tracingService.Trace("Entered fncMakeXLPCall");
            try
            {
                functions.fncLog("Get Local Settings Entity", locals, tracingService);//Logs Start
                string result = string.Empty;
                string actionPath = string.Empty;
                string HTTP_METHOD = string.Empty;
                // ApiSelection chooses the endpoint and the TransType value. A null setting throws
                // on ToLower, and any value other than "test" or "live" leaves actionPath empty so
                // WebRequest.Create throws. Both cases return null.
                string apiSelection = functions.fncGetParameter("ApiSelection", locals, tracingService);
                if(apiSelection.ToLower() == "test")
                {
                    // This is in sandbox
                    HTTP_METHOD = "POST";
                    // TransType is added to the body only. It does not set the HTTP method of the
                    // request.
                    postString = postString + "&TransType=" + HTTP_METHOD;
                    actionPath = "http://localhost:91/xmlrpc/transact.php";
                }else if (apiSelection.ToLower() == "live")
                {
                    HTTP_METHOD = "GET";
                    postString = postString + "&TransType=" + HTTP_METHOD;
                    actionPath = "https://secure.anywherecommerce.com/xmlrpc/transact.php";
                }
                // The request object is created here, but no connection opens until
                // GetRequestStream is called below.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(actionPath);

                //Base changes for TLS
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The request is sent as POST no matter which value HTTP_METHOD holds.
                request.Method = "POST";

                request.ContentType = "application/xml";
                // The timeout is 180000 milliseconds, which is three minutes.
                request.Timeout = 180000;
                request.KeepAlive = false;
                using (Stream reqStream = request.GetRequestStream())
                {
                    // ASCII encoding turns any non-ASCII character in the post string into '?'.
                    byte[] reqData = Encoding.ASCII.GetBytes(postString);
                    reqStream.Write(reqData, 0, reqData.Length);
                    reqStream.Close();
                }
                // Reads the full reply as UTF-8. A non-success status makes GetResponse throw
                // WebException, and the catch then returns null.
                using (WebResponse _wResponse = request.GetResponse()){
                    var responseStream = _wResponse.GetResponseStream();
                    var myStreamReader = new StreamReader(responseStream, Encoding.UTF8);
                    result = myStreamReader.ReadToEnd();

                }
                // Logs only that a reply arrived, not what it contains.
                if (!string.IsNullOrEmpty(result)){
                    functions.fncLog("fncMakeXLPCall: Response: ", locals, tracingService);
                }
                
                tracingService.Trace("Exiting fncMakeXLPCall");
                return result;
            }
            catch (Exception ex){                    
                var message = functions.fncLog_Exception(ex, locals);
                functions.fncEncryptionAborted(message, locals.Entity);

                tracingService.Trace("Exiting with exception fncMakeXLPCall");
                return null;
            }//catch
        }/**END fncMakeXLPCall**/


        /**********************************************************************
        fncCheckExecVerbiage
        This function identifies the card, execution verbiage was performed
        on.
        **********************************************************************/
        private void fncCheckExecVerbiage( 
            TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData,
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals, 
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            IOrganizationService service, ITracingService tracingService){
            // Records a failed transaction on the entity. An exception is reported through
            // fncEncryptionAborted and not rethrown.
            tracingService.Trace("Entered fncCheckExecVerbiage");
            try
            {
                // When a token was used and the operation is "b", the error is wrapped as
                // "[Custref:ERROR-5]". A null operation throws here.
                if(cardData.isValidToken && locals.operation.ToLower() == "b"){
                    cardData.resultString = "[Custref:" + cardData.resultString + "]";
                }
                // The timestamp uses the current culture's DateTime format.
                cardData.resultString = DateTime.Now + " - TRANS RESULT: " +  cardData.resultString;
                // Results longer than 250 characters are cut to their first 249. For example a
                // 300-character result keeps 249.
                if (cardData.resultString.Length > 250)
                    cardData.resultString = cardData.resultString.Substring(0, 249);

                // A card number shorter than four characters throws here, before any entity field
                // is written.
                string lastFour = cardData.cardNum.Substring(cardData.cardNum.Length - 4).ToString();
                locals.Entity["telrinia_fl_cardnumber"] = "XXXXXXXXXXXX" + lastFour;
                locals.Entity["telrinia_fl_cvv"] = string.Empty;//clearing cvv value
                locals.Entity["telrinia_fl_cardresult"] = cardData.resultString;
                // The flag is reset on cardData first, so the entity value written below is always
                // false.
                cardData.isValidToken = false;
                locals.Entity["telrinia_bit_txsuccess"] = cardData.isValidToken; //if process is unsuccessfull(exec verbiage failed) then Transaction success flag will marked as false

                tracingService.Trace("Exiting fncCheckExecVerbiage");
            }catch(Exception ex){
                var message = functions.fncLog_Exception(ex, locals);
                functions.fncEncryptionAborted(message, locals.Entity);

                tracingService.Trace("Exiting with exception: fncCheckExecVerbiage");
            }
        }/**END fncCheckExecVerbiage **/


        /**********************************************************************
        fncEncryptResponse
        This function extracts the encrypted token and card holder number
        from the gateway response and encrypts to be saved on CRM
        **********************************************************************/
        private void fncEncryptResponse( 
            TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard cardData,
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locals, 
            TelriNia.PowerCharge.EncryptCreditCard.Functions.Functions functions,
            IOrganizationService service, ITracingService tracingService){
            // Parses the successful reply again, encrypts the card value as the customer reference
            // and stores the display fields. It sets locals.isSuccessfulEncryption only when every
            // step works.
            tracingService.Trace("Entered fncEncryptResponse");
            try
            {
                functions.fncLog("Get Local Settings Entity", locals, tracingService);//Logs Start

                //Populate Dictionary to load the data from the string received in arguments
                Dictionary<string, string> populateResponseDictionary = new Dictionary<string, string>();
                {
                    // Uses the same cleanup as fncCheckResponse: it removes newlines and quotes,
                    // then drops the final character.
                    string responseText = cardData.resultString.Replace("\n", string.Empty).Replace("\"","");
                    if (!(responseText.Length < 1)){
                        responseText = responseText.Remove(responseText.Length - 1, 1);
                        string[] responsePairs = responseText.Split('&');
                        foreach (string param in responsePairs)
                        {
                            var keyValue = param.Split('=');
                            // Unlike fncCheckResponse, a pair without '=' throws
                            // IndexOutOfRangeException and a duplicate key throws
                            // ArgumentException. Both end in fncEncryptionAborted.
                            populateResponseDictionary.Add(keyValue[0], keyValue[1]);
                        }
                        //Get data from Dictionary and get only masking values to be saved to CRM
                        string cardResult = string.Empty;
                        string cardHolderNo = string.Empty;
                        string cardNo = cardData.cardNum;
                        string cardNumPortion = string.Empty;

                        // A reply without a "card" key throws KeyNotFoundException.
                        cardNumPortion = populateResponseDictionary["card"];
                        // card number masking
                        if (cardNumPortion.Contains('"')){
                            cardNumPortion = stringHandler.RemoveQuotes(cardNumPortion);
                        }
                        // The token is the reply's card value after quote removal and trimming.
                        cardData.token = stringHandler.RemoveQuotes(populateResponseDictionary["card"]).Trim();
                        
                        cardResult = stringHandler.MaskData(cardData.token, cardData.token, false, false);
                        // Encrypts the token with locals.rgb and locals.key. Only the encrypted
                        // form is written to telrinia_fl_custref.
                        cardData.tokenEncrypted = functions.fncEncryptString(cardData.token, locals.rgb, locals.key).Trim();
                        // Marks the transaction successful on cardData and on the entity before
                        // the display fields are set.
                        cardData.isValidToken = true;
                        locals.Entity["telrinia_bit_txsuccess"] = cardData.isValidToken;
                        locals.Entity["telrinia_fl_custref"] = cardData.tokenEncrypted;

                        var cardHolderNumberEncrypted = populateResponseDictionary["card"];
                        // Joins the first four and last four characters of the untrimmed card
                        // value, so "1234567890123456" gives "12343456". A value shorter than four
                        // characters throws.
                        var cardHolderDisplayNumber = cardHolderNumberEncrypted.Substring(0, 4) + cardHolderNumberEncrypted.Substring(cardHolderNumberEncrypted.Length - 4);
                        locals.Entity["telrinia_fl_cardnumber"] = cardHolderDisplayNumber;
                        // cardHolderNo is still empty here, so the text is the timestamp, " - CARD
                        // NO: " and the display number.
                        cardHolderNo = DateTime.Now + " - CARD NO: " + cardHolderNo + cardHolderDisplayNumber;

                        // Uses the same limit as fncCheckExecVerbiage: more than 250 characters
                        // are cut to 249.
                        if (cardHolderNo.Length > 250)
                            cardHolderNo = cardHolderNo.Substring(0, 249);
                        functions.fncLog("fncPopulateEncryptedTokenResp: Card Holder no = " + cardHolderNo, locals, tracingService);
                        locals.Entity["telrinia_fl_cardresult"] = cardHolderNo;
                        // Set only on this full success path.
                        locals.isSuccessfulEncryption = true;
                    }else{
                        // Reached when the reply is empty after cleanup. In that case no entity
                        // field is changed.
                        functions.fncLog("fncPopulateEncryptedTokenResp: Response string is null.", locals, tracingService);
                        tracingService.Trace("Exiting fncEncryptResponse");
                        return;     
                    }//else
                }
                tracingService.Trace("Exiting fncEncryptResponse");
            }
            catch (Exception ex){
                var message = functions.fncLog_Exception(ex, locals);
                functions.fncEncryptionAborted(message, locals.Entity);
                tracingService.Trace("Exiting fncEncryptResponse");
            }
        }/**END fncEncryptResponse**/
    }
}
