/*
 * Turns Dynamics order records into ACH charge and refund requests against the Authorize.Net
 * customer profile transaction API, then writes the gateway result back onto the record.
 * BuildTransaction reads the record into an AchTransactionRequest. RetrieveTransaction loads the
 * linked credential record. ChargeProfile and RefundOrder each build an Order and pass it to a
 * private builder, which sends the request through the supplied HttpXmlUtility and wraps the reply
 * in a GatewayResponse. ApplyResponse or SetStatusNote then stamp results onto the entity, and
 * SetRecordState changes its state. Call order is left to the caller; the only shared state is the
 * Globals helper used for logging and decryption.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using TelriNia.Xrm.PowerCharge.Plugins;
using AuthorizeNet;
using AuthorizeNet.APICore;

namespace AchPayments
{
    /// <summary>
    /// PowerCharge Logic class. Contains all business logic for the project.
    /// </summary>
    internal class AchPaymentService
    {
        #region properties

        /// <summary>
        /// Created once in the constructor from the log reference and process name, and used by
        /// every method here that logs or decrypts.
        /// </summary>
        public GlobalFunctions Globals;

        #endregion

        #region constructors

        public AchPaymentService(string logReference, string process)
        {
            Globals = new GlobalFunctions(logReference, process);
        }

        #endregion

        #region public methods

        /// <summary>
        /// A missing attribute yields false rather than an exception, so records without the field
        /// are treated as disabled.
        /// </summary>
        public bool IsFlagEnabled(Entity liveEntity)
        {
            if (liveEntity.Contains("zusam_pluginenabled") && liveEntity.GetAttributeValue<bool>("zusam_pluginenabled"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The required reads use the entity indexer, so a missing name, credential reference,
        /// amount or ACH type throws inside the try. The catch logs it and returns a fresh request
        /// with IsValidForm false, so callers must check IsValidForm instead of catching.
        /// </summary>
        public AchTransactionRequest BuildTransaction(Entity liveEntity, EntityCollection logList, IOrganizationService service)
        {
            AchTransactionRequest formParameters = new AchTransactionRequest();

            try
            {
                formParameters.Subject = (string)liveEntity["zusam_name"];
                formParameters.ACHAccount = (EntityReference)liveEntity["zusam_dynamicsacceptreference"];
                // The amount is kept as text here and only converted with Convert.ToDecimal when
                // the charge or refund is built.
                formParameters.Amount = liveEntity["zusam_amount"].ToString();
                // If the option set is absent, GetAttributeValue returns null and reading
                // achType.Value throws, which also ends in the invalid result below.
                OptionSetValue achType = liveEntity.GetAttributeValue<OptionSetValue>("zusam_achtype");
                switch (achType.Value)
                {
                    case (int)TransactionType_ACH.Charge:
                        formParameters.TransactionType = TransactionType_ACH.Charge;
                        break;
                    case (int)TransactionType_ACH.Refund:
                        formParameters.TransactionType = TransactionType_ACH.Refund;
                        break;
                    // Any option other than Charge or Refund throws, landing in the catch, which
                    // returns a new invalid request rather than this partly filled one.
                    default:
                        formParameters.IsValidForm = false;
                        throw new Exception("Transaction Type: " + achType.Value);
                }

                if (liveEntity.Contains("zusam_objectsdata"))
                    formParameters.Regarding = (EntityReference)liveEntity["zusam_objectsdata"];
                if (liveEntity.Contains("zusam_description"))
                    formParameters.Description = (string)liveEntity["zusam_description"];

                // For refunds, the order received reference and original amount are required, so a
                // refund record without either is reported invalid. The order number and
                // transaction ID are optional.
                if (formParameters.TransactionType == TransactionType_ACH.Refund)
                {
                    formParameters.OrderToReturn = (EntityReference)liveEntity["zusam_orderreceivedreference"];
                    formParameters.OriginalAmount = liveEntity["zusam_originalamount"].ToString();
                    if (liveEntity.Contains("zusam_ordernumber"))
                        formParameters.OriginalOrderNumber = (string)liveEntity["zusam_ordernumber"];
                    if (liveEntity.Contains("zusam_authorizetransactionid"))
                        formParameters.OriginaltransactionID = (string)liveEntity["zusam_authorizetransactionid"];
                }

                // Reached only after every required read succeeded.
                formParameters.IsValidForm = true;

                return formParameters;

            }
            catch (Exception ex)
            {
                string exceptionGUID = Globals.Logger.Log_Exception(ex, null, logList, service);
                return new AchTransactionRequest() { IsValidForm = false };
            }
        }

        public Entity RetrieveTransaction(Entity liveEntity, bool debug, EntityCollection logList, IOrganizationService service)
        {
            // A missing credential reference throws here and is not caught in this method.
            EntityReference accountER = (EntityReference)liveEntity["zusam_dynamicsacceptreference"];

            ColumnSet cs = new ColumnSet("zusam_dynamicsacceptreference", "zusam_hostedpaymentpageform", "zusam_email", "zusam_password", "zusam_echoid", "zusam_echopassword_text", "zusam_authorize_storenumber", "zusam_authorize_secretkey_encrypt", "zusam_echo_equivalent", "zusam_accept_processor_id", "nerdery_bankinformation", "nerdery_name");
            // The column set limits the retrieve to the gateway credential fields and the bank
            // information that the payment processor reads. Any other field will be absent.
            Entity acctEntity = service.Retrieve("zusam_acceptcredentials", accountER.Id, cs);

            Globals.Logger.Log("Attempting to Change the Zuora Live Lock...", debug, logList, service);
            
            return acctEntity;
        }

        public IGatewayResponse ChargeProfile(Entity orderEntity, string loginID, string transactionKey, string amount, string orderKey, bool debug, HttpXmlUtility httpsUtility, EntityCollection logList, IOrganizationService service)
        {
            Globals.Logger.Log("Initiating Authorize.Net POST Request?¿?...", debug, logList, service);

            Order o = new Order(loginID, transactionKey, String.Empty);

            o.InvoiceNumber = orderKey;
            o.Description = (string)orderEntity["zusam_name"];
            // Convert.ToDecimal parses with the current culture, so "12.50" becomes 12.50m under a
            // culture using a dot decimal separator. Text that will not parse throws
            // FormatException, which is not caught here.
            o.Amount = Convert.ToDecimal(amount);

            return CreateChargeTransaction(o, httpsUtility);
        }

        /// <summary>
        /// The original order is loaded from the received-order reference and must be a charge with
        /// a stored transaction ID. The refund amount comes from the amount argument, not from the
        /// original order.
        /// </summary>
        public IGatewayResponse RefundOrder(Entity orderEntity, string loginID, string transactionKey, string amount, string orderKey, bool debug, string encryptionRGB, string encryptionKey, HttpXmlUtility httpsUtility, EntityCollection logList, IOrganizationService service)
        {
            Globals.Logger.Log("Initiating Authorize.Net Refund POST Request...", debug, logList, service);

            EntityReference originalOrderRef = (EntityReference)orderEntity["zusam_orderreceivedreference"];

            ColumnSet cs = new ColumnSet("zusam_achtype", "zusam_amount", "zusam_ordernumber", "zusam_authorizetransactionid", "zusam_name");

            Entity originalOrderEntity = service.Retrieve("zusam_order", originalOrderRef.Id, cs);

            OptionSetValue originalType = originalOrderEntity.GetAttributeValue<OptionSetValue>("zusam_achtype");
            // If the original order has no ACH type, originalType is null and this line throws
            // before the explicit checks.
            if (originalType.Value != (int)TransactionType_ACH.Charge)
                throw new Exception("Only a charge transaction can be refunded!");
            if (!originalOrderEntity.Contains("zusam_authorizetransactionid"))
                throw new Exception("Could not locate the transaction ID for the order you're attempting to refund!");

            Order o = new Order(loginID, transactionKey, String.Empty);

            o.InvoiceNumber = orderKey;
            o.Description = orderEntity["zusam_name"].ToString();
            o.Amount = Convert.ToDecimal(amount);

            string transactionID = String.Empty;
            try
            {
                // The stored ID is decrypted with the supplied key material. Any failure other
                // than the Base-64 case is rethrown with its original stack trace.
                transactionID = Globals.DecryptString((string)originalOrderEntity["zusam_authorizetransactionid"], encryptionRGB, encryptionKey);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("The input is not a valid Base-64 string")) //this means the original payment was not encrypted
                    transactionID = (string)originalOrderEntity["zusam_authorizetransactionid"];
                else
                    throw;
            }

            return CreateRefundTransaction(o, transactionID, httpsUtility);
        }

        /// <summary>
        /// Wraps a refund element holding the amount, the profile IDs, the original transaction ID
        /// and the order details inside a profile transaction request.
        /// </summary>
        private IGatewayResponse CreateRefundTransaction(Order order, string transactionID, HttpXmlUtility httpsUtility)
        {
            createCustomerProfileTransactionRequest request = new createCustomerProfileTransactionRequest();

            profileTransRefundType refund = new profileTransRefundType();
            refund.amount = order.Total;
            refund.customerProfileId = order.CustomerProfileID;
            refund.customerPaymentProfileId = order.PaymentProfileID;
            refund.transId = transactionID;
            refund.order = new orderExType();
            refund.order.invoiceNumber = order.InvoiceNumber;
            refund.order.purchaseOrderNumber = order.PONumber;
            refund.order.description = order.Description;

            request.transaction = new profileTransactionType();
            request.transaction.Item = refund;

            // The cast throws if Send returns a different response type, and a null directResponse
            // would fail on the next line.
            createCustomerProfileTransactionResponse response = (createCustomerProfileTransactionResponse)httpsUtility.Send(request);

            // The direct response is one comma-delimited string, and every comma starts a new
            // field. For example, "1,1,1,Approved" yields four elements, which are handed to
            // GatewayResponse.
            return new GatewayResponse(response.directResponse.Split(new char[] { ',' }));
        }

        private IGatewayResponse CreateChargeTransaction(Order order, HttpXmlUtility httpsUtility)
        {
            createCustomerProfileTransactionRequest request = new createCustomerProfileTransactionRequest();

            profileTransAuthCaptureType trans = new profileTransAuthCaptureType();
            trans.customerProfileId = order.CustomerProfileID;
            trans.customerPaymentProfileId = order.PaymentProfileID;
            trans.amount = order.Total;
            trans.order = new orderExType();
            trans.order.invoiceNumber = order.InvoiceNumber;
            trans.order.purchaseOrderNumber = order.PONumber;
            trans.order.description = order.Description;

            // The optional parts below are attached only when the order carries them, so unset
            // values are left off the request.
            if (!String.IsNullOrEmpty(order.ShippingAddressProfileID))
            {
                trans.customerShippingAddressId = order.ShippingAddressProfileID;
            }

            if (order.SalesTaxAmount > 0)
                trans.tax = new extendedAmountType() { amount = order.SalesTaxAmount, description = order.SalesTaxName, name = order.SalesTaxName };
            if (order.ShippingAmount > 0)
                trans.shipping = new extendedAmountType() { amount = order.ShippingAmount, description = order.ShippingName, name = order.ShippingName };
            if (order.LineItems.Count > 0)
                trans.lineItems = order.LineItems.ToArray();

            if (order.TaxExempt != null)
            {
                trans.taxExempt = (bool)order.TaxExempt;
                // The Specified flag follows the XmlSerializer pattern. Without it, the bool is
                // not emitted even when set.
                trans.taxExemptSpecified = true;
            }

            if (order.RecurringBilling != null)
            {
                trans.recurringBilling = (bool)order.RecurringBilling;
                trans.recurringBillingSpecified = true;
            }

            if (!String.IsNullOrEmpty(order.CardCode))
                trans.cardCode = order.CardCode;

            request.transaction = new profileTransactionType();
            request.transaction.Item = trans;

            createCustomerProfileTransactionResponse response = (createCustomerProfileTransactionResponse)httpsUtility.Send(request);

            return new GatewayResponse(response.directResponse.Split(new char[] { ',' }));
        }

        /// <summary>
        /// Mutates and returns the same entity without saving it, so the caller must persist the
        /// change.
        /// </summary>
        public Entity ApplyResponse(IGatewayResponse response, Entity orderEntity, string encryptionRGB, string encryptionKey, string uniqueOrderKey, string originalTransactionID, OptionSetValue StatusCode, OptionSetValue StateCode, EntityCollection logList, TransactionType_ACH order_Code, IOrganizationService service)
        {
            string transactionID = String.Empty;
            // A blank gateway ID is skipped, which leaves any existing authorize transaction ID on
            // the record unchanged.
            if (!String.IsNullOrWhiteSpace(response.TransactionID))
            {
                transactionID = response.TransactionID;
            }

            DateTime now = DateTime.Now;

            // The summary is built as, for example, "Did Approve: True| Response Code: 1| Reason
            // Code: 1| Message: ...".
            string transactionStatusDescription = "Did Approve: " + response.Approved.ToString();
            transactionStatusDescription += "| Response Code: " + response.ResponseCode;
            transactionStatusDescription += "| Reason Code: " + response.ReasonCode;
            transactionStatusDescription += "| Message: " + response.Message;

            // Only refunds record the original transaction ID.
            if (order_Code == TransactionType_ACH.Refund)
            {
                orderEntity["zusam_originaltransactionid"] = originalTransactionID;
            }
            if (!String.IsNullOrWhiteSpace(transactionID))
                orderEntity["zusam_authorizetransactionid"] = transactionID;
            orderEntity["zusam_gatewayresponsecode"] = transactionStatusDescription;
            orderEntity["zusam_ordernumber"] = uniqueOrderKey;
            // Both dates share one DateTime.Now reading, in the server's local time, so they are
            // equal.
            orderEntity["zusam_dateordercreated"] = now;
            orderEntity["zusam_datemodified"] = now;

            string AccountLogUpdate = "The payment transaction was recevied with the returning code for the payment being, '" + transactionStatusDescription;
            AccountLogUpdate += "'.";

            // Unlike the earlier log calls, Log_Forced is given no debug flag.
            Globals.Logger.Log_Forced(AccountLogUpdate, logList, service);

            return orderEntity;
        }

        /// <summary>
        /// Records an attempted status, key and original transaction ID without touching the
        /// authorize transaction ID or the creation date. It also returns the same entity unsaved.
        /// </summary>
        public Entity SetStatusNote(Entity orderEntity, string uniqueKey, string originalTransactionID, string attemptedStatus)
        {
            // A status longer than 450 characters is cut to its first 449; for example, 500
            // characters become 449.
            if (attemptedStatus.Length > 450)
                attemptedStatus = attemptedStatus.Substring(0, 449);
            orderEntity["zusam_gatewayresponsecode"] = attemptedStatus;
            orderEntity["zusam_originaltransactionid"] = originalTransactionID;
            
            orderEntity["zusam_datemodified"] = DateTime.Now;
            orderEntity["zusam_ordernumber"] = uniqueKey;

            return orderEntity;
        }       
        
        /// <summary>
        /// The state integer is wrapped in an OptionSetValue, while the status is passed through as
        /// given. The target uses the supplied entity name with the record's Id, not the entity's
        /// own logical name.
        /// </summary>
        public void SetRecordState(Entity orderEntity, OptionSetValue StatusCode, IOrganizationService service, int StateCode, string entityName)
        {
            SetStateRequest state = new SetStateRequest();
            state.State = new OptionSetValue(StateCode);
            state.Status = StatusCode;
            state.EntityMoniker = new EntityReference(entityName, orderEntity.Id);
            SetStateResponse stateSet = (SetStateResponse)service.Execute(state);
        }

        #endregion
    }
}
