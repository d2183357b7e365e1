/*
 * Stores cards with a payment gateway as tokens and charges or refunds against those tokens, using
 * name=value strings sent by HTTP POST. EncryptCard and DecryptTokenAndEncrypt both go through
 * Encrypt. Encrypt builds a post string from the card record and the merchant credentials, logs a
 * masked copy, posts it, and passes the raw reply to GetResultFromEncryptionResponse. That method
 * pulls out the returned customer code and encrypts it for local storage. ProcessSale and
 * ProcessSaleWithOrder go through Transact, which builds a tokenized transaction string, posts it,
 * decodes the reply and hands it to parseBamboraOutput to fill a TransactionResponse. The
 * credentials and the Configuration set by the constructor are shared by every outgoing request,
 * and exceptions inside these call chains are caught and turned into failed responses through
 * Utility.
 */
using System;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;

namespace App.CreditCard
{
    /// <summary>
    /// Inherits CreditCardHelper, so the helpers called here without a qualifier, such as sendPOST,
    /// cleanPostString, encryptString and decryptString, resolve through that base type.
    /// </summary>
    internal class BamboraGatewayClient : CreditCardHelper
    {

        /// <summary>
        /// Leaves every credential field and _config at null, so methods that build post strings or
        /// read _config.Rgb and _config.Key need an instance made with the other constructor.
        /// </summary>
        public BamboraGatewayClient() { }
        public BamboraGatewayClient(
            String accountNumber,
            String apiPasskey,
            String transactionUserName,
            String transactionPassword,
            Configuration config
        )
        {
            // Each of the four credential strings must be non-blank or construction fails; config
            // is not checked here, so a null Configuration only shows up later when Rgb or Key is
            // read.
            if (String.IsNullOrWhiteSpace(accountNumber)
                || String.IsNullOrWhiteSpace(apiPasskey)
                || String.IsNullOrWhiteSpace(transactionUserName)
                || String.IsNullOrWhiteSpace(transactionPassword)
            )
            {
                throw new ArgumentException(@"Required constructor elements were null or empty");
            }
            _accountNumber = accountNumber;
            _apiPasskey = apiPasskey;
            _transactionUserName = transactionUserName;
            _transactionPassword = transactionPassword;
            _config = config;
        }

