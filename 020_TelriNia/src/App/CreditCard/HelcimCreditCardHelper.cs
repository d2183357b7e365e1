/*
 * Runs card tokenization, sales and refunds against one card processor over HTTP POST, using one
 * of two request and reply formats chosen once in the constructor. With the legacy flag set, the
 * public methods build posts with the legacy parameter names, send them to the testing or
 * production URL chosen from the mode, and split the reply into name/value pairs. Otherwise they
 * build posts with the other parameter set, send them to the same URL choice, and read XML nodes
 * from the reply. On the XML path, tokenization may first create a customer record and then feed
 * its code into the card post. New card references are encrypted with the configuration's Rgb and
 * Key, and updates decrypt a stored one with the same pair. Outside the constructor, failures come
 * back as failed response objects built by Utility.
 */
#region Namespace
using System;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Resx;
#endregion

namespace App.CreditCard
{
    /// <summary>
    /// Card-processor helper with two wire formats. Under the legacy flag it posts query strings to
    /// a URL chosen by mode and reads query-string replies. Otherwise it posts to the same URL and
    /// reads XML replies. Every public method returns a failed response object instead of
    /// throwing.
    /// </summary>
    internal class HelcimCreditCardHelper : CreditCardHelper, ICreditCardHelper
    {
        #region Parameters

