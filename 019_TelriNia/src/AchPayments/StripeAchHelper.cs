/*
 * Performs ACH bank-account operations against the Stripe REST API: tokenizing an account and
 * creating a customer for it, replacing or verifying a customer's bank account, deleting a
 * customer, and charging or refunding. Each public method first checks that the record's gateway
 * is Stripe, then builds a URL-encoded form with an append helper, posts it through SendRequest,
 * parses the JSON reply with ParseResponse and maps the result into an EncryptionResponse or
 * TransactionResponse through a populate method. Customer and bank-account ids are handed back
 * encrypted with the configured rgb and key. UpdateTokenDetails and DeleteTokenProfile decrypt the
 * stored customer id into card.Token before they build any URL. Failures in the public methods are
 * returned as response objects built by Utility instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers.Stripe;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;

namespace AchPayments
{
    /// <summary>
    /// Stripe implementation of IACHHelper. Every request is authenticated with the secret key
    /// given to the constructor, and the Configuration supplies the rgb and key used to encrypt and
    /// decrypt stored ids.
    /// </summary>
    internal class StripeAchHelper : ACHHelper, IACHHelper
    {
        #region Fields

        /// <summary>
        /// Base address that the charge and refund paths from Constants are appended to; token and
        /// customer calls use full URLs from Constants instead.
        /// </summary>
        private const string _stripeUrl = "https://api.stripe.com";
        #endregion
        /// <summary>
        /// Leaves the secret key and configuration unset, so any method that reads _config or sends
        /// an authenticated request needs the other constructor.
        /// </summary>
        public StripeAchHelper()
        {
        }
        /// <summary>
        /// A null, empty or whitespace key is rejected at construction so no request goes out
        /// without credentials; config is stored as given and is not checked here.
        /// </summary>
        public StripeAchHelper(string secretKey, Configuration config)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                throw new ArgumentException("No secret key specified");
            }
            _secretKey = secretKey;
            _config = config;
        }

        #region Properties

        /// <summary>
        /// Stripe secret key, sent as the Basic-auth user name on every request and masked out of
        /// logged request copies.
        /// </summary>
        private string _secretKey { get; set; }

        /// <summary>
        /// Supplies the debug flag and the rgb and key pair passed to encryptString and
        /// decryptString.
        /// </summary>
        private Configuration _config { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Two calls in sequence: the bank details are posted to the tokens endpoint, then the
        /// returned token id is posted as the source of a new customer. The bank-account id from
        /// the token reply and the customer id from the customer reply are both passed to
        /// populateCreateSuccess, which encrypts them for storage. Any step that fails returns
        /// early through Utility.failEncryption, and an exception anywhere lands in the final
        /// catch.
        /// </summary>
        public EncryptionResponse CreateToken(ACHRecordItem card, Logs log)
        {
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                bool isTestMode = _config.debug;
                string _secretKeyPublic = string.Empty;
                string requestString = string.Empty;
                string response = string.Empty;
                string responseCustomer = string.Empty;
                string verify = string.Empty;
                string responseVerify = string.Empty;
                
                string customerId = string.Empty;
                string bankAccountId = string.Empty;
                string tokenId = string.Empty;
                
                // Only the Stripe gateway is handled; any other gateway value fails before a
                // request is built.
                if (card.SelectedGateway == ACHGatewaysEnum.Stripe)
                {
                 
                    log.Info(Constants.STRIPE_GATEWAY_FOUND);
                }
                else
                    return Utility.failEncryption(Constants.GATEWAY_NOT_SUPPORT, log);
                
                // appendTokenPost returns null only when building the form throws, which is what
                // this null check catches.
                requestString = appendTokenPost(requestString, card, log);
                if(requestString == null)
                return Utility.failEncryption(Constants.ERROR_BUILDING_REQUEST, log);
                
                
                string postUrl = Constants.STRIPE_TOKEN_URL + "/tokens";//see stripe tokens url
                // SendRequest folds HTTP errors into a returned string, so the reply text is
                // checked for the error marker before it is parsed.
                response = SendRequest(requestString, postUrl, _secretKey, log);
                if (response.Contains(Constants.ERROR))
                {
                    return Utility.failEncryption(response, log);
                }
                if (string.IsNullOrWhiteSpace(response))
                {
                    return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                }
                log.Info(Constants.TOKEN_CREATED);
                // The token reply carries two ids: the token id, used once as the customer's
                // source, and the nested bank_account id, which is kept and later encrypted into
                // the verify field.
                var tempResponse = ParseResponse<Stripe.StripeToken>(response);
                bankAccountId = tempResponse.bank_account.id;
                tokenId = tempResponse.id;
                if (tokenId == null)
                {
                    return Utility.failEncryption(Constants.TOKEN_ID_MISSING, log); ;
                }

                requestString = string.Empty;
                log.Forced(Constants.CREATING_CUSTOMER );
                // The form starts again from empty so the token fields are not resent with the
                // customer fields.
                requestString = appendCustomerPost(requestString, card, tokenId, log);
                if (requestString == null)
                    return Utility.failEncryption(Constants.ERROR_BUILDING_CUSTOMER_REQUEST, log);

                string postUrlCustomer = Constants.STRIPE_CREATE_CUSTOMER_URL;
                responseCustomer = SendRequest(requestString, postUrlCustomer, _secretKey, log);
                if (responseCustomer.Contains(Constants.ERROR))
                {
                    return Utility.failEncryption(responseCustomer, log);
                }
                if (string.IsNullOrWhiteSpace(responseCustomer))
                {
                    return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                }
                log.Info(Constants.CUSTOMER_CREATED);
                log.Forced(Constants.PARSING_CUSTOMER_RESPONSE);
                Stripe.StripeCustomer tempResponseCustomer = ParseResponse<Stripe.StripeCustomer>(responseCustomer);
                customerId = tempResponseCustomer.id;
                if(customerId == null)
                {
                    return Utility.failEncryption(Constants.CUSTOMER_ID_MISSING, log); ;
                }
                log.Info(Constants.BANK_ACCOUNT_CREATED);                                
                // bankAccountId comes from the token reply and customerId from the customer reply;
                // both are needed because later verification builds its URL from the customer and
                // the bank-account source.
                return populateCreateSuccess(card, customerId, log, bankAccountId);
                
            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_CREATING_TOKEN + ec.ToString(), log);
            }
        }

        /// <summary>
        /// Works in one of two modes. When card.Verify and both verification amounts are filled in
        /// and neither amount starts with the placeholder text, the amounts are posted to the bank
        /// account's verify endpoint and the outcome goes through doActionAfterVerify. Otherwise
        /// new bank details are tokenized and attached as the customer's source: an existing
        /// customer (card.Token) is fetched and then updated, while a missing one is created. The
        /// customer's default_source is then handed to populateUpdateSuccess as the bank-account
        /// id.
        /// </summary>
        public EncryptionResponse UpdateTokenDetails(ACHRecordItem card, Logs log)
        {
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                string requestString = string.Empty;
                string response = string.Empty;
                string responseString = string.Empty;
                string customerid = string.Empty;
                string bankAccount = string.Empty;
                string requestUrl = string.Empty;
                string responseCustomerId = string.Empty;
                string verify = string.Empty;
                string responseVerify = string.Empty;
                string maskedRequest = string.Empty;
                
                bool isAlreadyVerified = false;
                string customerId = string.Empty;
                string bankAccountToken = string.Empty;
                string responseCustomer = string.Empty;
                string tokenId = string.Empty;
                Stripe.StripeCustomer customer = new Stripe.StripeCustomer();
                // card.Token holds the decrypted customer id from here on; it builds the verify
                // URL and decides between updating and creating a customer.
                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    card.Token = decryptString(card.EncryptedToken, _config.rgb, _config.key);    
                }



                if (card.SelectedGateway == ACHGatewaysEnum.Stripe)
                {
                    log.Info(Constants.STRIPE_GATEWAY_FOUND);
                }
                else
                    return Utility.failEncryption(Constants.GATEWAY_NOT_SUPPORT, log);

                


                // All five conditions must hold. For example, amounts left at the placeholder text
                // mean no verification was entered, so the code goes on to the tokenize-and-attach
                // path instead.
                if (!string.IsNullOrEmpty(card.Verify) && !string.IsNullOrEmpty(card.VerifyAmount1) && !string.IsNullOrEmpty(card.VerifyAmount2) && !card.VerifyAmount1.StartsWith(Constants.STRING_PLACEHOLDER_TEXT) && !card.VerifyAmount2.StartsWith(Constants.STRING_PLACEHOLDER_TEXT))
                    isAlreadyVerified = true;

                //need to verfiy
                if (isAlreadyVerified)
                {
                    

                    try {
                        string id = string.Empty;

                        // card.Verify holds the encrypted bank-account id returned by an earlier
                        // create or update, and decrypting it gives the source id for the verify
                        // URL.
                        if (!string.IsNullOrEmpty(card.Verify))
                            id = decryptString(card.Verify, _config.rgb, _config.key);
                        else
                        {
                            tokenResponse = Utility.failEncryption(Constants.ERROR + Constants.ACH_ACCOUNT_ID_MISSING, log);
                            tokenResponse.verify = card.Verify;
                            tokenResponse.accountNumber = card.AccountNumber;
                            tokenResponse.routingNumber = card.RoutingNumber;
                            tokenResponse.encryptedToken = card.EncryptedToken;
                            return tokenResponse;
                        }

                        log.Trace(Constants.VERIFY_DEPOSITS + card.Verify +Constants.COMMA + card.VerifyAmount1 + Constants.PERIOD + card.VerifyAmount2 );


                        // The URL is formed from the customer URL, the customer id, the sources
                        // segment and the decrypted bank-account id, followed by the verify
                        // suffix, all taken from Constants.
                        requestUrl = Constants.CUSTOMER_URL + card.Token + Constants.FORWARD_SLASH + Constants.SOURCES + Constants.FORWARD_SLASH + id + Constants.VERIFY_ACH;
                       

                        requestString = string.Empty;
                        requestString = appendVerfication(requestString, card, log);

                        // The verify reply is parsed without checking for the error marker; an
                        // unparsable reply throws and is caught just below.
                        responseVerify = SendRequest(requestString, requestUrl, _secretKey, log);
                        Stripe.StripeBankAccount bankAccountReply = ParseResponse<Stripe.StripeBankAccount>(responseVerify);
                        return doActionAfterVerify(bankAccountReply
                                , card, log);
                        
                    }
                    catch (Exception)
                    {
                        // Any exception on the verify path, including a failed parse of an error
                        // reply, is reported as a bank-update failure that asks the user to check
                        // the amounts. The stored verify value, account and routing numbers and
                        // encrypted token are copied back so the caller keeps what it already had.
                        tokenResponse = Utility.failEncryption(Constants.COULD_NOT_UPDATE_BANK + Constants.CHECK_YOUR_AMOUNTS, log);
	                    tokenResponse.verify = card.Verify;
                        tokenResponse.accountNumber = card.AccountNumber;
                        tokenResponse.routingNumber = card.RoutingNumber;
                        tokenResponse.encryptedToken = card.EncryptedToken;
                        return tokenResponse;
                    }
                }
                

                
                // Reached when no usable verification amounts were given: the bank details are
                // tokenized the same way CreateToken does it.
                requestString = appendTokenPost(requestString, card, log);
                if (requestString == null)
                {
                    return Utility.failEncryption(Constants.ERROR_BUILDING_REQUEST, log);
                }
                    
                string postUrl =     Constants.STRIPE_TOKEN_URL + "/tokens"; //see stripe tokens url
                response = SendRequest(requestString, postUrl, _secretKey, log);
                
                if (response.Contains(Constants.ERROR))
                {
                    return Utility.failEncryption(response, log);
                }
                if (string.IsNullOrWhiteSpace(response))
                {
                    return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                }


                Stripe.StripeToken tempResponse = ParseResponse<Stripe.StripeToken>(response);
                
                
                
                log.Forced(Constants.TOKEN_RECEIVED );
               // The token id is what gets posted as the customer's source below.
               tokenId= tempResponse.id;

               // A non-empty card.Token means a customer already exists, so the token is attached
               // to that customer instead of creating a new one.
               if (!string.IsNullOrEmpty(card.Token))
               {

                  log.Forced(Constants.CUSTOMER_FOUND);
                    customerId = card.Token;
                     requestString = string.Empty;
                    requestUrl = Constants.CUSTOMER_URL + customerId;                                        
                    // Sent with an empty form body; SendRequest posts every call that does not use
                    // the DELETE sentinel, so this fetch is a POST to the customer URL.
                    responseCustomerId = SendRequest(requestString, requestUrl, _secretKey, log);
                    if (responseCustomerId.Contains(Constants.ERROR))
                    {
                        return Utility.failEncryption(responseCustomerId, log);
                    }
                    if (string.IsNullOrWhiteSpace(responseCustomerId))
                    {
                        return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                    }
                    customer = ParseResponse<Stripe.StripeCustomer>(responseCustomerId);

                    requestString = string.Empty;
                    requestUrl = Constants.CUSTOMER_URL + customerId;
                    // Posting the source to the existing customer URL updates that customer, and
                    // its reply is parsed again below so default_source reflects the new bank
                    // account.
                    requestString = appendCustomerPost(requestString, card, tokenId, log);

                    // maskDataInRequest returns a copy with the token id, customer id, secret key
                    // and account number masked. The request that is sent is left unchanged.
                    maskedRequest = maskDataInRequest(requestString, tokenId, customerId, card, log);
                    responseCustomer = SendRequest(requestString, requestUrl, _secretKey, log);
                    if (responseCustomer.Contains(Constants.ERROR))
                    {
                        return Utility.failEncryption(responseCustomer, log);
                    }
                    if (string.IsNullOrWhiteSpace(responseCustomer))
                    {
                        return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                    }
                    customer = ParseResponse<Stripe.StripeCustomer>(responseCustomer);
                   log.Info(Constants.CUSTOMER_UPDATED);
                }
               

               else
               {
                    // No stored customer id, so a new customer is created with the token as its
                    // source.
                    log.Forced(Constants.CUSTOMER_NOT_FOUND);
                   requestUrl = Constants.STRIPE_CREATE_CUSTOMER_URL;
                   requestString = string.Empty;
                   requestString = appendCustomerPost(requestString, card, tokenId, log);



                   // customerId is still empty on this branch, so maskDataInRequest skips masking
                   // it.
                   maskedRequest = maskDataInRequest(requestString, tokenId, customerId, card, log);
                    log.Info(Constants.SENDING_CUSTOMER_REQUEST );
                   responseCustomer = SendRequest(requestString, requestUrl, _secretKey, log);
                   if (responseCustomer.Contains(Constants.ERROR))
                   {
                       return Utility.failEncryption(responseCustomer, log);
                   }
                   if (string.IsNullOrWhiteSpace(responseCustomer))
                   {
                       return Utility.failEncryption(Constants.ERROR_NULL_NO_MORE, log);
                   }

                   // The customer id in this reply is the one populateUpdateSuccess encrypts and
                   // returns as the new encryptedToken.
                   customer = ParseResponse<Stripe.StripeCustomer>(responseCustomer);

                   log.Forced(Constants.NEW_CUSTOMER_CREATED);

               }            
                //return updated customer; its default source, the new bank account, is the one to verify
                return populateUpdateSuccess(customer, card, log, customer.default_source);
            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_UPDATING_TOKEN + ec.ToString(), log);
            }
        }

        /// <summary>
        /// Decrypts the stored customer id and sends a DELETE to that customer's URL. Success is read
        /// from the deleted flag in the reply. Without an encrypted token it fails before any
        /// request is made.
        /// </summary>
        public EncryptionResponse DeleteTokenProfile(ACHRecordItem card, Logs log)
        {
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                string requestString = string.Empty;
                string response = string.Empty;
                string customerid = string.Empty;
                string bankAccount = string.Empty;
                string requestCustomerId = string.Empty;
                string responseCustomer = string.Empty;

              
                // Unlike the update path, a missing encrypted token is a hard failure here,
                // because the DELETE URL needs the customer id.
                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    card.Token = decryptString(card.EncryptedToken, _config.rgb, _config.key);
                }
                else
                    return Utility.failEncryption(Constants.ENCRYPTED_TOKEN_MISSING, log);

                if (card.SelectedGateway == ACHGatewaysEnum.Stripe)
                {
                    log.Info(Constants.STRIPE_GATEWAY_FOUND);
                }
                else
                    return Utility.failEncryption(Constants.GATEWAY_NOT_SUPPORT, log);


                requestString = Constants.CUSTOMER_URL + card.Token;
                    
                // The "DELETE" literal is a sentinel in SendRequest. It selects the DELETE method
                // with an empty body instead of posting it as form data.
                response = SendRequest("DELETE", requestString, _secretKey, log);
                
                // The reply is read with the StripeDelete model from the CreditCard helpers
                // namespace, and only its deleted flag is used.
                TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe.StripeDelete deleteResponse = ParseResponse<TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Stripe.StripeDelete>(response);
                if (!deleteResponse.deleted) 
                {
                    return Utility.failEncryption(Constants.ERROR + Constants.ACH_NOT_RESPONDED_APPROVED, log);
                }
                    
                tokenResponse.isSuccessful = true;
                // The request succeeded, but the token is marked no longer valid because the
                // customer behind it has been deleted.
                tokenResponse.isValidToken = false;

                log.Forced(Constants.TOKEN_DELETED);
                return tokenResponse;
            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_DELETING_TOKEN + ec.ToString(), log);
            }
        }

        /// <summary>
        /// Charges the customer stored in card.Token for total, converted to the smallest currency
        /// unit by appendChargePost. The charge reply is mapped by populateSale, which treats both
        /// pending and succeeded statuses as success.
        /// </summary>
        public TransactionResponse Sale(ACHRecordItem card, decimal total,  Logs log)
        {
            TransactionResponse transResponse = new TransactionResponse();
            transResponse.isSuccessful = false;
            // Both timestamps are set up front so that an early failure return still carries
            // times; populateSale replaces them with one shared timestamp on the normal path.
            transResponse.transactionDate = DateTime.Now;
            transResponse.actualEnd = DateTime.Now;
            try
            {
                string requestString = string.Empty;
                string url = string.Empty;
                string response = string.Empty;
                Stripe.StripeCharge sResponse = new Stripe.StripeCharge();
                Stripe.StripeToken sToken = new Stripe.StripeToken();
              

                    if (card.SelectedGateway == ACHGatewaysEnum.Stripe)
                    {
                        log.Info(Constants.STRIPE_GATEWAY_FOUND);
                    }
                    else
                        return Utility.failTransaction(Constants.GATEWAY_NOT_SUPPORT, log);
                
                
                // Charges go to the base address plus the charge path, whereas token and customer
                // calls use full URLs from Constants.
                url = _stripeUrl + Constants.STRIPE_CHARGE_URL;
                requestString = appendChargePost(requestString, total, card, log);
                log.Info(Constants.SENDING_CHARGE_REQUEST);
                response = SendRequest(requestString, url, _secretKey, log);
                if (response.Contains(Constants.ERROR))
                {
                    return Utility.failTransaction(response, log);
                }
                if (string.IsNullOrWhiteSpace(response))
                {
                    return Utility.failTransaction(Constants.ERROR_NULL_NO_MORE, log);
                }
                sResponse = ParseResponse<Stripe.StripeCharge>(response);

                log.Info( Constants.CHARGE_APPROVED);
                transResponse = populateSale(sResponse, card, log);
                return transResponse;


            }
            catch (Exception e)
            {
                return Utility.failTransaction(Constants.ACH_SALE_EXCEPTION + e.ToString(), log);
            }
        }

        
        
        /// <summary>
        /// Refunds part or all of an earlier charge, named by previousTransactionId, for total
        /// converted to hundredths by appendRefundPost. previousOrderNumber is not used in building
        /// the request. The reply is parsed as a charge object and mapped by populateRefund.
        /// </summary>
        public TransactionResponse Refund(ACHRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse refundResponse = new TransactionResponse();
            refundResponse.isSuccessful = false;
            refundResponse.transactionDate = DateTime.Now;
            refundResponse.actualEnd = DateTime.Now;
            try
            {
                string requestString = string.Empty;
                string url = string.Empty;
                string response = string.Empty;
                Stripe.StripeCharge sResponse = new Stripe.StripeCharge();
                Stripe.StripeToken sToken = new Stripe.StripeToken();

                if (card.SelectedGateway == ACHGatewaysEnum.Stripe)
                {
                    log.Info(Constants.STRIPE_GATEWAY_FOUND);
                }
                else
                    return Utility.failTransaction(Constants.GATEWAY_NOT_SUPPORT, log);


                url = _stripeUrl + Constants.STRIPE_REFUND_URL;
                requestString = appendRefundPost(requestString, total, previousTransactionId, card, log);
                response = SendRequest(requestString, url, _secretKey, log);
                if (response.Contains(Constants.ERROR))
                {
                    return Utility.failTransaction(response, log);
                }
                if (string.IsNullOrWhiteSpace(response))
                {
                    return Utility.failTransaction(Constants.ERROR_NULL_NO_MORE, log);
                }

                sResponse = ParseResponse<Stripe.StripeCharge>(response);
                refundResponse = populateRefund(sResponse, card, log);
                return refundResponse;


            }
            catch (Exception e)
            {
                return Utility.failTransaction(Constants.ACH_REFUND_EXCEPTION + e.ToString(), log);
            }
        }
        #endregion
        #region Private Methods

       

        

        #region Create Token
       
        /// <summary>
        /// Builds the customer form: the token id as source, the account name as description, and
        /// the email only when one is present. Returns null if appending throws, so callers can
        /// tell a failed build from an empty form.
        /// </summary>
        private string appendCustomerPost(string postString, ACHRecordItem card, string tokenId, Logs log)
        {
            try
            {
                postString = Utility.appendPostURL(postString, Constants.SOURCE, tokenId);
                postString = Utility.appendPostURL(postString, Constants.DESCRIPTION, card.AccountName);
                if (!string.IsNullOrWhiteSpace(card.Email))
                {
                    postString = Utility.appendPostURL(postString, Constants.EMAIL, card.Email);
                }
                return postString;
            }
            catch (Exception e)
            {
                log.Forced(Constants.ERROR_APPENDING_BANK + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds the token form from the bank record. The holder name is first and last name
        /// joined by a space when both exist; for example, first "Ana" and last "Lee" give "Ana
        /// Lee", and either name alone is used as it is. The name is omitted when both are blank,
        /// and address fields are added only when non-blank.
        /// </summary>
        private string appendTokenPost(string postString, ACHRecordItem card, Logs log)
        {
            try
            {
                string name = string.Empty;
                string type = string.Empty;
                if (!string.IsNullOrWhiteSpace(card.LastName))
                    name = card.LastName;
                if (!string.IsNullOrWhiteSpace(card.FirstName))
                {
                    if (!string.IsNullOrWhiteSpace(card.LastName))
                        name = " " + name;
                    name = card.FirstName + name;
                }

                // BusinessChecking maps to company and Checking or Savings to individual; any
                // other account type leaves type empty, and it is still appended.
                if (card.AccountType == ACHType.BusinessChecking)
                    type = "company";
                else if(card.AccountType == ACHType.Checking || card.AccountType == ACHType.Savings)
                    type = "individual";
                
                if (!string.IsNullOrWhiteSpace(name))
                    postString = Utility.appendPostURL(postString, "bank_account[account_holder_name]", name);
                postString = Utility.appendPostURL(postString, "bank_account[account_number]", card.AccountNumber);
                postString = Utility.appendPostURL(postString, "bank_account[routing_number]", card.RoutingNumber);
                postString = Utility.appendPostURL(postString, "bank_account[account_holder_type]", type); 
                postString = Utility.appendPostURL(postString, "bank_account[country]", card.AccountCountry);
                postString = Utility.appendPostURL(postString, "bank_account[currency]", card.Currency);
                if (!string.IsNullOrWhiteSpace(card.Address1))
                     postString = Utility.appendPostURL(postString, "address[line1]", card.Address1);
                if (!string.IsNullOrWhiteSpace(card.Address2))
                    postString = Utility.appendPostURL(postString, "address[line2]", card.Address2);
                if (!string.IsNullOrWhiteSpace(card.City))
                     postString = Utility.appendPostURL(postString, "address[city]", card.City);
                if (!string.IsNullOrWhiteSpace(card.State))
                     postString = Utility.appendPostURL(postString, "state", card.State);
                if (!string.IsNullOrWhiteSpace(card.ZipCode))
                     postString = Utility.appendPostURL(postString, "zip", card.ZipCode);
                return postString;
            }
            catch (Exception e)
            {
                log.Forced(Constants.ERROR_APPENDING_TOKEN + e.ToString());
                return null;
            }
        }

        #endregion
        
        

        #region common for 2 actions
      
        /// <summary>
        /// Both amounts are appended under the same key, so the form repeats it, first amount then
        /// second. There is no try/catch, so an exception here reaches the caller's catch on the
        /// verify path.
        /// </summary>
        private string appendVerfication(string postString, ACHRecordItem card, Logs log)
        {
                postString = Utility.appendPostURL(postString, Constants.AMOUNTS, card.VerifyAmount1);
                postString = Utility.appendPostURL(postString, Constants.AMOUNTS, card.VerifyAmount2);

                return postString;
        }

        
        #endregion


        #region Charge/Refund
        
        /// <summary>
        /// Converts total to an integer amount. For the listed currencies the decimal is truncated
        /// to whole units, so 500.7 JPY sends 500; any other currency is multiplied by 100 and
        /// truncated, so 12.345 USD sends 1234. The customer id in card.Token is posted as the
        /// customer to charge. A null currency or an amount beyond int range throws and yields
        /// null.
        /// </summary>
        private string appendChargePost(string postString, decimal priceTotal, ACHRecordItem card, Logs log)
        {
            try
            {
                int intTotal = 0;
                bool isTwoDigit = false;
                string currency = card.Currency;
                // Each comparison upper-cases the code, so lower-case codes such as "jpy" also
                // match the list.
                if (currency.ToUpper() == "JPY" || currency.ToUpper() == "KRW" || currency.ToUpper() == "CLP" || currency.ToUpper() == "TWD" || currency.ToUpper() == "HUF" || currency.ToUpper() == "ISK" || currency.ToUpper() == "PYG" || currency.ToUpper() == "TZS" || currency.ToUpper() == "UGX" || currency.ToUpper() == "VND" || currency.ToUpper() == "VUV" || currency.ToUpper() == "XAF" || currency.ToUpper() == "XOF" || currency.ToUpper() == "XPF"|| currency.ToUpper() == "UYU")
                    isTwoDigit = true;
                if (!isTwoDigit)
                    intTotal = (int)(priceTotal * 100);
                else
                    intTotal = (int)priceTotal;
                postString = Utility.appendPostURL(postString, "amount", intTotal.ToString());
                postString = Utility.appendPostURL(postString, "currency", currency);
                postString = Utility.appendPostURL(postString, Constants.CUSTOMER, card.Token);
                return postString;
            }
            catch (Exception e)
            {
                log.Forced(Constants.ERROR_APPENDING_CARD + e.ToString());
                return null;
            }
        }
        /// <summary>
        /// The amount is always multiplied by 100 and truncated; for example, 10.50 sends 1050 and
        /// 0.005 sends 0. The original charge id ties the refund to that charge.
        /// </summary>
        private string appendRefundPost(string postString, decimal priceTotal, string transactionId, ACHRecordItem card, Logs log)
        {
            try
            {
                int intTotal = (int)(priceTotal * 100);
                postString = Utility.appendPostURL(postString, "amount", intTotal.ToString());
                postString = Utility.appendPostURL(postString, "charge", transactionId);
                return postString;
            }
            catch (Exception e)
            {
                log.Forced(Constants.ERROR_APPENDING_CARD + e.ToString());
                return null;
            }
        }
        #endregion

        #region Success Parses

        /// <summary>
        /// Builds the create result. The bank-account id is encrypted into verify and the customer
        /// id into encryptedToken, each trimmed. isVerified is false with updateVerify set, because
        /// a new account still needs verification. The message is prefixed with the current time,
        /// and one over 250 characters is cut to its first 249.
        /// </summary>
        private EncryptionResponse populateCreateSuccess(ACHRecordItem card, string customerId, Logs log, string bankAccountId)
        {
            log.Info(Constants.TOKEN_RECEIVED_POPULATE);
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                string code = "ACH_SUCCESS";
                string message = Constants.BANK_ACCOUNT_TOKEN_CREATED;
                tokenResponse.accountNumber = card.AccountNumber;
                tokenResponse.routingNumber = card.RoutingNumber;
                tokenResponse.verify = encryptString(bankAccountId, _config.rgb, _config.key).Trim();
                tokenResponse.updateVerify = true;
                tokenResponse.isVerified = false;
                tokenResponse.encryptedToken = encryptString(customerId, _config.rgb, _config.key).Trim();
                tokenResponse.isValidToken = true;
                message = DateTime.Now.ToString() + Constants.COMMA + message;
                if (message.Length > 250)
                    message = message.Substring(0, 249);
                log.Forced(Constants.TOKEN_CREATE_RESULT + message);
                tokenResponse.isSuccessful = true;
                tokenResponse.message = message;
                tokenResponse.code = code;
                return tokenResponse;
            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_POPULATING_CREATE_TOKEN + ec.ToString(), log);
            }
        }

        /// <summary>
        /// Success depends only on the customer having a default_source, which shows a bank account
        /// is attached. Either way the customer id is encrypted into encryptedToken and card.Token
        /// is cleared so the decrypted id does not stay on the record. On failure verify is set to
        /// null with updateVerify true, so the caller drops any stored bank-account id.
        /// </summary>
        private EncryptionResponse populateUpdateSuccess(Stripe.StripeCustomer customer, ACHRecordItem card, Logs log, string bankAccountId)
        {
            log.Trace(Constants.TOKEN_RECEIVED_POPULATE);
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(customer.default_source)) 
                {
                    tokenResponse.message = DateTime.Now.ToString() + Constants.SUCCESSFULLY_CREATED_TOKEN_ID;
                    tokenResponse.code = "ACH_SUCCESS";
                    tokenResponse.encryptedToken = encryptString(customer.id, _config.rgb, _config.key);
                    card.Token = string.Empty;
                    tokenResponse.accountNumber = card.AccountNumber;
                    tokenResponse.routingNumber = card.RoutingNumber;
                    tokenResponse.isSuccessful = true;
                    tokenResponse.isValidToken = true;

                    tokenResponse.verify = encryptString(bankAccountId, _config.rgb, _config.key).Trim();
                    tokenResponse.updateVerify = true;
                    tokenResponse.isVerified = false;
                }
                else
                {
                    tokenResponse.message = DateTime.Now.ToString() + Constants.ACH_BANK_INFO_ADD_ERROR + Constants.COULD_NOT_CREATE_BANK_ACCOUNT;
                    tokenResponse.code = Constants.ACH_FAILURE;
                    tokenResponse.encryptedToken = encryptString(customer.id, _config.rgb, _config.key);
                    card.Token = string.Empty;
                    tokenResponse.isSuccessful = false;
                    tokenResponse.isValidToken = false;
                    tokenResponse.verify = null;
                    tokenResponse.updateVerify = true;
                    tokenResponse.isVerified = false;
                }
                log.Forced(tokenResponse.message);
                return tokenResponse;
            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_POPULATING_TOKEN + ec.ToString(), log);
            }
        }
        
        /// <summary>
        /// A status of "verified" marks the account verified and clears verify, since the
        /// bank-account id is no longer needed for verification. Any other status is a failure, but
        /// the token stays valid and verify keeps the stored value, so the user can enter the
        /// amounts again. In both cases the existing encrypted token is returned and card.Token is
        /// cleared.
        /// </summary>
        private EncryptionResponse doActionAfterVerify(Stripe.StripeBankAccount bankAccount, ACHRecordItem card, Logs log)
        {
            log.Trace(Constants.TOKEN_RECEIVED_POPULATE);
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;
            try
            {
                if (bankAccount.status == "verified")
                {
                    tokenResponse.message = DateTime.Now.ToString() + Constants.SUCCESSFULLY_UPDATED_CUSTOMER_ID;
                    tokenResponse.code = "ACH_SUCCESS";
                    tokenResponse.encryptedToken = card.EncryptedToken;
                    card.Token = string.Empty;
                    tokenResponse.accountNumber = card.AccountNumber;
                    tokenResponse.routingNumber = card.RoutingNumber;
                    tokenResponse.isSuccessful = true;
                    tokenResponse.isValidToken = true;
                    tokenResponse.verify = null;
                    tokenResponse.updateVerify = true;
                    tokenResponse.isVerified = true;
                }
                else
                {
                    tokenResponse.message = DateTime.Now.ToString() + Constants.BANK_INFO_UPDATE_ERROR + Constants.CHECK_YOUR_AMOUNTS;
                    tokenResponse.code = Constants.ACH_FAILURE;
                    tokenResponse.encryptedToken = card.EncryptedToken;
                    card.Token = string.Empty;
                    tokenResponse.isSuccessful = false;
                    tokenResponse.isValidToken = true;
                    tokenResponse.accountNumber = card.AccountNumber;
                    tokenResponse.routingNumber = card.RoutingNumber;
                    tokenResponse.verify = card.Verify; ;
                }
                log.Forced(tokenResponse.message);
                return tokenResponse;

            }
            catch (Exception ec)
            {
                return Utility.failEncryption(Constants.ERROR_POPULATING_TOKEN + ec.ToString(), log);
            }
        }

        /// <summary>
        /// Treats a "pending" or "succeeded" charge status as success and fills transactionID and
        /// orderNumber with the charge id. Any other status fills messageID with the failure code
        /// and adds the failure message to the text, with no transactionID set. One timestamp is
        /// used for both times and for the message.
        /// </summary>
        private TransactionResponse populateSale(Stripe.StripeCharge sResponse, ACHRecordItem card, Logs log)
        {
            log.Trace(Constants.CHARGE_RECEIVED_POPULATE);
            TransactionResponse transResponse = new TransactionResponse();
            transResponse.isSuccessful = false;
            transResponse.transactionDate = DateTime.Now;
            transResponse.actualEnd = DateTime.Now;
            try
            {               
                DateTime dtNow = DateTime.Now;
                transResponse.transactionDate = dtNow;
                transResponse.actualEnd = dtNow;
                if (sResponse.status == "pending" || sResponse.status == "succeeded")
                {
                    transResponse.transactionID = sResponse.id;
                    transResponse.message = dtNow.ToString() + " " + " RESULTS: " + "Charge ";
                    transResponse.orderNumber = sResponse.id;
                    transResponse.messageID = Constants.SUCCESS;
                    transResponse.isSuccessful = true;
                    log.Forced(Constants.CHARGE_SUCCESS + sResponse.id);
                }
                else
                {
                    transResponse.message = dtNow.ToString() + " " + Constants.CHARGE_ERROR + "Charge " + sResponse.failure_message;
                    transResponse.transactionDate = dtNow;
                    transResponse.orderNumber = sResponse.id;
                    transResponse.messageID = sResponse.failure_code;
                    transResponse.isSuccessful = false;
                    log.Forced(Constants.CHARGE_FAILURE + sResponse.failure_message);
                }                
                return transResponse;
            }
            catch (Exception ec)
            {
                return Utility.failTransaction(Constants.ERROR_POPULATING_TOKEN + ec.ToString(), log);
            }
        }
        
        
        /// <summary>
        /// Uses the same status rule and field mapping as populateSale, except that the success
        /// message uses the refund results text.
        /// </summary>
        private TransactionResponse populateRefund(Stripe.StripeCharge sResponse, ACHRecordItem card, Logs log)
        {
            TransactionResponse refundResponse = new TransactionResponse();
            refundResponse.isSuccessful = false;
            refundResponse.transactionDate = DateTime.Now;
            refundResponse.actualEnd = DateTime.Now;
            try
            {
                DateTime dtNow = DateTime.Now;
                refundResponse.transactionDate = dtNow;
                refundResponse.actualEnd = dtNow;
                if (sResponse.status == "pending" || sResponse.status == "succeeded")
                {
                    refundResponse.transactionID = sResponse.id;
                    refundResponse.message = dtNow.ToString() + Constants.REFUND_RESULTS;
                    refundResponse.orderNumber = sResponse.id;
                    refundResponse.messageID = Constants.SUCCESS;
                    refundResponse.isSuccessful = true;
                    log.Forced(Constants.CHARGE_SUCCESS + sResponse.id);
                }
                else
                {
                    refundResponse.message = dtNow.ToString() + " " + Constants.CHARGE_ERROR + "Charge " + sResponse.failure_message;
                    refundResponse.transactionDate = dtNow;
                    refundResponse.orderNumber = sResponse.id;
                    refundResponse.messageID = sResponse.failure_code;
                    refundResponse.isSuccessful = false;
                    log.Forced(Constants.CHARGE_FAILURE + sResponse.failure_message);
                }                
                return refundResponse;
            }
            catch (Exception ec)
            {
                return Utility.failTransaction(Constants.ERROR_POPULATING_TOKEN + ec.ToString(), log);
            }
        }
        #endregion
       

        /// <summary>
        /// Works on a copy and masks, in turn, the decrypted customer token, the id passed as
        /// bankAccountId (the token id at the call sites), the customer id, the secret key and the
        /// account number, each only when it appears in the text. Blank ids are skipped. On any
        /// exception the error is logged and an empty string is returned, so the unmasked text is
        /// never returned from the catch.
        /// </summary>
        private string maskDataInRequest(string requestString, string bankAccountId, string customerId, ACHRecordItem card, Logs log)
        {
            try
            {
                string copy = requestString;
                if (!string.IsNullOrEmpty(card.Token))
                {
                    if (copy.Contains(card.Token))
                        copy = Utility.maskData(card.Token, copy, true, true);
                }

                if (copy.Contains(bankAccountId) && !string.IsNullOrWhiteSpace(bankAccountId))
                    copy = Utility.maskData(bankAccountId, copy, true, true);

                if (copy.Contains(customerId) && !string.IsNullOrWhiteSpace(customerId))
                    copy = Utility.maskData(customerId, copy, true, true);

                if (copy.Contains(_secretKey))
                    copy = Utility.maskData(_secretKey, copy, true, true);

                if (copy.Contains(card.AccountNumber))
                    copy = Utility.maskData(card.AccountNumber, copy, true, true);

                return copy;
            }
            catch (Exception e)
            {

                log.Forced(Constants.ERROR_MASKING_DATA + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends one HTTPS call and returns the raw reply body. The data value "DELETE" selects the
        /// DELETE method with an empty body, and anything else is posted as form data.
        /// Authentication is HTTP Basic with the key as user name and an empty password. Errors are
        /// not thrown: a remote HTTP error comes back as a string starting with CHARGE_FAILURE, and
        /// any other exception is logged and gives null.
        /// </summary>
        public string SendRequest(string data, string apiUrl, string key, Logs log)
        {
            try
            {
                string responseData = string.Empty; ;
                // Sets the process-wide protocol to TLS 1.2 before each request; this affects
                // every ServicePointManager connection in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
                if (data == "DELETE")
                {
                    request.Method = "DELETE";
                    data = string.Empty;
                }
                else
                    request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // key plus a colon is the Basic credential form user:password with the password
                // left empty.
                string base64str = Convert.ToBase64String(Encoding.Default.GetBytes(key + ":"));
                request.Headers["Authorization"] = "Basic " + base64str;
                // HttpWebRequest timeouts are in milliseconds, so a request waits up to 30
                // seconds.
                request.Timeout = 30000;
                request.KeepAlive = false;
                // The request stream is opened for DELETE as well, and an empty body is written
                // for it.
                using (Stream stream = request.GetRequestStream())
                {
                    // The body is encoded as ASCII, so the form values are expected to be
                    // URL-encoded already by Utility.appendPostURL.
                    Byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        Encoding enc = System.Text.Encoding.UTF8;
                        StreamReader loResponseStream = new StreamReader(stream, enc);

                        responseData = loResponseStream.ReadToEnd();
                    }
                }

                return responseData;
            }
            catch (Exception e)
            {
                // The error reply body is not read; only the exception text is parsed. The prefix
                // text is removed and the result is cut at its first space, and what is left
                // follows CHARGE_FAILURE in the returned string.
                if (e.ToString().Contains("The remote server returned an error"))
                {
                    string error = e.ToString().Replace("The remote server returned an error:", "").Replace("-- System.Net.WebException: ", " ");
                    int end = error.IndexOf(" ");
                    error = error.Substring(0, end);
                    return Constants.CHARGE_FAILURE + error;
                }
                log.Forced(Constants.ERROR_CALLING_API + e.ToString());
                return null;
            }

        }
        #endregion

        #region helper functions
        /// <summary>
        /// Turns the reply string into UTF-16 bytes and gives them to DataContractJsonSerializer,
        /// so the reply's JSON fields bind to the data-contract members of T. Malformed or error
        /// JSON throws, and each caller's catch turns that into a failed response.
        /// </summary>
        private T ParseResponse<T>(string jsonresponse)
        {
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonresponse)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }

        }
        /// <summary>
        /// Writes the object as JSON into a memory stream and reads it back as a string. The stream
        /// is rewound first, because reading from the end-of-write position would return nothing.
        /// </summary>
        protected string SerializeToJson(PlaidExchange response)
        {
            MemoryStream objMemoryStream = new MemoryStream();
            DataContractJsonSerializer objJSON = new DataContractJsonSerializer(response.GetType());
            objJSON.WriteObject(objMemoryStream, response);
            objMemoryStream.Position = 0;
            StreamReader objStreamReader = new StreamReader(objMemoryStream);
            return objStreamReader.ReadToEnd();
        }
        #endregion
    }
}
