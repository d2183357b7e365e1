/*
 * Sends card data taken from an Xrm SDK entity to the Authorize.Net customer profile API and
 * records the outcome on that entity. Execute is the entry point for create and update. It reads
 * the credentials, then builds a CustomerGateway, which also sets the shared httpUtility client.
 * It then branches to CreateCustomerProfile or UpdateCustomerProfile, which use BuildAddress,
 * BuildPaymentProfiles and GetExpirationDate to build the requests. The success paths write the
 * encrypted token, a validity flag and a timestamped status onto settings.Entity, and failures set
 * settings.abortPlugin and clear settings.isSuccessfulEncryption. DeleteCustomerProfile runs on
 * its own: it decrypts the stored token and deletes the customer named by its first part.
 */
namespace CreditCardEncryption
{
    using System;
    using System.Net;
    using System.Linq;
    using AuthorizeNet;
    using AuthorizeNet.APICore;
    using TelriNia.PowerCharge.EncryptCreditCard.Functions;
    using TelriNia.PowerCharge.EncryptCreditCard.Models;

    using Microsoft.Xrm.Sdk;
    using Gateways_CC = TelriNia.Xrm.PowerCharge.Plugins.Gateways;

    /// <summary>
    /// The class holds no configuration of its own. Every call receives settings, helper functions
    /// and a tracer, and the only state kept between calls is the HTTP client that CreateGateway
    /// creates.
    /// </summary>
    internal class AuthorizeNetCardEncryptor
    {
        /// <summary>
        /// CreateGateway sets this client, and CreateCustomerProfile and UpdateCustomerProfile use
        /// it to send raw API requests. It stays null until GetCustomerGateway has returned a
        /// gateway on the same instance, so those two methods must run only after that call.
        /// </summary>
        private HttpXmlUtility httpUtility;

        /// <summary>
        /// Nothing is set up here; httpUtility is filled in later by CreateGateway.
        /// </summary>
        public AuthorizeNetCardEncryptor()
        {
        }

        /// <summary>
        /// Handles create and update. Results come back through settings flags and entity
        /// attributes rather than a return value, and the method stops early on an unsupported
        /// gateway, a missing gateway or any exception outside the two profile methods' own
        /// handlers.
        /// </summary>
        public void Execute(CreditCard creditCard,
                            LocalSettings settings,
                            Functions functions,
                            ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(18235));
            // Both names are compared in lower case, so a configured gateway name that differs
            // only in letter case still takes the Authorize.Net path.
            if (settings.gatewayName.ToLower() != Gateways_CC.AuthorizeNet.ToString().ToLower())
            {
                // An unsupported gateway is only logged and traced. No flags are set and the
                // entity is not touched on this path.
                var notSupportedMessage = ResourceLookup.GetString(18332);
                functions.fncLog_Forced(notSupportedMessage,
                                        settings);
                tracingService.Trace(ResourceLookup.GetString(18494));
            }
            else
            {
                try
                {
                    // Credentials must be read before the gateway is built, because
                    // GetCustomerGateway hands them to CreateGateway, which also creates the
                    // shared httpUtility.
                    var credentials = GetCredentials(settings,
                                                     functions,
                                                     tracingService);
                    var gateway = GetCustomerGateway(settings,
                                                     functions,
                                                     credentials,
                                                     tracingService);
                    // Sets TLS 1.2 on ServicePointManager before any request is sent. The setting
                    // is process-wide, so it also applies to every later HTTP call in the same
                    // process, not just to this class.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // A null gateway means the environment parameter matched neither the live nor
                    // the test value. Nothing is sent to the gateway and no flags change.
                    if (gateway == null)
                    {
                        var noGatewayMessage = ResourceLookup.GetString(18585);
                        functions.fncLog_Forced(noGatewayMessage,
                                                settings);
                        tracingService.Trace(ResourceLookup.GetString(18743));
                        return;
                    }

                    // Only an operation equal to the looked-up value after lower-casing creates a
                    // new profile. Every other operation value, including an unknown one, goes to
                    // UpdateCustomerProfile.
                    if (settings.operation.ToLower() == ResourceLookup.GetString(18854))
                    {
                        CreateCustomerProfile(gateway,
                                              functions,
                                              settings,
                                              creditCard,
                                              tracingService);

                        // Create reports failure by setting settings.abortPlugin. The method ends
                        // here either way; the flag only chooses the trace message.
                        if (settings.abortPlugin == true)
                        {
                            tracingService.Trace(ResourceLookup.GetString(18867));
                            return;
                        }
                    }
                    else
                    {
                        UpdateCustomerProfile(gateway,
                                              functions,
                                              settings,
                                              creditCard,
                                              tracingService);

                        // Update reports failure through the same abortPlugin flag as create, so
                        // the check mirrors the create branch.
                        if (settings.abortPlugin == true)
                        {
                            tracingService.Trace(ResourceLookup.GetString(18960));
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch handles what is thrown outside the profile methods' own handlers,
                    // such as a failed parameter lookup or gateway construction. It logs the
                    // exception and passes the result to fncEncryptionAborted together with the
                    // entity.
                    functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                              settings),
                                                   settings.Entity);

                    tracingService.Trace(ResourceLookup.GetString(19053));
                    return;
                }
            }
        }

