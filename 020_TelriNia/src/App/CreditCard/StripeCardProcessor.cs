/*
 * Talks to the Stripe REST API with form-encoded HTTPS requests to charge and refund cards, and to
 * store a card as a Stripe customer whose id is kept encrypted on the card record. Sale, Refund,
 * CreateToken, UpdateTokenDetails and DeleteTokenProfile each first require the card's selected
 * gateway to be Stripe. They then build a form body with a private builder and send it through
 * SendHttpRequest with the secret key. ParseStripeResponse turns the JSON reply into a typed
 * model, which is then mapped to a TransactionResponse or EncryptionResponse. The value kept in
 * card.Token is the Stripe customer id: CreateToken and UpdateTokenDetails return it encrypted
 * with the configuration's Rgb and Key, UpdateTokenDetails and DeleteTokenProfile decrypt it, and
 * Sale sends it as the customer to charge. Exceptions in these five operations are caught and
 * returned as failed responses instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe;

namespace App.CreditCard
{
    /// <summary>
    /// Keeps only a secret key and a configuration object between calls, so one instance can serve
    /// repeated operations for the same Stripe account.
    /// </summary>
    internal class StripeCardProcessor : CreditCardHelper, ICreditCardHelper
    {
        /// <summary>
        /// Sent by SendHttpRequest as the Basic-auth user name with an empty password; MaskData
        /// also searches text for it.
        /// </summary>
        private string _secretKey { get; set; }

        /// <summary>
        /// Supplies Rgb and Key for encrypting and decrypting the stored customer id, and the debug
        /// flag read at the start of CreateToken.
        /// </summary>
        private Configuration _config { get; set; }

        /// <summary>
        /// Base address only; each operation appends a versioned resource path such as /v1/charges
        /// or /v1/customers/{id}.
        /// </summary>
        private const string STRIPE_URL = "https://api.stripe.com";

        /// <summary>
        /// Leaves _secretKey and _config null, so CreateToken throws at its first read of _config
        /// and its catch turns that into a failed EncryptionResponse.
        /// </summary>
        public StripeCardProcessor()
        {
        }

        public StripeCardProcessor(string secretKey, Configuration config)
        {
            // Null, empty and whitespace-only keys are all rejected; config is not checked and may
            // be null.
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                throw new ArgumentException("Stripe secret key is required");
            }
            _secretKey = secretKey;
            _config = config;
        }

        // creates a stripe charge
        public TransactionResponse Sale(CreditCardRecordItem card, decimal total, Logs log)
        {
            // Charges the customer whose id is in card.Token for total in card.Currency. The
            // result comes from ParseStripeCharge, or from Utility.failTransaction after a failed
            // check or an exception.
            var result = new TransactionResponse()
            {
                isSuccessful = false,
                transactionDate = DateTime.Now,
                actualEnd = DateTime.Now
            };
            try
            {
                var responseText = string.Empty;
                var msg = string.Empty;
                var postBody = string.Empty;
                var isSuccess = false;
                var endPointURL = string.Empty;
                var responseData = new StripeCharge();
                var encryptResp = new StripeToken();


                // check gateway type
                if (card.SelectedGateway == CreditCardGatewaysEnum.Stripe)
                {
                    log.Info("PowerCharge Credit Card Helper: Using Stripe Gateway");
                }
                else
                {
                    // Any gateway other than Stripe ends the call here, before a body is built or
                    // a request is sent.
                    return Utility.failTransaction("Unable to recognize set encryption, please check configuration", log);
                }
                // create url for Stripe
                endPointURL = STRIPE_URL + "/v1/charges";
                // create postbody
                postBody = createChargePostBody(postBody, total, card, log);

                // card.Token goes into the body as the customer without change; Sale does not
                // decrypt EncryptedToken, so the caller must already have put the plain customer
                // id there.
                log.Info("PowerCharge Credit Card Helper: Stripe Charges postBody");
                var resp = SendHttpRequest(postBody, endPointURL, _secretKey, log);
                // SendHttpRequest returns text starting with "Exception: " only for a 400 reply,
                // and that text becomes the failure message as is.
                if (resp != null && resp.Contains("Exception: "))
                {
                    return Utility.failTransaction(resp, log);
                }
                // A null return (any other HTTP error, a timeout or a transport failure) and an
                // empty reply both end here with the same message.
                if (string.IsNullOrWhiteSpace(resp))
                {
                    return Utility.failTransaction("Response was blank. Please check configuration.", log);
                }
                // Success or failure is then decided by ParseStripeCharge from the charge's status
                // field alone.
                responseData = ParseStripeResponse<StripeCharge>(resp);
                log.Info("PowerCharge Credit Card Helper: Parsed Stripe Charge");
                result = ParseStripeCharge(responseData, card, log);
                return result;
                
            }
            catch (Exception e)
            {
                // e.ToString() includes the stack trace, so the failure message carries it too.
                return Utility.failTransaction("Transaction Error: " + e.ToString(), log);
            }
        }

        // refund stripe charge
        public TransactionResponse Refund(CreditCardRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            // Refunds an earlier charge, named by previousTransactionId, for total in
            // card.Currency, following the same check, send and parse steps as Sale.
            var result = new TransactionResponse()
            {
                isSuccessful = false,
                transactionDate = DateTime.Now,
                actualEnd = DateTime.Now
            };
            try
            {
                var responseText = string.Empty;
                var msg = string.Empty;
                var postBody = string.Empty;
                var isSuccess = false;
                var endPointURL = string.Empty;
                var responseData = new StripeCharge();
                var encryptResp = new StripeToken();


                // check gateway type
                if (card.SelectedGateway == CreditCardGatewaysEnum.Stripe)
                {
                    log.Info("PowerCharge Credit Card Helper: Using Stripe Gateway");
                }
                else
                {
                    return Utility.failTransaction("Unable to recognize set encryption, please check configuration", log);
                }
                // create url for Stripe
                endPointURL = STRIPE_URL + "/v1/refunds";
                // create postbody
                postBody = StripeChargeRefund(postBody, total, previousTransactionId, card, log);

                // The body holds only amount and charge; amount uses the same minor-unit
                // conversion as Sale, so 5.50 in USD is sent as 550.
                var resp = SendHttpRequest(postBody, endPointURL, _secretKey, log);
                if (resp != null && resp.Contains("Exception: "))
                {
                    return Utility.failTransaction(resp, log);
                }
                if (string.IsNullOrWhiteSpace(resp))
                {
                    return Utility.failTransaction("Response was blank. Please check configuration.", log);
                }

                // The refund reply is read through the charge model; ParseStripeRefundCharge reads
                // only its id, status, failure_message and failure_code.
                responseData = ParseStripeResponse<StripeCharge>(resp);
                result = ParseStripeRefundCharge(responseData, card, log);
                return result;

            }
            catch (Exception e)
            {
                return Utility.failTransaction("Transaction Error: " + e.ToString(), log);
            }
        }

        // create a token for stripe card    

        public EncryptionResponse CreateToken(CreditCardRecordItem card, Logs log)
        {
            // Stores a card in two Stripe calls: raw card details go to the tokens endpoint, then
            // the returned token id is attached to a new customer. The customer id, not the token
            // id, is encrypted and returned. Each step checks both SendHttpRequest failure forms
            // and a missing id before going on.
            var result = new EncryptionResponse()
            {
                isSuccessful = false
            };
            try
            {
                var debug = _config.debug;
                var responseText = string.Empty;
                var msg = string.Empty;
                var postBody = string.Empty;
                var isSuccess = false;
                var endPointURL = string.Empty;
                var responseData = new StripeCustomer();
                var encryptResp = new StripeToken();
                var tokenID = string.Empty;
                var customerResults = string.Empty;
                var customerID = string.Empty;
                var customerPosBody = string.Empty;


                // check gateway type
                if (card.SelectedGateway == CreditCardGatewaysEnum.Stripe)
                {
                    log.Info("PowerCharge Credit Card Helper: Using Stripe Gateway");
                }
                else
                {
                    return Utility.failEncryption("Unable to recognize set encryption, please check configuration", log);
                }
                // create postbody
                postBody = createTokenPostBody(postBody, card, log);
                // Null means createTokenPostBody threw; its error text has already been logged
                // there.
                if (postBody == null)
                {
                    return Utility.failEncryption("Unable to create the charge postbody for the transaction", log);
                }

                // first create initial stripe token
                endPointURL = STRIPE_URL + "/v1/tokens";
                responseText = SendHttpRequest(postBody, endPointURL, _secretKey, log);
                if (responseText != null && responseText.Contains("Exception: "))
                {
                    return Utility.failEncryption(responseText, log);
                }
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    return Utility.failEncryption("Response was blank. Please check configuration.", log);
                }
                log.Info("PowerCharge Credit Card Helper: Parsing Stripe Response");
                // The token id is only used to build the customer body and is not returned to the
                // caller.
                var tokenResponse = ParseStripeResponse<StripeToken>(responseText);
                tokenID = tokenResponse.id;
                // A reply with no id field deserializes with id left null, which stops the flow
                // here.
                if (tokenID == null)
                {
                    return Utility.failEncryption("Token not returned", log);
                }
                // create stripe customer next
                log.Forced("Adding post body details to create StripeCustomer");
                // postData puts the token under card=, the name from NameOnCard, and the email
                // only when it is not blank.
                customerPosBody = postData(customerPosBody, card, tokenID, log);
                if (customerPosBody == null)
                {
                    return Utility.failEncryption("Unable to create the customer postbody for the encryption", log);
                }
                endPointURL = STRIPE_URL + "/v1/customers";
                customerResults = SendHttpRequest(customerPosBody, endPointURL, _secretKey, log);
                if (customerResults != null && customerResults.Contains("Exception: "))
                {
                    return Utility.failEncryption(customerResults, log);
                }
                if (string.IsNullOrWhiteSpace(customerResults))
                {
                    return Utility.failEncryption("Response was blank. Please check configuration.", log);
                }
                log.Info("PowerCharge Credit Card Helper: Parsing Stripe Customer Response");
                customerID = string.Empty;
                log.Forced("Attempting to parse Stripe Response");
                var customerResp = ParseStripeResponse<StripeCustomer>(customerResults);
                customerID = customerResp.id;
                if (customerID == null)
                {
                    return Utility.failEncryption("No customer id returned from Stripe, check card details", log);
                }
                // The customer id is handed on to GetCreateSuccessfulEncryptedResponse, which
                // encrypts it with _config.Rgb and _config.Key.
                log.Info("PowerCharge Credit Card Helper: Parsed Stripe Customer");
                // successfully tokenized
                return GetCreateSuccessfulEncryptedResponse(card, customerID, log);



            }
            catch (Exception e)
            {
                // Unlike Sale, the failure message is prefixed with the helper's own label before
                // the exception text.
                return Utility.failEncryption("PowerCharge Credit Card Helper: Encryption Error: " + e.ToString(), log);
            }
        }
        // update token details for stripe card 
        public EncryptionResponse UpdateTokenDetails(CreditCardRecordItem card, Logs log)
        {
            // Replaces the stored card, or stores one if none is stored yet. It always creates a
            // fresh token first, then either attaches it to the existing customer named by
            // card.Token or creates a new customer. Success is decided from the customer's
            // default_source.
            var result = new EncryptionResponse()
            {
                isSuccessful = false
            };
            try
            {
                var responseText = string.Empty;
                var msg = string.Empty;
                var postBody = string.Empty;
                var endPointURL = string.Empty;
                var tokenHttpResponse = string.Empty;
                var tokenID = string.Empty;
                var customerID = string.Empty;
                var tempPost = string.Empty;
                var tokenResponse = new StripeToken();
                var customerRsponse = new StripeCustomer();
                var customerPostBody = string.Empty;
                var maskedPostBody = string.Empty;


                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    // Decrypts the stored customer id into card.Token. When EncryptedToken is
                    // blank, card.Token keeps whatever it already held, and that value picks the
                    // branch below.
                    card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);
                }
                // check gateway type
                if (card.SelectedGateway == CreditCardGatewaysEnum.Stripe)
                {
                    log.Info("PowerCharge Credit Card Helper: Using Stripe Gateway");
                }
                else
                {
                    return Utility.failEncryption("Unable to recognize set encryption, please check configuration", log);
                }
                // create postbody
                postBody = createTokenPostBody(postBody, card, log);
                if (postBody == null)
                {
                    return Utility.failEncryption("Unable to create the charge postbody for the transaction", log);
                }
                // first create initial stripe token
                endPointURL = STRIPE_URL + "/v1/tokens";
                // The token reply is checked for both failure forms before parsing, as in
                // CreateToken.
                tokenHttpResponse = SendHttpRequest(postBody, endPointURL, _secretKey, log);
                if (tokenHttpResponse != null && tokenHttpResponse.Contains("Exception: "))
                {
                    return Utility.failEncryption(tokenHttpResponse, log);
                }
                if (string.IsNullOrWhiteSpace(tokenHttpResponse))
                {
                    return Utility.failEncryption("Response was blank. Please check configuration.", log);
                }
                tokenResponse = ParseStripeResponse<StripeToken>(tokenHttpResponse);
                log.Forced("Token created");
                tokenID = tokenResponse.id;
                log.Trace(tokenID);

                // now need to attach card token to customer
                if (!String.IsNullOrEmpty(card.Token))
                {
                    // Taken when a customer id is present, whether decrypted above or already set
                    // on the card by the caller.
                    log.Forced("Updating existing customer");
                    customerID = card.Token;
                    endPointURL = STRIPE_URL + "/v1/customers/" + customerID;
                    // An empty body is posted to the customer's URL; its reply is checked for both
                    // failure forms and parsed before the card is attached.
                    tempPost = SendHttpRequest("", endPointURL, _secretKey, log);
                    if (tempPost != null && tempPost.Contains("Exception: "))
                    {
                        return Utility.failEncryption(tempPost, log);
                    }
                    if (string.IsNullOrWhiteSpace(tempPost))
                    {
                        return Utility.failEncryption("Response was blank. Please check configuration.", log);
                    }
                    customerRsponse = ParseStripeResponse<StripeCustomer>(tempPost);
                    var value = customerRsponse.default_source;
                    // now attach the new card token to the customer
                    endPointURL = STRIPE_URL + "/v1/customers/" + customerID;
                    // The same postData body as in the new-customer branch is posted to this
                    // customer's URL, so the customer's card= becomes the new token.
                    customerPostBody = postData(customerPostBody, card, tokenID, log);
                    maskedPostBody = MaskData(customerPostBody, tokenID, customerID, card, log);
                    tempPost = SendHttpRequest(customerPostBody, endPointURL, _secretKey, log);
                    if (tempPost != null && tempPost.Contains("Exception: "))
                    {
                        return Utility.failEncryption(tempPost, log);
                    }
                    if (string.IsNullOrWhiteSpace(tempPost))
                    {
                        return Utility.failEncryption("Response was blank. Please check configuration.", log);
                    }
                    customerRsponse = ParseStripeResponse<StripeCustomer>(tempPost);
                    log.Info("PowerCharge Credit Card Helper: Updatecard Response");
                }
                else
                {
                    // With no stored customer id, the new token goes to a newly created customer;
                    // customerID stays empty in this branch.
                    log.Forced("Creating new customer");
                    endPointURL = STRIPE_URL + "/v1/customers";
                    // create postbody
                    customerPostBody = postData(customerPostBody, card, tokenID, log);
                    maskedPostBody = MaskData(customerPostBody, tokenID, customerID, card, log);

                    log.Info("PowerCharge Credit Card Helper: createTokenCustomerPostBody");

                    tempPost = SendHttpRequest(customerPostBody, endPointURL, _secretKey, log);
                    if (tempPost != null && tempPost.Contains("Exception: "))
                    {
                        return Utility.failEncryption(tempPost, log);
                    }
                    if (string.IsNullOrWhiteSpace(tempPost))
                    {
                        return Utility.failEncryption("Response was blank. Please check configuration.", log);
                    }
                    customerRsponse = ParseStripeResponse<StripeCustomer>(tempPost);
                    log.Forced("New customer created");

                }

                // successfully tokenized
                return GetUpdateSuccessfulEncryptedResponse(customerRsponse, card, log);
            }
            catch (Exception e)
            {
                return Utility.failEncryption("Encryption Error: " + e.ToString(), log);
            }
        }
        // delete stripe card token
        public EncryptionResponse DeleteTokenProfile(CreditCardRecordItem card, Logs log)
        {
            // Deletes the Stripe customer named by the decrypted EncryptedToken. A blank
            // EncryptedToken fails before any gateway check or request.
            var result = new EncryptionResponse()
            {
                isSuccessful = false
            };
            try
            {
                var responseText = string.Empty;
                var msg = string.Empty;
                var postBody = string.Empty;
                var isSuccess = false;
                var endPointURL = string.Empty;
                var resp = string.Empty;
                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);
                }
                else
                {
                    return Utility.failEncryption("Card Token is missing", log);
                }
                // check gateway type
                if (card.SelectedGateway == CreditCardGatewaysEnum.Stripe)
                {
                    log.Info("PowerCharge Credit Card Helper: Using Stripe Gateway");
                }
                else
                {
                    return Utility.failEncryption("Unable to recognize set encryption, please check configuration", log);
                }
                // create url for Stripe
                endPointURL = STRIPE_URL + "/v1/customers/" + card.Token;
                // Passing the literal "DELETE" as data makes SendHttpRequest use the DELETE method
                // with an empty body.
                resp = SendHttpRequest("DELETE", endPointURL, _secretKey, log);

                // The reply is not checked for null or the "Exception: " prefix first; either one
                // makes parsing throw, and the catch below reports the failure.
                var deleteResult = ParseStripeResponse<StripeDelete>(resp);
                if (!deleteResult.deleted)
                    return Utility.failEncryption("Error in finding the record to delete.", log);
                // Success returns isValidToken false because the customer behind the stored id has
                // been deleted.
                result.isSuccessful = true;
                result.isValidToken = false;
                log.Forced("CardDeleteSuccess");
                return result;
            }
            catch (Exception e)
            {
                return Utility.failEncryption("Encryption Error: " + e.ToString(), log);
            }

        }

        // URLs Stripe's Endpoint w/ post body and get response
        public string SendHttpRequest(string data, string url, string extKey, Logs log)
        {
            // Sends one form-encoded request and returns one of three things. A success gives the
            // raw UTF-8 reply text, a 400 gives "Exception: " plus trimmed error text, and any
            // other failure gives null.
            try
            {
                var respText = string.Empty;
                // This assignment is process-wide: it sets TLS 1.2 for all later
                // ServicePointManager connections, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // "DELETE" is a marker, not a body: it selects the HTTP method and is swapped for
                // an empty body. Any other value, including an empty string, is posted.
                if (data == "DELETE")
                {
                    request.Method = "DELETE";
                    data = string.Empty;
                }
                else request.Method = "POST";

                request.ContentType = "application/x-www-form-urlencoded";
                // Basic auth with the key as user and an empty password: for a key K the header is
                // "Basic " plus the base64 of "K:".
                var credentials = Convert.ToBase64String(Encoding.Default.GetBytes(extKey + ":"));
                request.Headers["Authorization"] = "Basic " + credentials;
                // 30000 ms, that is 30 seconds; a timeout makes GetResponse throw, and the catch
                // returns null.
                request.Timeout = 30000;
                // Closes the connection after each call instead of keeping it for reuse.
                request.KeepAlive = false;

                using (var streamWriter = request.GetRequestStream())
                {

                    byte[] bytes;
                    // ASCII encoding sends any non-ASCII character left in data as '?'.
                    bytes = Encoding.ASCII.GetBytes(data);
                    streamWriter.Write(bytes, 0, bytes.Length);
                    streamWriter.Close();
                }

                // GetResponse throws a WebException for error statuses, so only successful replies
                // are read here.
                using (WebResponse response = request.GetResponse())
                {
                    Stream dataStream = response.GetResponseStream();
                    var enc = System.Text.Encoding.UTF8;
                    var reader = new StreamReader(dataStream, enc);
                    respText = reader.ReadToEnd();

                }
                return respText;
            }
            catch (Exception e)
            {
                // A 400 is found by its message text. The WebException prefix is removed, the
                // GetResponse frame is replaced with "end", and text before the first "end" is
                // kept. For the usual layout only the line break before that frame remains, so
                // callers get "Exception: " plus a newline. If no "end" is left, Substring(0, -1)
                // throws out of this catch and the caller's catch reports it.
                if (e.ToString().Contains("The remote server returned an error: (400) Bad Request."))
                {
                    var res = e.ToString().Replace("System.Net.WebException: The remote server returned an error: (400) Bad Request.", "").Replace("   at System.Net.HttpWebRequest.GetResponse()", "end");
                    var pos = res.IndexOf("end");
                    res = res.Substring(0, pos);
                    return "Exception: " + res;
                }
                // Any other failure is only logged; the null tells callers to report a blank
                // response.
                log.Forced("PostURLData Error: " + e.ToString());
                return null;
            }
        }

        // create token postBody
        private string createTokenPostBody(string postBody, CreditCardRecordItem card, Logs log)
        {
            // Builds the tokens-endpoint form from raw card data. Number, exp_month, exp_year and
            // cvc are always added; the name and each address field are added only when not blank.
            try
            {
                var lastName = string.Empty;

                if (!string.IsNullOrWhiteSpace(card.LastName))
                {
                    lastName = card.LastName;
                }

                // Joins the names with a space only when both are present: "First" and "Last" give
                // "First Last", and either one alone is used as it is.
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                {
                    if (!string.IsNullOrWhiteSpace(card.LastName))
                        lastName = " " + lastName;
                    lastName = card.FirstName + lastName;

                }
                if (!string.IsNullOrWhiteSpace(lastName)) postBody = Utility.appendPostURL(postBody, "name=", lastName);
                postBody = Utility.appendPostURL(postBody, "number=", card.CardNumber);
                postBody = Utility.appendPostURL(postBody, "exp_month=", card.ExpirationMonth.ToString());
                postBody = Utility.appendPostURL(postBody, "exp_year=", card.ExpirationYear.ToString());
                postBody = Utility.appendPostURL(postBody, "cvc=", card.CCV);
                if (!string.IsNullOrWhiteSpace(card.Address1)) postBody = Utility.appendPostURL(postBody, "address_line1=", card.Address1);
                if (!string.IsNullOrWhiteSpace(card.Address2)) postBody = Utility.appendPostURL(postBody, "address_line2=", card.Address2);
                if (!string.IsNullOrWhiteSpace(card.City)) postBody = Utility.appendPostURL(postBody, "address_city=", card.City);
                if (!string.IsNullOrWhiteSpace(card.Country)) postBody = Utility.appendPostURL(postBody, "address_country=", card.Country);
                if (!string.IsNullOrWhiteSpace(card.State)) postBody = Utility.appendPostURL(postBody, "address_state=", card.State);
                if (!string.IsNullOrWhiteSpace(card.ZipCode)) postBody = Utility.appendPostURL(postBody, "address_zip=", card.ZipCode);
                return postBody;
            }
            catch (Exception e)
            {
                // Returns null after logging; CreateToken and UpdateTokenDetails treat null as a
                // failed body.
                log.Forced("CreateTokenPostBody Error: " + e.ToString());
                return null;
            }

        }

        // create post body for stripe customer
        private string postData(string postBody, CreditCardRecordItem card, string tokenID, Logs log)
        {
            // The customer name comes from NameOnCard, not from the FirstName and LastName used in
            // the token body.
            try
            {
                postBody = Utility.appendPostURL(postBody, "card=", tokenID);
                postBody = Utility.appendPostURL(postBody, "name=", card.NameOnCard);
                if (!string.IsNullOrWhiteSpace(card.Email)) postBody = Utility.appendPostURL(postBody, "email=", card.Email);

                return postBody;
            }
            catch (Exception e)
            {
                // Returns null after logging, which CreateToken checks; UpdateTokenDetails sends
                // whatever it gets.
                log.Forced("PostDdata Error: " + e.ToString());
                return null;
            }
        }

        // create post body for stripe charge
        private string createChargePostBody(string postBody, decimal total, CreditCardRecordItem card, Logs log)
        {
            // Converts total to Stripe's smallest currency unit and adds amount, currency and
            // customer, the last taken from card.Token.
            try
            {
                var amnt = 0;
                var isOtherCurrency = false;
                var amt = card.Currency;

                // The match ignores case, but the currency is sent as given. A null Currency
                // throws here, and the method returns null.
                switch (amt.ToUpper())
                {
                    // currencies with no decimals
                    case "BIF":
                    case "CLP":
                    case "DJF":
                    case "GNF":
                    case "JPY":
                    case "KMF":
                    case "KRW":
                    case "MGA":
                    case "PYG":
                    case "RWF":
                    case "UGX":
                    case "VND":
                    case "VUV":
                    case "XAF":
                    case "XOF":
                    case "XPF":
                        isOtherCurrency = true;
                        break;

                }
                // Explicit decimal-to-int casts drop the fraction toward zero and throw
                // OverflowException beyond the int range, which is caught below. For example,
                // 19.999 USD gives 1999 and 500.7 JPY gives 500.
                if (!isOtherCurrency) amnt = (int)(total * 100);
                else amnt = (int)total;
                postBody = Utility.appendPostURL(postBody, "amount=", amnt.ToString());
                postBody = Utility.appendPostURL(postBody, "currency=", amt);
                postBody = Utility.appendPostURL(postBody, "customer=", card.Token);
                return postBody;
            }
            catch (Exception e)
            {
                log.Forced("StripeCharge Error: " + e.ToString());
                return null;
            }
        }

        // create post body to refund a charge
        private string StripeChargeRefund(string postBody, decimal total, string previousTransactionId, CreditCardRecordItem card, Logs log)
        {
            try
            {
                // Same conversion as createChargePostBody, but a null currency counts as a decimal
                // currency here instead of throwing: 10 with a null currency gives 1000.
                var amnt = IsZeroDecimalCurrency(card.Currency) ? (int)total : (int)(total * 100);
                postBody = Utility.appendPostURL(postBody, "amount=", amnt.ToString());
                postBody = Utility.appendPostURL(postBody, "charge=", previousTransactionId);
                return postBody;
            }
            catch (Exception e)
            {
                log.Forced("StripeCharge Error: " + e.ToString());
                return null;
            }
        }

        // currencies with no decimals
        private static bool IsZeroDecimalCurrency(string currency)
        {
            // Null is treated as empty and falls to default, so it returns false. The list matches
            // the one in createChargePostBody, so a change to either list must be made in both.
            switch ((currency ?? string.Empty).ToUpper())
            {
                case "BIF":
                case "CLP":
                case "DJF":
                case "GNF":
                case "JPY":
                case "KMF":
                case "KRW":
                case "MGA":
                case "PYG":
                case "RWF":
                case "UGX":
                case "VND":
                case "VUV":
                case "XAF":
                case "XOF":
                case "XPF":
                    return true;
                default:
                    return false;
            }
        }

        // handle creation of success return object
        private EncryptionResponse GetCreateSuccessfulEncryptedResponse(CreditCardRecordItem card, string afterTokenId, Logs log)
        {
            // Builds CreateToken's success result. The customer id is encrypted and trimmed into
            // encryptedToken, and the masked digits keep the first four and the last four digits
            // of the card number.
            log.Info("GetSuccessfulEncryptedResponse");
            var result = new EncryptionResponse()
            {
                isSuccessful = false
            };
            try
            {
                var code = "CardNumber";
                // Example: 4111111111111111 gives 41111111. A number shorter than four digits
                // makes Substring throw, and the catch returns a failure.
                var maskedDigits = card.CardNumber.Substring(0, 4) + card.CardNumber.Substring(card.CardNumber.Length - 4);
                var msg = "CardNumber: ";
                result.MaskedCardDigits = maskedDigits;
                // The full card number is also copied into the result along with the masked
                // digits.
                result.cardNumber = card.CardNumber;
                var phoneNumber = string.Empty;
                result.encryptedToken = encryptString(afterTokenId, _config.Rgb, _config.Key).Trim();
                result.isValidToken = true;
                // msg is the timestamp followed by "CardNumber: "; only a message over 250
                // characters is cut, to its first 249.
                msg = DateTime.Now.ToString() + ". " + msg;
                if (msg.Length > 250)
                {
                    msg = msg.Substring(0, 249);
                }
                log.Forced("Token Response Msg: " + msg);
                result.isSuccessful = true;
                result.message = msg;
                result.code = code;
                return result;
            }
            catch (Exception e)
            {
                return Utility.failEncryption("Error Encrypting: " + e.ToString(), log);
            }

        }

        // handle update of success return object
        private EncryptionResponse GetUpdateSuccessfulEncryptedResponse(StripeCustomer respObj, CreditCardRecordItem card, Logs log)
        {
            // Decides UpdateTokenDetails's outcome from default_source: a non-blank value means
            // the customer has a card on file.
            log.Trace("GetSuccessfulEncryptedResponse");
            var result = new EncryptionResponse()
            {
                isSuccessful = false
            };
            try
            {
                if (!string.IsNullOrWhiteSpace(respObj.default_source))
                {
                    result.message = DateTime.Now.ToString() + ". Card has been updated for customer";
                    result.code = "CardNumber";
                    result.encryptedToken = encryptString(respObj.id, _config.Rgb, _config.Key);
                    // Both branches clear card.Token, so the plain customer id decrypted earlier
                    // does not stay on the card object.
                    card.Token = string.Empty;
                    result.cardNumber = card.CardNumber;
                    result.isSuccessful = true;
                    result.isValidToken = true;
                }
                else
                {
                    result.message = DateTime.Now.ToString() + ". Error processing card.";
                    result.code = "Error at stripe level";
                    // The failure branch still returns the encrypted customer id, with
                    // isSuccessful and isValidToken false.
                    result.encryptedToken = encryptString(respObj.id, _config.Rgb, _config.Key);
                    card.Token = string.Empty;
                    result.isSuccessful = false;
                    result.isValidToken = false;
                }
                log.Forced(result.message);
                return result;
            }
            catch (Exception e)
            {
                return Utility.failEncryption("PowerCharge ParseStripeCharge Error: " + e.ToString(), log);
            }
        }

        // handle charge return, success =true or failure = false
        private TransactionResponse ParseStripeCharge(StripeCharge respObj, CreditCardRecordItem card, Logs log)
        {
            // Success only when status equals "succeeded" exactly. Any other status, including
            // null, takes the failure branch with Stripe's failure_message and failure_code.
            log.Trace("ParseStripeCharge");
            var result = new TransactionResponse()
            {
                isSuccessful = false,
                transactionDate = DateTime.Now,
                actualEnd = DateTime.Now
            };
            try
            {
                var date = DateTime.Now;
                result.transactionDate = date;
                result.actualEnd = date;

                if (respObj.status == "succeeded")
                {
                    // On success the charge id fills both transactionID and orderNumber; the
                    // failure branch sets only orderNumber.
                    result.transactionID = respObj.id;
                    result.message = date.ToString() + ". " + "Transaction was successfully posted.";
                    result.orderNumber = respObj.id;
                    result.messageID = "Success";
                    result.isSuccessful = true;
                    log.Forced("ParseStripeCharge: Transaction successful. id= " + respObj.id);
                }
                else
                {
                    result.message = date.ToString() + ". " + "Transaction failed: " + respObj.failure_message;
                    result.transactionDate = date;
                    result.orderNumber = respObj.id;
                    result.messageID = respObj.failure_code;
                    result.isSuccessful = false;
                    log.Forced("Exception: " + respObj.failure_message);
                }

                return result;
            }
            catch (Exception e)
            {
                // A null respObj throws inside the try, and the result is then a failTransaction
                // response.
                return Utility.failTransaction("PowerCharge ParseStripeCharge Error: " + e.ToString(), log);
            }

        }

        // handle refund return object, success = true, failure = false
        private TransactionResponse ParseStripeRefundCharge(StripeCharge respObj, CreditCardRecordItem card, Logs log)
        {
            // Maps a refund reply the same way ParseStripeCharge maps a charge, including its log
            // and error texts. On success the refund id becomes both transactionID and
            // orderNumber.
            var result = new TransactionResponse()
            {
                isSuccessful = false,
                transactionDate = DateTime.Now,
                actualEnd = DateTime.Now
            };
            try
            {
                var date = DateTime.Now;
                result.transactionDate = date;
                result.actualEnd = date;

                if (respObj.status == "succeeded")
                {
                    result.transactionID = respObj.id;
                    result.message = date.ToString() + ". " + "Transaction was successfully posted.";
                    result.orderNumber = respObj.id;
                    result.messageID = "Success";
                    result.isSuccessful = true;
                    log.Forced("ParseStripeCharge: Transaction successful. id= " + respObj.id);
                }
                else
                {
                    result.message = date.ToString() + ". " + "Transaction failed: " + respObj.failure_message;
                    result.transactionDate = date;
                    result.orderNumber = respObj.id;
                    result.messageID = respObj.failure_code;
                    result.isSuccessful = false;
                    log.Forced("Exception: " + respObj.failure_message);
                }

                return result;
            }
            catch (Exception e)
            {
                return Utility.failTransaction("PowerCharge ParseStripeCharge Error: " + e.ToString(), log);
            }

        }

        // mask sensitive values in the given text
        private string MaskData(string text, string tokenId, string customerId, CreditCardRecordItem card, Logs log)
        {

            // Returns the text with the card token, token id, customer id, secret key and card
            // number each passed to Utility.maskData when found. On any exception it logs only the
            // message and returns an empty string.
            try
            {
                var result = text;
                //check if card token present
                if (!string.IsNullOrEmpty(card.Token))
                {
                    if (result.Contains(card.Token)) result = Utility.maskData(card.Token, result, true, true);
                }
                //check if token id present
                if (result.Contains(tokenId))
                {
                    if (!string.IsNullOrWhiteSpace(tokenId))
                        result = Utility.maskData(tokenId, result, true, true);
                }
                //check if customer id present
                if (result.Contains(customerId) && !string.IsNullOrWhiteSpace(customerId))
                    result = Utility.maskData(customerId, result, true, true);
                //check if secret key present
                if (result.Contains(_secretKey)) result = Utility.maskData(_secretKey, result, true, true);
                //check if card number present
                if (result.Contains(card.CardNumber)) result = Utility.maskData(card.CardNumber, result, true, true);

                return result;
            }
            catch (Exception e)
            {
                log.Forced("MaskData Error: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deserializes the JSON reply into T with DataContractJsonSerializer; fields missing from
        /// the reply keep their defaults, such as a null id. A null payload throws in GetBytes and
        /// malformed JSON throws from ReadObject. Neither is caught here, so the callers' catch
        /// blocks handle them.
        /// </summary>
        private T ParseStripeResponse<T>(string payload)
        {
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(payload)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