        /// <summary>
        /// Merchant account number, sent as the merchant id in both kinds of post string and masked
        /// out of the logged copy by maskPostString.
        /// </summary>
        private string _accountNumber { get; set; }
        // Merchant’s passcode used when making API calls.
        private string _apiPasskey { get; set; }
        // Merchant’s username used only for making payment or void calls.
        private string _transactionUserName { get; set; }
        // Merchant’s password used only for making payment or void calls.
        private string _transactionPassword { get; set; }
        /// <summary>
        /// Supplies the Rgb and Key values passed to encryptString and decryptString, which protect
        /// the token stored with the card record.
        /// </summary>
        private Configuration _config { get; set; }
        /// <summary>
        /// Sends the card with the letter "P". Encrypt lowercases it and compares it against the
        /// CreditCardTransactionType constants to choose the gateway operation. Any exception that
        /// escapes Encrypt becomes a failed EncryptionResponse instead of reaching the caller.
        /// </summary>
        public EncryptionResponse EncryptCard(CreditCardRecordItem SelectedCreditCard, Logs Log)
        {
            EncryptionResponse transaction = new EncryptionResponse();
            transaction.isSuccessful = false;
            try
            {
                Log.Trace(@"Bambora Encryption Entry");
                transaction = Encrypt(SelectedCreditCard, @"P", Log);
                Log.Trace(@"Bambora Encryption Exit");
                return transaction;
            }
            // some other buggy situation occurred
            catch (Exception ex)
            {
                return Utility.failEncryption(@"CreditCardHelper.BamboraEncryption encountered an exception: " + ex.ToString(), Log);
            }
        }
        /// <summary>
        /// Used when a card may already hold a gateway token: the stored encrypted token is turned
        /// back into plain text first, so BuildPostString can send it as customerCode and
        /// maskPostString can hide it in the log.
        /// </summary>
        public EncryptionResponse DecryptTokenAndEncrypt(CreditCardRecordItem SelectedCreditCard, Logs Log)
        {
            EncryptionResponse transaction = new EncryptionResponse();
            transaction.isSuccessful = false;
            try
            {
                Log.Trace(@"Bambora encrypt entry");
                if (!String.IsNullOrWhiteSpace(SelectedCreditCard.EncryptedToken))
                { // Card has an encrypted token, we just need to decrypt it and use the unencrypted token for our call
                    // Overwrites Token on the caller's card object; later steps in Encrypt,
                    // checkEncryption and GetResultFromEncryptionResponse all read the token from
                    // this object.
                    SelectedCreditCard.Token = decryptString(SelectedCreditCard.EncryptedToken, this._config.Rgb, this._config.Key);
                }
                // "C" is lowercased in Encrypt and compared with the UpdateIfChanged and Update
                // constants, both in GetPaymentOperationTypeSet and when deciding whether a new
                // token must be encrypted and stored.
                transaction = Encrypt(SelectedCreditCard, "C", Log);
                Log.Trace(@"Bambora Encryption Exit");
                return transaction;
            }
            // some other buggy situation occurred
            catch (Exception ex)
            {
                return Utility.failEncryption(@"CreditCardHelper.BamboraEncryption encountered an exception: " + ex.ToString(), Log);
            }
        }
        /// <summary>
        /// Charges the stored token with type "p". No transaction id or order number is given, so
        /// buildTokenizedTransactionPostString sends the card token as customerCode unless "p"
        /// matches the Refund constant.
        /// </summary>
        public TransactionResponse ProcessSale(CreditCardRecordItem SelectedCreditCard, decimal transactionAmount, Logs Log)
        {
            TransactionResponse Response = new TransactionResponse();
            Response.isSuccessful = false;
            Response.transactionDate = DateTime.Now;
            Response.actualEnd = DateTime.Now;
            try
            {
                // Transact handles its own failures and returns a failed response, so this catch
                // only sees exceptions that escape it.
                Response = Transact(SelectedCreditCard, transactionAmount, "p", null, null, Log);
                return Response;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Bambora.ProcessCharge encountered an unexpected exception. Transaction will fail. Error: " + ex.ToString(), Log);
            }
        }
        /// <summary>
        /// Runs a referenced transaction with type "r". When "r" matches the Refund constant,
        /// orderNumber is sent as adjId and transactionId is returned in returnOrderNumber by
        /// parseBamboraOutput.
        /// </summary>
        public TransactionResponse ProcessSaleWithOrder(CreditCardRecordItem SelectedCreditCard, decimal transactionAmount, String transactionId, String orderNumber, Logs Log)
        {
            TransactionResponse Response = new TransactionResponse();
            Response.isSuccessful = false;
            Response.transactionDate = DateTime.Now;
            Response.actualEnd = DateTime.Now;
            try
            {
                Response = Transact(SelectedCreditCard, transactionAmount, "r", transactionId, orderNumber, Log);
                return Response;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Bambora.ReferenceCharge encountered an unexpected exception. Transaction will fail. Error: " + ex.ToString(), Log);
            }
        }
        /// <summary>
        /// Shared path for both card-storage entry points: it checks the gateway, builds and cleans
        /// the post string, logs a masked copy, posts the unmasked string and interprets the reply.
        /// Any empty intermediate result or exception ends in a failed EncryptionResponse.
        /// </summary>
        private EncryptionResponse Encrypt(CreditCardRecordItem SelectedCreditCard, string PaymentOrChange, Logs Log)
        {
            Log.Info(@"inside of Bambora.Encrypt");
            EncryptionResponse objResponse = new EncryptionResponse();
            objResponse.isSuccessful = false;

            try
            {
                string action = "profiles";
                string postURL = String.Empty;
                string responseText = String.Empty;
                string fullURL = String.Empty;
                // Endpoint for the profile requests; Transact holds the same value for
                // transactions.
                string gateway = @"https://web.na.bambora.com/scripts/directcc/bmoGateway.dll";

                // Only cards whose SelectedGateway is Bambora go on; any other gateway value
                // returns a failure before anything is built or sent.
                if (SelectedCreditCard.SelectedGateway == CreditCardGatewaysEnum.Bambora)
                {
                    Log.Info(@"Bambora Selected In Encryption ");
                }
                else
                {
                    return Utility.failEncryption("Only Bambora gateway is supported in plugin. Encryption Aborted!", Log);
                }
                //Build the post URL
                GatewayOperation Operation = GetPaymentOperationTypeSet(PaymentOrChange.ToLower(), SelectedCreditCard.Token);
                // The action value "profiles" is passed in but BuildPostString does not append it;
                // the operation type and status come from the Operation chosen just above.
                postURL = BuildPostString(Operation, action, PaymentOrChange, SelectedCreditCard, Log);
                // The gateway enum is passed as its integer value so cleanPostString can apply
                // gateway-specific clean-up before the emptiness check that follows.
                postURL = cleanPostString(postURL, (int)SelectedCreditCard.SelectedGateway); // a couple of weird things got adding and this clears them out
                if (string.IsNullOrWhiteSpace(postURL))
                    return Utility.failEncryption(@"Failed to build post string for bambora transaction", Log);
                //Print the masked URL to the log
                fullURL = maskPostString(postURL, SelectedCreditCard);
                // Only the masked copy fullURL is written to the log; postURL itself still carries
                // the card number, credentials and token for the actual request.
                Log.Info(@"CreditCardHelper.Bambora.Encrypt() post string recived: ");
                Log.Info(@"URL: " + fullURL);
                // Send Post to CC and get result message
                responseText = sendPOST(postURL, gateway, Log);
                if (string.IsNullOrWhiteSpace(responseText))
                    return Utility.failEncryption(@"Failed to post the given string to bambora", Log);
                // We got something back, need to check if it encryped correctly
                Log.Forced(@"Bambora.Encrypt() getting Encryption Result from Encryption response string");
                // The unmasked postURL is passed on so checkEncryption can resend a modified copy
                // if the gateway rejects the stored token.
                objResponse = GetResultFromEncryptionResponse(SelectedCreditCard, postURL, PaymentOrChange, responseText, gateway, Log);
                // Returned the Encryption Result
                return objResponse;
            }
            // some other buggy situation occurred
            catch (Exception e)
            {
                return Utility.failEncryption(@"CreditCardHelper.EnrcryptionBambora encountered an exception: " + e.ToString(), Log);
            }
        }

