/*
 * Creates and updates stored card token profiles and runs sales and refunds against the EPN
 * gateway by posting form fields to one fixed endpoint. Each public wrapper calls either
 * createOrUpdateTokenProfile or runTransaction. These build a post string with
 * Utility.appendPostURL, pass it through cleanPostString, send it with sendPOST, and parse the
 * comma-separated reply into an EncryptionResponse or TransactionResponse. The account ID,
 * restrict key and password come from the four-argument constructor and are shared by every call.
 * The configuration's Rgb and Key values encrypt returned tokens and decrypt stored ones. Each
 * level catches its own exceptions and returns a failure object instead of throwing.
 */
using System;
using System.Linq;
using System.Web;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers
{
    using Models;
    using Enums;
    using System.Text.RegularExpressions;

    public class EpnHelper : CreditCardHelper, ICreditCardHelper
    {
        /// <summary>
        /// Gateway account ID. It is sent as the user ID field of every post, masked in logged
        /// posts, and compared with two fixed values to choose the wording of response messages.
        /// </summary>
        private string _accountID { get; set; }
        /// <summary>
        /// Password kept only so maskEpnSensitiveData can hide it in logged posts; neither post
        /// builder sends it.
        /// </summary>
        private string _password { get; set; }
        /// <summary>
        /// Restrict key. The token builder sends it when it is not blank, and the transaction
        /// builder sends it every time.
        /// </summary>
        private string _restrictKey { get; set; }
        /// <summary>
        /// Supplies the Rgb and Key values passed to encryptString and decryptString for card
        /// tokens.
        /// </summary>
        private Configuration _config { get; set; }

        /// <summary>
        /// Every token and transaction request from this class is posted to this one endpoint.
        /// </summary>
        private const string endPoint = "https://www.eprocessingnetwork.com/cgi-bin/tdbe/transact.pl";
        private const string COMMA = ",";
        /// <summary>
        /// Compared with the second character of the reply's first field, which
        /// parseEpnReturnString expects to be preceded by a quote.
        /// </summary>
        private const string EPN_API_SUCCESS_CODE = "Y";
        /// <summary>
        /// This prefix and the two quote constants below rebuild a reply with only the last four
        /// token characters visible, for example a token field "abcd5678" becomes ,"****5678".
        /// </summary>
        private const string EPN_STAR_VALUE = "****";
        private const string COMMAS_STAR_VALUE = ",\"";
        private const string STAR = "\"";

        public EpnHelper() { }

        /// <summary>
        /// All three credentials must be non-blank or an ArgumentException is thrown; config is
        /// stored as given.
        /// </summary>
        public EpnHelper(string accountId, string password, string restrictKey, Configuration config)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(restrictKey))
            {
                // This pretty much should never happen, but if it does deal with the issue.
                throw new ArgumentException("Unable to establish connection");
            }

            this._accountID = accountId;
            this._password = password;
            this._restrictKey = restrictKey;
            this._config = config;
        }

        /// <summary>
        /// A transaction wrapper function to call CreateToken and process the response
        /// This is mainly to keep the pattern consistent across the various gateways
        /// </summary>
        public EncryptionResponse CreateToken(
            CreditCardRecordItem card,
            Logs log)
        {
            // This failure default is replaced by the result of createOrUpdateTokenProfile, which
            // returns its own failure objects rather than throwing.
            var er = new EncryptionResponse();
            er.isSuccessful = false;

            try
            {
                // The operation constant reaches parseEncryptionResponse, where it only affects
                // the wording of an invalid-credentials message.
                er = createOrUpdateTokenProfile(card, Constants.EPN_CREATETOKEN, log);
                return er;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Exception occured: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// A transaction wrapper function to call UpdateTokenDetails and process the response
        /// This is mainly to keep the pattern consistent across the various gateways
        /// </summary>
        public EncryptionResponse UpdateTokenDetails(
            CreditCardRecordItem card,
            Logs log)
        {
            var er = new EncryptionResponse();
            er.isSuccessful = false;

            try
            {
                // The stored token is decrypted into card.Token first, so the token profile post
                // can send the existing token when the card is marked as holding a valid one. With
                // a blank EncryptedToken, card.Token keeps whatever it already held.
                if(!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    card.Token = decryptString(card.EncryptedToken,_config.Rgb,_config.Key);
                }
                er = createOrUpdateTokenProfile(card, Constants.EPN_UPDATETOKENPROFILE, log);
                return er;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Exception occured: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Wrapper for sales transactions
        /// Refund is the more complicated function, so this function is set up as a wrapper for the simpler sale transaction type
        /// </summary>
        /// <param name="card"> Credit Card Object </param>
        /// <param name="total"> Total amount </param>
        /// <param name="log"> </param>
        /// <returns></returns>
        public TransactionResponse Sale(CreditCardRecordItem card, decimal total, Logs log)
        {
            // These failure defaults are replaced by whatever runTransaction returns; only an
            // exception thrown outside it uses failTransaction here.
            var tr = new TransactionResponse();
            tr.isSuccessful = false;
            tr.transactionDate = DateTime.Now;
            tr.actualEnd = DateTime.Now;

            try
            {
                // A sale passes no previous order or transaction ID; the card's token is sent.
                tr = runTransaction(card, total, Constants.EPN_SALE, null, null, log);
                return tr;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Exception occured: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Wrapper for refund transactions
        /// </summary>
        /// <param name="card"> credit card object </param>
        /// <param name="total"> total amount </param>
        /// <param name="previousOrderNumber"> tied to: 3.3 Optional PostBack Fields (Most Used) </param>
        /// <param name="previousTransactionId"> tied to: 3.3 Optional PostBack Fields (Most Used) </param>
        /// <param name="log"> </param>
        /// <returns></returns>
        public TransactionResponse Refund(CreditCardRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            var tr = new TransactionResponse();
            tr.isSuccessful = false;
            tr.transactionDate = DateTime.Now;
            tr.actualEnd = DateTime.Now;

            try
            {
                // The previous order number is not posted; it only comes back as
                // returnOrderNumber. For a refund the previous transaction ID is posted in the
                // token field.
                tr = runTransaction(card, total, Constants.EPN_REFUND, previousOrderNumber, previousTransactionId, log);
                return tr;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Exception occured: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Generic operation for creating and/or updating token profiles for EPN that consolidated code
        /// </summary>
        /// <returns>Success or failure encryption response object or throws an exception for the calling functions to handle</returns>
        private EncryptionResponse createOrUpdateTokenProfile(
            CreditCardRecordItem card,
            string operation,
            Logs log)
        {
            var er = new EncryptionResponse();
            er.isSuccessful = false;

            try
            {
                // A token profile request moves from builder to cleaner to sender to parser. A
                // null from the builder or from sendPOST stops the chain with a failure response.
                string post = string.Empty;
                string trans_type = "A0";

                string response = string.Empty;
                string postStringMasked = string.Empty;
                string postString = string.Empty;

                //Allow only EPN, might want to duplicate as applicable if supporting multiple gateways
                if (card.SelectedGateway == CreditCardGatewaysEnum.ePN)
                {
                    log.Info("Selected Gateway: EPN");
                }
                else
                {
                    return Utility.failEncryption("Unsupported operation", log);
                }

                //Construct Post String
                post = buildCreateOrUpdateTokenProfilePost(post, trans_type, card, log);
                // The builder returns null only when it caught an exception, which it has already
                // logged.
                if (post == null)
                    return Utility.failEncryption("GetToken failed", log);

                // The gateway enum's integer value tells cleanPostString which gateway's
                // formatting to apply.
                postString = cleanPostString(post, (int)card.SelectedGateway);

                // The masked copy is used only for the log line; the unmasked postString is what
                // gets sent.
                postStringMasked = maskEpnSensitiveData(postString, card);
                log.Info("About to make POST Request.");
                log.Info("MaskedPostString: " + postStringMasked);
                response = sendPOST(postString, endPoint, log);
                if (response == null)
                    return Utility.failEncryption("Error calling sendPOST function", log);

                log.Forced("Response");
                log.Trace("Parsing Response Data.");

                // parseEncryptionResponse fills the result, including the encrypted token on
                // success.
                er = parseEncryptionResponse(card, operation, response, log);
                return er;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Exception occured: " + ex.ToString(), log);
            }
        }

        private string buildCreateOrUpdateTokenProfilePost(string post, string trans_type, CreditCardRecordItem card, Logs log)
        {
            try
            {
                // The token profile request always uses this type code, whatever value the caller
                // passed in.
                trans_type = "A0";

                string transaction_type_description = string.Empty;
                string address = string.Empty;

                // Address2 is joined to Address1 with one space and the result is trimmed, for
                // example "1 Main St" and "Apt 2" give "1 Main St Apt 2". Address1 must not be
                // null, otherwise the exception path returns null.
                if (!string.IsNullOrWhiteSpace(card.Address2))
                    address = (card.Address1 + " " + card.Address2).Trim();
                else
                    address = card.Address1.Trim();

                post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_TYPE, Constants.EPN_TRANSACTION_TYPE_DESC);
                post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_TYPE_CODE, trans_type);//Required!
                post = Utility.appendPostURL(post, Constants.EPN_USERID, _accountID);//Required!
                if (!string.IsNullOrWhiteSpace(_restrictKey))
                    post = Utility.appendPostURL(post, Constants.EPN_RESTRICTKEY, _restrictKey);//Optional but required if IP is restricted
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                    post = Utility.appendPostURL(post, Constants.EPN_FIRSTNAME, card.FirstName);//Required!
                if (!string.IsNullOrWhiteSpace(card.LastName))
                    post = Utility.appendPostURL(post, Constants.EPN_LASTNAME, card.LastName);//Required!

                // A card with a valid token sends both the token and the card number and leaves
                // the profile description empty. Without one only the card number is sent, and the
                // description field is set to the new-token constant.
                if (card.IsValidToken)
                {
                    post = Utility.appendPostURL(post, Constants.EPN_TOKEN, card.Token);
                    post = Utility.appendPostURL(post, Constants.EPN_CARD_NUM, card.CardNumber);
                }
                else
                {
                    post = Utility.appendPostURL(post, Constants.EPN_CARD_NUM, card.CardNumber);//Required if no token!
                    transaction_type_description = Constants.EPN_NEW_TOKEN;
                }

                // The description field is appended even when empty, so it is present in every
                // token post.
                post = Utility.appendPostURL(post, Constants.EPN_NEW_PROFILE_DESCRIPTION, transaction_type_description);

                // When a CCV is present, the check code field and the CCV value field are both
                // added; with no CCV neither field is sent.
                if (!string.IsNullOrWhiteSpace(card.CCV))
                {
                    transaction_type_description = Constants.EPN_USERCHECK;
                    if (transaction_type_description == Constants.EPN_USERCHECK)
                    {
                        post = Utility.appendPostURL(post, Constants.EPN_CARD_CODE, transaction_type_description);
                        post = Utility.appendPostURL(post, Constants.EPN_CARD_VALUE, card.CCV);//Optional unless doing a Authentication check for a new card, in which case it's required
                    }

                }

                // trans_type is set at the top of this method, so the transaction code field is
                // added on every build.
                if (!string.IsNullOrWhiteSpace(trans_type))
                {
                    post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_CODE, "D1");
                }

                // Expiration month and year are sent as their plain ToString values.
                post = Utility.appendPostURL(post, Constants.EPN_CARD_EXP_MONTH, card.ExpirationMonth.ToString());//Required!
                post = Utility.appendPostURL(post, Constants.EPN_CARD_EXP_YEAR, card.ExpirationYear.ToString());//Required!
                post = Utility.appendPostURL(post, Constants.EPN_BILLING_ADDRESS, address);

                post = Utility.appendPostURL(post, Constants.EPN_ZIP_CODE, card.ZipCode);

                return post;
            }
            catch (Exception ex)
            {
                // Any exception while building is logged and turned into null, which
                // createOrUpdateTokenProfile reports as a failed token request.
                log.Forced("Exception caught: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The reply is split on bare commas with no handling of quotes, so a comma inside a quoted
        /// field shifts every later index. Index 4 is read as the token, and a reply with fewer
        /// than five fields ends in the catch block as a failure.
        /// </summary>
        public EncryptionResponse parseEncryptionResponse(CreditCardRecordItem card, string operation, string strResponse, Logs log)
        {
            var er = new EncryptionResponse();
            er.isSuccessful = false;
            try
            {
                string[] arrResponse;
                string errCode;
                string maskedToken;
                string response = string.Empty;

                arrResponse = strResponse.Split(new[] { COMMA },StringSplitOptions.None);
                // The first field is taken as the response code, with any quotes removed, and
                // appears in the success message.
                errCode = arrResponse[0];

                //e.g. if key value is \"1001\" remove the \" and \" and replace with only 1001
                if (errCode.Contains("\""))
                {
                    errCode = Utility.removeQuotes(errCode);
                }

                // The helper returns the original reply when its format is accepted, or an error
                // text starting with a fixed prefix. That prefix is tested below.
                strResponse = parseEpnReturnString(strResponse, log);
                if (string.IsNullOrWhiteSpace(strResponse))
                    return Utility.failEncryption("Unable to parse token response. Null response.", log);

                er.cardNumber = card.CardNumber;

                // A credentials rejection returns a failure with no encrypted token and a
                // timestamped message kept under 250 characters. The extra Invalid Token wording
                // is added only when the card held a valid token and the operation, lowercased,
                // equals "1001".
                if (strResponse.Contains("Invalid username and/or password"))
                {
                    if (card.IsValidToken && operation.ToLower() == "1001") strResponse = "Invalid Token:" + strResponse + "passed in";

                    strResponse = DateTime.Now.ToString() + " : " + strResponse;
                    if (strResponse.Length > 250) strResponse = strResponse.Substring(0, 249);
                    er.message = strResponse;
                    er.isValidToken = false;
                    er.encryptedToken = string.Empty;
                    log.Forced("ERROR: " + strResponse);
                    er.isSuccessful = false;
                    return er;
                }

                // A declined or malformed reply fails the encryption.
                if (strResponse.StartsWith("respArr count is unexpected in getToken response"))
                    return Utility.failEncryption(strResponse, log);

                // The fifth field, with quotes removed and trimmed, is the plain token returned by
                // the gateway.
                maskedToken = Utility.removeQuotes(arrResponse[4]).Trim();
                response = Utility.maskData(maskedToken, maskedToken, false, false);

                //encrypt token
                er.encryptedToken = encryptString(maskedToken, _config.Rgb, _config.Key).Trim();
                er.isValidToken = true;

                // The two listed account IDs get the Token wording and every other account gets
                // the Transaction wording; both carry the response code.
                if (_accountID == "imail" || _accountID == "PC_TEST")
                    response = "Token response code: " + errCode;
                else
                    response = "Transaction response code: " + errCode;

                // The message is prefixed with the local time and, if longer than 250 characters,
                // cut to its first 249.
                response = DateTime.Now.ToString() + " : " + response;
                if (response.Length > 250) response = response.Substring(0, 249);
                er.message = response;
                log.Trace("About to return encryption response...");

                er.isSuccessful = true;
                er.isValidToken = true;
                // transactionID receives the fifth field exactly as split, without the quote
                // removal and trimming applied to the token above.
                er.transactionID = arrResponse[4];
                log.Forced(response);
                return er;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Exception occured: " + ex.ToString(), log);
            }

        }

        public TransactionResponse runTransaction(CreditCardRecordItem card, decimal total, string operation, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            var tr = new TransactionResponse();
            tr.isSuccessful = false;
            tr.transactionDate = DateTime.Now;
            tr.actualEnd = DateTime.Now;

            try
            {
                var postString = string.Empty;
                string maskedPostString = string.Empty;
                var response = string.Empty;
                var request = string.Empty;

                //Hard coding for EPN. If Support for multiple gateways some this validation might want to be moved to the main plugin logic
                //Allow only EPN, might want to duplicate as applicable if supporting multiple gateways
                if (card.SelectedGateway == CreditCardGatewaysEnum.ePN)
                {
                    log.Trace("Selected Gateway: EPN");
                }
                else
                {
                    return Utility.failTransaction("Unsupported operation", log);
                }

                // The stored token is decrypted for every operation, including refunds, which post
                // previousTransactionId instead. A card whose EncryptedToken cannot be decrypted
                // fails through the catch block.
                card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);

                //Construct Post String
                postString = buildRunTransactionPost(postString, total, operation, previousTransactionId, card, log);
                if (postString == null)
                {
                    return Utility.failTransaction("Unable to build post string.", log);
                }

                // The post is cleaned with the gateway's integer value, as on the token path.
                postString = this.cleanPostString(postString,(int)card.SelectedGateway);

                log.Info("About to make POST Request.");
                // sendPOST returns null when the call fails. For refunds the failure message adds
                // a hint about voiding batched transactions.
                response = sendPOST(postString, endPoint, log);
                if (response == null)
                {
                    string message = "Error calling sendPOST function";
                    if (operation.ToLower() == Constants.EPN_REFUND) message += ", this usually means that you're voiding a transaction that " +
                        "has been batched and cannot be voided. Try again with operation set to refund.";
                    return Utility.failTransaction(message, log);
                }

                log.Forced("Response: ");
                // Parsing turns the raw comma-separated reply into success, message, order number
                // and transaction ID.
                tr = parseEpnTransactionResponse(card, response, operation, previousOrderNumber, maskedPostString, request, log);

                return tr;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Exception occured: " + ex.ToString(), log);
            }

        }

        /// <summary>
        /// Use what was passed in to construct a proper run transaction POST - This would need to be reworked if you wanted to support Non-Auth/Capture
        /// </summary>
        /// <returns>If this function returns a non-empty string it is a constructed POST string and can be POSTed, or it will return an empty string if building the POST failed.</returns>
        private string buildRunTransactionPost(string post, decimal total, string operation, string previousTransactionId, CreditCardRecordItem card, Logs log)
        {
            try
            {
                var full_street_address = string.Empty;
                // The invariant culture keeps a period as the decimal separator whatever the
                // server's culture is, for example 12.5m is posted as "12.5".
                var strTotal = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var transtype = "D1";

                // Unlike the token builder, this address is not trimmed. A null Address1 with no
                // Address2 posts an empty or null value, depending on appendPostURL.
                if (!string.IsNullOrWhiteSpace(card.Address2))
                    full_street_address = (card.Address1 + " " + card.Address2);
                else
                    full_street_address = card.Address1;

                //Setup POST Fields
                string token = string.Empty;
                post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_TYPE, Constants.EPN_TRANSACTION_TYPE_DESC);
                post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_TYPE_CODE, operation);
                log.Trace("Setting Previous Order ID: " + operation);

                // For a refund previousTransactionId is sent in the token field. For anything else
                // the stored card token is sent.
                if (operation.ToLower() == Constants.EPN_REFUND)
                    token = previousTransactionId;
                else
                    token = card.Token;

                // The restrict key is appended here without a blank check, unlike the token
                // profile builder.
                post = Utility.appendPostURL(post, Constants.EPN_USERID, _accountID);
                post = Utility.appendPostURL(post, Constants.EPN_TOKEN, token);
                post = Utility.appendPostURL(post, Constants.EPN_TRANSACTION_CODE, transtype);
                post = Utility.appendPostURL(post, Constants.EPN_RESTRICTKEY, _restrictKey);
                post = Utility.appendPostURL(post, Constants.EPN_TOTAL, strTotal);//Process Transaction.
                post = Utility.appendPostURL(post, Constants.EPN_COMPANY, card.Company);
                post = Utility.appendPostURL(post, Constants.EPN_CARD_EXP_MONTH, card.ExpirationMonth.ToString());//Required
                post = Utility.appendPostURL(post, Constants.EPN_CARD_EXP_YEAR, card.ExpirationYear.ToString());
                post = Utility.appendPostURL(post, Constants.EPN_ADDR, full_street_address);
                post = Utility.appendPostURL(post, Constants.EPN_ZIP, card.ZipCode);

                return post;
            }
            catch (Exception ex)
            {
                log.Forced("Exception occured: " + ex.ToString());
                // On an exception this returns an empty string rather than null.
                return string.Empty;
            }

        }

        /// <summary>
        /// Given a comma separated response parse to get the desired response for it and an appropriate message
        /// </summary>
        /// <param name="card"> The credit card object </param>
        /// <param name="response"> response from the gateway </param>
        /// <param name="operation"> operation being executed  </param>
        /// <param name="previousOrderNumber"> previousOrderNumber </param>
        /// <param name="postString"> </param>
        /// <param name="responseString"> </param>
        /// <param name="log"></param>
        /// <returns> </returns>
        private TransactionResponse parseEpnTransactionResponse(CreditCardRecordItem card, string response, string operation, string previousOrderNumber, string postString, string responseString, Logs log)
        {
            var tr = new TransactionResponse();
            tr.isSuccessful = false;
            tr.transactionDate = DateTime.Now;
            tr.actualEnd = DateTime.Now;

            try
            {
                // A reply with no comma at all is treated as a plain error text and returned as
                // the failure message.
                if (!response.Contains(","))
                {
                    return Utility.failTransaction(response, log);
                }
                var responseArray = response.Split(new[] { COMMA },StringSplitOptions.None);

                //Null response from Server
                if (operation.ToLower() == Constants.EPN_REFUND && response.Contains("Unable to obtain response from Payment Gateway."))
                {
                    return Utility.failTransaction("Unable to call REFUND function this means you should reIssue the function an additional time with the same data, because the refund was unable to be communicated to the gateway.", log);
                }

                string returnValue = string.Empty;
                string returnField = string.Empty;
                // Non-refund messages include the second field. For a sale the message is field0 :
                // field1 : field3, and for a refund it is field0 : field3, each field unquoted and
                // trimmed.
                if (operation.ToLower() != Constants.EPN_REFUND)
                {
                    returnField += " : ";
                    returnField += Utility.removeQuotes(responseArray[1]).Trim();
                }
                returnValue += Utility.removeQuotes(responseArray[0]).Trim();
                returnValue += returnField;
                returnValue += " : ";

                // The fourth field is the order number and the fifth the transaction ID. A reply
                // with fewer than five fields fails through the catch block.
                var orderNumber = Utility.removeQuotes(responseArray[3]).Trim();
                returnValue += orderNumber;
                var transactionID = Utility.removeQuotes(responseArray[4]).Trim();
                var actualStart = DateTime.Now;
                var errResponse = returnValue.ToString();

                // The status letter is the message's first character, or its second if the first
                // is a quote. For example "YAPPROVED : 123" gives "Y".
                if (errResponse.Substring(0, 1) == '"'.ToString())
                    errResponse = errResponse.Substring(1, 1);
                else
                    errResponse = errResponse.Substring(0, 1);

                // Success is set when the message holds any of three gateway phrases, or when the
                // status letter is y in either case; otherwise isSuccessful stays false.
                if (returnValue.Contains("APPROVED: Transaction successful") || returnValue.Contains("PARTIALLY APPROVED") || returnValue.Contains("IDENTIFICATION BAD") || errResponse.ToLower() == "y")
                {
                    log.Forced("Transaction complete, TransactionID" + transactionID);
                    tr.isSuccessful = true;
                }

                // The two listed account IDs get a prefixed message; all other accounts get the
                // bare message.
                if (_accountID == "imail" || _accountID == "PC_TEST") tr.message = "Token transaction response: " + returnValue;
                else tr.message = returnValue;

                // Only refunds echo the caller's previous order number back as returnOrderNumber.
                if (operation.ToLower() == Constants.EPN_REFUND) tr.returnOrderNumber = previousOrderNumber;

                // A blank transaction ID leaves tr.transactionID unset, while the order number is
                // always copied, even when empty.
                if (!string.IsNullOrWhiteSpace(transactionID)) tr.transactionID = transactionID;
                tr.orderNumber = orderNumber;
                // Both dates are overwritten with the time taken after splitting the reply.
                tr.transactionDate = actualStart;
                tr.actualEnd = actualStart;

                return tr;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Exception occured when parsing transaction response: " + ex.Message, log);
            }
        }

        private string parseEpnReturnString(string cardResponse, Logs log)
        {
            string[] arrResponse;
            string theToken = string.Empty;
            string errorResponse = string.Empty;

            // The token reply must split into exactly five comma-separated fields, and the first
            // field is expected to start with a quote followed by the status letter.
            arrResponse = cardResponse.Split(new[] { COMMA },StringSplitOptions.None);
            // The token reply must split into exactly five comma-separated fields. Any other count
            // returns a non-empty error text rather than null, which the caller tests for.
            if (arrResponse.Count() != 5)
            {
                log.Forced("respArr count is unexpected in getToken response" + cardResponse.ToString());
                return "respArr count is unexpected in getToken response" + cardResponse;
            }
            else if (arrResponse.Count() == 5)
            {
                // When the letter is not Y, the fifth field loses its quotes and all but its last
                // four characters are replaced by stars. For example "abcd5678" becomes
                // "****5678". The returned error text carries the fixed prefix. A token shorter
                // than four characters throws instead.
                if (arrResponse[0].Substring(1, 1).ToUpper() != EPN_API_SUCCESS_CODE)
                {
                    theToken = arrResponse[4];
                    theToken = Utility.removeQuotes(theToken);
                    theToken = EPN_STAR_VALUE + theToken.Substring(theToken.Length - 4);
                    errorResponse = arrResponse[0] + COMMA + arrResponse[1] + COMMA + arrResponse[2] + COMMA + arrResponse[3] + COMMAS_STAR_VALUE + theToken + STAR;
                    return "respArr count is unexpected in getToken response" + errorResponse;
                }
            }
            //mask the token vlaue and token provider value
            theToken = arrResponse[4];
            theToken = Utility.removeQuotes(theToken);
            theToken = EPN_STAR_VALUE + theToken.Substring(theToken.Length - 4);
            errorResponse = arrResponse[0] + COMMA + arrResponse[1] + COMMA + arrResponse[2] + COMMA + arrResponse[3] + COMMAS_STAR_VALUE + theToken + STAR;
            return cardResponse;
        }

        /// <summary>
        /// Produces a copy of the post for logging. Password, account ID, token and card number are
        /// handed to Utility.maskData, the CCV field with its value is replaced by a redaction
        /// note, and the restrict key is replaced by stars.
        /// </summary>
        private string maskEpnSensitiveData(string postStringUnmasked, CreditCardRecordItem card)
        {
            string returnValue = postStringUnmasked;
            returnValue = Utility.maskData(_password, returnValue, true, true);
            returnValue = Utility.maskData(_accountID, returnValue, true, true);
            returnValue = Utility.maskData(card.Token, returnValue, true, true);
            returnValue = Utility.maskData(card.CardNumber, returnValue, true, true);

            if (!string.IsNullOrWhiteSpace(card.CCV))
            {
                // The CCV is matched together with its field name, so the same digits elsewhere in
                // the post are left as they are.
                string strCCV = Constants.EPN_CARD_VALUE + card.CCV;
                returnValue = returnValue.Replace(strCCV, "[CCV DATA REDACTED FROM LOG]");
            }

            // A restrict key equal to "None" is left visible, and so is a blank one.
            if (!String.IsNullOrWhiteSpace(_restrictKey) && _restrictKey != "None")
            {
                if (returnValue.Contains(_restrictKey))
                    returnValue = returnValue.Replace(_restrictKey, "********");
            }

            return returnValue;
        }
    }
}