        /// <summary>
        /// Account identifier sent in every post, under Param_AccountID on the XML path and
        /// Param_Legacy_AccountID on the legacy path. maskPostString masks it out of the logged
        /// copy of transaction posts.
        /// </summary>
        private string _accountID { get; set; }
        /// <summary>
        /// API token sent with the account id in every post. maskPostString masks it only when it
        /// is not blank.
        /// </summary>
        private string _apiToken { get; set; }
        /// <summary>
        /// Compared in lowercase with two different resources. XRM_TXSTAGE picks the testing URL
        /// over production, and XRM_TESTMODE sets the Param_Post_Rules flag to VALUE_TRUE. The two
        /// checks are independent, so a mode that matches one says nothing about the other. Either
        /// resource can only match if its text is lowercase.
        /// </summary>
        private string _mode { get; set; }
        /// <summary>
        /// Set once in the constructor. Each public method reads it to choose the query-string path
        /// (createRequest, createSaleFull) or the XML path (createSale, createCharge).
        /// </summary>
        private bool _legacy { get; set; }
        /// <summary>
        /// Supplies the Rgb and Key pair used to encrypt new card references and decrypt stored
        /// ones, plus the debug flag read at the start of createSale and createRequest.
        /// </summary>
        private Configuration _config { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every field at its default: strings null, _legacy false and no configuration. The
        /// public methods then take the XML path with no credentials or keys.
        /// </summary>
        public HelcimCreditCardHelper()
        {
        }

        /// <summary>
        /// Validates the four credential strings, derives the legacy flag from the gateway name and
        /// stores the rest. The configuration is not checked here. A null one is only noticed when
        /// a method reads from it, and that error lands in the method's catch block as a failed
        /// response.
        /// </summary>
        public HelcimCreditCardHelper(string accountID,
                                string apiToken, 
                                string selectedGateway,
                                string apiMode, 
                                Configuration configuration)
        {
            // Throws before any field is set if any of the four strings is null, empty or
            // whitespace. This is the only place in the class that throws to its caller; every
            // other method returns a failed response instead.
            if (string.IsNullOrWhiteSpace(accountID) || string.IsNullOrWhiteSpace(selectedGateway) || string.IsNullOrWhiteSpace(apiMode) || string.IsNullOrWhiteSpace(apiToken))
            {
                throw new ArgumentException(TelriNiaXrmHelperCreditCardResx.Authentication_Required);
            }
            _accountID = accountID;
            _legacy = false;

            // Lowercases the gateway name before comparing it with Cert_USAePay, so the caller's
            // casing does not matter. The match only succeeds if the resource text is itself
            // lowercase. A match turns on the query-string path for every later call on this
            // instance.
            if (selectedGateway.ToLower() == TelriNiaXrmHelperCreditCardResx.Cert_USAePay)
                _legacy = true;
            else
                _legacy = false;
            _apiToken = apiToken;
            _mode = apiMode;
            _config = configuration;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Create new stored token w/ processsing provider
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public EncryptionResponse CreateToken(CreditCardRecordItem card, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;
            try
            {
                // Passes the same REQ_ADD_CUST_V1 action on both paths. createRequest forwards it
                // only to ParseFindCard. createSale uses it in the customer post and in the reply
                // wording, where any action other than ACTION_UPDATE_CUSTOMER counts as a create.
                if(_legacy)
                    encryptionResponse = createRequest(card, TelriNiaXrmHelperCreditCardResx.REQ_ADD_CUST_V1, log);
                else
                    encryptionResponse = createSale(card, TelriNiaXrmHelperCreditCardResx.REQ_ADD_CUST_V1, log);
                return encryptionResponse;
            }
            catch (Exception ex)
            {
                // ex.ToString() puts the exception type, message and stack trace into the failure
                // message that Utility.failEncryption logs and returns.
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_CreateToken + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Update stored token profile w/ processing provider
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public EncryptionResponse UpdateTokenDetails(CreditCardRecordItem card, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;
            try
            {
                // Decrypts a stored encrypted reference into card.Token with the configuration's
                // Rgb and Key, the same pair encryptString used when the reference was issued.
                // This writes to the caller's card object. A card with a blank EncryptedToken
                // keeps whatever Token it already had.
                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                    card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);
                // Passes REQ_UPD_CUST_V1, which is compared in lowercase with
                // ACTION_UPDATE_CUSTOMER further down. On a match, a failed reply for a card whose
                // IsValidToken is set gets the update wording instead of the create-token wording.
                if (_legacy)
                    encryptionResponse = createRequest(card, TelriNiaXrmHelperCreditCardResx.REQ_UPD_CUST_V1, log);
                else
                    encryptionResponse = createSale(card, TelriNiaXrmHelperCreditCardResx.REQ_UPD_CUST_V1, log);
                return encryptionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_UpdateTokenDetails + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Sale Transaction w/ processing provider
        /// </summary>
        /// <param name="card"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public TransactionResponse Sale(CreditCardRecordItem card, decimal total, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;

            try
            {
                // Sends legacy accounts through createSaleFull, which posts query-string
                // parameters and parses a name/value reply. Other accounts go through createCharge
                // and its XML reply. Both charge the plain reference in card.Token, not a card
                // number. Sale passes null for both previous values, which only refunds read.
                if (_legacy)
                    transactionResponse = createSaleFull(card, total, TelriNiaXrmHelperCreditCardResx.REQ_SALE, null, null, log);
                else
                    transactionResponse = createCharge(card, total, TelriNiaXrmHelperCreditCardResx.REQ_SALE, null, null, log);

                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_CreditCardSale + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Return Transaction w/ processing provider
        /// </summary>
        /// <param name="card"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public TransactionResponse Refund(CreditCardRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;

            try
            {
                // Follows the same two routes as Sale, using REQ_REFUND. Both builders reject a
                // null previousTransactionId, and that becomes a failed response rather than an
                // exception. On success both parsers copy previousOrderNumber into
                // returnOrderNumber.
                if (_legacy)
                    transactionResponse = createSaleFull(card, total, TelriNiaXrmHelperCreditCardResx.REQ_REFUND, previousOrderNumber, previousTransactionId, log);
                else
                    transactionResponse = createCharge(card, total, TelriNiaXrmHelperCreditCardResx.REQ_REFUND, previousOrderNumber, previousTransactionId, log);

                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Refund + ex.ToString() , log);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs the XML-path token flow in order: check the gateway, pick the URL, make sure there
        /// is a customer code, post the card details under that code, then hand the XML reply to
        /// ParseGatewayResponse. The customer code is created with its own post when the card has
        /// none. Each step that yields null returns a failed response at once, so later steps run
        /// only on usable input.
        /// </summary>
        private EncryptionResponse createSale(CreditCardRecordItem card, string action, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;
            try
            {
                bool logging = _config.debug;
                string customerPostString = string.Empty;
                string response = string.Empty;
                string responseFromServer = string.Empty;
                string code = string.Empty;
                string message = string.Empty;
                string customerToken = string.Empty;
                string postString = string.Empty;

                //Step 1: Ensure Gateway is Helcim
                if (card.SelectedGateway == CreditCardGatewaysEnum.Helcim)
                {
                    log.Info(TelriNiaXrmHelperCreditCardResx.Gateway_Helcim);
                }
                else
                {
                    // Rejects any gateway other than Helcim before a post is built or sent.
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Gateway_Not_Supported, log);
                }

                // Only XRM_TXSTAGE selects the testing URL. Every other mode posts to production,
                // including the mode that sets the test flag. The customer post and the card post
                // below both go to this server.
                var server = _mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TXSTAGE ? TelriNiaXrmHelperCreditCardResx.URL_TESTING : TelriNiaXrmHelperCreditCardResx.URL_PRODUCTION;

                //Step 2: Lookup Customer Record/ Add Customer
                if (string.IsNullOrWhiteSpace(card.CustomerToken))
                {
                    log.Forced("Check Customer is not null!");
                    // Builds a customer post that carries only the credentials, the REQ_ADD_CUST
                    // type and the contact and address fields. The card number is not part of it.
                    customerPostString = BuildCustomerPostString(action, card, log);
                    if (customerPostString == null)
                    {
                        return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Invalid_URL, log);
                    }

                    // As on the legacy path, sendPOST gets the server URL chosen by mode.
                    response = sendPOST(customerPostString, server, log);
                    // Treats sendPOST as failed only when it returns null. Any other reply, even
                    // an error document, goes on to parsing.
                    if (response == null)
                    {
                        return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Authentication_Required, log);
                    }

                    //Parse Find Customer Response 
                    log.Forced("Do not check Customer is not null!");
                    // ParseFindCustomer returns one of three things: the customer code, a failure
                    // text that starts with Error_Unsuccessful_Create_Token, or null when the
                    // reply could not be parsed. A null makes the ToLower call below throw, and
                    // this method's catch reports it as Error_Create_Request.
                    customerToken = ParseFindCustomer(response, log);

                    // Recognises a failure text by finding ERR_FIND_CUST in the lowercased result.
                    // This works only while that resource, in lowercase, occurs inside the
                    // lowercased Error_Unsuccessful_Create_Token text. The failure text itself
                    // becomes the returned message.
                    if (customerToken.ToLower().Contains(TelriNiaXrmHelperCreditCardResx.ERR_FIND_CUST))
                        return Utility.failEncryption(customerToken, log);
                }
                else
                {
                    //Utilize Customer Token And Skip Step To Find Customer Record
                    customerToken = card.CustomerToken;
                    // Skips the customer post entirely when the card already carries a customer
                    // code, so no contact or address fields are sent on this branch.
                    log.Info(TelriNiaXrmHelperCreditCardResx.Existing_Gateway_Account);
                }

                //Step 3: Build Token Post String
                postString = BuildPostValues(postString, customerToken, card, log);
                // cleanPostString receives the gateway's numeric enum value, and the null check
                // below tests its result, not BuildPostValues' result directly.
                postString = cleanPostString(postString, (int)card.SelectedGateway);
                if (postString == null)
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Invalid, log);
                }

                //Step 4: Send Post for CreateToken
                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Begin_Transaction);
                // Sends the card post to the same server as the customer post. A null reply fails
                // with Error_Send_Response and nothing is parsed.
                responseFromServer = sendPOST(postString, server, log); 
                if (responseFromServer == null)            
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Send_Response, log);
                }

                log.Forced(TelriNiaXrmHelperCreditCardResx.Gateway_Response);

                //Step 5: Parse Response
                encryptionResponse = ParseGatewayResponse(card, action, customerToken, responseFromServer, log);

