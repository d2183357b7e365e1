/*
 * Runs a credit card sale or refund for a credit card history record that reaches the plugin, then
 * writes the outcome back onto that record. Execute checks the plugin context and target, runs the
 * registration and encryption-key checks, passes the target to trans, and updates the record with
 * the entity trans returns. trans reads the total, status, currency, card and gateway through
 * helpers. Each failed check clears processTransaction, and if it stays true the chosen gateway's
 * sale or refund call runs before a Responded or Rejected status is set. One Logs object gathers
 * entries for the whole run, and the finally block in Execute stores them as log records linked to
 * the history record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using System.IO;

using App.CreditCard;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models;


namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    using Configuration = Models.Configuration;
    using CurrenciesEnum = ACH.Enums.CurrenciesEnum;

    /// <summary>
    /// Plugin development guide: http://go.microsoft.com/fwlink/?LinkID=398753
    /// Best practices and guidance: http://go.microsoft.com/fwlink/?LinkId=609544
    /// </summary>
    public partial class Transaction : IPlugin
    {

        public Transaction()
        {

        }

        /// <summary>
        /// Plugin entry point. The context checks here throw before the try block, so they fail the
        /// platform operation. Any exception inside the try block is only logged as forced, so
        /// Execute then returns normally.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service
            ITracingService tracingService =
            (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Tracing is checked first because later failures are reported through the tracer
            // wrapped by Log.
            if (tracingService == null) //if for any reason, trace doesn't exist, throw. 
                throw new InvalidPluginExecutionException(MSG_TRACING_ERROR);

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The message name is upper-cased before the comparison, so STR_Plugin_MessageName
            // must be written in upper case or no message will ever match.
            if (context.MessageName.ToUpper() != STR_Plugin_MessageName) throw new InvalidPluginExecutionException(ERROR_MSG_Message_Wrong);


            // Obtain the organization service reference.
           IOrganizationServiceFactory serviceFactory =
               (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
           // The organization service runs as context.UserId, so every read, update and log create
           // below runs under the calling user's privileges.
           IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            //This line added to force TLS 1.2
            //http://stackoverflow.com/questions/28286086/default-securityprotocol-in-net-4-5
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            //Define Logging Object
            Logs Log = new Logs();
            // Log wraps the tracing service and keeps its own list of entries. That list is read
            // back in the finally block to create log records.
            Log.setTracer(tracingService);

            //Define Entity
            Entity entTarget = new Entity();
            
            //entTarget is a contextual param holding the record's LogicalName and Id. 
            if (context.InputParameters.Contains(STR_Trace_Target) && context.InputParameters[STR_Trace_Target] is Entity)
            {
                // The target carries only the attributes sent with the request, and trans reads
                // those attributes directly. Any attribute it writes is sent back by the Update
                // call.
                entTarget = (Entity)context.InputParameters[STR_Trace_Target];
                // Trace the input target id
                tracingService.Trace(string.Format(MSG_UPDATINGRECORD, entTarget.LogicalName, entTarget.Id));

                // Only credit card history records are accepted. A target of any other entity
                // stops here with an exception, before any gateway work.
                if (entTarget.LogicalName != STR_Entity_CreditCardHistory)
                {
                    throw new InvalidPluginExecutionException(EXCEPTION_MSG_CreditCard_History);
                }
            }
            else
            {
                // A missing target, or one that is not an Entity, also stops here, so the try
                // block always has a credit card history target.
                throw new InvalidPluginExecutionException(EXCEPTION_MSG_IncorrectContext);
            }


            try
            {
                Log.Trace(TRACE_MSG_BEGIN_REGCHECK);
                // If the registration check throws, the catch below skips trans and Update, so no
                // gateway is called and the record is left unchanged.
                Utility.checkRegistration(service, serviceProvider, context, Log);
                Log.Trace(TRACE_MSG_END_REGCHECK);


                // The encryption-key check runs before trans, so a failure here also prevents any
                // card from being read or charged.
                Utility.checkEncryptionKeys(service, Log);
                entTarget = trans(entTarget, service, Log);
                
                // The update saves everything trans and writeToTransaction set on entTarget,
                // including the status fields. This holds on the failure path too, because trans
                // catches its own exceptions and still returns the entity.
                service.Update(entTarget);

                Log.Info("Updated Credit Card History Record.");
            }
            catch (Exception ex)
            {
                // The exception is logged with the forced level, so the log loop below will store
                // it whatever the State setting is.
                Log.Forced("Error occured when updating Credit Card History:" + ex.ToString());
            }
            finally
            {
                // This inner try makes sure a failure while writing log records is only traced and
                // never replaces the outcome of the update.
                try
                {
                    Log.Info("Writing Log...");
                    // State is read once and applies to every entry. When it matches MSG_FORCED,
                    // all entries are stored and not only the forced ones.
                    String State = Utility.getParameter(STR_Setting_State, service, Log);

                    // The target is read again from the input parameters only for its Id, which
                    // links each log record to the history record.
                    Entity entHistory = (Entity)context.InputParameters[STR_Trace_Target];

                    // Each entry's key holds the event time and the message, separated by ']'. Its
                    // value holds the level.
                    foreach (var logEntry in Log.getLogs())
                    {
                        String[] parsedKey = logEntry.Key.Split(']');
                        String level = logEntry.Value;

                        // Example: a key "[a] [b] text" splits into "[a", " [b" and " text". Part
                        // 1 loses its '[' and is trimmed to "b", which becomes the event time, and
                        // part 2 trims to "text".
                        String eventTime = parsedKey[1];

                        // Every '[' is removed, not only the first one, so the event time stored
                        // contains no bracket characters.
                        while (eventTime.Contains('['))
                        {
                            var index = eventTime.IndexOf('[');
                            eventTime = eventTime.Remove(index, 1);
                        }
                        eventTime = eventTime.Trim();
                        String logMessage = parsedKey[2].Trim();

                        Entity entLog = new Entity();

                        // Messages are cut to their first 450 characters, so a 600-character
                        // message keeps characters 0 to 449 and the rest is dropped.
                        if (logMessage.Length > 450)
                            logMessage = logMessage.Substring(0, 450);


                        entLog.LogicalName = STR_Entity_PPCC_Log;
                        entLog[STR_Attribute_Log_Message] = logMessage;
                        entLog[STR_Attribute_Log_EventTime] = eventTime;
                        // The lookup points at the credit card history record being processed, so
                        // its logs can be found from that record.
                        entLog[STR_Attribute_Log_CHistory] = new EntityReference(STR_Entity_CreditCardHistory, entHistory.Id);

                        // The level and State are lower-cased before the comparison with
                        // MSG_FORCED. An entry that meets neither condition is read but no record
                        // is created for it.
                        if (level.ToLower() == MSG_FORCED || State.ToLower() == MSG_FORCED)
                        {
                            Guid createLogGuid = service.Create(entLog);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is traced, and nothing is rethrown, so
                    // log-writing errors never fail the plugin.
                    Log.Trace("CC History Plugin: error" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Method to process the actual transactions
        /// </summary>
        private Entity trans(Entity entTarget, IOrganizationService service, Logs Log)
        {

            //Initialize the status reason.
            OptionSetValue NewStatus = new OptionSetValue();
            OptionSetValue TransactionStatus = new OptionSetValue();
            // The same NewStatus value is written to the status code on both the success path and
            // the exception path.
            NewStatus.Value = 1;



            // The response starts as unsuccessful and dated now. If no check or gateway call
            // replaces it, the record ends up Rejected.
            Models.TransactionResponse transactionResponse = new Models.TransactionResponse();
            transactionResponse.isSuccessful = false;
            transactionResponse.transactionDate = DateTime.Now;
            transactionResponse.actualEnd = DateTime.Now;

            try
            {
                transactionResponse.isSuccessful = false;
                //Define process variables

                //Credit Card information
                CreditCardRecordItem CardItem = new CreditCardRecordItem();

                //Gateway Definition
                PaymentGateway Gateway = new PaymentGateway();

                //Other transaction variables.
                String tndr = MessageType_Authorize;
                // Both original identifiers stay empty unless the return branch fills them. Only
                // the Refund-style calls use them.
                String origTransId = string.Empty;
                String origOrderNum = string.Empty;

                // True means the gateway call still happens. Every validation failure below sets
                // it to false, which skips the gateway and writes the current response instead.
                bool processTransaction = true;
                // isReturn decides whether tndr stays MessageType_Authorize, which means a Sale
                // call, or becomes MessageType_Return, which means a Refund call.
                bool isReturn = false;
                Decimal tot;
                String sTotal = string.Empty;
                String currsym = string.Empty;

                NewStatus.Value = 1;


                CreditCardHelper cCH = new CreditCardHelper();
                //Get configuration details, among other things an indicator whether to mask CC# in CRM. 
                Configuration config = cCH.getConfig(service, Log);

                //If Historical Transaction is checked, create the records we want and end processing.
                if (entTarget.Contains(ATTRIBUTE_CHISTORY_ISHISTORY)
                    && entTarget.GetAttributeValue<Boolean>(ATTRIBUTE_CHISTORY_ISHISTORY) == true)
                {
                    //skip other validation and put in acceptable values.
                    transactionResponse = cCH.checkHistoricalRecord(Log);
                    // The historical response only skips the gateway. Later checks still run and
                    // can replace or overwrite it, for example a zero total replaces it with the
                    // closeZeroTotal response.
                    processTransaction = false;
                }

                //Assume sale or authorize use.
                if (entTarget.Contains(ATTRIBUTE_CHISTORY_TOTAL))
                {
                    sTotal = entTarget[ATTRIBUTE_CHISTORY_TOTAL].ToString();
                    Log.Trace("ATTRIBUTE_CHISTORY_TOTAL: " + sTotal);
                    // Convert.ToDecimal parses the attribute's string form. For example "12.50"
                    // becomes 12.50m, and text it cannot parse throws into the catch below, which
                    // marks the record Rejected.
                    tot = Convert.ToDecimal(sTotal);
                }
                else
                {
                    sTotal = "zero";
                    Log.Forced("ATTRIBUTE_CHISTORY_TOTAL has no value set. Processing dump.");
                    // A missing total is treated as zero, so the next check closes the transaction
                    // out without calling a gateway.
                    tot = Decimal.Zero;
                }

                //Total. If zero, close out process
                if (tot == Decimal.Zero)
                {
                    // The zero-total response replaces the whole response object, not just its
                    // message. Anything set before this point is discarded.
                    transactionResponse = cCH.closeZeroTotal(Log);
                    processTransaction = false;
                }

                //Transatction Status is Required to create the Transaction Response Record.
                if (!entTarget.Contains(ATTRIBUTE_CHISTORY_STATUS))
                {
                    // This check and the later ones set isSuccessful and message but keep going.
                    // When several checks fail, the message from the last one is the one written.
                    String errorMessage = "Transaction Status is required to create this record.";

                    transactionResponse.isSuccessful = false;
                    transactionResponse.message = errorMessage;
                    processTransaction = false;
                }

                //Notes isn't required.
                if (entTarget.Contains(ATTRIBUTE_CHISTORY_DESCRIPTION))
                {
                    CardItem.Description = entTarget.GetAttributeValue<String>(ATTRIBUTE_CHISTORY_DESCRIPTION);
                }


                //Decode the currency option set into its currency code.
                //There is no default behavior.
                if (entTarget.Contains(ATTRIBUTE_CHISTORY_CURRENCY))
                {
                    // Enum.GetName returns null when the option value is not a CurrenciesEnum
                    // member. The IsNullOrEmpty test below treats that the same as no currency.
                    currsym = Enum.GetName(typeof(CurrenciesEnum), entTarget.GetAttributeValue<OptionSetValue>(ATTRIBUTE_CHISTORY_CURRENCY).Value);
                    Log.Forced("ctrycode: " + currsym + " with value: ");
                }

                //Get the Credit Card Information
                Entity entCC = cCH.getReferencedCard(CardItem, entTarget, service, Log);

                // A missing card only clears processTransaction. The method does not return, so
                // getCardValues and DefineGateway still run with entCC.
                if (entCC == null)
                {
                    transactionResponse.isSuccessful = false;
                    transactionResponse.message = "Credit card specified was not found.";
                    processTransaction = false;
                }

                //Get Retrieved Credit Card Into container class.
                CardItem = cCH.getCardValues(CardItem, config, entCC, service, Log);

                // getCardValues fills the CardItem passed in, which already holds the description,
                // and its return value replaces CardItem.
                if (CardItem == null)
                {
                    transactionResponse.isSuccessful = false;
                    transactionResponse.message = "Credit card specified was not found.";
                    processTransaction = false;
                }

                //Define the Gateway
                Gateway = cCH.DefineGateway(entCC, service, Log);

                //Get the credit card selected gateway. 
                CardItem.SelectedGateway = (CreditCardGatewaysEnum)Gateway.gatewayValue;

                //Check if currency is required and apply if so.
                if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.Stripe)
                {
                    // Only the Stripe gateway value requires a currency. For other gateways a
                    // blank currency is ignored and CardItem.Currency stays unset.
                    if (!string.IsNullOrEmpty(currsym))
                    {
                        CardItem.Currency = currsym;
                    }
                    else
                    {
                        transactionResponse.isSuccessful = false;
                        transactionResponse.message = "This gateway requires that a currency be selected. Currency is blank.";
                        processTransaction = false;
                    }
                }

                //Pass Gateway Success Value
                isReturn = cCH.isReturn(entTarget, Log);


                // A return switches tndr to MessageType_Return, and both original identifiers must
                // be present or the gateway is skipped.
                if (isReturn) //If return
                {
                    tndr = MessageType_Return;
                    Log.Info("isReturn is TRUE. Calling return with value of: " + tot + ".");

                    //Get Order Number / Description
                    origOrderNum = cCH.getOrderNumber(config, entTarget, service, Log);

                    //Get Original Transaction Id
                    origTransId = cCH.getTransactionId(config, entTarget, service, Log);

                    //User didn't set something right, trap this and include transaction failure. 
                    if (String.IsNullOrWhiteSpace(origTransId) || String.IsNullOrWhiteSpace(origOrderNum))
                    {
                        transactionResponse.message = "Must include Original Transaction ID and Original Order Number to process a return. Either fields are blank.";
                        transactionResponse.isSuccessful = false;
                        processTransaction = false;
                    }
                }
                else //Return has not been called, do a Sale.
                {
                    Log.Info("isReturn is FALSE. Calling payment with value of: " + tot + ".");
                }

                // Each branch reads its own credentials by parameter name and then calls Sale or
                // Refund according to tndr. If gatewayValue matches no branch, the response is
                // left as it was. That is the unsuccessful default unless the historical record
                // set it, and it ends as Rejected.
                if (processTransaction)
                {
                    if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.ePN) //ePN Gateway
                    {
                        String accountId = Utility.getParameter(PPCCGatewayEPNParams.STR_Param_EpnAccount, service, Log);
                        String restrictKey = Utility.getParameter(PPCCGatewayEPNParams.STR_Param_EpnAccountHash, service, Log);
                        String profileId = Utility.getParameter(PPCCGatewayEPNParams.STR_Param_EpnProfileId, service, Log);

                        if (tndr == MessageType_Authorize) transactionResponse = new EpnHelper(accountId, restrictKey, profileId, config).Sale(CardItem, tot,  Log);
                        else transactionResponse = new EpnHelper(accountId, restrictKey, profileId, config).Refund(CardItem, tot, origOrderNum, origTransId, Log);
                    }
                    else if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.Helcim) //Helcim Gateway
                    {
                        String accountId = Utility.getParameter(PPCCGatewayHelcimParams.STR_Param_Helcim_AccountId, service, Log);
                        String token = Utility.getParameter(PPCCGatewayHelcimParams.STR_Param_Helcim_Token, service, Log);
                        String terminalId = Utility.getParameter(PPCCGatewayHelcimParams.STR_Param_Helcim_TerminalId, service, Log);
                        String url = Utility.getParameter(PPCCGatewayHelcimParams.STR_Param_Helcim_Url, service, Log);

                        if (tndr == MessageType_Authorize) transactionResponse = new HelcimCreditCardHelper(
                            accountId, token, terminalId, url, config).Sale(CardItem, tot, Log);
                        else transactionResponse = new HelcimCreditCardHelper(
                            accountId, token, terminalId, url, config).Refund(CardItem, tot, origOrderNum, origTransId, Log);

                    }
                    else if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.Bambora) //Bambora Gateway
                    {
                        String merchantId = Utility.getParameter(PPCCGatewayBamboraParams.STR_Param_Bambora_MerchantId, service, Log);
                        String paymentsPasscode = Utility.getParameter(PPCCGatewayBamboraParams.STR_Param_Bambora_PaymentsPasscode, service, Log);
                        String profilesPasscode = Utility.getParameter(PPCCGatewayBamboraParams.STR_Param_Bambora_ProfilesPasscode, service, Log);
                        String url = Utility.getParameter(PPCCGatewayBamboraParams.STR_Param_Bambora_Url, service, Log);

                        // This client's return path calls ProcessSaleWithOrder with the original
                        // order number and transaction id, where the other gateways call Refund.
                        if (tndr == MessageType_Authorize) transactionResponse = new BamboraGatewayClient(merchantId, paymentsPasscode, profilesPasscode, url, config).ProcessSale(CardItem, tot, Log);
                        else transactionResponse = new BamboraGatewayClient(merchantId, paymentsPasscode, profilesPasscode, url, config).ProcessSaleWithOrder(CardItem, tot, origOrderNum, origTransId, Log);
                    }
                    else if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.AuthorizeNet) //Authorize.Net Gateway
                    {
                        String login = Utility.getParameter(PPCCGatewayAuthorizeParams.STR_Param_Authorize_login, service, Log);
                        String trankey = Utility.getParameter(PPCCGatewayAuthorizeParams.STR_Param_Authorize_trankey, service, Log);
                        String url = Utility.getParameter(PPCCGatewayAuthorizeParams.STR_Param_Authorize_url, service, Log);

                        if (tndr == MessageType_Authorize) transactionResponse = new AuthorizeNetCreditCardHelper(login, trankey, url, config).Sale(CardItem, tot, Log);
                        else transactionResponse = new AuthorizeNetCreditCardHelper(login, trankey, url, config).Refund(CardItem, tot, origOrderNum, origTransId, Log);
                    }
                    else if (Gateway.gatewayValue == (int)CreditCardGatewaysEnum.Stripe) //Stripe Gateway
                    {
                        String secretKey = Utility.getParameter(PPCCGatewayStripeParams.STR_Param_Stripe_SecretKey, service, Log);

                        if (tndr == MessageType_Authorize) transactionResponse = new StripeCardProcessor(secretKey, config).Sale(CardItem, tot, Log);
                        else transactionResponse = new StripeCardProcessor(secretKey, config).Refund(CardItem, tot, origOrderNum, origTransId, Log);
                    }
                }
                Log.Info("Creating Transaction Record.");
                Log.Info("Transaction was processed.");
                // writeToTransaction copies the response onto entTarget whether or not a gateway
                // was called, so skipped transactions still record their response message.
                entTarget = Utility.writeToTransaction(entTarget, transactionResponse, Log);

                // Only isSuccessful decides the status. For example, a historical record whose
                // response reports success ends as Responded without any gateway call.
                if (transactionResponse.isSuccessful)
                {
                    TransactionStatus.Value = (int)TransactionStatusEnum.Responded;
                    Log.Trace("TransactionStatus set to Responded.");
                }
                else
                {
                    TransactionStatus.Value = (int)TransactionStatusEnum.Rejected;
                    Log.Trace("TransactionStatus set to Rejected.");
                }
                entTarget[ATTRIBUTE_CHISTORY_STATUSCODE] = NewStatus;
                entTarget[ATTRIBUTE_CHISTORY_STATUS] = TransactionStatus;

                Log.Trace("trans complete");

                return entTarget;
            }
            catch (Exception ex)
            {
                //If there was an exception somewhere, do this.
                entTarget[ATTRIBUTE_CHISTORY_NOTES] = "Error:" + ex.Message;
                // The exception path writes the same status code and a Rejected status, and puts
                // the exception message in the notes. The returned entity is therefore still saved
                // by Execute.
                entTarget[ATTRIBUTE_CHISTORY_STATUSCODE] = NewStatus;
                TransactionStatus.Value = (int)TransactionStatusEnum.Rejected;
                entTarget[ATTRIBUTE_CHISTORY_STATUS] = TransactionStatus;

                Log.Forced("Error:" + ex.Message);

                return entTarget;
            }
            finally
            {
                // This trace runs after either return, so every run of trans logs its end.
                Log.Trace("trans end");
            }
        }
    }
}
