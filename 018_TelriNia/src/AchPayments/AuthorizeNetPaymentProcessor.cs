/*
 * Charges or refunds a stored Authorize.Net customer payment profile for a CRM order, then writes
 * the outcome onto the order entity held in the settings object. ProcessTransaction is the only
 * public entry point. It checks the configured gateway, stamps a 20-character order number, reads
 * the merchant credentials and service mode, and opens the gateway. It then sends either a charge
 * or a refund, depending on settings.IsReturn. Both request builders send through the _gateway
 * field, which AuthorizeNet_Gateway must set first, and the parsed response, or its absence,
 * becomes the order's status and reference attributes.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using AuthorizeNet.APICore;
using AuthorizeNet;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk;

using TelriNia.PowerCharge.ProcessCreditCard.Functions;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using TelriNia.Xrm.PowerCharge.Plugins;

namespace AchPayments
{
    class AuthorizeNetPaymentProcessor
    {
        /// <summary>
        /// Assigned only by AuthorizeNet_Gateway and read by both Send calls, so it holds the
        /// connection of the most recent ProcessTransaction call on this instance.
        /// </summary>
        private HttpXmlUtility _gateway;
        public AuthorizeNetPaymentProcessor() { }
        /// <summary>
        /// Any exception raised after the first trace is caught by the outer catch, logged through
        /// fncLog_Exception and swallowed. This includes the ServiceMode error, a malformed token
        /// and a failed send, so the caller learns of failures only through the log and the order
        /// entity.
        /// </summary>
        public void ProcessTransaction(TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".Execute");
            try
            {
                // For any other gateway name the method logs and returns before the order entity
                // or the order number is touched.
                if (settings.gatewayName == Gateways.AuthorizeNet.ToString())
                {
                    functions.fncLog(this.GetType() + " ExecuteMessage : ", settings, tracingService);
                    
                    tracingService.Trace(this.GetType() + ".Execute - Function Executed.");
                }
                else
                {
                    functions.fncLog_Forced(this.GetType() + " ExecuteMessage : ", settings, tracingService);
                    tracingService.Trace(this.GetType() + ".Execute - Functionality not implemented.");
                    return;
                }

                // Set before either request is built because both builders use it as the invoice
                // number, and both status writers store it as the payment reference number.
                settings.CRMOrderNumber = GenerateOrderNumber();

                //  get parameters.
                TextPair param = new TextPair
                {
                    first = functions.fncGetParameter(TelriNia.Xrm.PowerCharge.Constants.PaymentProvider_MerchantId, settings, tracingService),
                    second = functions.fncGetParameter(TelriNia.Xrm.PowerCharge.Constants.PaymentProvider_TransactionKey, settings, tracingService)
                };

                // A null value fails at ToLower with a NullReferenceException, which the outer
                // catch logs like the explicit ServiceMode error below.
                string serviceMode = functions.fncGetParameter("ServiceMode", settings, tracingService);

                //  determine whether we're testing or running live.
                ServiceMode mode;

                // This setting is process-wide and is applied before any request is sent, so the
                // gateway connection negotiates TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // The comparison ignores case, so "LIVE" and "live" both select Live mode; any
                // other value throws and ends the transaction unprocessed.
                if (serviceMode.ToLower() == Functions.ServiceMode_Live.ToLower()) { tracingService.Trace(this.GetType() + ".Execute - Determine Service Mode"); mode = ServiceMode.Live; functions.fncLog_Forced(this.GetType() + ".Execute - Service Mode: " + ServiceMode.Live.ToString(), settings, tracingService); }
                else if (serviceMode.ToLower() == Functions.ServiceMode_Test.ToLower()) { tracingService.Trace(this.GetType() + ".Execute - Determine Service Mode"); mode = ServiceMode.Test; functions.fncLog_Forced(this.GetType() + ".Execute - Service Mode: " + ServiceMode.Test.ToString(), settings, tracingService); }
                else { tracingService.Trace(this.GetType() + ".Execute - Determine Service Mode"); string message = "fnError: ServiceMode Error. ( Was not properly returned. Must be Live or Test. )"; functions.fncLog_Forced(this.GetType() + ".Execute - " + message + " function executed: ", settings, tracingService); throw new Exception(message); }

                //  setup gateway.
                CustomerGateway gateway = AuthorizeNet_Gateway(param.first, param.second, mode, tracingService);

                //  spoof a PaymentProfile id.
                string[] paymentProfileIDsplit = creditCard.token.Split('|');
                // The token is expected as customer profile id and payment profile id joined by
                // '|'. For example, "123|456" gives first "123" and second "456", and any further
                // parts are ignored. A token without a '|' throws IndexOutOfRangeException, so
                // nothing is sent.
                TextTriple paymentProfile = new TextTriple();
                paymentProfile.first = paymentProfileIDsplit[0];
                paymentProfile.second = paymentProfileIDsplit[1];

                IGatewayResponse response = null;

                // Return orders take the refund path, which refunds a previous transaction instead
                // of capturing a new charge.
                if (settings.IsReturn)
                {
                    try { response = ChargeCustomerProfileWithProfile_Return(paymentProfile, creditCard, settings, functions, tracingService); tracingService.Trace(this.GetType() + ".Execute - ChargeCustomerProfileWithProfile_AuthCaptureReturn Executed."); }
                    catch (Exception ex) { functions.fncLog_Forced(this.GetType() + ".Execute - Exception attempting to charge card.", settings, tracingService); tracingService.Trace(this.GetType() + ".Execute - Failure to perform request."); throw ex; }
                    // No response: the order to return was refused and already has its failed status.
                    if (response == null) return;
                }
                else
                {
                    // Exceptions from building or sending the charge are logged here and rethrown,
                    // so the outer catch logs them a second time and the entity is left unchanged.
                    try { response = ChargeCustomerProfileWithProfile(paymentProfile, creditCard, settings, functions, tracingService); tracingService.Trace(this.GetType() + ".Execute - ChargeCustomerProfileWithProfile_AuthCapture Executed."); }
                    catch (Exception ex) { functions.fncLog_Forced(this.GetType() + ".Execute - Exception attempting to charge card.", settings, tracingService); tracingService.Trace(this.GetType() + ".Execute - Failure to perform request."); throw ex; }
                }

                // A response moves the order to Closed or Cancelled; a null response is recorded
                // as a gateway error with Cancelled status.
                if (response != null)
                {
                    ProcessResponseToOrder(response, creditCard, settings, functions, tracingService);
                    tracingService.Trace(this.GetType() + ".Execute - Response Processed.");
                }
                else
                {
                    ProcessGatewayConnectionError(creditCard, settings, functions, tracingService);
                    tracingService.Trace(this.GetType() + ".Execute - Gateway Connection Error!");
                }
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService); return;
            }
            tracingService.Trace(this.GetType() + ".Execute");
        }

        /// <summary>
        /// The "yyyyMMddHHmmss" UTC stamp is always 14 digits, so the branch always runs and
        /// appends 6 random characters, giving a 20-character number.
        /// </summary>
        private string GenerateOrderNumber()
        {
            string orderNumber = string.Empty, timestamp = string.Empty;
            DateTime dtn = DateTime.UtcNow;
            timestamp = timestamp + dtn.ToString("yyyyMMddHHmmss");
            if (timestamp.Length < 20)
            {
                orderNumber = timestamp = timestamp + GenerateRandomString(20 - timestamp.Length);
            }
            return orderNumber;
        }

        /// <summary>
        /// Collects characters from fresh GUIDs until at least length are gathered, then returns
        /// the first length of them.
        /// </summary>
        private static string GenerateRandomString(int length)
        {
            string strReturn = string.Empty;
            List<char> collected = new List<char>();
            string pattern = "[^a-zA-Z0-9_]+"; int i = 0, len = 0;
            // The pattern strips the hyphens from each GUID string, leaving 32 hex digits, so one
            // GUID covers the 6 characters requested here.
            do { Guid guid = Guid.NewGuid(); List<char> characters = new System.Text.RegularExpressions.Regex(pattern).Replace(guid.ToString(), "").ToCharArray().ToList(); foreach (char character in characters) { collected.Add(character); } len = collected.Count; } while (len < length);
            // Because this is a do-while, at least one character is appended, so a length of zero
            // still returns one character; the only caller passes 6.
            i = 0; do { strReturn = strReturn + collected[i].ToString(); i++; } while (strReturn.Length < length);
            return strReturn;
        }

        /// <summary>
        /// Builds the SDK Order for an auth-capture charge and hands it to the request builder,
        /// which sends it and parses the reply.
        /// </summary>
        private IGatewayResponse ChargeCustomerProfileWithProfile(TextTriple paymentProfile, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".ChargeCustomerProfileWithProfile");

            functions.fncLog(this.GetType() + ".ChargeCustomerProfileWithProfile Payment Profile: CreditCard is Not Null", settings, tracingService);

            // The constructor takes the customer profile id and payment profile id from the split
            // token; the third argument is passed as an empty string.
            Order order = new Order(paymentProfile.first, paymentProfile.second, string.Empty);
            order.InvoiceNumber = settings.CRMOrderNumber;
            // Reads the order name attribute from the entity as the description; an exception here
            // reaches the caller's catch before anything is sent.
            order.Description = settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_Name].ToString();
            order.Amount = Convert.ToDecimal(creditCard.total);

            tracingService.Trace(this.GetType() + ".ChargeCustomerProfileWithProfile Entering Try");
            return AuthorizeNet_ChargeCustomerProfileWithProfile(order, settings, functions, tracingService);
        }

        private IGatewayResponse ChargeCustomerProfileWithProfile_Return(TextTriple paymentProfile, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".ChargeCustomerProfileWithProfile_Return");
            functions.fncLog(this.GetType() + ".ChargeCustomerProfileWithProfile_Return Payment Profile: CreditCard is Null", settings, tracingService);

            // The returned settings replace the parameter only inside this method. The invoice
            // number, description and returnTransID below come from it, while ProcessTransaction
            // keeps its own reference.
            settings = functions.fncGetOrderToReturn(settings, functions, tracingService);
            // A null result means no order to return was found, and ProcessTransaction stops on
            // the null response.
            if (settings == null) return null;

            Order order = new Order(paymentProfile.first, paymentProfile.second, string.Empty);
            order.InvoiceNumber = settings.CRMOrderNumber;
            order.Description = settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_Name].ToString();
            order.Amount = Convert.ToDecimal(creditCard.total);

            tracingService.Trace(this.GetType() + ".ChargeCustomerProfileWithProfile_Return Entering Try");
            return AuthorizeNet_ChargeCustomerProfileWithProfile_Return(order, settings, functions, tracingService);
        }

        /// <summary>
        /// Maps a gateway response onto the order entity in memory: status, response text,
        /// transaction id, reference number and actual start and end times. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        private void ProcessResponseToOrder(IGatewayResponse response, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".ProcessResponseToOrder");
            
            try
            {
                //responseMessages
                functions.fncLog(this.GetType() + ".ProcessResponseToOrder Entering try", settings, tracingService);

                // The three parts are joined without separators. For example, an approved reply
                // gives "ResponseMessages.ResultCode:    TrueResponseMessages.Message(0).Code:
                // 1ResponseMessages.Message(0).Message: ...".
                string responseMessages = "ResponseMessages.ResultCode:    " + response.Approved.ToString();
                responseMessages = responseMessages + "ResponseMessages.Message(0).Code:    " + response.ResponseCode;
                responseMessages = responseMessages + "ResponseMessages.Message(0).Message: " + response.Message;

                //tx response 
                creditCard.transactionID = response.TransactionID;

                // Local time is used here, while the order number is stamped in UTC.
                DateTime dtn = DateTime.Now;

                //fixes card status issue
                string tmpCardStatus = creditCard.cardStatus.ToString();
                if (tmpCardStatus.Substring(0, 1) == '"'.ToString())
                {
                    tmpCardStatus = tmpCardStatus.Substring(1, 1);
                }
                else
                    tmpCardStatus = tmpCardStatus.Substring(0, 1);
                
                //  set the statuses appropriately.
                if (response.Approved && response.ResponseCode == "1")
                {
                    //transaction was approved.
                    settings.objStatusCode.Value = (int)Order_StatusCode.Closed;
                    
                }
                else
                {
                    settings.objStatusCode.Value = (int)Order_StatusCode.Cancelled;
                    
                }

                // Written before the transaction id and status so the raw reply text is stored
                // even when the outcome is a cancellation.
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentResponse] = responseMessages;

                // Only return orders record the number of the order being returned.
                if (settings.IsReturn)
                    settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ReturnNumber] = settings.returnOrderNum;

                // A blank transaction id keeps whatever value the attribute already held.
                if (!string.IsNullOrWhiteSpace(creditCard.transactionID))
                    settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentTransactionID] = creditCard.transactionID;

                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentReferenceNumber] = settings.CRMOrderNumber;
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ActualStart] = dtn;
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ActualEnd] = dtn;
                // The state and status objects are written to the entity only after objStatusCode
                // has been set above, so the entity carries the new status.
                settings.Entity["statecode"] = settings.objStateCode;
                settings.Entity["statuscode"] = settings.objStatusCode;

                responseMessages = "Attempting Continue...\r\n" + responseMessages;

                functions.fncLog_Forced(responseMessages, settings, tracingService);

                tracingService.Trace(this.GetType() + ".ProcessResponseToOrder - Processed Response");
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return;
            }
            tracingService.Trace(this.GetType() + ".ProcessResponseToOrder Executed");
        }

        /// <summary>
        /// Used when no response object exists. It cancels the order, stores a fixed gateway-error
        /// text and fills the same reference and time attributes as a normal response.
        /// </summary>
        private void ProcessGatewayConnectionError(TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".ProcessGatewayConnectionError");

            try
            {
                functions.fncLog(this.GetType() + ".ProcessGatewayConnectionError - Entering try.", settings, tracingService);

                //cardStatus 
                DateTime dtn = DateTime.Now;
                settings.objStatusCode.Value = (int)Order_StatusCode.Cancelled;

                //responseMessages
                string responseMessages = ".gatewayError:                  ";
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentResponse] = responseMessages;

                if (settings.IsReturn)
                    settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ReturnNumber] = settings.returnOrderNum;

                // No response was received, so this only copies a transaction id the card object
                // already carried.
                if (!string.IsNullOrWhiteSpace(creditCard.transactionID))
                    settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentTransactionID] = creditCard.transactionID;

                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_paymentReferenceNumber] = settings.CRMOrderNumber;
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ActualStart] = dtn;
                settings.Entity[TelriNia.Xrm.PowerCharge.Constants.Order_ActualEnd] = dtn;
                settings.Entity["statecode"] = settings.objStateCode;
                settings.Entity["statuscode"] = settings.objStatusCode;

                responseMessages = ".gatewayError";

                functions.fncLog_Forced(responseMessages, settings, tracingService);

                tracingService.Trace(this.GetType() + ".ProcessResponseToOrder - Processed Response");
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return;
            }
            tracingService.Trace(this.GetType() + ".Execute Executed");
        }

        /// <summary>
        /// Builds a CIM auth-capture transaction for the stored profiles. It copies only the
        /// optional order fields that have values, sends the request through _gateway and parses
        /// the reply.
        /// </summary>
        private IGatewayResponse AuthorizeNet_ChargeCustomerProfileWithProfile(Order order, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile");

            functions.fncLog(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile Attempting Transaction BELOW.", settings, tracingService);

            createCustomerProfileTransactionRequest req = new createCustomerProfileTransactionRequest();
            profileTransAuthCaptureType CreditCardCharge = new profileTransAuthCaptureType();

            //  process order request.
            CreditCardCharge.customerProfileId = order.CustomerProfileID;
            CreditCardCharge.customerPaymentProfileId = order.PaymentProfileID;
            CreditCardCharge.amount = order.Total;

            CreditCardCharge.order = new orderExType();
            CreditCardCharge.order.invoiceNumber = order.InvoiceNumber;
            CreditCardCharge.order.purchaseOrderNumber = order.PONumber;
            CreditCardCharge.order.description = order.Description;

            // An empty shipping address id is left out so the profile's default applies.
            if (!string.IsNullOrEmpty(order.ShippingAddressProfileID))
            {
                CreditCardCharge.customerShippingAddressId = order.ShippingAddressProfileID;
            }

            // Tax and shipping are sent only when positive, so zero amounts produce no element.
            if (order.SalesTaxAmount > 0)
                CreditCardCharge.tax = new extendedAmountType { amount = order.SalesTaxAmount, description = order.SalesTaxName, name = order.SalesTaxName };

            if (order.ShippingAmount > 0)
                CreditCardCharge.shipping = new extendedAmountType { amount = order.ShippingAmount, description = order.ShippingName, name = order.ShippingName };

            if (order.OrderLines.Count > 0)
            {
                CreditCardCharge.lineItems = order.OrderLines.ToArray();
            }

            // The XML serializer emits these value-type fields only when their Specified flags are
            // true, so each flag is set together with its value.
            if (order.TaxExempt.HasValue)
            {
                CreditCardCharge.taxExempt = order.TaxExempt.Value;
                CreditCardCharge.taxExemptSpecified = true;
            }

            if (order.RecurringBilling.HasValue)
            {
                CreditCardCharge.recurringBilling = (bool)order.RecurringBilling;
                CreditCardCharge.recurringBillingSpecified = true;
            }

            if (!string.IsNullOrEmpty(order.CardCode))
                CreditCardCharge.cardCode = order.CardCode;

            //  assign to transaction.
            req.transaction = new profileTransactionType();
            req.transaction.Item = CreditCardCharge;

            //  execute request.
            createCustomerProfileTransactionResponse wsResponse;

            // A null _gateway here means AuthorizeNet_Gateway was not called first; any error
            // propagates to ProcessTransaction.
            try { wsResponse = (createCustomerProfileTransactionResponse)_gateway.Send(req); }
            catch (Exception ex) { throw ex; }

            tracingService.Trace(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile - Transaction Executed");

            // directResponse is a comma-delimited reply, and GatewayResponse reads approval,
            // response code, message and transaction id from its positions.
            return new GatewayResponse(wsResponse.directResponse.Split(','));
        }

        /// <summary>
        /// Builds a CIM refund transaction against the stored profiles and the original transaction
        /// id, then sends and parses it like the charge.
        /// </summary>
        private IGatewayResponse AuthorizeNet_ChargeCustomerProfileWithProfile_Return(Order order, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile_Return");
            functions.fncLog(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile_Return Attempting Transaction BELOW.", settings, tracingService);

            createCustomerProfileTransactionRequest req = new createCustomerProfileTransactionRequest();
            profileTransRefundType CreditCardRefund = new profileTransRefundType();

            //  process order request.
            CreditCardRefund.amount = order.Total;
            CreditCardRefund.customerProfileId = order.CustomerProfileID;
            CreditCardRefund.customerPaymentProfileId = order.PaymentProfileID;
            // Comes from the settings returned by fncGetOrderToReturn and identifies the
            // transaction being refunded.
            CreditCardRefund.transId = settings.returnTransID;

            CreditCardRefund.order = new orderExType();
            CreditCardRefund.order.invoiceNumber = order.InvoiceNumber;
            CreditCardRefund.order.purchaseOrderNumber = order.PONumber;
            CreditCardRefund.order.description = order.Description;

            //  assign to transaction.
            req.transaction = new profileTransactionType();
            req.transaction.Item = CreditCardRefund;

            //  execute request.
            createCustomerProfileTransactionResponse wsResponse = (createCustomerProfileTransactionResponse)_gateway.Send(req);

            tracingService.Trace(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile_Return - Transaction Executed");

            tracingService.Trace(this.GetType() + ".AuthorizeNet_ChargeCustomerProfileWithProfile_Return Transaction Executed");

            return new GatewayResponse(wsResponse.directResponse.Split(','));
        }

        /// <summary>
        /// Stores a new HttpXmlUtility in _gateway for the chosen mode and credentials. Only Live
        /// and Test reach here, since ProcessTransaction throws for any other mode.
        /// </summary>
        private CustomerGateway AuthorizeNet_Gateway(string merchantLoginId, string transactionKey, ServiceMode mode, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(this.GetType() + ".AuthorizeNet_Gateway");

            if (mode == ServiceMode.Live)
            {
                _gateway = new HttpXmlUtility(ServiceMode.Live, merchantLoginId, transactionKey);
            }
            else
            {
                _gateway = new HttpXmlUtility(ServiceMode.Test, merchantLoginId, transactionKey);
            }

            tracingService.Trace(this.GetType() + ".AuthorizeNet_Gateway - Line410");

            // A separate CustomerGateway is created with the same credentials and mode, but both
            // requests are sent through _gateway.
            return new CustomerGateway(merchantLoginId, transactionKey, mode);
        }
    }
}
