/*
 * Stores a bank account with Authorize.Net as a customer profile plus payment profile, and writes
 * an encrypted token and a masked status back onto the CRM entity. UseAuthorizeNet checks the
 * gateway, reads credentials and the test/live setting, builds the gateway, then hands off to
 * DoCreate or DoUpdate by operation name. DoCreate sends a new profile and saves the returned IDs
 * as an encrypted token. DoUpdate reads the IDs from the form or the entity's stored token and
 * updates the customer and its matching payment profile, falling back to DoCreate when no token
 * exists. Every outcome reaches the entity through WriteError, and the shared isError field tells
 * UseAuthorizeNet whether to log final success.
 */
using AuthorizeNet;
using AuthorizeNet.APICore;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Encrypt.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.ANET;
using TelriNia.Xrm.PowerPack.PowerCharge.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Encrypt.ACH
{
    /// <summary>
    /// One instance carries state between calls: httpUtility is set by GetGateway, and isError is
    /// set by the operation methods and by WriteError. Both are read later in the same run, so
    /// methods must be called in the order UseAuthorizeNet uses.
    /// </summary>
    public class EncryptACH_AuthorizeNet
    {
        /// <summary>
        /// Created only in GetGateway; DoCreate and DoUpdate send every request through it, so it
        /// is null until Get_CustomerGateway has returned a gateway.
        /// </summary>
        private HttpXmlUtility httpUtility;
        /// <summary>
        /// Set to true when an operation has already written an error status; nothing resets it to
        /// false, so once set it stays true for the life of this instance.
        /// </summary>
        private bool isError = false;
        public EncryptACH_AuthorizeNet()
        {
        }

        /// <summary>
        /// Entry point: the entity is modified in place (masked numbers, token, status) rather than
        /// returned, and almost every failure is turned into a status on the entity instead of an
        /// exception.
        /// </summary>
        public void UseAuthorizeNet(Entity entity, string _Operation, ACHForm _Form, CRMSettings _CRMSettings, GlobalFunctions _GF, EntityCollection logList, IOrganizationService service)
        {
            _GF.Logger.Process = "Encrypt_ACH_AuthorizeNet";
            // This check sits outside the try, so a wrong gateway is the one case here whose
            // InvalidPluginExecutionException reaches the caller and stops the plugin.
            if (_Form.ACHGateway != Gateways_ACH.AuthorizeNet)
            {
                string error = "ACHGateway is not valid for this transaction";
                _GF.Logger.Log_Forced(error, logList, service);
                throw new InvalidPluginExecutionException(error);
            }
            try
            {
                //get credentials
                AnetCredentials anetCredentials = Get_AnetCredentials(_GF, _CRMSettings, logList, service);

                //set environmental headers + get customer gateway 
                CustomerGateway customerGateway = Get_CustomerGateway(_GF, _CRMSettings, anetCredentials, logList, service);
                // Get_CustomerGateway returns null when the test-mode parameter matches neither
                // the on nor the off value; the exception thrown here is caught below and recorded
                // as a status.
                if (customerGateway == null)
                {
                    string error = "Unable to create gateway";
                    _GF.Logger.Log_Forced(error, logList, service);
                    throw new InvalidPluginExecutionException(error);
                }

                //varying return logic based on operation
                string operationLower = _Operation.ToLower();
                if (operationLower == "create") 
                {
                    //run through creation logic for new payment/customer profile
                    DoCreate(entity, customerGateway, _Form, _GF, _CRMSettings, logList, service);
                }
                else if (operationLower == "update") 
                {
                    //run through the update algorithm for either an existing, or new payment method/customer profile
                    DoUpdate(entity, customerGateway, _Form, _GF, _CRMSettings, logList, service);
                }
                else
                {
                    // Thrown inside the try, so an unknown operation is logged here, caught below
                    // and written to the entity's status rather than propagated.
                    string error = _Operation + " operation is not supported";
                    _GF.Logger.Log_Forced(error, logList, service);
                    throw new InvalidPluginExecutionException(error);
                }

                //Do not finish logging if error was thrown already
                if (isError) return;
                // Reached when neither operation set isError, including the update path that
                // delegated to DoCreate.
                _GF.Logger.Log_Forced("Success", logList, service);
            }
            catch (Exception ex) 
            {
                //there was an issue, stop the transaction from running
                WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, _GF.Logger.Log_Exception(ex, null, logList, service), logList, service);
            }
        }
        /// <summary>
        /// Creates a new customer profile holding one bank-account payment profile, then builds and
        /// encrypts the token "CustomerID|PaymentProfileID|" from the response. Called from
        /// UseAuthorizeNet and from DoUpdate when no token is available; it never throws, since all
        /// errors are caught and written to the entity.
        /// </summary>
        private void DoCreate(Entity entity, CustomerGateway customerGateway, ACHForm _Form, GlobalFunctions _GF, CRMSettings _CRMSettings, EntityCollection logList, IOrganizationService service) 
        {
            //process name
            _GF.Logger.Process = "Encrypt_ACH_AuthorizeNet";

            AnetProfileIDs anetProfileIDs = new AnetProfileIDs();
            createCustomerProfileResponse response = new createCustomerProfileResponse();
            string transactionResult = string.Empty;

            try
            {
                string nameOnAccount = string.Empty;
                string accountName = string.Empty;
                string customerName = string.Empty;
                string description = string.Empty;

                // get accountName/customerName
                accountName = Get_Account(entity, service);
                customerName = Get_Contact(entity, service);

                //Create billing address
                Address billTo = Create_BillingAddress(accountName, _Form.FirstName, _Form.LastName, _Form.Street1,
                    _Form.Street2, _Form.City, _Form.State, _Form.Zip, _Form.Country, _Form.PhoneNumber);


                // Returns a one-element array, so the new customer profile always carries exactly
                // one payment profile, which is why the response's first payment profile id is
                // taken below.
                customerPaymentProfileType[] ach = Create_AnetCustomerPaymentProfileType(_Form, billTo);

                //Truncate name on account
                if (_Form.NameOnAccount.Length > 20)
                {
                    // A name of exactly 20 characters passes unchanged, while one of 21 or more is
                    // cut to its first 19 characters.
                    nameOnAccount = _Form.NameOnAccount.Substring(0, 19);
                    transactionResult = "Name on Customer Profile truncated [" + nameOnAccount + "] -- Anet want 19 characters max";
                    _GF.Logger.Log_Forced(transactionResult, logList, service);
                }
                else
                {
                    nameOnAccount = _Form.NameOnAccount;
                }

                //Description
                if (!string.IsNullOrWhiteSpace(accountName) && !string.IsNullOrWhiteSpace(customerName))
                    description = accountName + " - " + customerName;

                else if (!string.IsNullOrWhiteSpace(accountName))
                    description = accountName;

                else if (!string.IsNullOrWhiteSpace(customerName))
                    description = customerName;

                //set accountNumber
                if (!string.IsNullOrWhiteSpace(description))
                    description = description + " - Account Ending: " + _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4);
                else
                    description = _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4);


                customerProfileType customerProfile = new customerProfileType();
                customerProfile.description = description;
                customerProfile.email = _Form.EmailAddress;
                // The possibly truncated name on account is sent as the merchant customer id, not
                // as a name field.
                customerProfile.merchantCustomerId = nameOnAccount;
                customerProfile.paymentProfiles = ach;

                _GF.Logger.Log("Creating customerProfileType", _CRMSettings.Debug, logList, service);
                createCustomerProfileRequest request = new createCustomerProfileRequest();
                request.profile = customerProfile;

                //send new customer payment profile request
                response = (createCustomerProfileResponse)httpUtility.Send(request);

                //anet transaction result
                if (response.messages.message[0].code == "I00001")
                {
                    //SET profile ids for token
                    anetProfileIDs.CustomerID = response.customerProfileId;
                    // Safe to take index 0 only because exactly one payment profile was sent in
                    // the request.
                    anetProfileIDs.PaymentProfileID = response.customerPaymentProfileIdList[0].ToString();

                    transactionResult = "SUCCESS";
                    transactionResult = transactionResult + " ~ ResponseRefID: " + response.refId + "; ";
                    transactionResult = transactionResult + "ResultCode: " + response.messages.resultCode.ToString() + "; ";
                    transactionResult = transactionResult + "MessageCode: " + response.messages.message[0].code + "; ";
                    transactionResult = transactionResult + "Message: " + response.messages.message[0].text;
                    _GF.Logger.Log(transactionResult, _CRMSettings.Debug, logList, service);

                    // Token layout is "CustomerID|PaymentProfileID|", for example "123|456|";
                    // DoUpdate splits on '|' and reads the first two parts, so the trailing pipe
                    // yields an ignored empty third part.
                    _Form.token = string.Empty;
                    _Form.token = _Form.token + anetProfileIDs.CustomerID + "|";
                    _Form.token = _Form.token + anetProfileIDs.PaymentProfileID + "|";

                    // encrypt token
                    _Form.tokenEncrypted = _GF.EncryptString(_Form.token, _CRMSettings.EncryptionRGB, _CRMSettings.EncryptionKey);

                    _GF.Logger.Log("Customer Payment Profile Created", _CRMSettings.Debug, logList, service);

                    //success - write outputs
                    WriteError(true, entity, _Form, _GF, response.messages.message[0].code, response.messages.message[0].text, string.Empty, logList, service);
                }
                else
                {
                    transactionResult = "ERROR -- ";
                    transactionResult = transactionResult + "MessageCode: " + response.messages.message[0].code;
                    transactionResult = transactionResult + "; Message: " + response.messages.message[0].text;
                    // Thrown into this method's own catch, which records the message as the entity
                    // status and sets isError.
                    throw new Exception(transactionResult);
                }

                _GF.Logger.Log("DoCreate completed succesfully, Customer Profile created", _CRMSettings.Debug, logList, service);
            }
            catch (Exception ex) 
            {
                _GF.Logger.Log_Exception(ex, null, logList, service);
                // Set before writing the status so UseAuthorizeNet skips its final "Success" log.
                isError = true;
                // error - write error output
                if (ex.Message.Contains(Logger.ThirdPartyError)) 
                {
                    WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, ex.Message, logList, service);
                    return;
                }
                WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, _GF.Logger.Log_Exception(ex, null, logList, service), logList, service);
            }
        }
        /// <summary>
        /// Updates an existing customer profile and its payment profile, using IDs from the form
        /// token or, failing that, by decrypting the token stored on the entity. With neither, it
        /// runs DoCreate instead. The customer update must succeed before the payment profile is
        /// touched.
        /// </summary>
        private void DoUpdate(Entity entity, CustomerGateway customerGateway, ACHForm _Form, GlobalFunctions _GF, CRMSettings _CRMSettings, EntityCollection logList, IOrganizationService service)
        {
            //process name
            _GF.Logger.Process = "Encrypt_ACH_AuthorizeNet";

            string accountName = string.Empty;
            string customerName = string.Empty;
            string paymentMessage = string.Empty;
            string paymentResult = string.Empty;
            string resultCode = string.Empty;
            string resultMessage = string.Empty;
            AnetProfileIDs anetProfileIDs = new AnetProfileIDs();
            updateCustomerProfileResponse customerResponse = null;
            updateCustomerPaymentProfileResponse paymentResponse = null;

            // get accountName/customerName
            accountName = Get_Account(entity, service);
            customerName = Get_Contact(entity, service);

            //Create billing address
            Address billTo = Create_BillingAddress(accountName, _Form.FirstName, _Form.LastName, _Form.Street1,
                _Form.Street2, _Form.City, _Form.State, _Form.Zip, _Form.Country, _Form.PhoneNumber);

            try
            {
                Customer customerProfile;

                string description = string.Empty;

                //results = {customerID, paymentProfileID}
                if (!string.IsNullOrWhiteSpace(_Form.token))
                {
                    // The plain token from the form wins over the entity's stored token; it must
                    // hold at least one '|' or results[1] throws and the catch records the error.
                    string[] results = _Form.token.Split('|');
                    anetProfileIDs.CustomerID = results[0];
                    anetProfileIDs.PaymentProfileID = results[1];
                }
                else if (entity.Contains(ConstantsEncrypt.RegistrationForm.token))
                {
                    // Here tokenEncrypted is refreshed from the entity, so WriteError later writes
                    // the same stored value back on success.
                    _Form.tokenEncrypted = (string)entity[ConstantsEncrypt.RegistrationForm.token];
                    _Form.token = _GF.DecryptString(_Form.tokenEncrypted, _CRMSettings.EncryptionRGB, _CRMSettings.EncryptionKey);

                    string[] results = _Form.token.Split('|');
                    anetProfileIDs.CustomerID = results[0];
                    anetProfileIDs.PaymentProfileID = results[1];
                }
                else
                {
                    string customerProfileError = "Customer payment profile was unsuccessful, creating new customer payment profile for [" + _Form.NameOnAccount + "] data saved in ach form";

                    customerProfileError += " ~ token was not provided ";
                    _GF.Logger.Log_Forced(customerProfileError, logList, service);

                    // DoCreate writes its own success or error output, so this method returns at
                    // once to avoid writing a second status.
                    DoCreate(entity, customerGateway, _Form, _GF, _CRMSettings, logList, service);
                    return;
                }

                _GF.Logger.Log_Forced("Updating Customer Profile - Profile ID : ", logList, service);
                // Reads the current profile from Authorize.Net through the CustomerGateway; its
                // payment profiles are searched below for the one named in the token.
                customerProfile = customerGateway.GetCustomer(anetProfileIDs.CustomerID);

                // set updates for customer
                if (!string.IsNullOrWhiteSpace(accountName) && !string.IsNullOrWhiteSpace(customerName))
                    description = accountName + " - " + customerName;

                else if (!string.IsNullOrWhiteSpace(accountName))
                    description = accountName;

                else if (!string.IsNullOrWhiteSpace(customerName))
                    description = customerName;

                //set accountNumber
                if (!string.IsNullOrWhiteSpace(description))
                    description = description + " - Account Ending: " + _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4);
                else
                    description = _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4);

                // Same description rules as DoCreate, so a profile created there and later updated
                // gets text built the same way.
                customerProfile.Description = description;
                customerProfile.Email = _Form.EmailAddress;

                if (_Form.NameOnAccount.Length > 20)
                    accountName = _Form.NameOnAccount.Substring(0, 19);
                else
                    accountName = _Form.NameOnAccount;

                //set requests for update
                updateCustomerProfileRequest updateRequest = new updateCustomerProfileRequest();
                updateRequest.profile = new customerProfileExType();
                updateRequest.profile.customerProfileId = customerProfile.ProfileID;
                updateRequest.profile.description = customerProfile.Description;
                updateRequest.profile.email = customerProfile.Email;
                // The merchant customer id is taken from the profile just read from the gateway,
                // so the value set at creation is sent back unchanged.
                updateRequest.profile.merchantCustomerId = customerProfile.ID; 


                // The customer update goes through httpUtility, while the read above went through
                // the CustomerGateway; both use the credentials and mode chosen in GetGateway.
                customerResponse = (updateCustomerProfileResponse)httpUtility.Send(updateRequest);
                resultMessage = customerResponse.messages.message[0].text;
                resultCode = customerResponse.messages.message[0].code;

                //when message code != I00001; do not continue
                if (customerResponse != null && resultCode != "I00001")
                {
                    string profileError = "Error with customer update - ";
                    profileError = profileError + "MessageCode: " + resultCode + " - " + resultMessage;
                    WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, profileError, logList, service);

                    isError = true;
                    return;
                }

                //update payment profile
                //List to IEnumerable, needs conversion
                List<PaymentProfile> paymentList = customerProfile.PaymentProfiles.ToList();
                // Only the payment profile whose id matches the token is updated. If none matches,
                // paymentResponse stays null and the check below writes the error.
                foreach (PaymentProfile profile in paymentList)
                {
                    // Ids are compared as exact strings, so the id from the token must match the
                    // gateway's id character for character.
                    if (profile.ProfileID == (anetProfileIDs.PaymentProfileID))
                    {
                        updateCustomerPaymentProfileRequest updatePaymentRequest = new updateCustomerPaymentProfileRequest();
                        updatePaymentRequest.paymentProfile = new customerPaymentProfileExType();
                        updatePaymentRequest.customerProfileId = anetProfileIDs.CustomerID;
                        updatePaymentRequest.paymentProfile.payment = new paymentType();
                        updatePaymentRequest.paymentProfile.customerPaymentProfileId = anetProfileIDs.PaymentProfileID;

                        // The whole bank account is resent, including the full account and routing
                        // numbers from the form, together with the freshly built billing address.
                        updatePaymentRequest.paymentProfile.payment.Item = Create_BankAccountType(_Form);
                        updatePaymentRequest.paymentProfile.billTo = billTo.ToAPIExType();

                        paymentResponse = (updateCustomerPaymentProfileResponse)httpUtility.Send(updatePaymentRequest);

                        //Report Errors
                        paymentResult = paymentResponse.messages.message[0].code;
                        paymentMessage = paymentResponse.messages.message[0].text;
                        // Stops after the first match, so at most one payment update request is
                        // sent.
                        break;
                    }
                }

                //when message code != I00001; do not continue
                if (paymentResponse == null || paymentResult != "I00001")
                {
                    string profileError = "Error with payment update - ";
                    profileError = profileError + "MessageCode: " + paymentResult + " - " + paymentMessage;
                    WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, profileError, logList, service);

                    isError = true;
                    return;
                }

                // Write response
                string result = "DoUpdate completed succesfully, Customer Profile updated; ";
                result = result + "MessageCode: " + resultCode + "; ";
                result = result + "Message: " + resultMessage;
                _GF.Logger.Log(result, _CRMSettings.Debug, logList, service);

                // The success status uses the customer update's code and message, not the payment
                // update's.
                WriteError(true, entity, _Form, _GF, resultCode, resultMessage, string.Empty, logList, service);
            }
            catch (Exception ex)
            {
                //Record thrown result
                if (ex.Message.Contains(Logger.ThirdPartyError))
                {
                    WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, ex.Message, logList, service);
                    isError = true;
                    return;
                }

                WriteError(false, entity, _Form, _GF, string.Empty, string.Empty, _GF.Logger.Log_Exception(ex, null, logList, service), logList, service);
                isError = true;
            }
        }
        /// <summary>
        /// Authorize.Net's address has a single street field, so both lines are joined. Example: "1
        /// Main St" and "Suite 2" give "1 Main St, Suite 2"; street1 alone gives "1 Main St, " with
        /// a trailing separator; street2 alone gives "Suite 2".
        /// </summary>
        private Address Create_BillingAddress(string company, string first, string last, string street1,
            string street2, string city, string state, string zip, string country, string phone)
        {
            //Concatenate street1-2 to fit in anet PaymentProfile Address
            string tempStreet = string.Empty;

            if (!string.IsNullOrWhiteSpace(street1)) 
                tempStreet = tempStreet + street1 + ", ";

            if (!string.IsNullOrWhiteSpace(street2)) 
                tempStreet += street2;

            Address billTo = new Address();
            billTo.Company = company;
            billTo.First = first;
            billTo.Last = last;
            billTo.Street = tempStreet;
            billTo.City = city;
            billTo.State = state;
            billTo.Zip = zip;
            billTo.Country = country;
            billTo.Phone = phone;

            return billTo;
        }
        private customerPaymentProfileType[] Create_AnetCustomerPaymentProfileType(ACHForm _Form, Address billTo)
        {
            // Used only by DoCreate; DoUpdate builds its payment request directly but shares
            // Create_BankAccountType for the account details.
            customerPaymentProfileType[] ach = new customerPaymentProfileType[1];
            ach[0] = new customerPaymentProfileType();
            ach[0].payment = new paymentType();
            ach[0].payment.Item = Create_BankAccountType(_Form);
            ach[0].billTo = billTo.ToAPIType();
            return ach;
        }
        private bankAccountType Create_BankAccountType(ACHForm _Form)
        {
            // Checking is the default, so any ACHType other than the three listed is sent as a
            // checking account.
            bankAccountTypeEnum bankAccount = bankAccountTypeEnum.checking;

            switch (_Form.ACHType)
            {
                case ACHType.BusinessChecking:
                    bankAccount = bankAccountTypeEnum.businessChecking;
                    break;
                case ACHType.Checking:
                    bankAccount = bankAccountTypeEnum.checking;
                    break;
                case ACHType.Savings:
                    bankAccount = bankAccountTypeEnum.savings;
                    break;
            }
                //Create ACH
            bankAccountType ach = new bankAccountType();
            ach.nameOnAccount = _Form.NameOnAccount;
            ach.routingNumber = _Form.RoutingNumber;
            ach.accountNumber = _Form.AccountNumber;
            // accountTypeSpecified must be true, otherwise the accountType value set next is not
            // included in the request.
            ach.accountTypeSpecified = true;
            ach.accountType = bankAccount;
            
            if (!string.IsNullOrWhiteSpace(_Form.BankName))
            {
                // A bank name of exactly 50 characters passes unchanged, while 51 or more is cut
                // to its first 49; an empty or whitespace name leaves bankName unset.
                if (_Form.BankName.Length > 50)
                    ach.bankName = _Form.BankName.Substring(0, 49);
                else
                    ach.bankName = _Form.BankName;
            }

            return ach;
        }

        /// <summary>
        /// Returns the linked account's name, or an empty string when there is no "account"
        /// reference or the name is blank; that empty string drops the account part from the
        /// profile description.
        /// </summary>
        private string Get_Account(Entity entity, IOrganizationService service) 
        {
            string accountName = string.Empty;

            //retrieve account name
            if (entity.Contains("account") && entity["account"] != null)
            {
                EntityReference accRef = (EntityReference)entity["account"];
                ColumnSet cLS = new ColumnSet("name");
                // One service call per run, asking only for the name column.
                Entity acc = service.Retrieve("account", accRef.Id, cLS);

                if (acc != null && acc.Contains("name")) 
                {
                    if (!string.IsNullOrWhiteSpace((string)acc["name"])) 
                        accountName = (string)acc["name"];
                }
            }
            
            return accountName;
        }

        /// <summary>
        /// Same pattern as Get_Account, reading the linked contact's "fullname"; an empty result
        /// drops the contact part from the description.
        /// </summary>
        private string Get_Contact(Entity entity, IOrganizationService service) 
        {
            string contactName = string.Empty;
            
            //retrieve contact name
            if (entity.Contains("contact") && entity["contact"] != null)
            {
                EntityReference conRef = (EntityReference)entity["contact"];
                ColumnSet cLS = new ColumnSet("fullname");
                Entity con = service.Retrieve("contact", conRef.Id, cLS);

                if (con != null && con.Contains("fullname"))
                {
                    if (!string.IsNullOrWhiteSpace((string)con["fullname"]))
                        contactName = (string)con["fullname"];
                }
            }

            return contactName;
        }

        private AnetCredentials Get_AnetCredentials(GlobalFunctions _GF, CRMSettings _CRMSettings, EntityCollection logList, IOrganizationService service)
        {
            // Both values come from GlobalFunctions parameters, read fresh on every call to
            // UseAuthorizeNet.
            return new AnetCredentials
            {
                ApiLogin = _GF.GetParameter(ConstantsANET.Env.ANET_ApiLoginID, _CRMSettings.Debug, logList, service),
                TransactionKey = _GF.GetParameter(ConstantsANET.Env.ANET_TransactionKey, _CRMSettings.Debug, logList, service)
            };
        }

        private CustomerGateway Get_CustomerGateway(GlobalFunctions _GF, CRMSettings _CRMSettings, AnetCredentials anetCredentials, EntityCollection logList, IOrganizationService service)
        {
            string testMode = _GF.GetParameter(ConstantsANET.Env.ANET_TEST, _CRMSettings.Debug, logList, service);
            
            // The parameter is lower-cased before comparing, so the on and off constants must
            // themselves be lower case to ever match.
            if (testMode.ToLower() == ConstantsANET.Env.ANET_TEST_OFF)
                return GetGateway(anetCredentials.ApiLogin, anetCredentials.TransactionKey, ServiceMode.Live);

            else if (testMode.ToLower() == ConstantsANET.Env.ANET_TEST_ON)
                return GetGateway(anetCredentials.ApiLogin, anetCredentials.TransactionKey, ServiceMode.Test);

            else // unknown ANET_TEST value; do not continue
                return null;
        }
        
        /// <summary>
        /// Side effect: replaces the httpUtility field with one bound to the same credentials and
        /// mode, which is what later requests are sent through. The returned gateway is used only
        /// by DoUpdate to read an existing profile.
        /// </summary>
        private CustomerGateway GetGateway(string apiName, string apiKey, ServiceMode serviceMode)
        {
            if(serviceMode == ServiceMode.Live)
            {
                httpUtility = new HttpXmlUtility(ServiceMode.Live, apiName, apiKey);
            }
            else
            {
                httpUtility = new HttpXmlUtility(ServiceMode.Test, apiName, apiKey);
            }

            //returns eventual customer profile ID to use in the future
            return new CustomerGateway(apiName, apiKey, serviceMode);
        }

        /// <summary>
        /// Writes the outcome to the entity for both success and failure; the name does not limit
        /// it to errors. The routing and account numbers are stored masked as nine asterisks plus
        /// the last four digits in both cases.
        /// </summary>
        private void WriteError(bool isSuccess, Entity entity, ACHForm _Form, GlobalFunctions _GF, string responseCode, string responseMessage, string exception, EntityCollection logList, IOrganizationService service)
        {
            try
            {
                //set output for success or failure
                if (isSuccess)
                {
                    string responseResult = _Form.ACHGateway.ToString() + " Token SUCCESSFULLY Created";
                    responseResult = responseResult + " _Message: Response Code: " + responseCode + ", ";
                    responseResult = responseResult + "" + responseMessage;
                    // Status example: a timestamp, " | ", then "AuthorizeNet Token SUCCESSFULLY
                    // Created _Message: Response Code: I00001, " followed by the message text.
                    responseResult = DateTime.Now.ToString() + " | " + responseResult;

                    // Any status longer than 450 characters is cut to its first 449.
                    if (responseResult.Length > 450)
                        responseResult = responseResult.Substring(0, 449);

                    entity[ConstantsEncrypt.RegistrationForm.routingNumber] = ("*********" + _Form.RoutingNumber.Substring(_Form.RoutingNumber.Length - 4));
                    entity[ConstantsEncrypt.RegistrationForm.accountNumber] = ("*********" + _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4));
                    // The token is written only on success, so a failed run leaves any token
                    // already on the entity in place.
                    entity[ConstantsEncrypt.RegistrationForm.token] = _Form.tokenEncrypted;
                    entity[ConstantsEncrypt.RegistrationForm.status] = responseResult;
                }
                else
                {
                    string responseResult = DateTime.Now.ToString() + " | " + exception;

                    if (responseResult.Length > 450)
                        responseResult = responseResult.Substring(0, 449);

                    entity[ConstantsEncrypt.RegistrationForm.routingNumber] = ("*********" + _Form.RoutingNumber.Substring(_Form.RoutingNumber.Length - 4));
                    entity[ConstantsEncrypt.RegistrationForm.accountNumber] = ("*********" + _Form.AccountNumber.Substring(_Form.AccountNumber.Length - 4));
                    entity[ConstantsEncrypt.RegistrationForm.status] = responseResult;

                    // The failure text is also forced into the log, whether or not debug logging
                    // is on.
                    _GF.Logger.Log_Forced(exception, logList, service);
                }

            }
            catch (Exception ex)
            {
                // Masking fails with a routing or account number shorter than four characters, and
                // that lands here; only the status is written, and isError stops UseAuthorizeNet
                // from logging success.
                isError = true;
                // The status is written directly: calling WriteError again would fail the same way.
                string errorResult = DateTime.Now.ToString() + " | " + _GF.Logger.Log_Exception(ex, null, logList, service);
                if (errorResult.Length > 450)
                    errorResult = errorResult.Substring(0, 449);
                entity[ConstantsEncrypt.RegistrationForm.status] = errorResult;
            }
        }
    }
}