        /// <summary>
        /// Appends the profile fields in a fixed order: operation status fields, merchant
        /// credentials, card data, then billing details. Optional Address2, CVD and token fields
        /// are added last. State and Country are uppercased on the caller's card object, so the
        /// change stays after the call. A null State or Country throws here, and Encrypt's catch
        /// turns that into a failed response.
        /// </summary>
        private String BuildPostString(GatewayOperation Operation, String action, String orderType, CreditCardRecordItem SelectedCreditCard, Logs Log)
        { // builds the actual request to send to the gateway
            Log.Trace(@"Begining BuildPostString");
            string Result = string.Empty;
            // ordName is built from FirstName and LastName, while trnCardOwner below uses
            // NameOnCard, so the two may differ.
            string nameOnCCPar = SelectedCreditCard.FirstName + " " + SelectedCreditCard.LastName;
            SelectedCreditCard.State = SelectedCreditCard.State.ToUpper();
            SelectedCreditCard.Country = SelectedCreditCard.Country.ToUpper();

            // StatusMessage and StatusCode are the fixed GatewayOperation defaults, "Success" and
            // "0", for every operation.
            Result = Utility.appendPostURL(Result, "statusMessage", Operation.StatusMessage);
            Result = Utility.appendPostURL(Result, "statusCode", Operation.StatusCode);
            Result = Utility.appendPostURL(Result, "operationType", Operation.OperationType);
            // Merchant id and passcode go into every profile request; the transaction username and
            // password are not used here.
            Result = Utility.appendPostURL(Result, "merchant_id", this._accountNumber);
            Result = Utility.appendPostURL(Result, "passcode", this._apiPasskey);
            Result = Utility.appendPostURL(Result, "status", Operation.Status);
            // Card number and expiry go out in plain form here; maskPostString hides the card
            // number only in the logged copy.
            Result = Utility.appendPostURL(Result, "trnCardOwner", SelectedCreditCard.NameOnCard);
            Result = Utility.appendPostURL(Result, "trnCardNumber", SelectedCreditCard.CardNumber);
            Result = Utility.appendPostURL(Result, "trnExpMonth", SelectedCreditCard.ExpirationMonth.ToString());
            Result = Utility.appendPostURL(Result, "trnExpYear", SelectedCreditCard.ExpirationYear.ToString());
            Result = Utility.appendPostURL(Result, "ordName", nameOnCCPar);
            Result = Utility.appendPostURL(Result, "ordAddress1", SelectedCreditCard.Address1);
            Result = Utility.appendPostURL(Result, "ordCity", SelectedCreditCard.City);
            Result = Utility.appendPostURL(Result, "ordProvince", SelectedCreditCard.State);
            Result = Utility.appendPostURL(Result, "ordPostalCode", SelectedCreditCard.ZipCode);
            Result = Utility.appendPostURL(Result, "ordCountry", SelectedCreditCard.Country);
            Result = Utility.appendPostURL(Result, "ordPhoneNumber", SelectedCreditCard.PhoneNumber);
            Result = Utility.appendPostURL(Result, "ordEmailAddress", SelectedCreditCard.Email);
            
            // in paymentProfile it appears this, address 2, is not needed
            if (!String.IsNullOrWhiteSpace(SelectedCreditCard.Address2))
                Result = Utility.appendPostURL(Result, "ordAddress2", SelectedCreditCard.Address2);
            // The CVD field is sent only when a CCV is present, and maskPostString masks it only
            // in that case.
            if (!String.IsNullOrWhiteSpace(SelectedCreditCard.CCV))
                Result = Utility.appendPostURL(Result, "trnCardCvd", SelectedCreditCard.CCV);
            // add in the token otherwise there will be no way ot identify it as updating the correct token
            if ((orderType.ToLower() == Constants.CreditCardTransactionType.UpdateIfChanged) && !String.IsNullOrWhiteSpace(SelectedCreditCard.Token))
                Result = Utility.appendPostURL(Result, "customerCode", SelectedCreditCard.Token);
            // A blank Result would make Encrypt fail with "Failed to build post string" before
            // anything is posted.
            return Result;
        }