                return encryptionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Create_Request + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Runs the legacy token flow as a single post: the card details go out with the
        /// REQ_PAYMENT_PROFILE command and a save-customer flag, and ParseFindCard reads the card
        /// reference from the name/value reply. The URL rule is the same as on the XML path. There
        /// is no separate customer step, and cleanToken stays empty, so ParseFindCard receives an
        /// empty customer token.
        /// </summary>
        private EncryptionResponse createRequest(CreditCardRecordItem card, string action, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;
            try
            {
                bool logging = _config.debug;
                string server = string.Empty;
                string responseFromServer = string.Empty;
                string code = string.Empty;
                string message = string.Empty;
                string last4Digits = string.Empty;
                string cleanToken = string.Empty;
                string postString = string.Empty;

                //Step 1: Ensure Gateway is Helcim
                if (card.SelectedGateway == CreditCardGatewaysEnum.Helcim)
                {
                    log.Info(TelriNiaXrmHelperCreditCardResx.Gateway_Helcim);
                }
                else 
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Gateway_Not_Supported, log);
                }

                //Step 2: Determine URL based on account mode
                if(_mode.ToLower()==TelriNiaXrmHelperCreditCardResx.XRM_TXSTAGE)
                    server = TelriNiaXrmHelperCreditCardResx.URL_TESTING;
                else
                    server = TelriNiaXrmHelperCreditCardResx.URL_PRODUCTION;
                
