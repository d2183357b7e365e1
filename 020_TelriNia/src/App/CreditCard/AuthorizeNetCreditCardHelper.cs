/*
 * Stores and charges credit cards through Authorize.Net, using the AuthorizeNet library's
 * customer-profile API. The token methods turn the configured mode into a live or test gateway,
 * then create or update a customer profile that has one payment profile. They return an encrypted
 * token holding the profile id and the payment-profile id. Deletion decrypts that token and
 * removes the customer. Sale and Refund read the plain token, choose the gateway mode and send a
 * profile transaction, whose comma-separated direct response becomes a TransactionResponse. Every
 * request goes through the shared _httpXmlUtility, which CreateGateway replaces, so each operation
 * must create its gateway before it sends anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AuthorizeNet;
using AuthorizeNet.APICore;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using Microsoft.Xrm.Sdk;

namespace App.CreditCard
{
	/// <summary>
	/// Holds the merchant credentials, mode and configuration given at construction. The
	/// encryptString and decryptString calls come from the base class and take the configuration's
	/// Rgb and Key values.
	/// </summary>
	internal class AuthorizeNetCreditCardHelper : CreditCardHelper, ICreditCardHelper
	{
		/// <summary>
		/// Sender used for every profile and transaction request. CreateGateway replaces it
		/// whenever a mode is chosen, so it is null until the first gateway is created and
		/// afterwards targets whichever mode was chosen last.
		/// </summary>
		private HttpXmlUtility _httpXmlUtility;

		/// <summary>
		/// An instance built this way has null credentials, mode and configuration, and every
		/// operation below reads those values.
		/// </summary>
		public AuthorizeNetCreditCardHelper()
		{
		}

		public AuthorizeNetCreditCardHelper(string accountNumber, string transactionKey, string mode, Configuration config)
		{
			// Credentials and mode must be non-blank. config is stored without a check, although
			// token encryption and decryption read its Rgb and Key.
			if (string.IsNullOrWhiteSpace(accountNumber) || string.IsNullOrWhiteSpace(transactionKey) || string.IsNullOrWhiteSpace(mode))
			{
				throw new ArgumentException(StringTable.Get(23397));
			}
			_accountNumber = accountNumber;
			_transactionKey = transactionKey;
			_mode = mode;
			_config = config;
		}

		private string _accountNumber { get; set; }

		private string _transactionKey { get; set; }

		private string _mode { get; set; }

		private Configuration _config { get; set; }

		/// <summary>
		/// Creates a new customer profile through ProcessToken. Any exception that escapes becomes
		/// a failed EncryptionResponse with the exception text appended, so callers never see a
		/// throw.
		/// </summary>
		public EncryptionResponse CreateToken(CreditCardRecordItem card, Logs log)
		{
			var encryptionResponse = new EncryptionResponse
			{
				isSuccessful = false
			};
			try
			{
				encryptionResponse = ProcessToken(card, StringTable.Get(16774), log);
				return encryptionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failEncryption(StringTable.Get(16787) + ex, log);
			}
		}

		/// <summary>
		/// Decrypts the stored token first so UpdateCustomerProfile can split it into the profile
		/// id and the payment-profile id. With no encrypted token, card.Token is left as it is, and
		/// a blank token later makes the update fall back to creating a new profile.
		/// </summary>
		public EncryptionResponse UpdateTokenDetails(CreditCardRecordItem card, Logs log)
		{
			var encryptionResponse = new EncryptionResponse
			{
				isSuccessful = false
			};
			try
			{
				if (!string.IsNullOrWhiteSpace(card.EncryptedToken))
				{
					card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);
				}
				encryptionResponse = ProcessToken(card, StringTable.Get(16914), log);
				return encryptionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failEncryption(StringTable.Get(16927) + ex, log);
			}
		}

		public EncryptionResponse DeleteTokenProfile(CreditCardRecordItem card, Logs log)
		{
			var encryptionResponse = new EncryptionResponse
			{
				isSuccessful = false
			};
			try
			{
				// A card without an encrypted token is the only case returned as a failed
				// response; every other problem in this method ends in an
				// InvalidPluginExecutionException.
				if (string.IsNullOrWhiteSpace(card.EncryptedToken))
				{
					return Utility.failEncryption(StringTable.Get(17032) + card.NameOnCard + StringTable.Get(17109), log);
				}
				card.Token = decryptString(card.EncryptedToken, _config.Rgb, _config.Key);
				// Only the first part of the token, the customer profile id, is used for the
				// delete call.
				string[] tokenParts = card.Token.Split('|');
				CustomerGateway customerGateway;
				// The mode is compared, lowercased, with two string-table entries. Any other value
				// is logged and thrown, then caught below and rethrown under the general delete
				// prefix.
				if (_mode.ToLower() == StringTable.Get(17194))
				{
					customerGateway = CreateGateway(_accountNumber, _transactionKey, ServiceMode.Live, log);
				}
				else
				{
					if (!(_mode.ToLower() == StringTable.Get(17203)))
					{
						string unknownModeMessage = StringTable.Get(17212);
						log.Forced(unknownModeMessage);
						throw new InvalidPluginExecutionException(unknownModeMessage);
					}
					customerGateway = CreateGateway(_accountNumber, _transactionKey, ServiceMode.Test, log);
				}
				log.Info(StringTable.Get(17352));
				log.Trace(StringTable.Get(17413));
				// A true result marks the response successful but the token invalid, since the
				// profile it names has been deleted.
				if (customerGateway.DeleteCustomer(tokenParts[0]))
				{
					encryptionResponse.message = StringTable.Get(17494);
					encryptionResponse.isSuccessful = true;
					encryptionResponse.isValidToken = false;
					log.Forced(StringTable.Get(17557));
					return encryptionResponse;
				}
				string deleteRefusedMessage = StringTable.Get(17638);
				log.Forced(deleteRefusedMessage);
				throw new InvalidPluginExecutionException(deleteRefusedMessage);
			}
			catch (Exception ex)
			{
				// Exceptions thrown inside the try, including the unknown-mode and refused-delete
				// ones, land here. They are logged and rethrown with this prefix, so callers get
				// the inner exception text nested in the message.
				string message = StringTable.Get(17842) + ex;
				log.Forced(message);
				throw new InvalidPluginExecutionException(message);
			}
		}

		/// <summary>
		/// Charges the stored payment profile for total through ProcessTransaction. The local
		/// response is returned only if an exception escapes, and then it carries isSuccessful
		/// false, the current time and the exception text.
		/// </summary>
		public TransactionResponse Sale(CreditCardRecordItem card, decimal total, Logs log)
		{
			var transactionResponse = new TransactionResponse
			{
				isSuccessful = false,
				transactionDate = DateTime.Now,
				actualEnd = DateTime.Now
			};
			try
			{
				transactionResponse = ProcessTransaction(card, total, StringTable.Get(14639), null, null, log);
				return transactionResponse;
			}
			catch (Exception ex)
			{
				transactionResponse.message = StringTable.Get(17982) + ex;
				return transactionResponse;
			}
		}

		/// <summary>
		/// previousTransactionId names the charge being refunded on the gateway.
		/// previousOrderNumber is echoed back as returnOrderNumber when the operation is recognised
		/// as a refund.
		/// </summary>
		public TransactionResponse Refund(CreditCardRecordItem card, decimal total, string previousOrderNumber, string previousTransactionId, Logs log)
		{
			var transactionResponse = new TransactionResponse
			{
				isSuccessful = false,
				transactionDate = DateTime.Now,
				actualEnd = DateTime.Now
			};
			try
			{
				transactionResponse = ProcessTransaction(card, total, StringTable.Get(15357), previousOrderNumber, previousTransactionId, log);
				return transactionResponse;
			}
			catch (Exception ex)
			{
				transactionResponse.message = StringTable.Get(18057) + ex;
				return transactionResponse;
			}
		}

		/// <summary>
		/// Shared path for create and update. It checks the gateway selection, forces TLS 1.2,
		/// turns the mode into a gateway (which also sets _httpXmlUtility), then dispatches on the
		/// lowercased operation string. An operation matching neither entry returns the initial
		/// response with isSuccessful false.
		/// </summary>
		private EncryptionResponse ProcessToken(CreditCardRecordItem card, string operation, Logs log)
		{
			var encryptionResponse = new EncryptionResponse
			{
				isSuccessful = false
			};
			// Cards assigned to a different gateway are rejected before any network setup.
			if (card.SelectedGateway != CreditCardGatewaysEnum.AuthorizeNet)
			{
				return Utility.failEncryption(StringTable.Get(18136), log);
			}
			log.Forced(StringTable.Get(18217));
			try
			{
				var credentials = new PairRecord();
				credentials.FirstValue = _accountNumber;
				credentials.SecondValue = _transactionKey;
				// ServicePointManager.SecurityProtocol is process-wide, so this affects every
				// later HTTP call in the process, not only this helper's.
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				log.Trace(StringTable.Get(18290));
				CustomerGateway customerGateway;
				if (_mode.ToLower() == StringTable.Get(17194))
				{
					log.Info(StringTable.Get(18373));
					customerGateway = CreateGateway(credentials.FirstValue, credentials.SecondValue, ServiceMode.Live, log);
				}
				else if (_mode.ToLower() == StringTable.Get(17203))
				{
					log.Info(StringTable.Get(18450));
					customerGateway = CreateGateway(credentials.FirstValue, credentials.SecondValue, ServiceMode.Test, log);
				}
				else
				{
					return Utility.failEncryption(StringTable.Get(18527), log);
				}
				// Creation does not take customerGateway; it relies on _httpXmlUtility having just
				// been set by CreateGateway above.
				if (operation.ToLower() == StringTable.Get(18663))
				{
					log.Info(StringTable.Get(18676));
					encryptionResponse = CreateCustomerProfile(card, log);
					return encryptionResponse;
				}
				if (operation.ToLower() == StringTable.Get(18759))
				{
					log.Info(StringTable.Get(18772));
					encryptionResponse = UpdateCustomerProfile(customerGateway, card, log);
				}
				return encryptionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failEncryption(StringTable.Get(18851) + ex, log);
			}
		}

		/// <summary>
		/// Works on card.Token as given; nothing here decrypts EncryptedToken. The caller must
		/// therefore supply the plain token, whose first two '|'-separated parts are the customer
		/// profile id and the payment-profile id.
		/// </summary>
		private TransactionResponse ProcessTransaction(CreditCardRecordItem card, decimal total, string operation, string previousOrderNumber, string previousTransactionId, Logs log)
		{
			var transactionResponse = new TransactionResponse
			{
				isSuccessful = false,
				transactionDate = DateTime.Now,
				actualEnd = DateTime.Now
			};
			try
			{
				if (card.SelectedGateway != CreditCardGatewaysEnum.AuthorizeNet)
				{
					return Utility.failTransaction(StringTable.Get(18960), log);
				}
				// A fresh invoice number is generated for every transaction, refunds included, and
				// is later reported as orderNumber.
				string invoiceNumber = GenerateInvoiceNumber();
				var credentials = new PairRecord();
				credentials.FirstValue = _accountNumber;
				credentials.SecondValue = _transactionKey;
				// Defaults to Test, but both recognised branches overwrite it. An unrecognised
				// mode returns a failed transaction before any request is made.
				var serviceMode = ServiceMode.Test;
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				if (_mode.ToLower() == StringTable.Get(17194))
				{
					serviceMode = ServiceMode.Live;
					log.Trace(StringTable.Get(19051) + ServiceMode.Live);
				}
				else if (_mode.ToLower() == StringTable.Get(17203))
				{
					serviceMode = ServiceMode.Test;
					log.Trace(StringTable.Get(19051) + ServiceMode.Test);
				}
				else
				{
					return Utility.failTransaction(StringTable.Get(19110), log);
				}
				// The returned CustomerGateway is discarded. The call matters because it sets
				// _httpXmlUtility, which RefundOrder and AuthorizeAndCaptureOrder send through.
				CreateGateway(credentials.FirstValue, credentials.SecondValue, serviceMode, log);
				// A token with fewer than two parts makes the indexing below throw, and the outer
				// catch returns that as a failed transaction.
				var tokenParts = card.Token.Split(new char[]
				{
					'|'
				});
				var profileIds = new TripleRecord();
				profileIds.FirstText = tokenParts[0];
				profileIds.SecondText = tokenParts[1];
				IGatewayResponse gatewayResponse = null;
				// Only an operation matching this entry refunds; any other string charges the
				// card. Each branch catches its own exception, so the failure message names the
				// step that failed.
				if (operation.ToLower() == StringTable.Get(15754))
				{
					try
					{
						gatewayResponse = RefundOrder(card, total, invoiceNumber, previousTransactionId, profileIds, log);
					}
					catch (Exception ex)
					{
						return Utility.failTransaction(StringTable.Get(19237) + ex.Message, log);
					}
				}
				else
				{
					try
					{
						gatewayResponse = AuthorizeAndCaptureOrder(card, invoiceNumber, total, profileIds, log);
						log.Trace(StringTable.Get(19381));
					}
					catch (Exception ex)
					{
						return Utility.failTransaction(StringTable.Get(19462) + ex.Message, log);
					}
				}
				// A null gateway response still yields a response carrying the invoice number,
				// built by BuildEmptyTransactionResponse.
				if (gatewayResponse != null)
				{
					transactionResponse = BuildTransactionResponse(card, gatewayResponse, invoiceNumber, previousOrderNumber, operation, log);
				}
				else
				{
					transactionResponse = BuildEmptyTransactionResponse(card, invoiceNumber, previousOrderNumber, operation, log);
				}
				return transactionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failTransaction(StringTable.Get(19600) + ex, log);
			}
		}

		/// <summary>
		/// Builds one customer profile with a single card payment profile and sends it. On the
		/// success code, it encrypts the two returned ids into the token. A gateway rejection
		/// returns isSuccessful false with an empty token, while exceptions go through
		/// Utility.failEncryption.
		/// </summary>
		private EncryptionResponse CreateCustomerProfile(CreditCardRecordItem card, Logs log)
		{
			log.Info(StringTable.Get(19693));
			var profileIds = new TripleRecord();
			var response = new createCustomerProfileResponse();
			var message = string.Empty;
			var encryptionResponse = new EncryptionResponse();
			encryptionResponse.isSuccessful = false;
			try
			{
				var merchantCustomerId = string.Empty;
				var description = string.Empty;
				var company = card.Company;
				var contact = card.Contact;
				var address = BuildAddress(card, company, log);
				var paymentProfiles = BuildPaymentProfiles(card, address, log);
				// Names longer than 20 characters are cut to their first 19 for
				// merchantCustomerId, with a forced log. For example, a 25-character name keeps
				// characters 0 through 18.
				if (card.NameOnCard.Length > 20)
				{
					merchantCustomerId = card.NameOnCard.Substring(0, 19);
					message = StringTable.Get(19772);
					message += StringTable.Get(19803);
					message = message + StringTable.Get(19935) + merchantCustomerId + StringTable.Get(19992);
					log.Forced(message);
				}
				else
				{
					merchantCustomerId = card.NameOnCard;
				}
				// The description prefers company and contact joined by a separator, then either
				// one alone. With neither, it stays empty and only the card suffix follows.
				if (!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(contact))
				{
					description = company + StringTable.Get(20085) + contact;
				}
				else if (!string.IsNullOrWhiteSpace(company))
				{
					description = company;
				}
				else if (!string.IsNullOrWhiteSpace(contact))
				{
					description = contact;
				}
				var profile = new customerProfileType();
				// Appends the last four characters of the card number. A card number shorter than
				// four characters makes Substring throw, which the catch returns as a failed
				// encryption.
				profile.description = description + StringTable.Get(20092) + card.CardNumber.Substring(card.CardNumber.Length - 4);
				profile.email = card.Email;
				profile.merchantCustomerId = merchantCustomerId;
				profile.paymentProfiles = paymentProfiles;
				message = StringTable.Get(19772);
				message += StringTable.Get(20095);
				log.Trace(message);
				var request = new createCustomerProfileRequest();
				request.profile = profile;
				// Sends through _httpXmlUtility, so ProcessToken's CreateGateway call must come
				// first. The cast expects the create-response type back.
				response = (createCustomerProfileResponse)_httpXmlUtility.Send(request);
				profileIds.FirstText = response.customerProfileId;
				// Success is judged only from the first message code, compared with the same entry
				// UpdateCustomerProfile uses. Only on success is the first payment-profile id
				// read.
				if (response.messages.message[0].code == StringTable.Get(20190))
				{
					profileIds.SecondText = response.customerPaymentProfileIdList[0].ToString();
					var token = string.Empty;
					// The token is the customer profile id and the payment-profile id, each
					// followed by a string-table separator. It is returned only in encrypted form,
					// using the configuration's Rgb and Key.
					token = token + profileIds.FirstText + StringTable.Get(2811);
					token = token + profileIds.SecondText + StringTable.Get(2811);
					encryptionResponse.encryptedToken = encryptString(token, _config.Rgb, _config.Key);
					message = StringTable.Get(20203);
					message = message + StringTable.Get(20268) + response.messages.message[0].code + StringTable.Get(20092);
					message = message + StringTable.Get(20279) + response.messages.message[0].text;
					message = DateTime.Now + StringTable.Get(20085) + message;
					// A message longer than 250 characters is cut to its first 249 before it is
					// logged and returned.
					if (message.Length > 250)
					{
						message = message.Substring(0, 249);
					}
					log.Forced(message);
					encryptionResponse.isSuccessful = true;
					encryptionResponse.message = message;
					encryptionResponse.code = response.messages.message[0].code;
					encryptionResponse.isValidToken = true;
					encryptionResponse.refId = response.refId;
					encryptionResponse.resultCode = response.messages.resultCode.ToString();
					encryptionResponse.cardNumber = card.CardNumber;
				}
				else
				{
					message = StringTable.Get(20290);
					message = message + StringTable.Get(20422) + response.messages.message[0].code;
					message = message + StringTable.Get(20437) + response.messages.message[0].text;
					log.Forced(message);
					encryptionResponse.cardNumber = card.CardNumber;
					encryptionResponse.isSuccessful = false;
					// The failure message carries a timestamp, the gateway code and its text, and
					// encryptedToken is set to empty.
					encryptionResponse.message = DateTime.Now + StringTable.Get(20085) + response.messages.message[0].code + StringTable.Get(20466) + response.messages.message[0].text;
					encryptionResponse.code = response.messages.message[0].code;
					encryptionResponse.isValidToken = false;
					encryptionResponse.encryptedToken = string.Empty;
					encryptionResponse.refId = response.refId;
					encryptionResponse.resultCode = response.messages.resultCode.ToString();
				}
				log.Info(StringTable.Get(20473));
				return encryptionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failEncryption(StringTable.Get(20574) + ex, log);
			}
		}

		/// <summary>
		/// Updates an existing profile in two requests: first the customer record (description and
		/// email), then the matching payment profile's card and billing address. If either request
		/// fails, the method stops with isValidToken false. On success, the same ids are
		/// re-encrypted into a fresh token.
		/// </summary>
		private EncryptionResponse UpdateCustomerProfile(CustomerGateway customerGateway, CreditCardRecordItem card, Logs log)
		{
			log.Info(StringTable.Get(20687));
			var encryptionResponse = new EncryptionResponse();
			encryptionResponse.isSuccessful = false;
			var message = string.Empty;
			var paymentText = string.Empty;
			var profileText = string.Empty;
			var profileCode = string.Empty;
			var paymentCode = string.Empty;
			var profileIds = new TripleRecord();
			updateCustomerProfileResponse profileResponse = null;
			updateCustomerPaymentProfileResponse paymentResponse = null;
			var company = card.Company;
			var contact = card.Contact;
			try
			{
				// A blank token means there is no profile to update, so the card goes to
				// CreateCustomerProfile and that response is returned unchanged.
				if (!string.IsNullOrWhiteSpace(card.Token))
				{
					var tokenParts = card.Token.Split(new char[]
					{
						'|'
					});
					profileIds.FirstText = tokenParts[0];
					profileIds.SecondText = tokenParts[1];
				}
				else
				{
					message = StringTable.Get(20766) + card.NameOnCard + StringTable.Get(20813);
					message += StringTable.Get(20902);
					log.Forced(message);
					return CreateCustomerProfile(card, log);
				}
				log.Trace(StringTable.Get(20999));
				// The existing customer is read through CustomerGateway so that its ProfileID and
				// merchant ID carry over into the update request.
				var customer = customerGateway.GetCustomer(profileIds.FirstText);
				var address = BuildAddress(card, company, log);
				var description = string.Empty;
				if (!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(contact))
				{
					description = company + StringTable.Get(20085) + contact;
				}
				else if (!string.IsNullOrWhiteSpace(company))
				{
					description = company;
				}
				else if (!string.IsNullOrWhiteSpace(contact))
				{
					description = contact;
				}
				customer.Description = description;
				customer.Email = card.Email;
				var profileRequest = new updateCustomerProfileRequest();
				profileRequest.profile = new customerProfileExType
				{
					customerProfileId = customer.ProfileID,
					description = customer.Description + StringTable.Get(20092) + card.CardNumber.Substring(card.CardNumber.Length - 4),
					email = customer.Email,
					merchantCustomerId = customer.ID
				};
				profileResponse = (updateCustomerProfileResponse)_httpXmlUtility.Send(profileRequest);
				profileText = profileResponse.messages.message[0].text;
				profileCode = profileResponse.messages.message[0].code;
				// A non-success code on the profile update returns with isSuccessful still false
				// and an empty token, before any payment profile is touched.
				if (profileResponse != null && profileCode != StringTable.Get(20190))
				{
					var profileError = StringTable.Get(21112);
					profileError += StringTable.Get(21145);
					profileError = profileError + StringTable.Get(20422) + profileCode + StringTable.Get(21248) + profileText;
					encryptionResponse.isValidToken = false;
					encryptionResponse.code = profileCode;
					encryptionResponse.message = profileError;
					encryptionResponse.encryptedToken = string.Empty;
					encryptionResponse.cardNumber = card.CardNumber;
					return encryptionResponse;
				}
				// Only the payment profile whose id equals the token's second part is updated. If
				// none matches, no payment request is sent and paymentResponse stays null.
				var paymentProfiles = customer.PaymentProfiles.ToList<PaymentProfile>();
				foreach (PaymentProfile paymentProfile in paymentProfiles)
				{
					if (paymentProfile.ProfileID == profileIds.SecondText)
					{
						var expirationDate = GetExpirationDate(card);
						var creditCardType = new creditCardType();
						// The CCV is sent only when present, the same rule BuildPaymentProfiles
						// follows.
						if (!string.IsNullOrWhiteSpace(card.CCV))
						{
							creditCardType.cardCode = card.CCV;
						}
						creditCardType.cardNumber = card.CardNumber;
						creditCardType.expirationDate = expirationDate;
						var paymentRequest = new updateCustomerPaymentProfileRequest();
						paymentRequest.paymentProfile = new customerPaymentProfileExType();
						paymentRequest.customerProfileId = profileIds.FirstText;
						paymentRequest.paymentProfile.payment = new paymentType();
						paymentRequest.paymentProfile.customerPaymentProfileId = profileIds.SecondText;
						paymentRequest.paymentProfile.payment.Item = creditCardType;
						paymentRequest.paymentProfile.billTo = address.ToAPIExType();
						paymentResponse = (updateCustomerPaymentProfileResponse)_httpXmlUtility.Send(paymentRequest);
						paymentCode = paymentResponse.messages.message[0].code;
						paymentText = paymentResponse.messages.message[0].text;
						break;
					}
				}
				// A null paymentResponse skips this check, so a missing payment profile still ends
				// in success with only the customer record updated.
				if (paymentResponse != null && paymentCode != StringTable.Get(20190))
				{
					var paymentError = StringTable.Get(21112);
					paymentError += StringTable.Get(21273);
					paymentError = paymentError + StringTable.Get(20422) + paymentCode + StringTable.Get(21248) + paymentText;
					log.Forced(paymentError);
					encryptionResponse.isValidToken = false;
					encryptionResponse.code = paymentCode;
					encryptionResponse.message = paymentError;
					return encryptionResponse;
				}
				// The success message reports the profile update's code and text, not the payment
				// update's.
				var resultMessage = string.Empty;
				resultMessage = StringTable.Get(21392);
				resultMessage = resultMessage + StringTable.Get(20268) + profileCode + StringTable.Get(20092);
				resultMessage = resultMessage + StringTable.Get(20279) + profileText;
				resultMessage = DateTime.Now + StringTable.Get(20085) + resultMessage;
				log.Forced(resultMessage);
				var token = string.Empty;
				token = token + profileIds.FirstText + StringTable.Get(2811);
				token = token + profileIds.SecondText + StringTable.Get(2811);
				encryptionResponse.encryptedToken = encryptString(token, _config.Rgb, _config.Key);
				encryptionResponse.isSuccessful = true;
				encryptionResponse.isValidToken = true;
				encryptionResponse.message = resultMessage;
				encryptionResponse.code = profileCode;
				encryptionResponse.cardNumber = card.CardNumber;
				// Truncation happens after logging, so the log keeps the full text while the
				// response holds the first 249 characters of any message longer than 250.
				if (resultMessage.Length > 250)
				{
					resultMessage = resultMessage.Substring(0, 249);
					encryptionResponse.message = resultMessage;
				}
				return encryptionResponse;
			}
			catch (Exception ex)
			{
				// Exceptions whose message contains one string-table entry are reported with their
				// own timestamped text; all others get a fixed message. Both paths leave
				// isSuccessful false and the token empty.
				if (ex.Message.Contains(StringTable.Get(21459)))
				{
					encryptionResponse.isSuccessful = false;
					encryptionResponse.message = DateTime.Now + StringTable.Get(20085) + ex.Message;
					encryptionResponse.isValidToken = false;
					encryptionResponse.encryptedToken = string.Empty;
					encryptionResponse.cardNumber = card.CardNumber;
					return encryptionResponse;
				}
				encryptionResponse.message = StringTable.Get(21512);
				encryptionResponse.cardNumber = card.CardNumber;
				encryptionResponse.isValidToken = false;
				encryptionResponse.encryptedToken = string.Empty;
				return encryptionResponse;
			}
		}

		/// <summary>
		/// Wraps the profile ids, invoice number, card description and total in an Order and passes
		/// it to SendRefund together with the original transaction id.
		/// </summary>
		private IGatewayResponse RefundOrder(CreditCardRecordItem card, decimal total, string invoiceNumber, string transactionId, TripleRecord profileIds, Logs log)
		{
			log.Info(StringTable.Get(21652));
			var order = new Order(profileIds.FirstText, profileIds.SecondText, string.Empty)
			{
				InvoiceNumber = invoiceNumber,
				Description = card.Description,
				Amount = total
			};
			log.Forced(StringTable.Get(21733));
			return SendRefund(order, transactionId, log);
		}

		/// <summary>
		/// Builds a profile refund transaction against the original transId, and the amount sent is
		/// order.Total. The gateway's direct response is a comma-separated string that becomes the
		/// GatewayResponse.
		/// </summary>
		private IGatewayResponse SendRefund(Order order, string transactionId, Logs log)
		{
			log.Info(StringTable.Get(21776));
			var createCustomerProfileTransactionRequest = new createCustomerProfileTransactionRequest();
			var profileTransRefundType = new profileTransRefundType();
			profileTransRefundType.amount = order.Total;
			profileTransRefundType.customerProfileId = order.CustomerProfileID;
			profileTransRefundType.customerPaymentProfileId = order.PaymentProfileID;
			profileTransRefundType.transId = transactionId;
			profileTransRefundType.order = new orderExType
			{
				invoiceNumber = order.InvoiceNumber,
				purchaseOrderNumber = order.PONumber,
				description = order.Description
			};
			createCustomerProfileTransactionRequest.transaction = new profileTransactionType();
			createCustomerProfileTransactionRequest.transaction.Item = profileTransRefundType;
			var createCustomerProfileTransactionResponse = (createCustomerProfileTransactionResponse)_httpXmlUtility.Send(createCustomerProfileTransactionRequest);
			log.Trace(StringTable.Get(21853));
			return new GatewayResponse(createCustomerProfileTransactionResponse.directResponse.Split(new char[]
			{
				','
			}));
		}

		/// <summary>
		/// Charges the stored payment profile in a single authorize-and-capture request, built from
		/// the same Order fields a refund uses.
		/// </summary>
		private IGatewayResponse AuthorizeAndCaptureOrder(CreditCardRecordItem card, string invoiceNumber, decimal total, TripleRecord profileIds, Logs log)
		{
			log.Info(StringTable.Get(21916));
			var order = new Order(profileIds.FirstText, profileIds.SecondText, string.Empty)
			{
				InvoiceNumber = invoiceNumber,
				Description = card.Description,
				Amount = total
			};
			return SendAuthorizeAndCapture(order, log);
		}

		/// <summary>
		/// Copies the Order onto an authorize-and-capture profile transaction. Optional parts
		/// (shipping address, tax, shipping, line items, flags, card code) are added only when the
		/// Order supplies them.
		/// </summary>
		private IGatewayResponse SendAuthorizeAndCapture(Order order, Logs log)
		{
			log.Trace(StringTable.Get(22001));
			var createCustomerProfileTransactionRequest = new createCustomerProfileTransactionRequest();
			var profileTransAuthCaptureType = new profileTransAuthCaptureType();
			profileTransAuthCaptureType.customerProfileId = order.CustomerProfileID;
			profileTransAuthCaptureType.customerPaymentProfileId = order.PaymentProfileID;
			profileTransAuthCaptureType.amount = order.Total;
			profileTransAuthCaptureType.order = new orderExType
			{
				invoiceNumber = order.InvoiceNumber,
				purchaseOrderNumber = order.PONumber,
				description = order.Description
			};
			if (!string.IsNullOrEmpty(order.ShippingAddressProfileID))
			{
				profileTransAuthCaptureType.customerShippingAddressId = order.ShippingAddressProfileID;
			}
			if (order.SalesTaxAmount > 0m)
			{
				profileTransAuthCaptureType.tax = new extendedAmountType
				{
					amount = order.SalesTaxAmount,
					description = order.SalesTaxName,
					name = order.SalesTaxName
				};
			}
			if (order.ShippingAmount > 0m)
			{
				profileTransAuthCaptureType.shipping = new extendedAmountType
				{
					amount = order.ShippingAmount,
					description = order.ShippingName,
					name = order.ShippingName
				};
			}
			if (order.LineItems.Count > 0)
			{
				profileTransAuthCaptureType.lineItems = order.LineItems.ToArray();
			}
			// For each nullable boolean, the matching Specified flag must also be set, or the XML
			// serializer leaves the value out of the request.
			if (order.TaxExempt.HasValue)
			{
				profileTransAuthCaptureType.taxExempt = order.TaxExempt.Value;
				profileTransAuthCaptureType.taxExemptSpecified = true;
			}
			if (order.RecurringBilling.HasValue)
			{
				profileTransAuthCaptureType.recurringBilling = order.RecurringBilling.Value;
				profileTransAuthCaptureType.recurringBillingSpecified = true;
			}
			if (!string.IsNullOrEmpty(order.CardCode))
			{
				profileTransAuthCaptureType.cardCode = order.CardCode;
			}
			createCustomerProfileTransactionRequest.transaction = new profileTransactionType();
			createCustomerProfileTransactionRequest.transaction.Item = profileTransAuthCaptureType;
			createCustomerProfileTransactionResponse createCustomerProfileTransactionResponse;
			try
			{
				createCustomerProfileTransactionResponse = (createCustomerProfileTransactionResponse)_httpXmlUtility.Send(createCustomerProfileTransactionRequest);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// directResponse is split on commas, and GatewayResponse is built from the resulting
			// field array.
			return new GatewayResponse(createCustomerProfileTransactionResponse.directResponse.Split(new char[]
			{
				','
			}));
		}

		/// <summary>
		/// Success depends only on ResponseCode equalling one string-table entry; only then are
		/// orderNumber and transactionID filled. In both cases, the message appends the gateway's
		/// response code and text.
		/// </summary>
		private TransactionResponse BuildTransactionResponse(CreditCardRecordItem card, IGatewayResponse gatewayResponse, string invoiceNumber, string previousOrderNumber, string operation, Logs log)
		{
			var transactionResponse = new TransactionResponse();
			transactionResponse.isSuccessful = false;
			try
			{
				var message = string.Empty;
				if (gatewayResponse.ResponseCode == StringTable.Get(4542))
				{
					log.Forced(StringTable.Get(22076) + gatewayResponse.TransactionID);
					transactionResponse.isSuccessful = true;
					message = StringTable.Get(22195);
					transactionResponse.orderNumber = invoiceNumber;
					transactionResponse.transactionID = gatewayResponse.TransactionID;
				}
				else
				{
					log.Forced(StringTable.Get(22218));
					transactionResponse.isSuccessful = false;
					message = StringTable.Get(22303);
				}
				message = message + StringTable.Get(22322) + gatewayResponse.ResponseCode;
				message = message + StringTable.Get(21248) + gatewayResponse.Message;
				log.Forced(message);
				var now = DateTime.Now;
				transactionResponse.message = message;
				// Refunds also report the order being refunded as returnOrderNumber.
				if (operation.ToLower() == StringTable.Get(15754))
				{
					transactionResponse.returnOrderNumber = previousOrderNumber;
				}
				transactionResponse.transactionDate = now;
				transactionResponse.actualEnd = now;
				message = StringTable.Get(22357) + message;
				message += StringTable.Get(22460);
				log.Info(message);
				return transactionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failTransaction(StringTable.Get(22511) + ex, log);
			}
		}

		/// <summary>
		/// Used when no gateway response object exists. It reports failure but still sets
		/// orderNumber to the generated invoice and, for a refund, returnOrderNumber.
		/// </summary>
		private TransactionResponse BuildEmptyTransactionResponse(CreditCardRecordItem card, string invoiceNumber, string previousOrderNumber, string operation, Logs log)
		{
			var transactionResponse = new TransactionResponse();
			transactionResponse.isSuccessful = false;
			transactionResponse.transactionDate = DateTime.Now;
			transactionResponse.actualEnd = DateTime.Now;
			try
			{
				var now = DateTime.Now;
				var message = StringTable.Get(22713);
				transactionResponse.message = message;
				if (operation.ToLower() == StringTable.Get(15754))
				{
					transactionResponse.returnOrderNumber = previousOrderNumber;
				}
				transactionResponse.orderNumber = invoiceNumber;
				transactionResponse.transactionDate = now;
				transactionResponse.actualEnd = now;
				message = StringTable.Get(22857);
				message += StringTable.Get(22976);
				log.Forced(message);
				return transactionResponse;
			}
			catch (Exception ex)
			{
				return Utility.failTransaction(StringTable.Get(23021) + ex, log);
			}
		}

		/// <summary>
		/// Street joins Address1 and Address2 with a string-table separator and skips blank parts.
		/// BuildPaymentProfiles converts the result to the API billing type, and the update path
		/// converts it to the extended type.
		/// </summary>
		private Address BuildAddress(CreditCardRecordItem card, string company, Logs log)
		{
			var street = string.Empty;
			if (!string.IsNullOrWhiteSpace(card.Address1))
			{
				street = street + card.Address1 + StringTable.Get(20092);
			}
			if (!string.IsNullOrWhiteSpace(card.Address2))
			{
				street += card.Address2;
			}
			var address = new Address();
			address.Company = company;
			address.Phone = card.PhoneNumber;
			address.First = card.FirstName;
			address.Last = card.LastName;
			address.Street = street;
			address.City = card.City;
			address.State = card.State;
			address.Zip = card.ZipCode;
			address.Country = card.Country;
			address.Phone = card.PhoneNumber;
			log.Trace(StringTable.Get(23128));
			return address;
		}

		/// <summary>
		/// Returns an array holding exactly one payment profile, which is why CreateCustomerProfile
		/// reads index 0 of the returned payment-profile id list.
		/// </summary>
		private customerPaymentProfileType[] BuildPaymentProfiles(CreditCardRecordItem card, Address address, Logs log)
		{
			var expirationDate = GetExpirationDate(card);
			var creditCardType = new creditCardType();
			if (!string.IsNullOrWhiteSpace(card.CCV))
			{
				creditCardType.cardCode = card.CCV;
			}
			creditCardType.cardNumber = card.CardNumber;
			creditCardType.expirationDate = expirationDate;
			var paymentProfiles = new customerPaymentProfileType[1];
			paymentProfiles[0] = new customerPaymentProfileType();
			paymentProfiles[0].payment = new paymentType();
			paymentProfiles[0].payment.Item = creditCardType;
			paymentProfiles[0].billTo = address.ToAPIType();
			log.Trace(StringTable.Get(23217));
			return paymentProfiles;
		}

		/// <summary>
		/// Pads the current UTC time, formatted with a string-table pattern, with random characters
		/// up to 20 characters. For example, a 14-character timestamp gets 6 random characters
		/// appended.
		/// </summary>
		private string GenerateInvoiceNumber()
		{
			var invoiceNumber = string.Empty;
			var timestamp = string.Empty;
			var utcNow = DateTime.UtcNow;
			timestamp += utcNow.ToString(StringTable.Get(23276));
			if (timestamp.Length < 20)
			{
				timestamp = timestamp + GetRandomCharacters(20 - timestamp.Length);
				invoiceNumber = timestamp;
			}
			return invoiceNumber;
		}

		/// <summary>
		/// Turns the card's month and year into the last day of that month, formatted with a
		/// string-table pattern. For month 4 the result falls on the 30th; for month 2 in a leap
		/// year, on the 29th. DateTime.Parse applies the current culture's rules.
		/// </summary>
		private string GetExpirationDate(CreditCardRecordItem card)
		{
			var yearAndMonth = DateTime.Parse(card.ExpirationMonth.ToString() + StringTable.Get(8101) + card.ExpirationYear.ToString());
			// Taking the first of the month, adding one month and subtracting one day gives the
			// month's last day without knowing its length.
			var dateTime = new DateTime(yearAndMonth.Year, yearAndMonth.Month, 1).AddMonths(1).AddDays(-1.0);
			return dateTime.ToString(StringTable.Get(8108));
		}

		/// <summary>
		/// Collects characters from new GUID strings, with matches of a string-table regex removed,
		/// until at least length characters are gathered. It then returns the first length of them
		/// in order.
		/// </summary>
		private static string GetRandomCharacters(int length)
		{
			var result = string.Empty;
			var collected = new List<char>();
			var pattern = StringTable.Get(23315);
			do
			{
				var guid = Guid.NewGuid();
				var characters = new Regex(pattern).Replace(guid.ToString(), "").ToCharArray().ToList<char>();
				foreach (char character in characters)
				{
					collected.Add(character);
				}
			} while (collected.Count < length);
			var i = 0;
			do
			{
				result += collected[i].ToString();
				i++;
			} while (result.Length < length);
			return result;
		}

		/// <summary>
		/// Replaces the shared _httpXmlUtility with one for the chosen mode and returns a
		/// CustomerGateway built from the same credentials. Callers that only need the sender
		/// ignore the return value.
		/// </summary>
		private CustomerGateway CreateGateway(string apiLogin, string transactionKey, ServiceMode mode, Logs log)
		{
			log.Info(StringTable.Get(23326));
			if (mode == ServiceMode.Live)
			{
				_httpXmlUtility = new HttpXmlUtility(ServiceMode.Live, apiLogin, transactionKey);
			}
			else
			{
				_httpXmlUtility = new HttpXmlUtility(ServiceMode.Test, apiLogin, transactionKey);
			}
			return new CustomerGateway(apiLogin, transactionKey, mode);
		}
	}
}