        /// <summary>
        /// Turns the raw reply into an EncryptionResponse. It may first resend the request through
        /// checkEncryption, then decodes the reply, splits it into name=value pairs and reads the
        /// fields. On approval it stores an encrypted token; on failure it clears it. The fields
        /// set after the if/else override several of the values set inside the branches.
        /// </summary>
        private EncryptionResponse GetResultFromEncryptionResponse(CreditCardRecordItem CreditCard, String postURL, String orderType, String encryptionResponse,
                                    String gateway, Logs Log)
        {
            // Takes in the final report for a CC transaction and returns the result
            EncryptionResponse transaction = new EncryptionResponse();
            transaction.isSuccessful = false;
            try
            {
                Log.Info(@"Building result for Encryption Response string");
                // pass is decided after checkEncryption, so when the request was resent, the reply
                // to the resent request is the one that counts.
                bool pass = false;
                string responseCustomerCode = string.Empty;
                // resend the request when the gateway rejected the stored token
                encryptionResponse = checkEncryption(encryptionResponse, postURL, gateway, CreditCard, Log);
                // Check if it passed
                if (encryptionResponse.Contains(@"&trnApproved=1"))
                    pass = true;
                // setup variables for results of the post
                int equalIndex = 0;
                string[] strResult;
                string responseTransactionID = "";
                string responseUnknownErrorResult = "";
                string maskedResponse = "";
                string responseAuthCode = "";
                string responseToken = string.Empty;
                string responseMessage = "";
                string responseMessageText = "";
                string responseCode = "";
                string responseTransactionStatus = "";

                // responseUnknownErrorResult starts as the full reply for decoding; in both
                // branches it is later replaced by a short summary built from selected fields.
                responseUnknownErrorResult = encryptionResponse;
                // decode the escaped characters of the response
                responseUnknownErrorResult = UrlDecode(@"%", responseUnknownErrorResult);
                if (responseUnknownErrorResult.Contains(@"+")) // something weird with a + and space pluses or equal symbols '=3D' is in the string
                    responseUnknownErrorResult = responseUnknownErrorResult.Replace(@"+", @" ");
                if (responseUnknownErrorResult.Contains(@"=3D"))
                    responseUnknownErrorResult = responseUnknownErrorResult.Replace(@"=3D", @"=");
                if (responseUnknownErrorResult.Contains(@"%3D"))
                    responseUnknownErrorResult = responseUnknownErrorResult.Replace(@"%3D", @" ");

                // we have to mask out card info if a error from the gateway
                maskedResponse = responseUnknownErrorResult;

                // Each element keeps its "name=value" form. getValueFromRawString returns the
                // whole element, not just the value, which is why the code below strips everything
                // up to the first '='.
                strResult = responseUnknownErrorResult.Split('&');

                // display if the transaction passed or not
                if (pass)
                {
                    // Each lookup returns the first pair containing the given text anywhere, or an
                    // empty string when none does.
                    responseTransactionID = getValueFromRawString(@"trnId", strResult, Log);
                    responseCustomerCode = getValueFromRawString(@"customerCode=", strResult, Log);
                    responseAuthCode = getValueFromRawString(@"authCode", strResult, Log);
                    responseMessage = getValueFromRawString(@"responseMessage", strResult, Log);
                    responseMessageText = getValueFromRawString(@"messageText", strResult, Log);
                    responseCode = getValueFromRawString(@"responseCode", strResult, Log);
                    responseTransactionStatus = getValueFromRawString(@"trnApproved", strResult, Log);
                    // Success summary is the responseCode pair and the trnApproved pair joined by
                    // a space, for example "responseCode=1 trnApproved=1".
                    responseUnknownErrorResult = responseCode + " " + responseTransactionStatus;

                    // Example: "customerCode=ABC123" has '=' at index 12, so Substring(13) gives
                    // "ABC123". A missing pair gives an empty string, IndexOf returns -1 and
                    // Substring(0) gives an empty token.
                    equalIndex = responseCustomerCode.IndexOf('=');
                    responseToken = responseCustomerCode.Substring(equalIndex + 1);
                    // mask the response by replacing it with place holders
                    maskedResponse = Utility.maskData(responseToken, maskedResponse, true, true);
                    // Same prefix stripping as for the token, so only the transaction id value is
                    // masked in the log copy.
                    equalIndex = responseTransactionID.IndexOf('=');
                    responseTransactionID = responseTransactionID.Substring(equalIndex + 1);
                    maskedResponse = Utility.maskData(responseTransactionID, maskedResponse, true, true);
                    // The message text is cut down to its value and masked only when the log copy
                    // still contains the messageText key.
                    if (maskedResponse.Contains(@"messageText"))
                    { // screen for a message error, else will be the same as divice id
                        equalIndex = responseMessageText.IndexOf('=');
                        responseMessageText = responseMessageText.Substring(equalIndex + 1);
                        maskedResponse = Utility.maskData(responseMessageText, maskedResponse, true, true);
                    }

                    // store the token to the system                    
                    if (TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Constants.CreditCardTransactionType.Update == orderType.ToLower())
                    { // This is the first time that this card is in Bambora, Bambora treats its transactions differently
                        // First storage of this card: the token just issued is always encrypted
                        // with the configured Rgb and Key and returned for saving.
                        transaction.encryptedToken = encryptString(responseToken, this._config.Rgb, this._config.Key);
                    }
                    else if (TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Constants.CreditCardTransactionType.UpdateIfChanged == orderType.ToLower() && !CreditCard.IsValidToken)
                    { // need to update the token only if it has changed
                        // For a change request, a new token is stored only when IsValidToken is
                        // false. checkEncryption sets that flag after resending a request whose
                        // stored token was rejected.
                        transaction.encryptedToken = encryptString(responseToken, this._config.Rgb, this._config.Key);
                    }
                    else
                    { // the stored token is unchanged, keep it
                        // Any other approved case keeps the encrypted token the card already has,
                        // so the stored value is not rewritten.
                        transaction.encryptedToken = CreditCard.EncryptedToken;
                    }
                    // The returned message is the current local time followed by "Payment
                    // Success." and the short summary; it replaces the raw reply held in this
                    // variable.
                    encryptionResponse = DateTime.Now.ToString() + @" Payment Success. " + responseUnknownErrorResult;
                    Log.Forced(encryptionResponse);
                    transaction.isSuccessful = true;
                    transaction.isValidToken = true;
                    transaction.message = encryptionResponse;
                    // resultCode and code set here are overwritten after the if/else, where
                    // resultCode takes the responseMessage pair and code the responseCode pair.
                    transaction.resultCode = responseCode;
                    transaction.code = responseCode;
                    transaction.cardNumber = CreditCard.CardNumber;
                }
                else
                {
                    // get the transaction info to send to the user as well
                    responseCustomerCode = getValueFromRawString(@"customerCode=", strResult, Log);
                    // Failure path reads the same fields but leaves trnId out, and adds
                    // responseMessage and authCode to the summary.
                    responseAuthCode = getValueFromRawString(@"authCode", strResult, Log);
                    responseMessage = getValueFromRawString(@"responseMessage", strResult, Log);
                    responseMessageText = getValueFromRawString(@"messageText", strResult, Log);
                    responseCode = getValueFromRawString(@"responseCode", strResult, Log);
                    responseTransactionStatus = getValueFromRawString(@"trnApproved", strResult, Log);
                    // The failure summary joins the responseCode, trnApproved, responseMessage and
                    // authCode pairs with spaces; missing pairs leave empty gaps between the
                    // spaces.
                    responseUnknownErrorResult = responseCode + " " + responseTransactionStatus + " " + responseMessage + " " + responseAuthCode;

                    // Token extraction as on the success path; an absent customerCode pair gives
                    // an empty token.
                    equalIndex = responseCustomerCode.IndexOf('=');
                    responseToken = responseCustomerCode.Substring(equalIndex + 1);
                    // masking the data now
                    // Mask Token
                    if (responseUnknownErrorResult.Contains(responseToken))
                    {
                        // Hides the token inside the summary, which becomes both code and, through
                        // encryptionResponse, the message returned to the caller.
                        responseUnknownErrorResult = Utility.maskData(responseToken, responseUnknownErrorResult, true, true);
                    }
                    // mask the message text if it exists
                    if (responseUnknownErrorResult.Contains(@"messageText"))
                    {
                        equalIndex = responseMessageText.IndexOf('=');
                        responseMessageText = responseMessageText.Substring(equalIndex + 1);
                        responseUnknownErrorResult = Utility.maskData(responseMessageText, responseUnknownErrorResult, true, true);
                    }
                    // The whole customerCode pair is masked in the log copy first; the bare token
                    // value is masked again further down.
                    if (maskedResponse.Contains(responseCustomerCode))
                    {
                        maskedResponse = Utility.maskData(responseCustomerCode, maskedResponse, true, true);
                    }
                    if (maskedResponse.Contains(@"messageText"))
                    {
                        equalIndex = responseMessageText.IndexOf('=');
                        responseMessageText = responseMessageText.Substring(equalIndex + 1);
                        maskedResponse = Utility.maskData(responseMessageText, maskedResponse, true, true);
                    }
                    // Now mask the token
                    maskedResponse = Utility.maskData(responseToken, maskedResponse, true, true);
                    encryptionResponse = DateTime.Now.ToString() + " Payment Failed: " + responseUnknownErrorResult;
                    // A declined request clears the token and marks it invalid, so callers get no
                    // usable token from a failed storage attempt.
                    transaction.isValidToken = false;
                    transaction.encryptedToken = string.Empty;
                    transaction.isSuccessful = false;
                    transaction.message = responseMessage;
                    transaction.resultCode = responseCode;
                    transaction.code = responseUnknownErrorResult;
                    transaction.cardNumber = CreditCard.CardNumber;
                    Log.Forced(responseMessage);
                    // Example: a 460-character failure message is cut to its first 449 characters
                    // before it is returned as message.
                    if (encryptionResponse.Length > 450) // length of column in CRM
                        encryptionResponse = encryptionResponse.Substring(0, 449);
                }
                // Only the masked copy of the decoded reply is logged, never the raw reply.
                Log.Trace(@"CreditCardHelper.Bambora Payment Result: " + maskedResponse);
                // These assignments decide the final fields for both branches. isSuccessful
                // follows pass, message is the timestamped text (shortened on failure), resultCode
                // is the responseMessage pair and code is the responseCode pair, still in
                // "name=value" form.
                transaction.isSuccessful = pass;
                transaction.message = encryptionResponse;
                transaction.resultCode = responseMessage;
                transaction.code = responseCode;
                transaction.cardNumber = CreditCard.CardNumber;

                Log.Trace(@"CreditCardHelper.Bambora Encryption Request POST result revieved");
                return transaction;
            }
            catch (Exception ex)
            {
                // Covers parsing problems such as a bad %XX escape in UrlDecode, returning a
                // failed EncryptionResponse instead of throwing.
                return Utility.failEncryption(@"CreditCardHelper.Bambora encountered an exception while trying to get the result: " + ex.ToString(), Log);
            }
        }