        /// <summary>
        /// Deletes the customer profile whose id is the first part of the decrypted token stored on
        /// the entity. It loads its own encryption parameters, credentials and gateway, so it does
        /// not depend on Execute having run first. The outcome of the delete call is reported only
        /// through forced log entries.
        /// </summary>
        public void DeleteCustomerProfile(LocalSettings settings,
                                          Functions functions,
                                          ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(19094));

            try
            {
                CreditCard creditCard = new CreditCard();

                // No real card is used here. logReference is copied into nameOnCard only so that
                // the log message below can name the record.
                creditCard.nameOnCard = settings.logReference;

                // Without the encrypted token attribute there is no profile id to delete. The
                // method logs and returns before it loads parameters or contacts the gateway.
                if (settings.Entity.Contains(ResourceLookup.GetString(17726)) == false)
                {
                    var message = ResourceLookup.GetString(19217);
                    message += ResourceLookup.GetString(19272) + creditCard.nameOnCard +
                               ResourceLookup.GetString(19319);
                    message += ResourceLookup.GetString(19408);
                    functions.fncLog_Forced(message,
                                            settings);
                    return;
                }

                // rgb and key are stored on settings before decrypting because fncDecryptString
                // receives them from there. Within this class, this is the only place that assigns
                // them.
                settings.rgb = functions.fncGetParameter(ResourceLookup.GetString(10556),
                                                         settings,
                                                         tracingService);

                settings.key = functions.fncGetParameter(ResourceLookup.GetString(10725),
                                                         settings,
                                                         tracingService);

                // The cast requires the attribute to hold a string. Any other type throws
                // InvalidCastException, which the catch below handles.
                creditCard.tokenEncrypted = (string) settings.Entity[ResourceLookup.GetString(17726)];

                creditCard.token = functions.fncDecryptString(creditCard.tokenEncrypted,
                                                              settings.rgb,
                                                              settings.key);

                // Only part 0, the customer profile id, is used for the delete, and any further
                // parts are ignored. Split always returns at least one element, so indexing [0]
                // cannot go out of range.
                string[] tokenParts = creditCard.token.Split('|');

                var credentials = GetCredentials(settings,
                                                 functions,
                                                 tracingService);
                var gateway = GetCustomerGateway(settings,
                                                 functions,
                                                 credentials,
                                                 tracingService);
                tracingService.Trace(ResourceLookup.GetString(19471));
                // TLS 1.2 is set again because this path does not go through Execute.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // As in Execute, a null gateway comes from an unrecognised environment value. The
                // method logs and returns without calling DeleteCustomer.
                if (gateway == null)
                {
                    var noGatewayMessage = ResourceLookup.GetString(19502);
                    functions.fncLog_Forced(noGatewayMessage,
                                            settings);
                    return;
                }

                tracingService.Trace(ResourceLookup.GetString(19658));

                // DeleteCustomer returns a bool. A false result is logged, not thrown, so a
                // refused delete still reaches the trace below and exits normally.
                if (gateway.DeleteCustomer(tokenParts[0]))
                    functions.fncLog_Forced(ResourceLookup.GetString(19709),
                                            settings);
                else
                    functions.fncLog_Forced(ResourceLookup.GetString(19796),
                                            settings);

                tracingService.Trace(ResourceLookup.GetString(19919));
            }
            catch (Exception ex)
            {
                // A failed decrypt, parameter lookup or gateway call is handled like a failed
                // encryption: it is logged and passed to fncEncryptionAborted with the entity.
                functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                          settings),
                                               settings.Entity);
                tracingService.Trace(ResourceLookup.GetString(19950));
                return;
            }

            // This line is reached only after the try block runs to its end. The early returns
            // inside the try and the catch both skip it.
            tracingService.Trace(ResourceLookup.GetString(20031));
        }

        /// <summary>
        /// Picks Live or Test by lower-casing the environment parameter and comparing it with two
        /// looked-up values, in that order. Any other value returns null, which both callers treat
        /// as a reason to stop. If fncGetParameter returned null, ToLower would throw and the
        /// caller's catch would handle it.
        /// </summary>
        private CustomerGateway GetCustomerGateway(LocalSettings settings,
                                                   Functions functions,
                                                   StringPairHolder credentials,
                                                   ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(20090));

            // The parameter is read on every call; nothing about the environment is cached in this
            // class.
            var environment = functions.fncGetParameter(ResourceLookup.GetString(20191),
                                                        settings,
                                                        tracingService);
            if (environment.ToLower() == ResourceLookup.GetString(16905))
            {
                tracingService.Trace(ResourceLookup.GetString(20226));
                return CreateGateway(credentials.FirstValue,
                                     credentials.SecondValue,
                                     ServiceMode.Live,
                                     tracingService);
            }

            if (environment.ToLower() == ResourceLookup.GetString(16822))
            {
                tracingService.Trace(ResourceLookup.GetString(20291));
                return CreateGateway(credentials.FirstValue,
                                     credentials.SecondValue,
                                     ServiceMode.Test,
                                     tracingService);
            }

            tracingService.Trace(ResourceLookup.GetString(20356));
            return null;
        }

        /// <summary>
        /// In CreateGateway, FirstValue becomes the API login and SecondValue the transaction key.
        /// Both are read fresh from parameters on every call.
        /// </summary>
        private StringPairHolder GetCredentials(LocalSettings settings,
                                                Functions functions,
                                                ITracingService tracingService)
        {
            return new StringPairHolder()
            {
                FirstValue = functions.fncGetParameter(ResourceLookup.GetString(20407),
                                                       settings,
                                                       tracingService),
                SecondValue = functions.fncGetParameter(ResourceLookup.GetString(20450),
                                                        settings,
                                                        tracingService),
            };
        }

        /// <summary>
        /// Builds one customer profile with a single payment profile and sends it through
        /// httpUtility. When the first response message code matches the looked-up value, it saves
        /// the new ids as an encrypted token on the entity. Every failure path ends with
        /// isSuccessfulEncryption false and abortPlugin true, which Execute then reads.
        /// </summary>
        private void CreateCustomerProfile(CustomerGateway gateway,
                                           Functions functions,
                                           LocalSettings settings,
                                           CreditCard creditCard,
                                           ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(20505));

            StringTripleHolder profileIds = new StringTripleHolder();
            createCustomerProfileResponse response = new createCustomerProfileResponse();

            var message = string.Empty;

            try
            {
                string profileDescription = string.Empty;
                string merchantCustomerId = string.Empty;

                // The account and contact names come from related records. Each one is empty when
                // its lookup attribute is missing or null, or when the retrieved name is blank.
                string accountName = GetAccountName(settings.Entity,
                                                    settings.service,
                                                    tracingService);
                string contactName = GetContactName(settings.Entity,
                                                    settings.service,
                                                    tracingService);

                // The same billing address goes into the payment profile and feeds no other field
                // of the request.
                Address billingAddress = BuildAddress(creditCard,
                                                      settings,
                                                      accountName,
                                                      contactName,
                                                      tracingService);

                customerPaymentProfileType[] paymentProfiles = BuildPaymentProfiles(creditCard,
                                                                                    billingAddress,
                                                                                    tracingService);

                // The name is shortened only when it is longer than 20 characters. A 20-character
                // name is kept whole, while a 25-character name becomes its first 19 characters,
                // and the shortening is force-logged.
                if (creditCard.nameOnCard.Length > 20)
                {
                    merchantCustomerId = creditCard.nameOnCard.Substring(0, 19);
                    message = ResourceLookup.GetString(20628);
                    message += ResourceLookup.GetString(20685);
                    message += ResourceLookup.GetString(20817) + merchantCustomerId +
                               ResourceLookup.GetString(20874);
                    functions.fncLog_Forced(message,
                                            settings);
                }
                else
                {
                    merchantCustomerId = creditCard.nameOnCard;
                }

                // The description joins both names with the looked-up separator when both are
                // present. Otherwise it uses whichever name is non-blank, and with neither it
                // stays empty; for example, only a contact name gives just that name.
                if (string.IsNullOrWhiteSpace(accountName) == false && string.IsNullOrWhiteSpace(contactName) == false)
                    profileDescription = accountName + ResourceLookup.GetString(10886) + contactName;
                else if (string.IsNullOrWhiteSpace(accountName) == false)
                    profileDescription = accountName;
                else if (string.IsNullOrWhiteSpace(contactName) == false)
                    profileDescription = contactName;

                customerProfileType customerProfile = new customerProfileType();
                // The last four characters of cardNum are appended after another looked-up
                // separator. A card number shorter than four characters makes Substring throw, and
                // the catch below handles it.
                customerProfile.description = profileDescription + ResourceLookup.GetString(14701) +
                                              creditCard.cardNum.Substring(creditCard.cardNum.Length - 4);
                customerProfile.email = creditCard.email;
                customerProfile.merchantCustomerId = merchantCustomerId;
                customerProfile.paymentProfiles = paymentProfiles;

                message = ResourceLookup.GetString(20628);
                message += ResourceLookup.GetString(20967);
                functions.fncLog(message,
                                 settings,
                                 tracingService);

                createCustomerProfileRequest request = new createCustomerProfileRequest();
                request.profile = customerProfile;

                // httpUtility must already have been created by CreateGateway during
                // GetCustomerGateway. The cast assumes Send returns the matching response type;
                // any other type throws InvalidCastException into the catch.
                response = (createCustomerProfileResponse) httpUtility.Send(request);

                // Both ids are read before the result code is checked. A response with an empty or
                // missing payment profile id list therefore throws here and is handled by the
                // catch instead of the code check.
                profileIds.FirstValue = response.customerProfileId;
                profileIds.SecondValue = response.customerPaymentProfileIdList[0].ToString();

                // Only the first message's code decides success. A non-matching code becomes an
                // exception carrying the code and text, so the catch handles it like any other
                // failure.
                if (response.messages.message[0].code == ResourceLookup.GetString(21062))
                {
                    SaveCreatedProfile(response,
                                       profileIds,
                                       creditCard,
                                       settings,
                                       functions,
                                       tracingService);
                }
                else
                {
                    message = ResourceLookup.GetString(21075);
                    message += ResourceLookup.GetString(21190) + response.messages.message[0].code;
                    message += ResourceLookup.GetString(12510) + response.messages.message[0].text;
                    throw new Exception(message);
                }

                // This log and trace run only after SaveCreatedProfile returns, including when
                // that method has handled its own exception.
                functions.fncLog(ResourceLookup.GetString(21205),
                                 settings,
                                 tracingService);
                tracingService.Trace(ResourceLookup.GetString(21335));
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains the looked-up marker are recorded on the
                // entity by HandleGatewayRejection; all others go to fncEncryptionAborted. Both
                // paths set the same two flags, so Execute stops afterwards in either case.
                if (ex.Message.Contains(ResourceLookup.GetString(21394)))
                {
                    HandleGatewayRejection(ex,
                                           creditCard,
                                           settings,
                                           functions,
                                           tracingService);
                    settings.isSuccessfulEncryption = false;
                    settings.abortPlugin = true;
                    tracingService.Trace(ResourceLookup.GetString(21447));
                    return;
                }
                else
                {
                    functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                              settings),
                                                   settings.Entity);
                    settings.isSuccessfulEncryption = false;
                    settings.abortPlugin = true;
                    tracingService.Trace(ResourceLookup.GetString(21581));
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the existing profile ids, updates the customer profile and then the matching
        /// payment profile through httpUtility, and saves a status on the entity only when both
        /// responses carry the matching code. With no token anywhere, it falls back to
        /// CreateCustomerProfile. Failures set abortPlugin and clear isSuccessfulEncryption.
        /// </summary>
        private void UpdateCustomerProfile(CustomerGateway gateway,
                                           Functions functions,
                                           LocalSettings settings,
                                           CreditCard creditCard,
                                           ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(21664));

            string message = string.Empty;
            string profileResultText = string.Empty;
            string merchantCustomerId = string.Empty;
            string profileResultCode = string.Empty;
            string paymentResultText = string.Empty;
            string paymentResultCode = string.Empty;

            StringTripleHolder profileIds = new StringTripleHolder();
            updateCustomerProfileResponse profileResponse = null;
            updateCustomerPaymentProfileResponse paymentResponse = null;

            // These lookups run outside the try block. A failure while retrieving the related
            // records therefore goes to Execute's catch, not to this method's handlers.
            string accountName = GetAccountName(settings.Entity,
                                                settings.service,
                                                tracingService);
            string contactName = GetContactName(settings.Entity,
                                                settings.service,
                                                tracingService);

            try
            {
                // The ids come from the in-memory token first and from the encrypted entity
                // attribute second. A token with fewer than two parts makes tokenParts[1] throw,
                // which the catch handles.
                if (string.IsNullOrWhiteSpace(creditCard.token) == false)
                {
                    var tokenParts = creditCard.token.Split('|');

                    profileIds.FirstValue = tokenParts[0];
                    profileIds.SecondValue = tokenParts[1];
                }
                else if (settings.Entity.Contains(ResourceLookup.GetString(17726)))
                {
                    creditCard.tokenEncrypted = (string) settings.Entity[ResourceLookup.GetString(17726)];

                    // Decryption uses the settings.rgb and settings.key values already on
                    // settings; this method does not load them itself.
                    creditCard.token = functions.fncDecryptString(creditCard.tokenEncrypted,
                                                                  settings.rgb,
                                                                  settings.key);
                    var tokenParts = creditCard.token.Split('|');

                    profileIds.FirstValue = tokenParts[0];
                    profileIds.SecondValue = tokenParts[1];
                }
                else
                {
                    // With no token at all, the record is treated as having no profile. The
                    // fallback is force-logged and a new profile is created, and that call's flags
                    // and entity values become this method's result.
                    message = ResourceLookup.GetString(21787) + creditCard.nameOnCard +
                              ResourceLookup.GetString(19319);
                    message += ResourceLookup.GetString(21834);
                    functions.fncLog_Forced(message,
                                            settings);

                    CreateCustomerProfile(gateway,
                                          functions,
                                          settings,
                                          creditCard,
                                          tracingService);

                    tracingService.Trace(ResourceLookup.GetString(21931));
                    return;
                }

                functions.fncLog_Forced(ResourceLookup.GetString(22040),
                                        settings);
                // GetCustomer fetches the current profile by the first id. Its payment profiles
                // are searched later for the second id.
                var customer = gateway.GetCustomer(profileIds.FirstValue);

                var billingAddress = BuildAddress(creditCard,
                                                  settings,
                                                  accountName,
                                                  contactName,
                                                  tracingService);

                string description = string.Empty;
                if (string.IsNullOrWhiteSpace(accountName) == false && string.IsNullOrWhiteSpace(contactName) == false)
                    description = accountName + ResourceLookup.GetString(10886) + contactName;
                else if (string.IsNullOrWhiteSpace(accountName) == false)
                    description = accountName;
                else if (string.IsNullOrWhiteSpace(contactName) == false)
                    description = contactName;

                // Description and email are set on the fetched customer object so the update
                // request below reads them from there.
                customer.Description = description;
                customer.Email = creditCard.email;

                if (creditCard.nameOnCard.Length > 20)
                    merchantCustomerId = creditCard.nameOnCard.Substring(0, 19);
                else
                    merchantCustomerId = creditCard.nameOnCard;

                var profileRequest =
                        new updateCustomerProfileRequest();
                profileRequest.profile = new customerProfileExType();
                // The profile id and merchant customer id both come from the fetched customer. The
                // description gets the same last-four suffix as on creation.
                profileRequest.profile.customerProfileId = customer.ProfileID;
                profileRequest.profile.description = customer.Description + ResourceLookup.GetString(14701) +
                                                     creditCard.cardNum.Substring(creditCard.cardNum.Length - 4);
                profileRequest.profile.email = customer.Email;
                profileRequest.profile.merchantCustomerId = customer.ID;

                profileResponse = (updateCustomerProfileResponse) httpUtility.Send(profileRequest);

                // Only the first message's code and text are kept. They feed both the failure log
                // below and SaveUpdatedProfile.
                profileResultText = profileResponse.messages.message[0].text;
                profileResultCode = profileResponse.messages.message[0].code;

                // A non-matching profile code stops the method before any payment profile request
                // is sent, so the card data at the gateway is not updated on this path.
                if (profileResponse != null && profileResultCode != ResourceLookup.GetString(21062))
                {
                    var errorMessage = ResourceLookup.GetString(20628);
                    errorMessage += ResourceLookup.GetString(22178);
                    errorMessage += ResourceLookup.GetString(21190) + profileResultCode +
                                    ResourceLookup.GetString(22281) + profileResultText;
                    functions.fncLog_Forced(errorMessage,
                                            settings);
                    settings.abortPlugin = true;
                    settings.isSuccessfulEncryption = false;
                    tracingService.Trace(ResourceLookup.GetString(22306));
                    return;
                }

                // Only the payment profile whose id equals the stored second id is updated, then
                // the loop stops. If none matches, no payment result code is set and the check
                // below fails the update.
                var paymentProfiles = customer.PaymentProfiles.ToList();

                foreach (PaymentProfile paymentProfile in paymentProfiles)
                {
                    if (paymentProfile.ProfileID == profileIds.SecondValue)
                    {
                        // The expiration date and card code are formatted as in
                        // BuildPaymentProfiles, and the card code is sent only when ccv is
                        // non-blank.
                        string expirationDate = GetExpirationDate(creditCard);

                        creditCardType card = new creditCardType();
                        if (string.IsNullOrWhiteSpace(creditCard.ccv) == false)
                            card.cardCode = creditCard.ccv;

                        card.cardNumber = creditCard.cardNum;
                        card.expirationDate = expirationDate;

                        var paymentRequest = new updateCustomerPaymentProfileRequest();
                        paymentRequest.paymentProfile = new customerPaymentProfileExType();
                        // The customer and payment profile ids come from the token, not from the
                        // fetched customer, so they must match the gateway's records for the
                        // update to be accepted.
                        paymentRequest.customerProfileId = profileIds.FirstValue;
                        paymentRequest.paymentProfile.payment = new paymentType();
                        paymentRequest.paymentProfile.customerPaymentProfileId = profileIds.SecondValue;
                        paymentRequest.paymentProfile.payment.Item = card;
                        // The update request takes the Ex form of the address, while creation uses
                        // ToAPIType, matching the request type used on each path.
                        paymentRequest.paymentProfile.billTo = billingAddress.ToAPIExType();

                        paymentResponse = (updateCustomerPaymentProfileResponse) httpUtility.Send(paymentRequest);

                        paymentResultCode = paymentResponse.messages.message[0].code;
                        paymentResultText = paymentResponse.messages.message[0].text;

                        break;
                    }
                }

                // The payment code must match the same looked-up value as the profile code. On
                // failure the flags are set, the error is force-logged and SaveUpdatedProfile is
                // skipped.
                if (paymentResultCode != ResourceLookup.GetString(21062))
                {
                    var paymentErrorMessage = ResourceLookup.GetString(20628);
                    paymentErrorMessage += ResourceLookup.GetString(22389);
                    paymentErrorMessage += ResourceLookup.GetString(21190) + paymentResultCode +
                                           ResourceLookup.GetString(22281) + paymentResultText;
                    functions.fncLog_Forced(paymentErrorMessage,
                                            settings);
                    settings.abortPlugin = true;
                    settings.isSuccessfulEncryption = false;
                    tracingService.Trace(ResourceLookup.GetString(22508));
                    return;
                }

                // SaveUpdatedProfile receives the profile response's code and text, not the
                // payment response's. The status written to the entity therefore reports the
                // profile update.
                SaveUpdatedProfile(profileResultCode,
                                   profileResultText,
                                   profileIds,
                                   creditCard,
                                   settings,
                                   functions,
                                   tracingService);

                tracingService.Trace(ResourceLookup.GetString(22591));
            }
            catch (Exception ex)
            {
                // Handled the same way as CreateCustomerProfile's catch: marker messages go to
                // HandleGatewayRejection, others go to fncEncryptionAborted, and both paths set
                // abortPlugin.
                if (ex.Message.Contains(ResourceLookup.GetString(21394)))
                {
                    HandleGatewayRejection(ex,
                                           creditCard,
                                           settings,
                                           functions,
                                           tracingService);
                    settings.isSuccessfulEncryption = false;
                    settings.abortPlugin = true;
                    tracingService.Trace(ResourceLookup.GetString(22650));
                    return;
                }
                else
                {
                    functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                              settings),
                                                   settings.Entity);
                    settings.isSuccessfulEncryption = false;
                    settings.abortPlugin = true;
                    tracingService.Trace(ResourceLookup.GetString(22733));
                    return;
                }
            }
        }

        /// <summary>
        /// Creates two clients from the same login, key and mode: the shared httpUtility for raw
        /// requests, and the returned CustomerGateway for GetCustomer and DeleteCustomer. Each call
        /// replaces any earlier httpUtility.
        /// </summary>
        private CustomerGateway CreateGateway(string apiLogin,
                                              string transactionKey,
                                              ServiceMode serviceMode,
                                              ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(22816));

            // GetCustomerGateway passes only Live or Test, so both clients end up on the same
            // environment.
            if (serviceMode == ServiceMode.Live)
            {
                httpUtility = new HttpXmlUtility(ServiceMode.Live,
                                                 apiLogin,
                                                 transactionKey);
            }
            else
            {
                httpUtility = new HttpXmlUtility(ServiceMode.Test,
                                                 apiLogin,
                                                 transactionKey);
            }

            tracingService.Trace(ResourceLookup.GetString(22921));
            return new CustomerGateway(apiLogin,
                                       transactionKey,
                                       serviceMode);
        }

        /// <summary>
        /// Retrieves one column of the record referenced by a lookup attribute on the entity. It
        /// returns an empty string when the attribute is missing or null, the column is absent, or
        /// its value is blank. The cast to EntityReference throws if the attribute holds another
        /// type.
        /// </summary>
        private string GetAccountName(Entity entity,
                                      IOrganizationService service,
                                      ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(22962));
            string result = string.Empty;

            if (entity.Contains(ResourceLookup.GetString(23073)) == true &&
                entity[ResourceLookup.GetString(23073)] != null)
            {
                EntityReference reference = (EntityReference) entity[ResourceLookup.GetString(23073)];

                // Only the single name column is requested from the referenced record.
                var columns = new Microsoft.Xrm.Sdk.Query.ColumnSet(ResourceLookup.GetString(23098));

                var record = service.Retrieve(ResourceLookup.GetString(23107),
                                              reference.Id,
                                              columns);

                if (record != null && record.Contains(ResourceLookup.GetString(23098)) == true)
                {
                    // The value is cast to string before the blank check. A non-string column
                    // value throws InvalidCastException to the caller.
                    if (string.IsNullOrWhiteSpace((string) record[ResourceLookup.GetString(23098)]) == false)
                        result = (string) record[ResourceLookup.GetString(23098)];
                }
            }

            tracingService.Trace(ResourceLookup.GetString(23122));
            return result;
        }

        /// <summary>
        /// Follows the same steps as GetAccountName, with a different lookup attribute, entity name
        /// and column. It makes one Retrieve call when the lookup is set and none otherwise.
        /// </summary>
        private string GetContactName(Entity entity,
                                      IOrganizationService service,
                                      ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(23171));
            string result = string.Empty;

            if (entity.Contains(ResourceLookup.GetString(23284)) == true &&
                entity[ResourceLookup.GetString(23284)] != null)
            {
                EntityReference reference = (EntityReference) entity[ResourceLookup.GetString(23284)];

                var columns = new Microsoft.Xrm.Sdk.Query.ColumnSet(ResourceLookup.GetString(23309));

                var record = service.Retrieve(ResourceLookup.GetString(23326),
                                              reference.Id,
                                              columns);

                if (record != null && record.Contains(ResourceLookup.GetString(23309)) == true)
                {
                    if (string.IsNullOrWhiteSpace((string) record[ResourceLookup.GetString(23309)]) == false)
                        result = (string) record[ResourceLookup.GetString(23309)];
                }
            }

            tracingService.Trace(ResourceLookup.GetString(23341));
            return result;
        }

        /// <summary>
        /// Records a rejected request on the entity: a timestamped result text, a value built from
        /// a looked-up prefix and the last four card characters, a cleared attribute and a false
        /// validity flag. Its own exceptions go to fncEncryptionAborted and are not rethrown; the
        /// caller sets the plugin flags afterwards.
        /// </summary>
        private void HandleGatewayRejection(Exception exception,
                                            CreditCard creditCard,
                                            LocalSettings settings,
                                            Functions functions,
                                            ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(23390));

            try
            {
                // DateTime.Now.ToString uses the local clock and the current culture, so the
                // timestamp format follows the process settings.
                creditCard.resultString = DateTime.Now.ToString() + ResourceLookup.GetString(10886) +
                                          exception.Message;

                // Text longer than 250 characters is cut to its first 249. For example, a
                // 300-character text keeps 249 characters, while text of exactly 250 is kept
                // whole.
                if (creditCard.resultString.Length > 250)
                    creditCard.resultString = creditCard.resultString.Substring(0, 249);

                creditCard.isValidToken = false;

                settings.Entity[ResourceLookup.GetString(8552)] =
                        ResourceLookup.GetString(8694) + creditCard.cardNum.Substring(creditCard.cardNum.Length - 4);
                settings.Entity[ResourceLookup.GetString(9887)] = string.Empty;
                settings.Entity[ResourceLookup.GetString(11018)] =
                        creditCard.resultString;
                settings.Entity[ResourceLookup.GetString(9900)] =
                        creditCard.isValidToken;
                functions.fncLog_Forced(ResourceLookup.GetString(20628) +
                                        exception.Message,
                                        settings);
            }
            catch (Exception ex)
            {
                functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                          settings),
                                               settings.Entity);
            }

            tracingService.Trace(ResourceLookup.GetString(23534));
        }

        /// <summary>
        /// Logs the response details and builds the token from the customer profile id and the
        /// payment profile id. It encrypts the token with settings.rgb and settings.key, then
        /// writes the validity flag, the encrypted token and a timestamped status onto the entity.
        /// UpdateCustomerProfile and DeleteCustomerProfile later split the decrypted token on '|'
        /// and read the ids from parts 0 and 1.
        /// </summary>
        private void SaveCreatedProfile(createCustomerProfileResponse response,
                                        StringTripleHolder profileIds,
                                        CreditCard creditCard,
                                        LocalSettings settings,
                                        Functions functions,
                                        ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(23613));

            try
            {
                string message = string.Empty;

                message += ResourceLookup.GetString(23743);
                message += ResourceLookup.GetString(23879) + response.refId +
                           ResourceLookup.GetString(10886);
                message += ResourceLookup.GetString(23896) + response.messages.resultCode.ToString() +
                           ResourceLookup.GetString(10886);
                message += ResourceLookup.GetString(21190) + response.messages.message[0].code +
                           ResourceLookup.GetString(10886);
                message += ResourceLookup.GetString(23923) + response.messages.message[0].text;

                functions.fncLog(message,
                                 settings,
                                 tracingService);

                // The token starts empty, so the two ids, each followed by the looked-up
                // separator, make up the whole value. For example, ids A and B give A, separator,
                // B, separator.
                creditCard.token = string.Empty;
                creditCard.token = creditCard.token + profileIds.FirstValue +
                                   ResourceLookup.GetString(881);
                creditCard.token = creditCard.token + profileIds.SecondValue +
                                   ResourceLookup.GetString(881);

                // Encryption uses whatever rgb and key are on settings. Within this class they are
                // assigned only in DeleteCustomerProfile, so on the create path they carry
                // whatever the caller set.
                creditCard.tokenEncrypted = functions.fncEncryptString(creditCard.token,
                                                                       settings.rgb,
                                                                       settings.key);

                functions.fncLog(ResourceLookup.GetString(23938),
                                 settings,
                                 tracingService);

                message = ResourceLookup.GetString(24068) + settings.gatewayName +
                          ResourceLookup.GetString(24103);
                message += ResourceLookup.GetString(24110) + response.messages.message[0].code +
                           ResourceLookup.GetString(14701);
                message += ResourceLookup.GetString(24121) + response.messages.message[0].text;
                // The timestamp is added before truncation, so it survives the 249-character cut
                // and only the end of the gateway text can be dropped.
                message = DateTime.Now.ToString() + ResourceLookup.GetString(10886) + message;

                if (message.Length > 250)
                    message = message.Substring(0, 249);

                // Within this class, isSuccessfulEncryption is set to true only here and in
                // SaveUpdatedProfile.
                creditCard.isValidToken = true;
                settings.isSuccessfulEncryption = true;

                settings.Entity[ResourceLookup.GetString(9900)] =
                        creditCard.isValidToken;
                settings.Entity[ResourceLookup.GetString(17726)] =
                        creditCard.tokenEncrypted;
                settings.Entity[ResourceLookup.GetString(11018)] =
                        message;
            }
            catch (Exception ex)
            {
                functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                          settings),
                                               settings.Entity);
                tracingService.Trace(ResourceLookup.GetString(24132));
                return;
            }

            tracingService.Trace(ResourceLookup.GetString(24221));
        }

        /// <summary>
        /// Maps the card holder fields and the company name into an Authorize.Net Address. The
        /// street joins address1, followed by a looked-up separator, with address2. A blank part is
        /// left out, so address2 alone gives just that line, and address1 alone leaves the
        /// separator at the end.
        /// </summary>
        private Address BuildAddress(CreditCard creditCard,
                                     LocalSettings settings,
                                     string companyName,
                                     string contactName,
                                     ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(24286));
            string street = string.Empty;

            if (string.IsNullOrWhiteSpace(creditCard.address1) == false)
                street = street + creditCard.address1 + ResourceLookup.GetString(14701);
            if (string.IsNullOrWhiteSpace(creditCard.address2) == false)
                street = street + creditCard.address2;

            var address = new Address();
            address.Company = companyName;
            address.Phone = creditCard.phoneNumber;
            address.First = creditCard.firstname;
            address.Last = creditCard.lastName;
            address.Street = street;
            address.City = creditCard.city;
            address.State = creditCard.state;
            address.Zip = creditCard.zip;
            address.Country = creditCard.country;
            address.Phone = creditCard.phoneNumber;

            tracingService.Trace(ResourceLookup.GetString(24407));
            return address;
        }

        /// <summary>
        /// Always returns a one-element array holding a credit card payment with the computed
        /// expiration date and the billing address. The card code is included only when ccv is
        /// non-blank.
        /// </summary>
        private customerPaymentProfileType[] BuildPaymentProfiles(CreditCard creditCard,
                                                                  Address billingAddress,
                                                                  ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(24464));

            string expirationDate = GetExpirationDate(creditCard);

            creditCardType card = new creditCardType();
            if (string.IsNullOrWhiteSpace(creditCard.ccv) == false)
                card.cardCode = creditCard.ccv;

            card.cardNumber = creditCard.cardNum;
            card.expirationDate = expirationDate;

            var profiles = new customerPaymentProfileType[1];

            profiles[0] = new customerPaymentProfileType();
            profiles[0].payment = new paymentType();
            profiles[0].payment.Item = card;
            profiles[0].billTo = billingAddress.ToAPIType();

            tracingService.Trace(ResourceLookup.GetString(24594));
            return profiles;
        }

        /// <summary>
        /// Parses the month and year joined by a looked-up separator, moves to the last day of that
        /// month, and formats the result with a looked-up pattern. A parse failure throws
        /// FormatException, which the calling methods' catch blocks handle.
        /// </summary>
        private string GetExpirationDate(CreditCard creditCard)
        {
            DateTime parsed = DateTime.Parse(creditCard.expMonth.ToString() + ResourceLookup.GetString(6174) +
                                             creditCard.expYear.ToString());

            // The last day is the first of the next month minus one day. For example, month 2 of
            // 2024 gives 29 February 2024, and month 12 rolls to January of the next year before
            // stepping back to 31 December.
            DateTime lastDay = new DateTime(parsed.Year, parsed.Month, 1).AddMonths(1).AddDays(-1);

            return lastDay.ToString(ResourceLookup.GetString(6181));
        }

        /// <summary>
        /// Logs the update result and writes the validity flag, the token and a timestamped status
        /// onto the entity, as SaveCreatedProfile does. It does not build or encrypt a token; it
        /// writes back creditCard.tokenEncrypted as it stands.
        /// </summary>
        private void SaveUpdatedProfile(string resultCode,
                                        string resultText,
                                        StringTripleHolder profileIds,
                                        CreditCard creditCard,
                                        LocalSettings settings,
                                        Functions functions,
                                        ITracingService tracingService)
        {
            tracingService.Trace(ResourceLookup.GetString(24659));

            try
            {
                string message = string.Empty;

                message += ResourceLookup.GetString(24789);
                message += ResourceLookup.GetString(21190) + resultCode +
                           ResourceLookup.GetString(10886);
                message += ResourceLookup.GetString(23923) + resultText;

                functions.fncLog(message,
                                 settings,
                                 tracingService);

                // The status text follows SaveCreatedProfile's layout so created and updated
                // records carry the same format: gateway name, code, text, then a timestamp
                // prefix.
                message = ResourceLookup.GetString(24068) + settings.gatewayName +
                          ResourceLookup.GetString(24103);
                message += ResourceLookup.GetString(24110) + resultCode +
                           ResourceLookup.GetString(14701);
                message += ResourceLookup.GetString(24121) + resultText;
                message = DateTime.Now.ToString() + ResourceLookup.GetString(10886) + message;

                // The same 250 and 249 character limit as in SaveCreatedProfile applies, after the
                // timestamp has been prefixed.
                if (message.Length > 250)
                    message = message.Substring(0, 249);

                creditCard.isValidToken = true;
                settings.isSuccessfulEncryption = true;

                settings.Entity[ResourceLookup.GetString(9900)] =
                        creditCard.isValidToken;
                settings.Entity[ResourceLookup.GetString(17726)] =
                        creditCard.tokenEncrypted;
                settings.Entity[ResourceLookup.GetString(11018)] =
                        message;

                tracingService.Trace(ResourceLookup.GetString(24939));
            }
            catch (Exception ex)
            {
                functions.fncEncryptionAborted(functions.fncLog_Exception(ex,
                                                                          settings),
                                               settings.Entity);
                tracingService.Trace(ResourceLookup.GetString(25004));
                return;
            }
        }
    }
}
