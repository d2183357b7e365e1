/*
 * Processes an ACH payment when a pa_ach_transaction record is created. Execute checks the message
 * and the Target, confirms registration and encryption keys, and passes the record to Verify.
 * Verify checks the amount, type, account and gateway, calls the AuthorizeNet or Stripe helper for
 * a sale or a refund, and writes the response and a status code onto the entity it returns.
 * Execute saves that entity with one Update, or marks the record CompletedOtherFailure if anything
 * throws. In the finally block, the trace entries gathered in one Logs instance become
 * paam_integrationlog records, filtered by the pa_plugintracinglevel parameter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Net;

using System.Collections.Generic;
using AchPayments;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
  /// <summary>
  /// Keeps no fields, so each Execute call builds its own services, logger and helpers.
  /// </summary>
  public class TransactionACH : IPlugin
  {
    public TransactionACH()
    {
    }

    /// <summary>
    /// Checks the message and Target first, then runs validation and the gateway call inside a try.
    /// The log records are written in the finally block whether or not the payment step failed.
    /// </summary>
    public void Execute(IServiceProvider serviceProvider)
    {
      ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
      if (tracingService == null)
        throw new InvalidPluginExecutionException("tracingService is null");

      IPluginExecutionContext executionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
      // The upper-case comparison accepts any casing of "Create". Any other message throws and
      // fails the whole operation.
      if (executionContext.MessageName.ToUpper() != "CREATE")
        throw new InvalidPluginExecutionException("This plugin is expected to fire on CREATE messages from paymentSchedule entities.");

      IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.
          GetService(typeof(IOrganizationServiceFactory));
      // The service runs as the calling user's id, so the record updates and log creates use that
      // user's permissions.
      IOrganizationService service = serviceFactory.CreateOrganizationService(executionContext.UserId);

      // Sets the process-wide protocol to TLS 1.2 before any gateway helper opens a connection.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      Logs logger = new Logs();
      logger.setTracer(tracingService);
            
      Entity transaction = new Entity();

      // These checks sit outside the try. A missing Target or a wrong entity type therefore aborts
      // the operation instead of being recorded on the record.
      if (executionContext.InputParameters.Contains("Target") && executionContext.InputParameters["Target"] is Entity)
      {
        transaction = (Entity)executionContext.InputParameters["Target"];
        tracingService.Trace("Entity logical name = {0} and id {1}", transaction.LogicalName, transaction.Id);
        if (transaction.LogicalName != "pa_ach_transaction")
        {
          throw new InvalidPluginExecutionException("This Plugin can only run against a pa_ach_transaction.");
        }
      }
      else
      {
        throw new InvalidPluginExecutionException("No input parameters for the ACHAccount plugin.");
      }

      try
      {
        logger.Trace("Checking if HTTPS is enabled...");
        // Registration and key checks run inside the try, so a failure here is saved on the record
        // as CompletedOtherFailure rather than blocking the create.
        Utility.checkRegistration(service, serviceProvider, executionContext, logger);
            
        logger.Trace("Checking if encryption keys are set...");
        Utility.checkEncryptionKeys(service, logger);

        //Look for transaction (account) and gateway
        transaction = Verify(transaction, service, logger);

        // The update sends every attribute the Target carries, together with the response fields
        // and status that Verify added.
        service.Update(transaction);

        logger.Info("Updated the current transaction");
      }
      catch (Exception thrown)
      {
        // The exception is logged and saved on the record as an Error status, not rethrown, so the
        // CRM create still succeeds and the finally block can still write the log records.
        logger.Forced("Fatal error during the plugin execution: " + thrown.ToString());
        // A fresh entity with only the id and three fields means the failure update does not
        // resend the Target's other attributes.
        Entity failed = new Entity(transaction.LogicalName, transaction.Id);
        failed["paam_exceptionmessagefromgateway"] = "Fatal error during the plugin execution: " + thrown.Message;
        failed["paam_verifiedstatus"] = new OptionSetValue(1);
        failed["statuscode"] = new OptionSetValue((int)TransactionStatusCode.CompletedOtherFailure);
        // If this update throws, the finally block still writes the logs, and then the exception
        // leaves Execute.
        service.Update(failed);
      }
      finally
      {
        try
        {
          logger.Info("Getting logs from the Plugin");

          string PluginTracingLevel = Utility.getParameter("pa_plugintracinglevel", service, logger);
          // The Target read here is the same entity that was checked earlier. Without
          // pa_description the log records are created without a name.
          Entity target = (Entity)executionContext.InputParameters["Target"];

          foreach (KeyValuePair<string, string> pair in logger.getLogs())
          {
            // Splitting on ']' gives segments. For a key "A] [b] c", segment 1 " [b" becomes the
            // message "b", and segment 2 " c" becomes "c".
            string[] log = pair.Key.Split(']');
            string type = pair.Value;
            string message = log[1];
            while (message.Contains('['))
            {
              int indexToRemove = message.IndexOf('[');
              message = message.Remove(indexToRemove, 1);
            }
            message = message.Trim();
            // This third segment, trimmed, is the text stored as the log information.
            string dateTimeLog = log[2].Trim();

            Entity newLogEnt = new Entity();
            // Values longer than 450 characters are cut to their first 450.
            if (dateTimeLog.Length > 450)
              dateTimeLog = dateTimeLog.Substring(0, 450);

            newLogEnt.LogicalName = "paam_integrationlog";
            newLogEnt["paam_loginformation"] = dateTimeLog;
            newLogEnt["paam_name"] = target.GetAttributeValue<string>("pa_description");
            // The reference uses the logical name "pa_transactions" with the Target's id.
            newLogEnt["paam_transaction"] = new EntityReference("pa_transactions", target.Id);

            //Save the log if either its type or the PluginTracingLevel is Verbose
            if (type.ToLower() == "verbose" || PluginTracingLevel.ToLower() == "verbose")
            {
              Guid id = service.Create(newLogEnt);
            }
          }
        }
        catch (Exception e)
        {
          // A key with fewer than two ']', or a null tracing level, throws here. That stops the
          // remaining records, and this trace is added after getLogs was read, so it is not saved.
          logger.Trace("Unable to get the Plugin Logs: " + e.Message);
        }
      }
    }

    /// <summary>
    /// Each failed check sets isValid to false and fills the response message. A later check can
    /// overwrite an earlier message, and the gateway is called only if every check passed. Its own
    /// catch turns any exception into a CompletedOtherFailure status on the returned entity.
    /// </summary>
    private Entity Verify(Entity transaction, IOrganizationService service, Logs logger)
    {
      OptionSetValue transactiontypeCode = new OptionSetValue();
      OptionSetValue statecode = new OptionSetValue();

      // Both return paths write this value 1 to paam_verifiedstatus, matching the 1 Execute writes
      // on failure.
      transactiontypeCode.Value = 1;

      TransactionResponse response = new TransactionResponse();
      response.isSuccessful = false;
      // These defaults last only until a helper returns its own response object.
      response.transactionDate = DateTime.Now;
      response.actualEnd = DateTime.Now;
      try
      {
        response.isSuccessful = false;
        ACHRecordItem ACHAccount = new ACHRecordItem();
        PaymentGateway gateway = new PaymentGateway();

        string message = string.Empty;
        string logString = "Processing Transaction";
        string originalOrderNumber = string.Empty;
        string originalTransactionId = string.Empty;
        bool isValid = true;
        bool isReturn = false;
        decimal transactionAmount;
        string unparsedtransactionAmount = string.Empty;
        string currency = string.Empty;

        transactiontypeCode.Value = 1;

        //Creating a helper instance
        ACHHelper helper = new ACHHelper();

        //Getting global configurations of the system
        Configuration globalConfig = helper.getConfig(service, logger);

        //Checking for a historic record, so that we don't process the transaction again. *Only used for import purposes*
        if (transaction.Contains("paam_ishistoricrecord") && transaction.GetAttributeValue<bool>("paam_ishistoricrecord"))
        {
          //Historical Record found, retriving the response object
          response = helper.checkHistoricalRecord(logger);
          // A historic record keeps the helper's response and skips the gateway. A later check,
          // such as a zero amount, can still replace that response.
          isValid = false;
        }

        if (transaction.Contains("paam_transactionamount"))
        {
          unparsedtransactionAmount = transaction["paam_transactionamount"].ToString();
          logger.Trace("Transaction amount is: " + unparsedtransactionAmount);
          // The attribute is converted through its string form. Text that does not parse throws,
          // and the catch below marks the record CompletedOtherFailure.
          transactionAmount = Convert.ToDecimal(unparsedtransactionAmount);
        }
        else
        {
          unparsedtransactionAmount = "0.00";
          logger.Forced("Transaction Amount was not found. Converting to Zero");
          transactionAmount = Decimal.Zero;
        }

        // A missing amount also lands here, since it was set to zero above. The record is then
        // closed through closeZeroTotal without a gateway call.
        if(transactionAmount == decimal.Zero)
        {
          response = helper.closeZeroTotal(logger);
          isValid = false;
        }

        if(!transaction.Contains("pa_transactiontype"))
        {
          string errorMessage = "Transaction Type is not set. Please set a type before proceeding.";
          response.isSuccessful = false;
          response.message = errorMessage;
          isValid = false;
        }

        if (transaction.Contains("pa_description"))
        {
          ACHAccount.Description = transaction.GetAttributeValue<string>("pa_description");
        }

        //Enumerator doesn't map to the attribute in CRM. Doing it manually to avoid using language dependant CRM labels.
        if (transaction.Contains("transactioncurrencyid"))
        {
          // The option value is mapped to a CurrenciesEnum name. A value with no matching member
          // gives null, and that is only logged.
          currency = Enum.GetName(typeof(CurrenciesEnum), transaction.GetAttributeValue<OptionSetValue>("transactioncurrencyid").Value);
          logger.Forced("Currency is set to " + currency + ". Processing transaction with this value.");
        }

        // From here on the currency is "USD", so the Stripe branch below always finds a non-empty
        // currency.
        currency = "USD";
        logger.Trace("Getting the stored account information");
        //Get the information from the transaction
        Entity account = helper.getReferencedAccount(ACHAccount, transaction, service, logger);

        // A null account makes the input invalid. The account is still passed to getAccountValues
        // on the next step.
        if (account == null)
        {
          response.isSuccessful = false;
          response.message = "Error on the input parameters";
          isValid = false;
        }

        // With no account the helper finds no values and gives null.
        ACHAccount = helper.getAccountValues(ACHAccount, globalConfig, account, service, logger);
        if(ACHAccount == null)
        {
          response.isSuccessful = false;
          response.message = "Error on the input parameters";
          isValid = false;
        }


        // The gateway is looked up only for valid input, so a missing account keeps its error.
        if (isValid)
        {
          gateway = helper.DefineGateway(account, service, logger);
          ACHAccount.SelectedGateway = (ACHGatewaysEnum)gateway.gatewayValue;
        }

        // The gateway is compared even when it was not looked up, in which case it holds whatever
        // a new PaymentGateway holds.
        if (gateway.gatewayValue == (int)ACHGatewaysEnum.Stripe)
        {
          if (!string.IsNullOrEmpty(currency))
          {
            ACHAccount.Currency = currency;
          }
          else
          {
            response.isSuccessful = false;
            response.message = "Currency is null and the selected gateway is First Atlantic. Re-submit the transaction with a currency selected.";
            isValid = false;
          }
            
        }

        //Checks whether the transaction is a return
        isReturn = helper.isReturn(transaction, logger);
        //If it's a return transaction, verify we have the original transaction information and proceed
        if (isReturn)
        {
          // This text later selects Refund over Sale. Its lower-case form is exactly the string
          // compared in both gateway branches.
          logString = "Returning a transaction";
          logger.Info("Returning to the Original Transaction an amount of " + transactionAmount + ".");
            
          //We need the original transactionId and the original Order Number
          originalOrderNumber = helper.getOrderNumber(globalConfig, transaction, service, logger);
          originalTransactionId = helper.getTransactionId(globalConfig, transaction, service, logger);

          // A refund needs both the original transaction id and the order number. If either is
          // blank or whitespace, the gateway call is skipped.
          if (string.IsNullOrWhiteSpace(originalTransactionId) || string.IsNullOrWhiteSpace(originalOrderNumber))
          {
            response.message = "The return record doesn't have the original transaction and order number.";
            response.isSuccessful = false;
            isValid = false;
          }
        }
        else
        {
          logger.Info("Processing a transaction for an amount of " + transactionAmount + ".");
        }

        // If the gateway value matches neither branch, the response stays as the earlier checks
        // left it, so isSuccessful is false unless a helper set it.
        if (isValid)
        {
          if (gateway.gatewayValue == (int)ACHGatewaysEnum.AuthorizeNet)
          {
            string appId = Utility.getParameter("pa_achfappid", service, logger);
            string appKey = Utility.getParameter("pa_achfappkey", service, logger);
            string merchantResponseURL = Utility.getParameter("pa_achfmerchantResponseURL", service, logger);

            if (logString.ToLower() == "returning a transaction")
              response = new AuthorizeNetAchHelper(appId, appKey, merchantResponseURL, globalConfig).Refund(ACHAccount, transactionAmount, originalOrderNumber, originalTransactionId, logger);
            else
              response = new AuthorizeNetAchHelper(appId, appKey, merchantResponseURL, globalConfig).Sale(ACHAccount, transactionAmount, logger);

          }
          else if (gateway.gatewayValue == (int)ACHGatewaysEnum.Stripe)
          {
            // The Stripe helper is built from the pa_ach_usaepayguid parameter and the global
            // configuration.
            string guid = Utility.getParameter("pa_ach_usaepayguid", service, logger);

            if (logString.ToLower() == "returning a transaction")
              response = new StripeAchHelper(guid, globalConfig).Refund(ACHAccount, transactionAmount, originalOrderNumber, originalTransactionId, logger);
            else
              response = new StripeAchHelper(guid, globalConfig).Sale(ACHAccount, transactionAmount, logger);
          }
        }

        logger.Info("Creating the transaction record...");
        logger.Info("Writing the response to the transaction...");

        // The response is copied onto the entity before the status is chosen, so both the fields
        // and the status go out in Execute's single Update.
        transaction = Utility.writeToTransaction(transaction, response, logger);
  
        //Successful transactions are saved as Complete, the rest as Error.
        if (response.isSuccessful)
        {
          statecode.Value = (int)TransactionStatusCode.CompletedTransactionOK;
          logger.Trace("Transaction was a success. Setting it as Complete...");
        }
        else
        {
          statecode.Value = (int)TransactionStatusCode.CompletedTransactionFailed;
          logger.Trace("Transaction was DECLINED. Setting it as Error...");
        }

        transaction["paam_verifiedstatus"] = transactiontypeCode;
        transaction["statuscode"] = statecode;

        logger.Trace("Updating record...");

        return transaction;
      }
      catch (Exception e)
      {
        // Any exception from the steps above ends here. The entity keeps whatever fields were
        // already written and gets the exception text and a CompletedOtherFailure status.
        transaction["paam_exceptionmessagefromgateway"] = "Error parsing the response from the merchant/gateway. Message: " + e.Message;
        transaction["paam_verifiedstatus"] = transactiontypeCode;
        statecode.Value = (int)TransactionStatusCode.CompletedOtherFailure;
        transaction["statuscode"] = statecode;
        logger.Forced("Error parsing the response from the merchant/gateway. Message: " + e.Message);
        return transaction;
      }
      finally
      {
        // Runs after either return, so this trace appears after the outcome was already decided.
        logger.Trace("Attempting to verify the transaction...");
      }
    }
  }
}