        /// <summary>
        /// Sends the transaction to bambora
        /// </summary>
        private TransactionResponse Transact(CreditCardRecordItem SelectedCreditCard, decimal transactionAmount, string transactionType, string transactionId, String orderNumber, Logs Log)
        {
            // Builds a tokenized transaction string, posts it, decodes the reply and lets
            // parseBamboraOutput fill the response. A blank post string or reply returns this
            // pre-filled unsuccessful Response with a message, while other failures go through
            // Utility.failTransaction.
            TransactionResponse Response = new TransactionResponse();
            Response.isSuccessful = false;
            Response.transactionDate = DateTime.Now;
            Response.actualEnd = DateTime.Now;
            try
            {
                string postURL = string.Empty;
                string responseText = string.Empty;
                string transactionOutput = string.Empty;
                string transactionOrderNumber = string.Empty;
                // Same endpoint as Encrypt; transactions and profile requests go to one address.
                string gateway = @"https://web.na.bambora.com/scripts/directcc/bmoGateway.dll";

                // Only cards set to the Bambora gateway may be charged; others fail before any
                // request is built.
                if (SelectedCreditCard.SelectedGateway == CreditCardGatewaysEnum.Bambora)
                {
                    Log.Info(@"Bambora Gateway Selected In Transact");
                }
                else
                {
                    return Utility.failTransaction(@"CreditCardHelper.Bambora.transact failed: Only Bambora gateway is supported in plugin", Log);
                }
                // Sent as the requestType field at the start of the transaction post string.
                string action = "profiles";

                Log.Trace(@"Building up post string ");
                // transactionOrderNumber is still the empty string set above, so trnOrderNumber is
                // always sent with no value from this path.
                postURL = buildTokenizedTransactionPostString(SelectedCreditCard, transactionAmount, transactionOrderNumber, action, transactionType, orderNumber, Log);
                if (String.IsNullOrWhiteSpace(postURL))
                {
                    Response.message = "CreditCardHelper.Bambora.transact failed: Problem building post string for tokenized transaction";
                    return Response;
                }
                Log.Forced(@"Post string has been built.  Ready to submit credit card transaction with Bambora.");
                responseText = sendPOST(postURL, gateway, Log);
                if (String.IsNullOrWhiteSpace(responseText))
                {
                    Response.message = @"CreditCardHelper.Bambora.transact failed: No response was received from the gateway";
                    return Response;
                }
                Log.Forced(@"Sent post request to Bambora and retrieved response.");
                // need to send the response to another string to retrieve the data
                SelectedCreditCard.CardStatus = responseText;
                // need to decode the response before reading it
                transactionOutput = buildTransactionPostOutput(SelectedCreditCard.CardStatus, Log);
                // buildTransactionPostOutput returns empty only for an empty reply or when
                // decoding throws, and both cases are reported here as a masking problem.
                if (String.IsNullOrWhiteSpace(transactionOutput))
                {
                    return Utility.failTransaction(@"CreditCardHelper.Bambora.transact failed: Problem masking credit card data", Log);
                }
                // return the results
                Response = parseBamboraOutput(transactionOutput, responseText, transactionType, transactionId, SelectedCreditCard, Log);
                // The parsed Response replaces the defaults set at the top of this method.
                return Response;
            }
            // some other buggy situation occurred
            catch (Exception ex)
            {
                return Utility.failTransaction(@"CreditCardHelper.Bambora.transact encountered an unexpected exception: " + ex.ToString(), Log);
            }
        }