                //Step 3: Build PostString
                postString = BuildPostString(postString, cleanToken, card, log);
                postString = cleanPostString(postString, (int)card.SelectedGateway);
                if (postString == null)
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Invalid, log);
                }

                //Step 4: Post Response
                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Begin_Transaction);
                responseFromServer = sendPOST(postString, server, log);
                if (responseFromServer == null)
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Send_Response, log);
                }

                log.Forced(TelriNiaXrmHelperCreditCardResx.Gateway_Response);
                // The action affects only the failure wording chosen in ParseFindCard. It has no
                // effect on what was posted.
                encryptionResponse = ParseFindCard(card, action, cleanToken, responseFromServer, log);

                return encryptionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Create_Request + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Builds the customer-record post for the XML path. Credentials, the REQ_ADD_CUST type,
        /// Address1 and ZipCode are always appended, even when blank. Company, contact name,
        /// Address2, city, state, country, phone and email are added only when non-blank. Any
        /// exception is logged with its message and becomes null, which createSale reports as
        /// Error_Invalid_URL.
        /// </summary>
        private string BuildCustomerPostString(string action, CreditCardRecordItem card, Logs log)
        {
            try
            {
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_BuildCustomerPost);
                string post = string.Empty;
                string customerName = string.Empty;
                // Forms the contact name from FirstName, the space separator and LastName, or from
                // whichever of the two is present. For example, first "A" and last "B" give "A",
                // separator, "B", and a blank first name gives just "B". With both blank, no
                // contact name parameter is sent.
                if (!string.IsNullOrWhiteSpace(card.LastName))
                    customerName = card.LastName;
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                {
                    if (!string.IsNullOrWhiteSpace(card.LastName))
                        customerName = TelriNiaXrmHelperCreditCardResx.SEPERATOR_SPACE + customerName;
                    customerName = card.FirstName + customerName;
                }
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_AccountID, _accountID);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_ApiToken, _apiToken);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_AccountType, TelriNiaXrmHelperCreditCardResx.REQ_ADD_CUST);
                // Adds the existing customer id only for the update action. createSale calls this
                // builder only when card.CustomerToken is blank, so on that path the value
                // appended here is the blank CustomerToken.
                if (action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_UPDATE_CUSTOMER)
                {
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CustomerID, card.CustomerToken);
                }
                if (!string.IsNullOrWhiteSpace(card.Company))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Company, card.Company);
                if (!string.IsNullOrWhiteSpace(customerName))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_ContactName, customerName);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Address, card.Address1);
                if (!string.IsNullOrWhiteSpace(card.Address2))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Address2, card.Address2);
                if (!string.IsNullOrWhiteSpace(card.City))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_City, card.City);
                if (!string.IsNullOrWhiteSpace(card.State))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Province, card.State);
                if (!string.IsNullOrWhiteSpace(card.Country))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Country, card.Country);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Zip, card.ZipCode);
                if (!string.IsNullOrWhiteSpace(card.PhoneNumber))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Phone, card.PhoneNumber);
                if (!string.IsNullOrWhiteSpace(card.Email))
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Email, card.Email);
                return post;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_BuildCustomerPost + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the XML-path card post by extending the incoming post; createSale passes it in
        /// empty. It adds the credentials, the REQ_ADD_CARD type, the customer id from createSale,
        /// the raw card number, holder name, CVV, expiry, billing address, zip and the test flag.
        /// Any exception, such as a null Address1, is logged in full and returns null.
        /// </summary>
        private string BuildPostValues(string post, string token, CreditCardRecordItem card, Logs log)
        {
            try
            {
                string address = string.Empty;
                string tempKey = string.Empty;
                // Joins Address2, when present, to Address1 with the separator and trims the
                // result. Otherwise Address1 alone is trimmed, which throws on a null Address1 and
                // ends the build through the catch.
                if (!string.IsNullOrWhiteSpace(card.Address2))
                {
                    address = (card.Address1 + TelriNiaXrmHelperCreditCardResx.SEPERATOR_SPACE + card.Address2).Trim();
                }
                else
                    address = card.Address1.Trim();
                string customerName = string.Empty;
                if (!string.IsNullOrWhiteSpace(card.LastName))
                    customerName = card.LastName;
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                {
                    if (!string.IsNullOrWhiteSpace(card.LastName))
                        customerName = TelriNiaXrmHelperCreditCardResx.SEPERATOR_SPACE + customerName;
                    customerName = card.FirstName + customerName;
                }
                // Takes the test flag from XRM_TESTMODE, not XRM_TXSTAGE, so it is set
                // independently of which server receives the post.
                if (_mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TESTMODE)
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_TRUE;
                else
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_FALSE;
                
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_AccountID, _accountID);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_ApiToken, _apiToken);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_AccountType, TelriNiaXrmHelperCreditCardResx.REQ_ADD_CARD);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CustomerID, token);
                // Sends an existing reference as Param_CardRefId when the card holds a valid one.
                // The card number is sent either way.
                if (card.IsValidToken)
                {
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardRefId, card.Token);
                }
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardNumber, card.CardNumber);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardHolderName, customerName);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CVV2, card.CCV);
                // Converts the month to an integer and formats it with Param_Format_Days, then
                // appends the year's text unchanged.
                string exp = Convert.ToInt32(card.ExpirationMonth).ToString(TelriNiaXrmHelperCreditCardResx.Param_Format_Days) + card.ExpirationYear.ToString();
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardExpiration, exp);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardHolderAddress, address);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardHolderZip, card.ZipCode);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Post_Rules, tempKey);
                return post;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_BuildPostString + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds the legacy card post with the legacy account, token, CVV and expiry parameter
        /// names, the REQ_PAYMENT_PROFILE command, and the whole holder name in Param_Firstname.
        /// Both branches set the amount to VALUE_AUTH_AMOUNT, request saving the customer and add
        /// the test flag. Any exception is logged in full and returns null.
        /// </summary>
        private string BuildPostString(string post, string token, CreditCardRecordItem card, Logs log)
        {
            try
            {
                string address = string.Empty;
                string tempKey = string.Empty;
                string amount = string.Empty;
                if (!string.IsNullOrWhiteSpace(card.Address2))
                {
                    address = (card.Address1 + TelriNiaXrmHelperCreditCardResx.SEPERATOR_SPACE + card.Address2).Trim();
                }
                else
                    address = card.Address1.Trim();
                string customerName = string.Empty;
                if(!string.IsNullOrWhiteSpace(card.LastName))
                    customerName = card.LastName;
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                {
                    if (!string.IsNullOrWhiteSpace(card.LastName))
                        customerName = TelriNiaXrmHelperCreditCardResx.SEPERATOR_SPACE + customerName;
                    customerName = card.FirstName + customerName;
                }
                if (_mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TESTMODE)
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_TRUE;
                else
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_FALSE;
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_AccountID, _accountID);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_ApiToken, _apiToken);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Command, TelriNiaXrmHelperCreditCardResx.REQ_PAYMENT_PROFILE);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Firstname, customerName);

                // Chooses between reusing an existing reference, sent with its MaskedCardDigits,
                // and registering a new card. Only the new-card branch sends the raw number, the
                // payment-method flag, CVV and expiry.
                if (card.IsValidToken)
                {
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardRefId, card.Token);
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Card_Last4Digits, card.MaskedCardDigits);
                    amount = TelriNiaXrmHelperCreditCardResx.VALUE_AUTH_AMOUNT;
                }
                else
                {
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardNumber, card.CardNumber);
                    amount = TelriNiaXrmHelperCreditCardResx.VALUE_AUTH_AMOUNT;
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_PaymentMethod, TelriNiaXrmHelperCreditCardResx.VALUE_TRUE);
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_CVV2, card.CCV);
                    // Builds the expiry as in BuildPostValues: the formatted month followed by the
                    // year.
                    string exp = Convert.ToInt32(card.ExpirationMonth).ToString(TelriNiaXrmHelperCreditCardResx.Param_Format_Days) + card.ExpirationYear;
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_CardExpiration, exp);
                }

                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Amount, amount);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_SaveCustomer, TelriNiaXrmHelperCreditCardResx.VALUE_TRUE);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Post_Rules, tempKey);
                return post;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_BuildPostString + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads the customer-creation reply as XML with XmlResolver set to null, so external
        /// resources named in the document are not fetched. A code equal to VALUE_TRUE yields the
        /// customer code node's text. Any other code yields Error_Unsuccessful_Create_Token
        /// followed by the reply message. Malformed XML, a missing code node, or a missing node on
        /// the branch taken throws, and the exception is logged and turned into null.
        /// </summary>
        private string ParseFindCustomer(string post, Logs log)
        {
            try
            {
                string customerToken = string.Empty;
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_FindCustomerResults);
                XmlDocument xmlPostResult = new XmlDocument();
                xmlPostResult.XmlResolver = null;
                xmlPostResult.LoadXml(post);
                XmlNode nodeResponseCode = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_Code);
                XmlNode nodeMessage = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_ResultMessage);
                XmlNode nodeCustomerCode = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_CustomerCode);
                if (nodeResponseCode.InnerText != TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    customerToken = TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Create_Token + nodeMessage.InnerText;
                }
                else
                    customerToken = nodeCustomerCode.InnerText;
                return customerToken;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Add_Customer + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns the XML card-post reply into an EncryptionResponse. The customer token passed in
        /// is stored before the code is checked, so both parsed outcomes carry it. A blank reply
        /// fails with Error_GatewayResponse_Null. Malformed XML, a missing node or a card number
        /// too short for the digit slicing fails with Error_Response.
        /// </summary>
        private EncryptionResponse ParseGatewayResponse(CreditCardRecordItem card, string action, string customerToken, string gatewayResponse, Logs log)
        {
            log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_PostInitialResults);
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;
            try
            {
                string code = string.Empty;
                string message = string.Empty;
                string cardToken = string.Empty;
                string cleanToken = string.Empty;
                string last4Digits = string.Empty;
                if (string.IsNullOrWhiteSpace(gatewayResponse))
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_GatewayResponse_Null, log);
                }
                XmlDocument xmlPostResult = new XmlDocument();
                xmlPostResult.XmlResolver = null;
                xmlPostResult.LoadXml(gatewayResponse);
                XmlNode nodeResponseCode = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_Code);
                XmlNode nodeMessage = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_ResultMessage);

                //Set defaults
                encryptionResponse.customerToken = customerToken;

                //Ensure Post Sent
                code = nodeResponseCode.InnerText;
                message = nodeMessage.InnerText;
                // Reads the card token node only when the code is VALUE_TRUE, so a failed reply
                // needs just the code and message nodes.
                if (code == TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    XmlNode nodeCardToken = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_CardToken);
                    cardToken = nodeCardToken.InnerText;
                }
                if (code != TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Create_Token + message);

                    // Wraps the gateway message in the update seed and trailer texts when an
                    // update fails for a card that already has a valid reference. Every other
                    // failure gets the create-token prefix.
                    if(card.IsValidToken && action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_UPDATE_CUSTOMER)
                        message = TelriNiaXrmHelperCreditCardResx.Info_Update_Token_Seed + message + TelriNiaXrmHelperCreditCardResx.Info_Update_Token_Message;
                    else
                        message = TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Create_Token + message;
                    // Prefixes the message with the current local time and the dash separator,
                    // then cuts it to 249 characters when it is longer than 250. For example, a
                    // 300-character message becomes 249 characters, while one of exactly 250 is
                    // kept whole.
                    message = DateTime.Now.ToString() + TelriNiaXrmHelperCreditCardResx.SEPERATOR_DASH + message;
                    if (message.Length > 250)
                        message = message.Substring(0, 249);
                    // Reads the last four characters of the card number, so a null card number or
                    // one shorter than four characters throws here. The reply is then reported
                    // through the catch as Error_Response instead of the gateway's own message.
                    last4Digits = card.CardNumber.Substring(card.CardNumber.Length - 4).ToString();
                    encryptionResponse.isValidToken = false;
                    encryptionResponse.code = code;
                    encryptionResponse.isSuccessful = false;
                    encryptionResponse.message = message;
                    encryptionResponse.encryptedToken = string.Empty;
                    return encryptionResponse;
                }
                else
                {
                    string resultMessage = message;
                    string cardNumber = card.CardNumber;
                    // Strips quotes from the message only when it contains a double quote. The
                    // card reference always goes through removeQuotes and Trim before it is
                    // encrypted.
                    if (resultMessage.Contains('"'))
                        resultMessage = Utility.removeQuotes(resultMessage);
                    cleanToken = Utility.removeQuotes(cardToken).Trim();
                    last4Digits = Utility.maskData(cleanToken, cleanToken, false, false);
                    // Returns only the encrypted form of the reference. UpdateTokenDetails
                    // decrypts it with the same Rgb and Key pair, so both calls need the same
                    // configuration values.
                    encryptionResponse.encryptedToken = encryptString(cleanToken, _config.Rgb, _config.Key).Trim();
                    encryptionResponse.isValidToken = true;
                    message = DateTime.Now.ToString() + TelriNiaXrmHelperCreditCardResx.SEPERATOR_DASH + resultMessage;
                    if (message.Length > 250)
                        message = message.Substring(0, 249);
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Gateway_Profile + message);
                    // Joins the first four and last four digits of the card number with nothing
                    // between them; for example, 1234567890123456 gives 12343456. The full card
                    // number is also copied back onto the response.
                    encryptionResponse.MaskedCardDigits = card.CardNumber.Substring(0, 4) + card.CardNumber.Substring(card.CardNumber.Length - 4);
                    encryptionResponse.cardNumber = card.CardNumber;
                    encryptionResponse.isSuccessful = true;
                    encryptionResponse.message = message;
                    encryptionResponse.code = code;
                    return encryptionResponse;
                }
            }
            catch (Exception ex)
            {
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Response + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Parses the legacy reply, a list of name=value lines rather than XML. It removes
        /// FormLine_Return text, turns each SEPERATOR_NEWLINE into SEPERATOR_JOIN, drops the final
        /// character, splits on '&amp;' and collects the pairs. It then applies the same success
        /// and failure handling as ParseGatewayResponse. Unlike that parser, it never sets
        /// customerToken on the response.
        /// </summary>
        private EncryptionResponse ParseFindCard(CreditCardRecordItem card, string action, string customerToken, string gatewayResponse, Logs log)
        {
            log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_PostInitialResults);
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;

            try
            {
                string code = string.Empty;
                string message = string.Empty;
                string cardToken = string.Empty;
                string cleanToken = string.Empty;
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // Splitting on '&' below separates pairs only if SEPERATOR_JOIN produces that
                // character. Dropping the final character removes the separator left by a trailing
                // line break. A reply that does not end in a line break loses the last character
                // of its last value instead.
                string queryTokenParams = gatewayResponse.Replace(TelriNiaXrmHelperCreditCardResx.FormLine_Return, string.Empty).Replace(TelriNiaXrmHelperCreditCardResx.SEPERATOR_NEWLINE, TelriNiaXrmHelperCreditCardResx.SEPERATOR_JOIN);
                // Fails with Error_GatewayResponse_Invalid when nothing is left after the
                // replacements. A null gatewayResponse throws at the Replace call above and ends
                // in the catch.
                if (!string.IsNullOrEmpty(queryTokenParams) && queryTokenParams.Length >= 1)
                {
                    queryTokenParams = queryTokenParams.Remove(queryTokenParams.Length - 1);
                    string[] parameterPairList = queryTokenParams.Split('&');
                    foreach (string parameterPair in parameterPairList)
                    {
                        // Split on the first '=' only, so a value may itself contain '='. Pairs
                        // without '=' are skipped.
                        string[] namevalue = parameterPair.Split(new[] { '=' }, 2);
                        if (namevalue.Length > 1)
                        {
                            // Dictionary.Add throws on a repeated name, so a reply that repeats
                            // any key fails as a whole through the catch.
                            parameters.Add(namevalue[0], namevalue[1]);
                        }
                    }
                    // Requires the code and message keys always, and the card reference key when
                    // the code is VALUE_TRUE. A missing key throws KeyNotFoundException and
                    // becomes a failed response with Error_Response.
                    code = parameters[TelriNiaXrmHelperCreditCardResx.Key_Postreponse];
                    message = parameters[TelriNiaXrmHelperCreditCardResx.Key_Message];
                    if (code == TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                    {
                        cardToken = parameters[TelriNiaXrmHelperCreditCardResx.Key_CardRefId];
                    }
                }
                else
                {
                    return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_GatewayResponse_Invalid, log);
                }
                // Handles failure exactly as ParseGatewayResponse does: the same wording choice,
                // time prefix, 249-character cut and last-four-digits read that throws on a short
                // card number.
                if (code != TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Create_Token + message);

                    if (card.IsValidToken && action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_UPDATE_CUSTOMER)
                        message = TelriNiaXrmHelperCreditCardResx.Info_Update_Token_Seed + message + TelriNiaXrmHelperCreditCardResx.Info_Update_Token_Message;
                    else
                        message = TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Create_Token + message;
                    message = DateTime.Now.ToString() + TelriNiaXrmHelperCreditCardResx.SEPERATOR_DASH + message;
                    if (message.Length > 250)
                        message = message.Substring(0, 249);
                    string last4Digits = card.CardNumber.Substring(card.CardNumber.Length - 4).ToString();
                    encryptionResponse.isValidToken = false;
                    encryptionResponse.code = code;
                    encryptionResponse.isSuccessful = false;
                    encryptionResponse.message = message;
                    encryptionResponse.encryptedToken = string.Empty;
                    return encryptionResponse;
                }
                else
                {
                    string last4Digits = string.Empty;
                    string cardNumber = card.CardNumber;
                    string resultMessage = message;
                    if (resultMessage.Contains('"'))
                        resultMessage = Utility.removeQuotes(resultMessage);
                    // Returns only the quote-stripped, trimmed and encrypted reference, as in the
                    // XML parser. MaskedCardDigits is again the first four plus the last four
                    // digits of the card number.
                    cleanToken = Utility.removeQuotes(cardToken).Trim();
                    last4Digits = Utility.maskData(cleanToken, cleanToken, false, false);
                    encryptionResponse.encryptedToken = encryptString(cleanToken, _config.Rgb, _config.Key).Trim();
                    encryptionResponse.isValidToken = true;
                    message = DateTime.Now.ToString() + TelriNiaXrmHelperCreditCardResx.SEPERATOR_DASH + resultMessage;
                    if (message.Length > 250)
                        message = message.Substring(0, 249);
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Gateway_Profile + message);
                    encryptionResponse.MaskedCardDigits = card.CardNumber.Substring(0, 4) + card.CardNumber.Substring(card.CardNumber.Length - 4);
                    encryptionResponse.cardNumber = card.CardNumber;
                    encryptionResponse.isSuccessful = true;
                    encryptionResponse.message = message;
                    encryptionResponse.code = code;
                    return encryptionResponse;
                }
            }
            catch (Exception ex)
            {
                return Utility.failEncryption(TelriNiaXrmHelperCreditCardResx.Error_Response + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Runs an XML-path sale or refund in order: check the gateway, build the post, make a
        /// masked copy for the log, send the unmasked post, then read the XML reply with
        /// ParseResponse. A failure to build or to mask stops the call before anything is sent.
        /// </summary>
        private TransactionResponse createCharge(CreditCardRecordItem card, decimal total, string action, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;
            try
            {
                string maskedPostString = string.Empty;
                string postString = string.Empty;
                string gatewayResponse = string.Empty;
                string orderNumber = string.Empty;
                string server = string.Empty;

                if (card.SelectedGateway == CreditCardGatewaysEnum.Helcim)
                {
                    log.Info(TelriNiaXrmHelperCreditCardResx.Gateway_Helcim_Transaction);
                }
                else
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Gateway_Not_Supported_Transaction, log);
                }

                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_BuildTransaction);
                // orderNumber is still empty here, so the order number parameter goes out with an
                // empty value. BuildChargeURL only checks previousTransactionId for null.
                postString = BuildChargeURL(card, total, postString, action, orderNumber, previousTransactionId, log);
                // Catches both builder failures with IsNullOrWhiteSpace: null comes from a refund
                // without a previous id, and empty from an exception.
                if (string.IsNullOrWhiteSpace(postString))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Failed_PostString, log);
                }

                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_MaskPostString);
                // Masks a copy that is used only for the log line; the post sent below keeps the
                // real token and credentials. An empty masked string means masking threw, for
                // example on a null card.Token, and the call stops there.
                maskedPostString = maskPostString(postString, card, log);
                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Post_String + maskedPostString);
                if (string.IsNullOrWhiteSpace(maskedPostString))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Null_PostString, log);
                }

                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Begin_Transaction);
                // Uses the same server rule as token creation: the testing URL only for
                // XRM_TXSTAGE.
                server = _mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TXSTAGE ? TelriNiaXrmHelperCreditCardResx.URL_TESTING : TelriNiaXrmHelperCreditCardResx.URL_PRODUCTION;
                gatewayResponse = sendPOST(postString, server, log);
                if (gatewayResponse == null)
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Send_Response, log);
                }

                log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Post_Analysis);
                // Passes previousOrderNumber on so that a successful refund can record it as
                // returnOrderNumber.
                transactionResponse = ParseResponse(gatewayResponse, action, previousOrderNumber, card, log);

                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Create_Transaction + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Does the same as createCharge on the legacy path, in the same build, mask and send
        /// order. It builds the post with BuildSaleURL and reads the name/value reply with
        /// ParseQueryResponse.
        /// </summary>
        private TransactionResponse createSaleFull(CreditCardRecordItem card, decimal total, string action, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;
            try
            {
                string maskedPostString = string.Empty;
                string postString = string.Empty;
                string gatewayResponse = string.Empty;
                string orderNumber = string.Empty;
                string url = string.Empty;

                if (card.SelectedGateway == CreditCardGatewaysEnum.Helcim)
                {
                    log.Info(TelriNiaXrmHelperCreditCardResx.Gateway_Helcim_Transaction);
                }
                else
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Gateway_Not_Supported_Transaction, log);
                }

                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_BuildTransaction);
                postString = BuildSaleURL(card, total, postString, action, orderNumber, previousTransactionId, log);
                if (string.IsNullOrWhiteSpace(postString))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Failed_PostString, log);
                }

                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_MaskPostString);
                maskedPostString = maskPostString(postString, card, log);
                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Post_String + maskedPostString);
                if (string.IsNullOrWhiteSpace(maskedPostString))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Null_PostString, log);
                }

                log.Info(TelriNiaXrmHelperCreditCardResx.Info_Begin_Transaction);
                // Chooses the URL only under the legacy flag. Only the legacy branches of Sale and
                // Refund call this method, so url is always set before the post.
                if (_legacy)
                {
                    if (_mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TXSTAGE)
                        url = TelriNiaXrmHelperCreditCardResx.URL_TESTING;
                    else
                        url = TelriNiaXrmHelperCreditCardResx.URL_PRODUCTION;
                }
                gatewayResponse = sendPOST(postString, url, log);
                if (gatewayResponse == null)
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Send_Response, log);
                }

                log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Post_Analysis);
                transactionResponse = ParseQueryResponse(gatewayResponse, action, previousOrderNumber, card, log);

                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Create_Transaction + ex.ToString() , log);
            }
        }

        /// <summary>
        /// Builds the XML-path transaction post from the credentials, the order number, the
        /// formatted total, a transaction type, the stored card reference, MaskedCardDigits and the
        /// test flag. Neither a card number nor a CVV is sent, so card.Token must already hold the
        /// plain reference. A refund without a previous id logs an error and returns null. Any
        /// exception returns an empty string.
        /// </summary>
        private string BuildChargeURL(CreditCardRecordItem card, decimal total, string post, string action, string orderNumber, string previousTransactionId, Logs log)
        {
            try
            {
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_AccountID, _accountID);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_ApiToken, _apiToken);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_OrderNumber, orderNumber);
                // The total is formatted with the currency format resource using the invariant
                // culture, so the amount text does not depend on the server culture.
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Amount, string.Format(CultureInfo.InvariantCulture, TelriNiaXrmHelperCreditCardResx.Param_Format_Currency, total));
                // Compares the action in lowercase with ACTION_REFUND. Every other action,
                // REQ_SALE included, is posted with the REQ_PAYMENT_PROFILE type.
                if (action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_REFUND)
                {
                    // Rejects only null, so an empty previous id passes. This check is the only
                    // use of the id in this builder.
                    if (previousTransactionId == null)
                    {
                        log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Previous_Transaction_Required);
                        return null;
                    }
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Transaction_Type, TelriNiaXrmHelperCreditCardResx.REQ_TRANSACTION_REFUND);
                }
                else
                {
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Transaction_Type, TelriNiaXrmHelperCreditCardResx.REQ_PAYMENT_PROFILE);
                }
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardRefId, card.Token);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Card_F4L4, card.MaskedCardDigits);
                // Takes the test flag from XRM_TESTMODE, independently of the URL chosen from
                // XRM_TXSTAGE.
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Post_Rules, _mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TESTMODE ? TelriNiaXrmHelperCreditCardResx.VALUE_TRUE : TelriNiaXrmHelperCreditCardResx.VALUE_FALSE);
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_AppendPostString);
                return post;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Transaction_NULL + ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Legacy charge post. The rules and the test flag derived from XRM_TESTMODE match
        /// BuildChargeURL, and it also sends a blank payment method and an empty CVV.
        /// </summary>
        private string BuildSaleURL(CreditCardRecordItem card, decimal total, string post, string action, string orderNumber, string previousTransactionId, Logs log)
        {
            try
            {
                string tempKey = string.Empty;
                if (_mode.ToLower() == TelriNiaXrmHelperCreditCardResx.XRM_TESTMODE)
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_TRUE;
                else
                    tempKey = TelriNiaXrmHelperCreditCardResx.VALUE_FALSE;
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_AccountID, _accountID);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_ApiToken, _apiToken);
                // Changes only the command between refund and sale. A refund still needs a
                // non-null previousTransactionId, which is checked here but not appended.
                if (action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_REFUND)
                {
                    if (previousTransactionId == null)
                    {
                        log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Previous_Transaction_Required);
                        return null;
                    }
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Command, TelriNiaXrmHelperCreditCardResx.REQ_TRANSACTION_REFUND);
                }
                else
                    post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Command, TelriNiaXrmHelperCreditCardResx.REQ_PAYMENT_PROFILE);
                // Formats the total with the same invariant-culture currency format as the XML
                // path, so both paths send the same amount text for the same total.
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Amount, string.Format(CultureInfo.InvariantCulture, TelriNiaXrmHelperCreditCardResx.Param_Format_Currency, total));
                // Charges the card by its stored reference and MaskedCardDigits, as on the XML
                // path, so card.Token must already hold the plain reference.
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_CardRefId, card.Token);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Card_Last4Digits, card.MaskedCardDigits);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_PaymentMethod, TelriNiaXrmHelperCreditCardResx.VALUE_BLANK);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Legacy_CVV2, string.Empty);
                post = Utility.appendPostURL(post, TelriNiaXrmHelperCreditCardResx.Param_Post_Rules, tempKey);
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_AppendPostString);
                return post;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Transaction_NULL + ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the XML transaction reply. On VALUE_TRUE it takes the AVS result, order number and
        /// reference number nodes, and the reference number becomes transactionID. Any other code
        /// is a decline. A blank reply fails with Error_GatewayResponse_Null. Malformed XML or a
        /// missing node needed by the branch taken fails with Error_Transaction_Response.
        /// </summary>
        private TransactionResponse ParseResponse(string gatewayRepsonse, string action, string previousOrderNumber, CreditCardRecordItem card, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;
            try
            {
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_TransactionResults);
                string code = string.Empty;
                string transaction = string.Empty;
                string message = string.Empty;
                string orderNumber = string.Empty;
                string avs_resp = string.Empty;
                DateTime dateTemp = DateTime.Now;
                if (string.IsNullOrWhiteSpace(gatewayRepsonse))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_GatewayResponse_Null, log);
                }
                XmlDocument xmlPostResult = new XmlDocument();
                xmlPostResult.XmlResolver = null;
                xmlPostResult.LoadXml(gatewayRepsonse);
                XmlNode nodeResponseCode = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_Code);
                XmlNode nodeMessage = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_ResultMessage);
                code = nodeResponseCode.InnerText;
                message = nodeMessage.InnerText;
                // Reads the three detail nodes only on success, so a decline reply needs only the
                // code and message nodes.
                if (code == TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    XmlNode nodeAVSResp = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_AVSResp);
                    XmlNode nodeOrderNumber = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_OrderNum);
                    XmlNode nodeRefNum = xmlPostResult.DocumentElement.SelectSingleNode(TelriNiaXrmHelperCreditCardResx.ResponseNode_RefNum);
                    avs_resp = nodeAVSResp.InnerText;
                    transaction = nodeRefNum.InnerText;
                    orderNumber = nodeOrderNumber.InnerText;
                }
                else
                {
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Unsuccessful_Transaction + message);
                    transactionResponse.isSuccessful = false;
                }
                // Takes one timestamp after parsing and uses it for transactionDate, actualEnd and
                // the message prefix. It replaces the times set when the object was created.
                DateTime endTime = DateTime.Now;
                transactionResponse.code = code;
                transactionResponse.transactionDate = endTime;
                transactionResponse.actualEnd = endTime;
                transactionResponse.avsResponse = avs_resp;
                if (code == TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    // Records the original order number for a refund and appends
                    // SEPERATOR_OPEN_PAREN to the gateway message.
                    if(action.ToLower()==TelriNiaXrmHelperCreditCardResx.ACTION_REFUND)
                    {
                        transactionResponse.returnOrderNumber = previousOrderNumber;
                        message = message + TelriNiaXrmHelperCreditCardResx.SEPERATOR_OPEN_PAREN;
                    }
                    transactionResponse.transactionID =transaction;
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Transaction_Prefix + transaction);
                    transactionResponse.isSuccessful = true;
                    transactionResponse.orderNumber = orderNumber;
                    transactionResponse.message = endTime.ToString()  + TelriNiaXrmHelperCreditCardResx.Message_Approved_Prefix + message;
                }
                else
                {
                    transactionResponse.isSuccessful = false;
                    transactionResponse.message = endTime.ToString() + TelriNiaXrmHelperCreditCardResx.Message_Declined_Prefix + message; 
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Prefix + message);
                }
                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Response +ex.ToString() , log);
            }
        }

        /// <summary>
        /// Parses the legacy name/value transaction reply, split the same way as in ParseFindCard.
        /// Unlike the XML reader, it reads the transaction id, order number and AVS keys whatever
        /// the code is, so all five keys must appear even in a decline. A missing key throws
        /// KeyNotFoundException and gives a failed response with Error_Transaction_Response instead
        /// of the decline message.
        /// </summary>
        private TransactionResponse ParseQueryResponse(string gatewayRepsonse, string action, string previousOrderNumber, CreditCardRecordItem card, Logs log)
        {
            TransactionResponse transactionResponse = new TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;
            try
            {
                log.Trace(TelriNiaXrmHelperCreditCardResx.TRAC_TransactionResults);
                string code = string.Empty;
                string transaction = string.Empty;
                string message = string.Empty;
                string orderNumber = string.Empty;
                string avs_resp = string.Empty;
                DateTime dateTemp = DateTime.Now;
                if (string.IsNullOrWhiteSpace(gatewayRepsonse))
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_GatewayResponse_Null, log);
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                string queryParams = gatewayRepsonse.Replace(TelriNiaXrmHelperCreditCardResx.FormLine_Return, string.Empty).Replace(TelriNiaXrmHelperCreditCardResx.SEPERATOR_NEWLINE, TelriNiaXrmHelperCreditCardResx.SEPERATOR_JOIN);
                if (!string.IsNullOrEmpty(queryParams) && queryParams.Length >= 1)
                {
                    // Drops the last character before splitting, as in ParseFindCard, and skips
                    // pairs without '='. Values keep any '=' after the first.
                    queryParams = queryParams.Remove(queryParams.Length - 1);
                    string[] parameterPairList = queryParams.Split('&');
                    foreach (string parameterPair in parameterPairList)
                    {
                        string[] namevalue = parameterPair.Split(new[] { '=' }, 2);
                        if (namevalue.Length > 1)
                        {
                            // A repeated name makes Add throw, so the whole reply fails through
                            // the catch.
                            parameters.Add(namevalue[0], namevalue[1]);
                        }
                    }
                    code = parameters[TelriNiaXrmHelperCreditCardResx.Key_Postreponse];
                    transaction = parameters[TelriNiaXrmHelperCreditCardResx.Key_TransactionId];
                    message = parameters[TelriNiaXrmHelperCreditCardResx.Key_Message];
                    orderNumber = parameters[TelriNiaXrmHelperCreditCardResx.Key_OrderNumber];
                    avs_resp = parameters[TelriNiaXrmHelperCreditCardResx.Key_AvsResponse];
                }
                else
                {
                    return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Response_Invalid, log);
                }
                // Fills the result the same way ParseResponse does: one shared end time, refund
                // handling, and the approved or declined message.
                DateTime endTime = DateTime.Now;
                transactionResponse.code = code;
                transactionResponse.transactionDate = endTime;
                transactionResponse.actualEnd = endTime;
                transactionResponse.avsResponse = avs_resp;
                if (code == TelriNiaXrmHelperCreditCardResx.VALUE_TRUE)
                {
                    if (action.ToLower() == TelriNiaXrmHelperCreditCardResx.ACTION_REFUND)
                    {
                        transactionResponse.returnOrderNumber = previousOrderNumber;
                        message = message + TelriNiaXrmHelperCreditCardResx.SEPERATOR_OPEN_PAREN;
                    }
                    transactionResponse.transactionID = transaction;
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Info_Transaction_Prefix + transaction);
                    transactionResponse.isSuccessful = true;
                    transactionResponse.orderNumber = orderNumber;
                    transactionResponse.message = endTime.ToString() + TelriNiaXrmHelperCreditCardResx.Message_Approved_Prefix + message;
                }
                else
                {
                    transactionResponse.isSuccessful = false;
                    transactionResponse.message = endTime.ToString() + TelriNiaXrmHelperCreditCardResx.Message_Declined_Prefix + message;
                    log.Forced(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Prefix + message);
                }
                return transactionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction(TelriNiaXrmHelperCreditCardResx.Error_Transaction_Response + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Makes the loggable copy of a post by masking, in order, the card reference, the account
        /// id and the API token with Utility.maskData. The API token is also skipped when blank.
        /// Any exception, such as Contains on a null card.Token or account id, is logged and
        /// returns an empty string, which both callers treat as a reason to stop before sending.
        /// </summary>
        private string maskPostString(string post, CreditCardRecordItem card, Logs log)
        {
            try
            {
                string maskedPost = post;
                // Masks each value only if the string, as already masked so far, still contains
                // it. An earlier mask that overlaps a later value can therefore make the later
                // Contains check fail.
                if (maskedPost.Contains(card.Token))
                    maskedPost = Utility.maskData(card.Token, maskedPost, true, true);
                if (maskedPost.Contains(_accountID))
                    maskedPost = Utility.maskData(_accountID, maskedPost, true, true);
                if (maskedPost.Contains(_apiToken) && !string.IsNullOrWhiteSpace(_apiToken))
                    maskedPost = Utility.maskData(_apiToken, maskedPost, true, true);
                return maskedPost;
            }
            catch (Exception ex)
            {
                log.Forced(TelriNiaXrmHelperCreditCardResx.Error_MaskPostString + ex.Message);
                return string.Empty;
            }
        }
        #endregion
    }
}
