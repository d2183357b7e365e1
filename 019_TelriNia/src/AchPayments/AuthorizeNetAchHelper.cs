/*
 * Stores bank (eCheck) accounts as Authorize.Net customer profiles and runs sales and refunds
 * against them. A profile is created, updated or deleted, each holding one bank payment profile.
 * The token kept on the record is the customer profile id and payment profile id joined as
 * 'customerId|paymentId|', encrypted and decrypted with the configured rgb and key. Every
 * operation first turns the mode string into Live or Test and calls GetCustomerGateway. That call
 * also replaces the shared CustomerUtility sender, so it must run before any CustomerUtility.Send.
 * Most failures come back as unsuccessful response objects, but DeleteTokenProfile throws
 * InvalidPluginExecutionException.
 */
using AuthorizeNet;
using AuthorizeNet.APICore;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AchPayments
{
    /// <summary>
    /// Implements IACHHelper on top of ACHHelper, whose encryptString and decryptString seal and
    /// open the token here. An instance carries the gateway credentials, mode and configuration in
    /// its fields. The parameterless constructor sets none of them.
    /// </summary>
    internal class AuthorizeNetAchHelper : TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers.ACHHelper, TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.IACHHelper
    {
        /// <summary>
        /// First gateway credential, always paired with _transactionKey when GetCustomerGateway
        /// builds the sender and gateway. It is separate from the bank account number, which comes
        /// from ACHRecordItem.AccountNumber.
        /// </summary>
        private string _accountNumber;

        private string _transactionKey;

        /// <summary>
        /// Compared after ToLower against 'live' and 'test' in every operation. Any other value
        /// ends the operation with an invalid-mode failure.
        /// </summary>
        private string _mode;

        /// <summary>
        /// Supplies the rgb and key arguments for every token encryption and decryption.
        /// </summary>
        private TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.Configuration _config;

        /// <summary>
        /// Sender for the raw API requests (profile create and update, transactions). It is null
        /// until GetCustomerGateway assigns it, and each later GetCustomerGateway call replaces it
        /// with one for the chosen mode.
        /// </summary>
        private HttpXmlUtility CustomerUtility;

        public AuthorizeNetAchHelper()
        {
        }

        public AuthorizeNetAchHelper(string accountNumber, string transactionKey, string mode, TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.Configuration config)
        {
            // Null, empty and whitespace-only values are all rejected, so later ToLower calls on
            // _mode have a value to work on. config is stored without a check.
            if (string.IsNullOrWhiteSpace(accountNumber) || string.IsNullOrWhiteSpace(transactionKey) || string.IsNullOrWhiteSpace(mode))
            {
                throw new ArgumentException("Configuration Data is Missing");
            }
            this._accountNumber = accountNumber;
            this._transactionKey = transactionKey;
            this._mode = mode;
            this._config = config;
        }

        /// <summary>
        /// Always builds a brand-new customer profile through _UpdateTokenDetails with 'Create',
        /// even if the record already carries a token. Exceptions are turned into a failed
        /// EncryptionResponse rather than thrown.
        /// </summary>
        public EncryptionResponse CreateToken(ACHRecordItem achAccount, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;

            try
            {
                encryptionResponse = this._UpdateTokenDetails(achAccount, "Create", log);
                return encryptionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Unable to Create ACH Token Object. Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Decrypts EncryptedToken into card.Token first, because UpdateToken reads both profile
        /// ids from Token. When EncryptedToken is blank, Token keeps whatever value it had; if that
        /// is also empty, UpdateToken falls back to creating a new profile.
        /// </summary>
        public EncryptionResponse UpdateTokenDetails(ACHRecordItem card, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
                {
                    card.Token = this.decryptString(card.EncryptedToken, this._config.rgb, this._config.key);
                }
                encryptionResponse = this._UpdateTokenDetails(card, "Update", log);
                return encryptionResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Unable to Update ACH Token Object, Bank account details need to be updated from the ACH account entity. Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Removes the gateway customer profile named by the first token part. A missing
        /// EncryptedToken returns a failed response. Every other failure, including an invalid mode
        /// or a false result from DeleteCustomer, is thrown as InvalidPluginExecutionException, so
        /// callers must handle both shapes.
        /// </summary>
        public EncryptionResponse DeleteTokenProfile(ACHRecordItem achAccount, Logs log)
        {
            EncryptionResponse encryptionResponse = new EncryptionResponse();
            encryptionResponse.isSuccessful = false;

            try
            {
                if (string.IsNullOrWhiteSpace(achAccount.EncryptedToken))
                {
                    return Utility.failEncryption("No EncryptedToken found for " + achAccount.AccountName + " on deleting the payment profile. Integration Error - ERROR: Payment profile cannot be deleted without the Token.", log);
                }

                achAccount.Token = this.decryptString(achAccount.EncryptedToken, this._config.rgb, this._config.key);

                // The decrypted token has the form 'customerProfileId|paymentProfileId|'; for
                // example '1001|2002|' splits into '1001', '2002' and an empty string. Only
                // element 0 is needed to delete.
                string[] tokenArray = achAccount.Token.Split('|');

                AuthorizeNet.CustomerGateway customerGateway;
                if (this._mode.ToLower() == "live")
                {
                    customerGateway = this.GetCustomerGateway(this._accountNumber, this._transactionKey, ServiceMode.Live,log);
                }
                else if (this._mode.ToLower() == "test")
                {
                    customerGateway = this.GetCustomerGateway(this._accountNumber, this._transactionKey, ServiceMode.Test,log);
                }
                else
                {
                    string strErr = "Invalid Gateway Mode. Set Token Failed. Valid modes are 'Test' and 'Live' only. Integration Error - ERROR: Invalid Gateway mode";
                    log.Forced(strErr);
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(strErr);
                }

                log.Info("Delete ACH Token");
                log.Trace("Deleting Profile for ACH Account");
                // A false result is turned into an exception. The catch below wraps it again, so
                // the caller sees this text nested inside the outer message.
                if (customerGateway.DeleteCustomer(tokenArray[0]))
                {
                    encryptionResponse.message = "Token Object Deleted Successfully.";
                    encryptionResponse.isSuccessful = true;
                    // isValidToken is set false because the profile this token pointed to no
                    // longer exists on the gateway.
                    encryptionResponse.isValidToken = false;
                    log.Forced("Payment Profile on gateway Deleted Successfully.");
                }
                else
                {
                    string strErr = "Failed to Delete ACH Payment Profile. Gateway Integration Error - ERROR: Record already deleted or does not exist in Gateway server";
                    log.Forced(strErr);
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(strErr);
                }
                return encryptionResponse;
            }
            catch (Exception iex)
            {
                 // This also catches the exceptions thrown above. The final message is this prefix
                 // followed by the inner exception's full ToString, and it is logged before being
                 // rethrown.
                 string strErr = "Unable to Delete ACH Token Object. Integration Error - ERROR: " + iex.ToString();
                 log.Forced(strErr);
                 throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(strErr);
            }
        }

        /// <summary>
        /// Charges total against the stored profile ids as an auth-capture transaction. The
        /// previous order and transaction ids are passed as null because a sale refers to no
        /// earlier transaction.
        /// </summary>
        public TransactionResponse Sale(ACHRecordItem achAccount, decimal total, Logs log)
        {
            TransactionResponse tranResp = new TransactionResponse();

            tranResp.isSuccessful = false;
            tranResp.transactionDate = DateTime.Now;
            tranResp.actualEnd = DateTime.Now;

            try 
            {
                tranResp = this._CreateCustomerProfileTransactionRequest(achAccount, total, "Sale", null, null, log);
                return tranResp;
            }
            catch (Exception ex) 
            {
                // _CreateCustomerProfileTransactionRequest already turns the exceptions inside its
                // own try block into failed responses. This catch only sees what escapes that
                // block.
                tranResp.message = "ACH Sale Transaction Failed- ERROR: " + ex.ToString();
                return tranResp;
            }
        }

        /// <summary>
        /// Credits total back against previousTransactionId. previousOrderNumber is never sent to
        /// the gateway; it is only copied into returnOrderNumber of the result.
        /// </summary>
        public TransactionResponse Refund(ACHRecordItem achAccount, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse tranResp = new TransactionResponse();

            tranResp.isSuccessful = false;
            tranResp.transactionDate = DateTime.Now;
            tranResp.actualEnd = DateTime.Now;

            try 
            {
                tranResp = this._CreateCustomerProfileTransactionRequest(achAccount, total, "Credit", previousOrderNumber, previousTransactionId, log);
                return tranResp;
            }
            catch(Exception ex)
            {
                tranResp.message = "ACH Sale Transaction Failed- ERROR: " + ex.ToString();
                return tranResp;
            }
        }
       
        /// <summary>
        /// Shared path for Create and Update. It checks the gateway, forces TLS 1.2, picks the mode
        /// and builds the CustomerGateway, which also sets the CustomerUtility that CreateNewToken
        /// and UpdateToken send through. It then dispatches on transactionType. Any type other than
        /// create or update returns the initial response: unsuccessful and without a message.
        /// </summary>
        private EncryptionResponse _UpdateTokenDetails(ACHRecordItem achAccount, string transactionType, Logs log)
        {
            EncryptionResponse tokenResponse = new EncryptionResponse();
            tokenResponse.isSuccessful = false;

            // Only the AuthorizeNet enum value is handled; any other gateway fails before any
            // connection setup.
            if (achAccount.SelectedGateway != ACHGatewaysEnum.AuthorizeNet)
            {
                return Utility.failEncryption("Currently only Authorize.net is available", log);
            }

            log.Forced("Encrypting sensitive data and storing in Encrypted Token Field");

            try
            {
                TextPair conf = new TextPair();
                conf.First = this._accountNumber;
                conf.Second = this._transactionKey;

                // ServicePointManager is static, so this TLS 1.2 setting applies to every later
                // HTTP call in the AppDomain, not just this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                log.Trace("New Customer Customer Gateway Initialized");

                CustomerGateway gateway;
                if (this._mode.ToLower() == "live")
                {
                    log.Info("Mode: Live");
                    gateway = this.GetCustomerGateway(conf.First, conf.Second, ServiceMode.Live,log);
                }
                else if (this._mode.ToLower() == "test")
                {
                    log.Info("Mode: Test");
                    gateway = this.GetCustomerGateway(conf.First, conf.Second, ServiceMode.Test,log);
                }
                else
                {
                    return Utility.failEncryption("Invalid Gateway Mode. Set Token Failed. Valid modes are 'Test' and 'Live' only.", log);
                }

                // Matched after ToLower, so 'Create' and 'CREATE' behave alike.
                if (transactionType.ToLower() == "create")
                {
                    log.Info("Transaction Type : Create Token");
                    // CreateNewToken isn't given the gateway object. It relies on CustomerUtility
                    // having just been set by the GetCustomerGateway call above.
                    tokenResponse = this.CreateNewToken(achAccount, log);
                }
                else if (transactionType.ToLower() == "update")
                {
                    log.Info("Transaction Type : Update Token");
                    // UpdateToken uses the gateway to read the existing profile and
                    // CustomerUtility to write the changes.
                    tokenResponse = this.UpdateToken(gateway, achAccount, log);
                }
                return tokenResponse;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Unable to CreateToken: " + ex.ToString(), log);
               
            }
        }

        /// <summary>
        /// Common path for Sale and Credit. It generates the invoice number, checks gateway and
        /// mode, sets up the sender, and takes the two profile ids from the token. It then sends
        /// the transaction and maps the reply. A transactionType of 'credit' in any case refunds;
        /// every other value is treated as a sale.
        /// </summary>
        private TransactionResponse _CreateCustomerProfileTransactionRequest(ACHRecordItem achAccount, decimal total, string transactionType, string previousOrderNumber, string previousTransactionId, Logs log)
        {
            TransactionResponse tranResp = new TransactionResponse();

            tranResp.isSuccessful = false;
            tranResp.transactionDate = DateTime.Now;
            tranResp.actualEnd = DateTime.Now;

            try
            {
                if (achAccount.SelectedGateway != ACHGatewaysEnum.AuthorizeNet)
                {
                    return Utility.failTransaction("Currently only Authorize.net is available", log);
                }

                // This value becomes the invoice number sent to the gateway and the order number
                // returned to the caller.
                string invoiceNumber = this.GetGUIDBasedOnCurrentTimeStamp();

                TextPair conf = new TextPair();
                conf.First = this._accountNumber;
                conf.Second = this._transactionKey;

                // Test is only a starting value. Both valid branches assign it explicitly, and the
                // else branch returns before it is used.
                ServiceMode authorizeServiceMode = ServiceMode.Test;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                if (this._mode.ToLower() == "live")
                {
                    authorizeServiceMode = ServiceMode.Live;
                    log.Trace("Initialize Connection : " + ServiceMode.Live.ToString());
                }
                else if (this._mode.ToLower() == "test")
                {
                    authorizeServiceMode = ServiceMode.Test;
                    log.Trace("Initialize Connection : " + ServiceMode.Test.ToString());
                }
                else
                {
                    return Utility.failTransaction("Set Gateway Failed. Valid modes are 'Test' and 'Live' only.", log);
                }

                // This call sets CustomerUtility, which ACHSale and ACHRefund send through, so it
                // must come before either of them.
                CustomerGateway gateway = this.GetCustomerGateway(conf.First, conf.Second, authorizeServiceMode,log);

                // Token must already hold the decrypted text, since this method reads Token
                // directly and never decrypts EncryptedToken. For example, '1001|2002|' yields
                // customer profile 1001 and payment profile 2002. A token with no '|' fails at
                // index 1, and the outer catch reports it.
                string[] tokenArray = achAccount.Token.Split('|');

                TextTriple _customerPaymentProfile = new TextTriple();
                _customerPaymentProfile.First = tokenArray[0];
                _customerPaymentProfile.Second = tokenArray[1];

                IGatewayResponse pResponse = null;

                if (transactionType.ToLower() == "credit")
                {
                    // The inner catches report only ex.Message with a transaction-specific prefix.
                    // The outer catch reports the full exception text.
                    try
                    {
                        pResponse = this.ACHRefund(achAccount, total, invoiceNumber, previousTransactionId, _customerPaymentProfile, log);
                    }
                    catch (Exception ex)
                    {
                        return Utility.failTransaction("ACH Credit Transaction Failed -ERROR- Error: Was unable to create ACH Credit Transaction using the Authorize.net Gateway server: " + ex.Message, log);
                    }

                }
                else
                {
                    try
                    {
                        pResponse = this.ACHSale(achAccount, invoiceNumber, total, _customerPaymentProfile, log);
                        log.Trace("Ach request completed");
                    }
                    catch (Exception ex)
                    {
                        return Utility.failTransaction("ACH Transaction Failed -ERROR- Error: Was unable to create ACH Sales Transaction using the Authorize.net Gateway server: " + ex.Message, log);
                    }
                }

                // A non-null reply is judged by its ResponseCode in ReturnSaleResponse. A null
                // reply goes to ReturnFailedResponse, which still returns the generated invoice
                // number as orderNumber.
                if (pResponse != null)
                {
                    tranResp = this.ReturnSaleResponse(achAccount, pResponse, invoiceNumber, previousOrderNumber, transactionType, log);
                }
                else
                {
                    tranResp = this.ReturnFailedResponse(achAccount, invoiceNumber, previousOrderNumber, transactionType, log);
                }
                return tranResp;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Unable to Create Transaction. Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Sends one createCustomerProfileRequest that creates the customer profile and its single
        /// bank payment profile together. On success it encrypts the two returned ids as the new
        /// token. Success is decided only by the first message code equalling I00001. Any other
        /// code yields an empty token with isValidToken false. CustomerUtility must already be set
        /// by GetCustomerGateway.
        /// </summary>
        private EncryptionResponse CreateNewToken(ACHRecordItem achAccount, Logs log)
        {
            log.Info("Calling Create New Token");
            TextTriple profileIds = new TextTriple();
            createCustomerProfileResponse response = new createCustomerProfileResponse();
            string logMessage = string.Empty;
            EncryptionResponse token = new EncryptionResponse();

            token.isSuccessful = false;

            try
            {
                string strAccountName = string.Empty;
                string strDescr = string.Empty;
                                
                string company = achAccount.Company;
                string contact = achAccount.Contact;

                Address billingAddress = this.GetAddress(achAccount, company, log);
                customerPaymentProfileType[] paymentProfileList = this.GetCustomerPaymentProfileList(achAccount, billingAddress, log);
                
                // Account names longer than 20 characters are cut before becoming
                // merchantCustomerId, and the shortened value is logged. Shorter names are sent
                // unchanged.
                if (achAccount.AccountName.Length > 20)
                {
                    strAccountName = achAccount.AccountName.Substring(0, 19);
                    logMessage = "merchantCustomerId";
                    logMessage += " may not be more than 20 characters in length.";
                    logMessage = logMessage + " Current value [" + strAccountName + "] , truncating to first 20 value it to avoid error";
                    log.Forced(logMessage);
                }
                else
                {
                    strAccountName = achAccount.AccountName;
                }

                // The description is 'company-contact' when both are present, otherwise whichever
                // one is non-blank, otherwise empty. For example, company 'A' and contact 'B' give
                // 'A-B', and company 'A' alone gives 'A'.
                if(!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(contact))
                {
                    strDescr = company + "-" + contact;
                }
                else if(!string.IsNullOrWhiteSpace(company))
                {
                    strDescr= company;
                }
                else if(!string.IsNullOrWhiteSpace(contact))
                {
                    strDescr = contact;
                }
                
                customerProfileType profile = new customerProfileType();
                profile.description = strDescr;
                profile.email = achAccount.Email; 
                profile.merchantCustomerId = strAccountName;
                profile.paymentProfiles = paymentProfileList;

                logMessage = "merchantCustomerId";
                logMessage += " length is set. New Customer Profile is being Created";
                log.Trace(logMessage);

                createCustomerProfileRequest request = new createCustomerProfileRequest();
                request.profile = profile;

                // The cast assumes Send returns a createCustomerProfileResponse for this request
                // type. Anything thrown here or below ends in the catch as a failed
                // EncryptionResponse.
                response = (createCustomerProfileResponse)this.CustomerUtility.Send(request);

                profileIds.First = response.customerProfileId;

                // Only the first message is inspected. Reading customerPaymentProfileIdList[0]
                // relies on GetCustomerPaymentProfileList having sent exactly one payment profile.
                if (response.messages.message[0].code == "I00001")
                {
                    profileIds.Second = response.customerPaymentProfileIdList[0].ToString();
                    string token2Encrypt = string.Empty;
                    // The token text keeps a trailing separator; for example, ids 1001 and 2002
                    // give '1001|2002|'. Later readers split it and use only the first two parts.
                    token2Encrypt = token2Encrypt + profileIds.First + "|";
                    token2Encrypt = token2Encrypt + profileIds.Second + "|";
                    
                    token.encryptedToken = this.encryptString(token2Encrypt, this._config.rgb, this._config.key);

                    logMessage = "ACH Token Successfully Created";
                    logMessage = logMessage + " - Code: " + response.messages.message[0].code + " ";
                    logMessage = logMessage + "Message: " + response.messages.message[0].text;
                    logMessage = System.DateTime.Now.ToString() + "-" + logMessage;

                    // Keeps the stored message short: anything longer than 250 characters is cut
                    // to its first 249 before it is logged and returned.
                    if (logMessage.Length > 250) logMessage = logMessage.Substring(0, 249);

                    log.Forced(logMessage);
                    token.isSuccessful = true;
                    token.message = logMessage;
                    token.code = response.messages.message[0].code;
                    token.isValidToken = true;
                    token.refId = response.refId;
                    token.resultCode = response.messages.resultCode.ToString();
                    // The plain account and routing numbers are returned alongside the encrypted
                    // token.
                    token.accountNumber = achAccount.AccountNumber;
                    token.routingNumber = achAccount.RoutingNumber;
                    token.updateVerify = true;
                    token.isVerified = true;
                }
                else
                {
                    logMessage = "";
                    logMessage = logMessage + "Failed to Create ACH Token";
                    logMessage = logMessage + " - Error Code: " + response.messages.message[0].code;
                    logMessage = logMessage + " Message: " + response.messages.message[0].text;

                    log.Forced(logMessage);

                    token.accountNumber = achAccount.AccountNumber;
                    token.routingNumber = achAccount.RoutingNumber;
                    token.isSuccessful = false;
                    // The failure message is timestamped and carries the gateway code and text,
                    // while the encrypted token is cleared.
                    token.message = System.DateTime.Now.ToString() + "-" + response.messages.message[0].code + " - Error Message: " + response.messages.message[0].text;
                    token.code = response.messages.message[0].code;
                    token.isValidToken = false;
                    token.encryptedToken = string.Empty;
                    token.refId = response.refId;
                    token.resultCode = response.messages.resultCode.ToString();

                }

                log.Info("Create New Token Done");
                return token;
            }
            catch (Exception ex)
            {
                return Utility.failEncryption("Unable to Create ACH Token. ERROR - Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Updates an existing profile in two requests. The first updates the customer profile
        /// (description, email, merchant id); the second updates the matching bank payment profile.
        /// On success it re-encrypts the same two ids. If Token is empty it returns
        /// CreateNewToken's result instead, so an update can create a new profile. The profile is
        /// read through the CustomerGateway and written through CustomerUtility.
        /// </summary>
        private EncryptionResponse UpdateToken(CustomerGateway gateway, ACHRecordItem achAccount, Logs log)
        {
            log.Info("Calling Update New Token");
            EncryptionResponse token = new EncryptionResponse();
            token.isSuccessful = false;
            string paymentProfileVal = string.Empty;
            string paymentProfileText = string.Empty;
            string customerProfileVal = string.Empty;
            string customerProfileText = string.Empty;
            string logMessage = string.Empty;
            
            TextTriple customerProfile = new TextTriple();
            updateCustomerProfileResponse paymentProfileUpdateWithCustomerDetailsResponse = null;
            updateCustomerPaymentProfileResponse paymentProfileUpdateWithCustomerDetailsWithResponse = null;

            string company = achAccount.Company;
            string contact = achAccount.Contact;
            try
            {
                if (!string.IsNullOrWhiteSpace(achAccount.Token))
                {
                    string[] arrToken = achAccount.Token.Split('|');
                   
                    customerProfile.First = arrToken[0];
                    customerProfile.Second = arrToken[1];
                }
                else
                {
                    logMessage = "Unable to update token. Failed because Token is empty on existing ACH Account: " + achAccount.AccountName + ". Updated similar to creating a new token.";
                    logMessage = logMessage + "Integration Error - ERROR: Unable to update token. Failed because Token is empty";
                    log.Forced(logMessage);
                    // The fallback logs why the update became a create, then returns
                    // CreateNewToken's response unchanged.
                    return CreateNewToken(achAccount, log);
                }

                log.Trace("Loading Merchant Profile and Merchant Payment Profile");

                // Loads the current profile with its payment profiles. The loop further down
                // searches these for the stored payment profile id.
                Customer customerProfileWithPayment = gateway.GetCustomer(customerProfile.First);

                // The address is built once here and sent only with the payment profile update,
                // not with the customer profile update.
                Address address = this.GetAddress(achAccount, company, log);

                string strDescr = string.Empty;
                if (!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(contact))
                {
                    strDescr = company + "-" + contact;
                }
                else if (!string.IsNullOrWhiteSpace(company))
                {
                    strDescr = company;
                }
             
                else if (!string.IsNullOrWhiteSpace(contact))
                {
                    strDescr = contact;
                }

                customerProfileWithPayment.Description = strDescr;
                customerProfileWithPayment.Email = achAccount.Email;

                string strMerchId = string.Empty;

                if (achAccount.AccountName.Length > 20)
                    strMerchId = achAccount.AccountName.Substring(0, 19);
                else
                    strMerchId = achAccount.AccountName;

                AuthorizeNet.APICore.updateCustomerProfileRequest specificCustomerProfile = new AuthorizeNet.APICore.updateCustomerProfileRequest();
                specificCustomerProfile.profile = new customerProfileExType();

                specificCustomerProfile.profile.customerProfileId = customerProfileWithPayment.ProfileID;
                // The description sent is the company/contact text plus a space and the last four
                // digits of the bank account. For example, 'A-B' and account '123456789' give 'A-B
                // 6789'. An account number shorter than four characters makes Substring throw,
                // which lands in the generic catch.
                specificCustomerProfile.profile.description = customerProfileWithPayment.Description + " " + achAccount.AccountNumber.Substring(achAccount.AccountNumber.Length - 4);
                specificCustomerProfile.profile.email = customerProfileWithPayment.Email;
                // merchantCustomerId is re-sent from the loaded profile's ID, so this request
                // keeps the merchant id already stored on the gateway.
                specificCustomerProfile.profile.merchantCustomerId = customerProfileWithPayment.ID;

                // The customer profile update is sent before the payment profile is looked at. A
                // later payment failure therefore leaves this change in place on the gateway.
                paymentProfileUpdateWithCustomerDetailsResponse = (updateCustomerProfileResponse)this.CustomerUtility.Send(specificCustomerProfile);
                customerProfileText = paymentProfileUpdateWithCustomerDetailsResponse.messages.message[0].text;
                customerProfileVal = paymentProfileUpdateWithCustomerDetailsResponse.messages.message[0].code;

                // A customer-profile code other than I00001 returns at once, with isSuccessful
                // still false. The payment profile is not touched in that case.
                if (paymentProfileUpdateWithCustomerDetailsResponse != null && customerProfileVal != "I00001")
                {
                    string strErr = "Unable to update token. ";
                    strErr += "An error has occurred on updating the Authorize.Net customer profile. Integration Error - ERROR";
                    strErr = strErr + " - Error Code: " + customerProfileVal + ". Description: " + customerProfileText;
                    token.isValidToken = false;
                    token.code = customerProfileVal;
                    token.message = strErr;
                    token.encryptedToken = string.Empty;
                    token.accountNumber = achAccount.AccountNumber;
                    token.routingNumber = achAccount.RoutingNumber;
                    return token;
                }

                // Only the payment profile whose ProfileID matches the second token part is
                // changed; the others are left as they are.
                var paymentProfileList = customerProfileWithPayment.PaymentProfiles.ToList();

                // Only the payment profile whose id matches the second token part is updated. If
                // none matches, no payment update is sent, the response stays null, and the check
                // below fails the update.
                foreach (PaymentProfile ppl in paymentProfileList) 
                {
                    if (ppl.ProfileID == customerProfile.Second)
                    {
                        AuthorizeNet.APICore.updateCustomerPaymentProfileRequest specificPaymentReq = new AuthorizeNet.APICore.updateCustomerPaymentProfileRequest();
                        specificPaymentReq.paymentProfile = new customerPaymentProfileExType();
                        specificPaymentReq.customerProfileId = customerProfile.First;

                        specificPaymentReq.paymentProfile.payment = new paymentType();
                        specificPaymentReq.paymentProfile.customerPaymentProfileId = customerProfile.Second;
                        // The bank details come from GetECheckType, the same builder
                        // CreateNewToken uses, so create and update send identical account fields.
                        specificPaymentReq.paymentProfile.payment.Item = this.GetECheckType(achAccount);

                        // The payment update uses the extended address form ToAPIExType, while
                        // profile creation uses ToAPIType.
                        specificPaymentReq.paymentProfile.billTo = address.ToAPIExType();

                        paymentProfileUpdateWithCustomerDetailsWithResponse = (updateCustomerPaymentProfileResponse)this.CustomerUtility.Send(specificPaymentReq);
                        paymentProfileVal = paymentProfileUpdateWithCustomerDetailsWithResponse.messages.message[0].code;
                        paymentProfileText = paymentProfileUpdateWithCustomerDetailsWithResponse.messages.message[0].text;
                        break;
                    }
                }

                // This fails both when no payment profile matched and when the gateway rejected
                // the update. With no match, paymentProfileVal and paymentProfileText are still
                // empty strings in the message.
                if (paymentProfileUpdateWithCustomerDetailsWithResponse == null || paymentProfileVal != "I00001")
                {
                    logMessage = "Unable to update token. ";
                    logMessage += "An error has occurred on processing the Authorize.Net payment profile. Integration Error - ERROR";
                    logMessage = logMessage + " - Error Code: " + paymentProfileVal + ". Description: " + paymentProfileText;
                    log.Forced(logMessage);
                    token.isValidToken = false;
                    token.code = paymentProfileVal;
                    token.message = logMessage;
                    token.accountNumber = achAccount.AccountNumber;
                    token.routingNumber = achAccount.RoutingNumber;
                    return token;
                }

                logMessage = "";
                logMessage = logMessage + "ACH Token Successfully Updated";
                // The success message quotes the customer profile response code and text, not the
                // payment profile response.
                logMessage = logMessage + " - Code: " + customerProfileVal + " ";
                logMessage = logMessage + "Message: " + customerProfileText;

                logMessage = System.DateTime.Now.ToString() + "-" + logMessage;

                log.Forced(logMessage);

                string token2Encrypt = string.Empty;
                
                // These are the same ids decoded from the old token; only the encryption is
                // redone, so the token points at the same gateway profile.
                token2Encrypt = token2Encrypt + customerProfile.First + "|";
                token2Encrypt = token2Encrypt + customerProfile.Second + "|";

                token.encryptedToken = this.encryptString(token2Encrypt, this._config.rgb, this._config.key);

                token.isSuccessful = true;
                token.isValidToken = true; // THIS IS IMPORTANT. CASE A MERCHANT CHANGES A PREVIOUSLY FAILED TOKEN SO THE NEW DATA CAN BE ENCRYPTED
                token.message = logMessage; 
                token.code = customerProfileVal;
                token.accountNumber = achAccount.AccountNumber;
                token.routingNumber = achAccount.RoutingNumber;
                token.updateVerify = true;
                token.isVerified = true;

                if (logMessage.Length > 250)  logMessage = logMessage.Substring(0,249);

                return token;
            }
            catch (Exception ex)
            {
                // A missing profile is recognised by its exception message text and reported with
                // that message. All other exceptions get a generic message. Both paths clear
                // encryptedToken and mark the token invalid and unverified, with updateVerify set.
                if (ex.Message.Contains("The specified profile ID does not exist."))
                {
                    token.isSuccessful = false;
                    token.message = System.DateTime.Now.ToString() + "-" + ex.Message;
                    token.isValidToken = false;
                    token.encryptedToken = string.Empty;
                    token.accountNumber = achAccount.AccountNumber;
                    token.routingNumber = achAccount.RoutingNumber;
                    token.updateVerify = true;
                    token.isVerified = false;
                    return token;
                }

                token.message = "Unable to update token. Integration Error - ERROR: Something went wrong on updating authorize.net token profile";
                token.accountNumber = achAccount.AccountNumber;
                token.routingNumber = achAccount.RoutingNumber;
                token.isValidToken = false;
                token.encryptedToken = string.Empty;
                token.updateVerify = true;
                token.isVerified = false;
                return token;
            }
        }

        /// <summary>
        /// Packs the profile ids, new invoice number, record description and amount into an Order.
        /// It then sends the order as a refund of previousTransactionId.
        /// </summary>
        private IGatewayResponse ACHRefund(ACHRecordItem achAccount, decimal total, string invoiceNumber, string previousTransactionId, TextTriple customerPaymentProfile, Logs log)
        {
            log.Info("Calling Refund");

            Order order = new Order(customerPaymentProfile.First, customerPaymentProfile.Second, string.Empty);
            order.InvoiceNumber = invoiceNumber;
            order.Description = achAccount.Description;
            order.Amount = total;

            log.Forced("Create ACH Refund Transaction using Merchant Profile in Authorize.net : NOW");

            return CreateCustomerProfileTransactionRefundRequest(order, previousTransactionId, log);
        }

        /// <summary>
        /// Maps the Order onto a profileTransRefundType that carries the original transaction id,
        /// and sends it through CustomerUtility. Exceptions are not caught here; they reach the
        /// credit branch of _CreateCustomerProfileTransactionRequest.
        /// </summary>
        private IGatewayResponse CreateCustomerProfileTransactionRefundRequest(Order order, string previousTransactionId, Logs log)
        {
            log.Info("Building Refund Transaction from parameters");

            createCustomerProfileTransactionRequest _createCustomerProfileTransactionRequest = new createCustomerProfileTransactionRequest();
            profileTransRefundType _profileTransRefundType = new profileTransRefundType();

            _profileTransRefundType.amount = order.Total;
            _profileTransRefundType.customerProfileId = order.CustomerProfileID;
            _profileTransRefundType.customerPaymentProfileId = order.PaymentProfileID;
            _profileTransRefundType.transId = previousTransactionId;

            _profileTransRefundType.order = new orderExType();
            _profileTransRefundType.order.invoiceNumber = order.InvoiceNumber;
            _profileTransRefundType.order.purchaseOrderNumber = order.PONumber;
            _profileTransRefundType.order.description = order.Description;

            _createCustomerProfileTransactionRequest.transaction = new profileTransactionType();
            _createCustomerProfileTransactionRequest.transaction.Item = _profileTransRefundType;

            createCustomerProfileTransactionResponse createCustomerProfileTransactionResponse = (createCustomerProfileTransactionResponse)CustomerUtility.Send(_createCustomerProfileTransactionRequest);

            log.Trace("Transaction response (if null invalid)");
            // directResponse is a comma-separated string split into fields for GatewayResponse. A
            // null directResponse makes Split throw, and the caller reports that as a failed
            // credit.
            return new GatewayResponse(createCustomerProfileTransactionResponse.directResponse.Split(','));
        }

        /// <summary>
        /// Same packing as ACHRefund, but sent as an auth-capture sale with no reference to an
        /// earlier transaction.
        /// </summary>
        private IGatewayResponse ACHSale(ACHRecordItem achAccount, string invoiceNumber, decimal total, TextTriple customerPaymentProfile, Logs log)
        {
            log.Info("Calling Sale");

            Order order = new Order(customerPaymentProfile.First, customerPaymentProfile.Second, string.Empty);
            order.InvoiceNumber = invoiceNumber;
            order.Description = achAccount.Description;
            order.Amount = total;

            return CreateCustomerProfileTransactionRequest(order, log);
        }

        /// <summary>
        /// Builds and sends an auth-capture profile transaction. Besides the ids, amount and order
        /// fields, it copies optional Order data only when present: shipping address id, positive
        /// tax and shipping amounts, line items, tax-exempt and recurring flags, and card code.
        /// </summary>
        private IGatewayResponse CreateCustomerProfileTransactionRequest(Order order, Logs log)
        {
            log.Trace("Building Transaction from parameters");
            createCustomerProfileTransactionRequest _createCustomerProfileTransactionRequest = new createCustomerProfileTransactionRequest();
            profileTransAuthCaptureType _profileTransAuthCaptureType = new profileTransAuthCaptureType();

            _profileTransAuthCaptureType.customerProfileId = order.CustomerProfileID;
            _profileTransAuthCaptureType.customerPaymentProfileId = order.PaymentProfileID;
            _profileTransAuthCaptureType.amount = order.Total;
            _profileTransAuthCaptureType.order = new orderExType();
            _profileTransAuthCaptureType.order.invoiceNumber = order.InvoiceNumber;
            _profileTransAuthCaptureType.order.purchaseOrderNumber = order.PONumber;
            _profileTransAuthCaptureType.order.description = order.Description;

            if (!string.IsNullOrEmpty(order.ShippingAddressProfileID))
            {
                _profileTransAuthCaptureType.customerShippingAddressId = order.ShippingAddressProfileID;
            }

            if (order.SalesTaxAmount > 0) _profileTransAuthCaptureType.tax = new extendedAmountType() { amount = order.SalesTaxAmount, description = order.SalesTaxName, name = order.SalesTaxName };
            if (order.ShippingAmount > 0) _profileTransAuthCaptureType.shipping = new extendedAmountType() { amount = order.ShippingAmount, description = order.ShippingName, name = order.ShippingName };
            if ((order.LineItems).Count > 0)
            {
                _profileTransAuthCaptureType.lineItems = order.LineItems.ToArray();
            }

            if (order.TaxExempt.HasValue)
            {
                _profileTransAuthCaptureType.taxExempt = order.TaxExempt.Value;
                // The *Specified flags are set together with their values; the XML serializer
                // omits an optional value type whose Specified flag is false.
                _profileTransAuthCaptureType.taxExemptSpecified = true;
            }

            if (order.RecurringBilling.HasValue)
            {
                _profileTransAuthCaptureType.recurringBilling = order.RecurringBilling.Value;
                _profileTransAuthCaptureType.recurringBillingSpecified = true;
            }

            if (!string.IsNullOrEmpty(order.CardCode)) _profileTransAuthCaptureType.cardCode = order.CardCode;

            _createCustomerProfileTransactionRequest.transaction = new profileTransactionType();
            _createCustomerProfileTransactionRequest.transaction.Item = _profileTransAuthCaptureType;

            createCustomerProfileTransactionResponse response;

            try
            {
                response = (createCustomerProfileTransactionResponse)CustomerUtility.Send(_createCustomerProfileTransactionRequest);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // The comma-separated directResponse becomes the fields from which GatewayResponse
            // exposes ResponseCode, TransactionID and Message to ReturnSaleResponse.
            return new GatewayResponse(response.directResponse.Split(','));
        }

        /// <summary>
        /// Maps a gateway reply to a TransactionResponse. ResponseCode '1' means success and is the
        /// only case that sets orderNumber and transactionID. The message always reads
        /// '&lt;status&gt; -  Error Code: &lt;code&gt;. Description: &lt;text&gt;', even on
        /// success. For example, a success reads 'Transaction succeeded -  Error Code: 1.
        /// Description: ...'.
        /// </summary>
        private TransactionResponse ReturnSaleResponse(ACHRecordItem achAccount, IGatewayResponse authorizeResponse, string invoiceNumber, string previousOrderNumber, string transactionType, Logs log)
        {
            TransactionResponse tResponse = new TransactionResponse();

            tResponse.isSuccessful = false;

            try
            {
                string strDescr = string.Empty;

                if (authorizeResponse.ResponseCode == "1")
                {
                    log.Forced("Transaction Succeeded! Transaction ID: " + authorizeResponse.TransactionID);

                    tResponse.isSuccessful = true;
                    strDescr = "Transaction succeeded - ";
                    
                    tResponse.orderNumber = invoiceNumber;
                    tResponse.transactionID = authorizeResponse.TransactionID;
                }
                else
                {
                    log.Forced("Transaction failed, returning failure");
                    tResponse.isSuccessful = false;
                    strDescr = "Transaction failed - ";
                }

                strDescr = strDescr + " Error Code: " + authorizeResponse.ResponseCode;

                strDescr = strDescr + ". Description: " + authorizeResponse.Message;

                log.Forced(strDescr);

                // The end time is taken once, after the reply is read, and used for both
                // transactionDate and actualEnd.
                System.DateTime dtEnd = System.DateTime.Now;

                tResponse.message = strDescr;

                // Credits also record the order being refunded as returnOrderNumber; sales leave
                // it unset.
                if (transactionType.ToLower() == "credit")
                    tResponse.returnOrderNumber = previousOrderNumber;

                tResponse.transactionDate = dtEnd;
                tResponse.actualEnd = dtEnd;

                strDescr = "ACH transaction Response: " + strDescr;

                strDescr += ". transactionComplete: true";
                log.Info(strDescr);
 
                return tResponse;
            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Unable to extract response. Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Builds the unsuccessful result used when the gateway reply is null. Unlike a declined
        /// reply in ReturnSaleResponse, it still sets orderNumber to the generated invoice number.
        /// </summary>
        private TransactionResponse ReturnFailedResponse(ACHRecordItem achAccount, string invoiceNumber, string previousOrderNumber, string transactionType, Logs log)
        {
            TransactionResponse tResponse = new TransactionResponse();

            tResponse.isSuccessful = false;
            tResponse.transactionDate = DateTime.Now;
            tResponse.actualEnd = DateTime.Now;

            try
            {
                System.DateTime dtFailEnd =  System.DateTime.Now;
                string strDescr = "Transaction failed -" + "Details: Payment Gateway returned empty response";

                tResponse.message = strDescr;

                if (transactionType.ToLower() == "credit")
                {
                    tResponse.returnOrderNumber = previousOrderNumber;
                }

                tResponse.orderNumber = invoiceNumber;
                tResponse.transactionDate = dtFailEnd;
                tResponse.actualEnd = dtFailEnd;

                strDescr = "ACH transaction Response: Transaction failed - Payment Gateway returned empty response";

                strDescr += " - transactionComplete - true";
                log.Forced(strDescr);

                return tResponse;

            }
            catch (Exception ex)
            {
                return Utility.failTransaction("Unable to Process Transaction. Integration Error - ERROR: " + ex.ToString(), log);
            }
        }

        /// <summary>
        /// Builds the billing Address, with businessName as Company. The street joins Address1 and
        /// Address2 with a space added only after Address1. For example, '1 Main' and 'Unit 2' give
        /// '1 Main Unit 2', while Address1 alone gives '1 Main ' with a trailing space.
        /// </summary>
        private Address GetAddress(ACHRecordItem achAccount, string businessName, Logs log)
        {
            string strAddress = string.Empty;

            if (!string.IsNullOrWhiteSpace(achAccount.Address1))
                strAddress = strAddress + achAccount.Address1 + " ";

            if (!string.IsNullOrWhiteSpace(achAccount.Address2))
                strAddress = strAddress + achAccount.Address2;

            Address billingAddress = new Address();
                       
            billingAddress.Company = businessName;
            billingAddress.Phone = achAccount.PhoneNumber; 
            billingAddress.First = achAccount.FirstName;
            billingAddress.Last = achAccount.LastName;
            billingAddress.Street = strAddress;
            billingAddress.City = achAccount.City;
            billingAddress.State = achAccount.State;
            billingAddress.Zip = achAccount.ZipCode;
            billingAddress.Country = achAccount.Country;
            billingAddress.Phone = achAccount.PhoneNumber;
             
            log.Trace("Customer Address Sent to Gateway Service");

            return billingAddress;
        }
        
        /// <summary>
        /// Returns an array with exactly one payment profile, holding the bank account and billing
        /// address. CreateNewToken relies on that single entry when it reads the first returned
        /// payment profile id.
        /// </summary>
        private customerPaymentProfileType[] GetCustomerPaymentProfileList(ACHRecordItem achAccount, Address billingAddress, Logs log)
        {
            customerPaymentProfileType[] paymentProfileList = new customerPaymentProfileType[1];
            paymentProfileList[0] = new customerPaymentProfileType();

            paymentProfileList[0].payment = new paymentType();
            paymentProfileList[0].payment.Item = this.GetECheckType(achAccount);
            paymentProfileList[0].billTo = billingAddress.ToAPIType();
            
            return paymentProfileList;
        }

        /// <summary>
        /// Builds a 20-digit numeric invoice number: the UTC time formatted as ddMMyyyyHHmmss (14
        /// digits) followed by 6 random digits. The timestamp is always 14 characters, so the
        /// padding branch always runs. Two calls in the same second differ only in the random part.
        /// </summary>
        private string GetGUIDBasedOnCurrentTimeStamp()
        {
            string strRandomNumeric = string.Empty;
            string strGeneratedGuid = string.Empty;

            System.DateTime dtCurrentDateTime = System.DateTime.UtcNow;
            strGeneratedGuid = strGeneratedGuid + dtCurrentDateTime.ToString("ddMMyyyyHHmmss");

            if (strGeneratedGuid.Length < 20)
            {
                strRandomNumeric = strGeneratedGuid = strGeneratedGuid + GetRandomNumericString(20 - strGeneratedGuid.Length);
            }
            return strRandomNumeric;
        }

        /// <summary>
        /// Gathers decimal digits from new GUID strings until at least length digits are collected,
        /// then returns the first length of them in order. A GUID string mixes hex letters with
        /// digits, so one GUID can yield too few, which is why the first loop repeats.
        /// </summary>
        private static string GetRandomNumericString(int length)
        {
            string unAllowedChars = "[^0-9]";
            string randomNumericString = string.Empty;
            List<char> availableChars = new List<char>();

            do
            {
                availableChars.AddRange(Regex.Replace(Guid.NewGuid().ToString(), unAllowedChars, string.Empty).ToCharArray());
            }
            while (availableChars.Count < length);

            int index = 0;
          
            do
            {
                randomNumericString = randomNumericString + availableChars[index];
                index++;
            }
            while (randomNumericString.Length < length);

            return randomNumericString;
        }

        /// <summary>
        /// Builds a new CustomerUtility sender and a new CustomerGateway for the same credentials
        /// and mode on every call. Sends made after the call therefore use the most recently chosen
        /// mode.
        /// </summary>
        private CustomerGateway GetCustomerGateway(string accountNumber, string transactionKey, ServiceMode mode,Logs log)
        {
            log.Info("Calling GetCustomerGetway");
            if (mode == ServiceMode.Live)
            {
                this.CustomerUtility = new HttpXmlUtility(ServiceMode.Live, accountNumber, transactionKey);
            }
            else
            {
                this.CustomerUtility = new HttpXmlUtility(ServiceMode.Test, accountNumber, transactionKey);
            }
            return new CustomerGateway(accountNumber, transactionKey, mode);
        }

        /// <summary>
        /// Maps ACHType to the API's bank account type, defaulting to checking for any value not
        /// listed in the switch. It copies the account name, routing number and account number as
        /// given.
        /// </summary>
        private bankAccountType GetECheckType(ACHRecordItem achAccount)
        {
            AuthorizeNet.APICore.bankAccountTypeEnum paymentType = AuthorizeNet.APICore.bankAccountTypeEnum.checking;

            switch (achAccount.AccountType)
            {
                case TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.ACHType.BusinessChecking:
                    paymentType = AuthorizeNet.APICore.bankAccountTypeEnum.businessChecking;
                    break;
                case TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.ACHType.Checking:
                    paymentType = AuthorizeNet.APICore.bankAccountTypeEnum.checking;
                    break;
                case TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models.ACHType.Savings:
                    paymentType = AuthorizeNet.APICore.bankAccountTypeEnum.savings;
                    break;
            }

            AuthorizeNet.APICore.bankAccountType bank = new AuthorizeNet.APICore.bankAccountType();
            bank.nameOnAccount = achAccount.AccountName;
            bank.routingNumber = achAccount.RoutingNumber;
            bank.accountNumber = achAccount.AccountNumber;
            // accountTypeSpecified must be true, or the serializer leaves accountType out of the
            // request.
            bank.accountTypeSpecified = true;
            bank.accountType = paymentType;
            
            if(!string.IsNullOrWhiteSpace(achAccount.BankName))
            {
                // Bank names longer than 50 characters are cut to their first 49. A blank bank
                // name leaves bankName unset.
                if(achAccount.BankName.Length > 50) bank.bankName = achAccount.BankName.Substring(0, 49); 
                else bank.bankName = achAccount.BankName;
            }
    
            return bank;
        }
    }
}