        /// <summary>
        /// Appends fields in a fixed order: request type, the four merchant credentials, order
        /// number and amount. It then adds either refund fields or the card token. Any exception is
        /// logged and an empty string is returned, which Transact treats as a build failure.
        /// </summary>
        private String buildTokenizedTransactionPostString(CreditCardRecordItem SelectedCreditCard, decimal transactionAmount, String transactionOrderNumber,
                                        String action, String transactionType, String orderNumber, Logs Log)
        {
            Log.Trace(@"Begining buildTokenizedTransactionPostString");
            try
            {
                String postStringToReturn = String.Empty;
                postStringToReturn = Utility.appendPostURL(postStringToReturn, @"requestType", action);
                //Add merchant information first
                postStringToReturn = Utility.appendPostURL(postStringToReturn, Constants.BAMBORA_MERCHANT_ID, _accountNumber);
                postStringToReturn = Utility.appendPostURL(postStringToReturn, @"passcode", _apiPasskey);
                postStringToReturn = Utility.appendPostURL(postStringToReturn, Constants.BAMBORA_CAN_TRANSACTION_USERNAME, _transactionUserName);
                postStringToReturn = Utility.appendPostURL(postStringToReturn, Constants.BAMBORA_CAN_TRANSACTION_PASSWORD, _transactionPassword);
                postStringToReturn = Utility.appendPostURL(postStringToReturn, @"trnOrderNumber", transactionOrderNumber);
                // The invariant culture keeps the decimal separator a period on every server.
                postStringToReturn = Utility.appendPostURL(postStringToReturn, @"trnAmount", Convert.ToString(transactionAmount, System.Globalization.CultureInfo.InvariantCulture));
                // A refund sends the refund action as trnType and the earlier order number as
                // adjId, and does not send customerCode. Every other type charges the stored token
                // instead.
                if (transactionType.ToLower() == Constants.CreditCardTransactionType.Refund)
                { // a referenced transaction needs the previous order number
                    postStringToReturn = Utility.appendPostURL(postStringToReturn, @"trnType", Constants.HostedProfileActions.REFUND);
                    postStringToReturn = Utility.appendPostURL(postStringToReturn, @"adjId", orderNumber);
                }
                else
                {
                    // Token here is whatever the card object holds; unlike DecryptTokenAndEncrypt,
                    // this path does not decrypt EncryptedToken first.
                    postStringToReturn = Utility.appendPostURL(postStringToReturn, @"customerCode", SelectedCreditCard.Token);
                }
                Log.Trace(@"Retrieved transaction parameters, post string is built");
                return postStringToReturn;
            }
            catch (Exception ex)
            {
                Log.Forced(@"CreditCardHelper.Bambora.buildTokenizedTransactionPostString encountered an exception: " + ex.ToString());
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Produces the readable copy of a transaction reply: %XX escapes are decoded, '+' becomes
        /// a space, and any "3D" text is replaced with a space. An exception from decoding is
        /// logged and an empty string returned.
        /// </summary>
        private String buildTransactionPostOutput(String responseText, Logs Log)
        {
            try
            {
                string transactionOutput = responseText;
                transactionOutput = UrlDecode(@"%", transactionOutput);
                if (transactionOutput.Contains(@"+"))
                {
                    transactionOutput = transactionOutput.Replace(@"+", @" ");
                }
                if (transactionOutput.Contains(@"3D"))
                    transactionOutput = transactionOutput.Replace(@"3D", @" ");
                if (transactionOutput.Contains(@"%3D"))
                    transactionOutput = transactionOutput.Replace(@"%3D", @" ");
                return transactionOutput;
            }
            catch (Exception ex)
            {
                Log.Forced(@"CreditCardHelper.Bambora.buildTransactionPostOutput encountered an exception: " + ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the decoded reply into a TransactionResponse. Approval comes from trnApproved=1 in
        /// the raw reply and isSuccessful from errorType=N; together they choose one of four status
        /// labels. Field values are kept as whole name=value pairs, except the transaction id,
        /// which is cut down to its value, and the order number, whose value is taken after the
        /// first '='.
        /// </summary>
        private TransactionResponse parseBamboraOutput(String transactionOutput, String transactionResult,
                                        String orderType,  string retuOrderNumber, CreditCardRecordItem SelectedCreditCard, Logs Log)
        {
            TransactionResponse Response = new TransactionResponse();
            Response.isSuccessful = false;
            Response.transactionDate = DateTime.Now;
            Response.actualEnd = DateTime.Now;
            try
            {
                String[] strResult;
                bool pass = false;
                String origOrderNumber = string.Empty;
                String transationID = string.Empty;
                strResult = transactionOutput.Split('&');
                // Both checks use the raw, undecoded reply rather than the decoded
                // transactionOutput.
                if (transactionResult.Contains(@"trnApproved=1"))
                {
                    pass = true;
                }
                if (transactionResult.Contains(@"errorType=N"))
                    Response.isSuccessful = true;
                DateTime transactionTime = DateTime.Now;
                // Each lookup returns the first pair containing the text, or an empty string, so
                // these values keep their "name=" prefix in the message built below.
                String responseTransactionCode = getValueFromRawString(@"trnApproved", strResult, Log);
                String responseTransactionID = getValueFromRawString(@"trnId", strResult, Log);
                String responseMessageID = getValueFromRawString(@"authCode", strResult, Log);
                // Parse out the error message
                String responseMessageText = getValueFromRawString(@"messageText", strResult, Log);
                String responseOrderNumber = getValueFromRawString(@"ordOrderNumber", strResult, Log);
                String responseUserDefined = getValueFromRawString(@"ref1", strResult, Log);
                String responseAmount = getValueFromRawString(@"trnAmount", strResult, Log);
                String responseDate = getValueFromRawString(@"trnDate", strResult, Log);
                String responseAVS = getValueFromRawString(@"avsMessage", strResult, Log);
                int equalIndex = 0;
                // Example: "trnId=10000001" has '=' at index 5, giving "10000001"; a missing trnId
                // pair gives an empty id.
                equalIndex = responseTransactionID.IndexOf('=');
                transationID = responseTransactionID.Substring(equalIndex + 1);
                // Takes the text after the first '=' of the order number pair. If no
                // ordOrderNumber pair exists, the empty string splits into one element, index 1
                // throws, and the catch returns a failed transaction.
                origOrderNumber = responseOrderNumber.Split('=')[1];

                String _transactionStatus;
                // With errorType=N, an approved result is labelled "Approval" and a declined one
                // "Soft Decline"; the timestamp is appended directly after the label with no
                // space.
                if (Response.isSuccessful)
                {
                    if (pass)
                        _transactionStatus = @"Approval";
                    else
                        _transactionStatus = @"Soft Decline";
                    Log.Forced(@"Transaction Success. Transaction ID: " + transationID);
                    _transactionStatus = _transactionStatus + transactionTime.ToString() + @". "
                                            + responseTransactionCode
                                            + " " + responseMessageID
                                            + " " + responseMessageText
                                            + " " + responseUserDefined
                                            + " " + responseAmount
                                            + " " + responseDate
                                            + " " + responseAVS;
                }
                else
                {
                    // Without errorType=N, an approved flag gives "Error Approval" and otherwise
                    // "Hard Decline"; this message is logged in full, while the success path logs
                    // only the transaction id.
                    if (pass)
                        _transactionStatus = @"Error Approval";
                    else
                        _transactionStatus = @"Hard Decline";

                    _transactionStatus = _transactionStatus + transactionTime.ToString() + @". "
                                            + responseMessageID
                                            + " " + responseMessageText
                                            + " " + responseTransactionCode
                                            + " " + responseUserDefined
                                            + " " + responseAmount
                                            + " " + responseDate
                                            + " " + responseAVS;
                    Log.Forced(_transactionStatus);
                }

                // In use case where orders are placed with existing credit card, need to capture the existing order number for refunds and other actions
                if (orderType.ToLower() == TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Constants.CreditCardTransactionType.Refund)
                    Response.returnOrderNumber = retuOrderNumber;
                // code receives the whole trnApproved pair, for example "trnApproved=1", not just
                // the digit.
                Response.code = responseTransactionCode;
                Response.transactionID = transationID;
                Response.messageID = responseMessageID;
                Response.message = _transactionStatus;
                Response.orderNumber = origOrderNumber;
                Response.avsResponse = responseAVS;
                // Both dates are replaced with the time taken during parsing, overwriting the
                // values set when Response was created.
                Response.transactionDate = transactionTime;
                Response.actualEnd = transactionTime;
                return Response;
            }
            // some other buggy situation occurred
            catch (Exception ex)
            {
                // Any exception here, such as a missing order number pair, gives a failed
                // transaction instead of a partly filled response.
                return Utility.failTransaction(@"CreditCardHelper.Bambora encountered an exception while trying to parseOutput: " + ex.ToString(), Log);
            }
        }



        /// <summary>
        /// Builds up the operation type and status based on teh token and type of message
        /// </summary>
        /// <param name="transactionType"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private GatewayOperation GetPaymentOperationTypeSet(String transactionType, String token)
        {
            // Update and UpdateIfChanged are compared without lowercasing, while Payment and
            // Refund are compared after ToLower; Encrypt passes an already lowercased type. For
            // UpdateIfChanged, a blank token gives the UPDATE operation and a present token gives
            // OPERATION_TYPE_NOT_DEFINED. Types that match no constant get FALSE_NOT_DEFINED as
            // their status, and all other branches use FALSE.
            if (transactionType == Constants.CreditCardTransactionType.Update)
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE, OperationType = Constants.HostedProfileActions.UPDATE };
            }
            else if (transactionType == Constants.CreditCardTransactionType.UpdateIfChanged && !String.IsNullOrWhiteSpace(token))
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE, OperationType = Constants.OperationStatus.OPERATION_TYPE_NOT_DEFINED };
            }
            else if (transactionType == Constants.CreditCardTransactionType.UpdateIfChanged && String.IsNullOrWhiteSpace(token))
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE, OperationType = Constants.HostedProfileActions.UPDATE };
            }
            else if (transactionType.ToLower() == Constants.CreditCardTransactionType.Payment)
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE, OperationType = Constants.HostedProfileActions.PAYMENT };
            }
            else if (transactionType.ToLower() == Constants.CreditCardTransactionType.Refund)
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE, OperationType = Constants.HostedProfileActions.REFUND };
            }
            else
            {
                return new GatewayOperation() { Status = Constants.OperationStatus.FALSE_NOT_DEFINED, OperationType = Constants.OperationStatus.OPERATION_TYPE_NOT_DEFINED };
            }
        }

        /// <summary>
        /// Returns the first element that contains expectedValue anywhere in its text, using an
        /// ordinal, case-sensitive match. When none matches, it returns an empty string, which
        /// callers then strip with IndexOf and Substring without error.
        /// </summary>
        private String getValueFromRawString(String expectedValue, String[] source, Logs Log)
        {
            foreach (String _value in source)
            {
                if (_value.Contains(expectedValue))
                {
                    return _value;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Decodes %XX escapes one code at a time. It finds the first '%', reads the next two
        /// characters as a hexadecimal character code, replaces every occurrence of that escape,
        /// and calls itself again while any '%' remains. Each level trims the result. Example:
        /// "name%20one" gives "name one". A '%' with fewer than two following characters, or with
        /// non-hex characters, throws, and the callers' catch blocks handle that.
        /// </summary>
        public String UrlDecode(String nameValueToReplace, String testValue)
        {
            if (testValue.Contains(nameValueToReplace))
            {
                int equalIndex = 0;
                String postString = @"";
                String post = @"";
                String replacePost = @"";
                equalIndex = testValue.IndexOf(nameValueToReplace);
                post = testValue.Substring(equalIndex + 1, 2);
                replacePost = Convert.ToChar(int.Parse(post, System.Globalization.NumberStyles.HexNumber)).ToString();
                postString = testValue.Replace(nameValueToReplace + post, replacePost);
                if (postString.Contains(nameValueToReplace))
                {
                    postString = UrlDecode(nameValueToReplace, postString);
                    postString = postString.Trim();
                    return postString;
                }
                else
                {
                    postString = postString.Trim();
                    return postString;
                }
            }
            else
            {
                testValue = testValue.Trim();
                return testValue;
            }
        }

        /// <summary>
        /// Handles the reply to a profile request according to the EncryptionResults constants it
        /// contains. On a validation error, the customerCode=token text is removed, trnUpdate
        /// becomes trnNew, IsValidToken is set false on the card and the modified string is posted
        /// again; that second reply replaces the first. Error code 22 and success are only logged,
        /// and the reply is returned unchanged.
        /// </summary>
        private String checkEncryption(String encryptionResponse, String transactionPostString, String gateway, CreditCardRecordItem SelectedCreditCard, Logs Log)
        {
            //Determines if the PaymentVault had an error, if so handle the error sent by PaymentVault if not return the repsonse
            if (encryptionResponse.Contains(Constants.EncryptionResults.BAMBORA_VALIDATION_ERROR))
            {
                Log.Forced(@"PaymentVault experienced an error.  Resending transaction without 'value'");
                transactionPostString = transactionPostString.Replace(@"customerCode=" + SelectedCreditCard.Token, "");
                transactionPostString = transactionPostString.Replace(@"operationType=trnUpdate", @"operationType=trnNew");
                // This false flag lets GetResultFromEncryptionResponse store the newly issued
                // token for a change request instead of keeping the rejected one.
                SelectedCreditCard.IsValidToken = false;
                encryptionResponse = sendPOST(transactionPostString, gateway, Log);
            }
            else if (encryptionResponse.Contains(Constants.EncryptionResults.BAMBORA_ERROR_CODE22))
            { // Other case for an error, this is to update Payment Profile, and the path is not as straight forward
                Log.Forced(@"The token is not recognized for Payment Profile update");
            }
            else if (encryptionResponse.Contains(Constants.EncryptionResults.BAMBORA_ENCRYPTION_SUCCESS))
            { // This is the success response from bambora
                Log.Forced(@"Payment information updated Success, the value returned is the 'token'");
            }
            return encryptionResponse;
        }

        /// <summary>
        /// Builds the logged copy of a post string by masking the card number, all four credentials
        /// and, when present, the token. The CVD is masked only where the literal text "trnCardCvd"
        /// is directly followed by the CCV, which is then replaced with "trnCardCvd***".
        /// </summary>
        private String maskPostString(String postURL, CreditCardRecordItem SelectedCreditCard)
        {
            string maskedPost = postURL;
            maskedPost = Utility.maskData(SelectedCreditCard.CardNumber, maskedPost, true, true);
            maskedPost = Utility.maskData(_accountNumber, maskedPost, true, true);
            maskedPost = Utility.maskData(_apiPasskey, maskedPost, true, true);
            maskedPost = Utility.maskData(_transactionUserName, maskedPost, true, true);
            maskedPost = Utility.maskData(_transactionPassword, maskedPost, true, true);
            if (!String.IsNullOrWhiteSpace(SelectedCreditCard.Token))
                maskedPost = Utility.maskData(SelectedCreditCard.Token, maskedPost, true, true);
            if (maskedPost.Contains(@"trnCardCvd"))
                maskedPost = maskedPost.Replace(@"trnCardCvd" + SelectedCreditCard.CCV, @"trnCardCvd***");
            return maskedPost;
        }

        /// <summary>
        /// Holds the operation type and status chosen by GetPaymentOperationTypeSet; StatusCode "0"
        /// and StatusMessage "Success" are fixed defaults that BuildPostString sends with every
        /// profile request.
        /// </summary>
        private class GatewayOperation
        {
            public String StatusCode = @"0";
            public String StatusMessage = @"Success";
            public String OperationType { get; set; }
            public String Status { get; set; }
        }
    }
}
