/*
 * Handles the Create message for a pcharge_achaccount record by turning its ACH form values into a
 * gateway token through an Authorize.Net or Stripe helper and writing the result back onto the
 * target entity. Execute checks the tracer, the message and the target type, throwing before any
 * work starts. It then runs checkRegistration, checkEncryptionKeys and RunACHProcess in that
 * order. Any exception from those steps is logged and not rethrown. The collected log text is
 * returned in the "Result" output parameter.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Plugin development guide: http://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: http://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class CreateACH : IPlugin
    {
        public static int Location;
        public void Execute(IServiceProvider serviceProvider)
        {
            // The tracer is fetched and checked first so that every later step, including the log
            // fallback in the finally block, can rely on it.
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (tracer == null) throw new InvalidPluginExecutionException("Tracing Service not available.");

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The message name is upper-cased before comparing, so any casing of "Create" passes
            // and every other message aborts.
            if (context.MessageName.ToUpper() != "CREATE") throw new InvalidPluginExecutionException("This plugin is only registered for create.");

            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            //org service
            var service = serviceFactory.CreateOrganizationService(context.UserId);
            // ServicePointManager is process-wide, so this sets TLS 1.2 for every outgoing HTTPS
            // call in the sandbox, including the gateway calls below.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The Logs collector needs the tracer before its first Trace call, and its text ends
            // up in the output parameter.
            var logs = new Logs();
            logs.setTracer(tracer);
            Entity target = new Entity();
            // The target must be a full Entity; an EntityReference or a missing key ends in
            // "Target not found".
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                target = (Entity)context.InputParameters["Target"];
                logs.Trace(string.Format("Target Entity => {0}:{1}", target.LogicalName, target.Id));
                if (target.LogicalName != "pcharge_achaccount")
                {
                    throw new InvalidPluginExecutionException("Target is not of valid type.  (pcharge_ach)");
                }
            }
            else
            {
                throw new InvalidPluginExecutionException("Target not found.");
            }
            // Errors from here on are written with logs.Forced and swallowed, so Execute returns
            // normally and the failure shows only in the returned logs.
            try
            {
                logs.Trace("Checking Configuration");
                Utility.checkRegistration(service, serviceProvider, context, logs);
                logs.Trace("complete");
                Utility.checkEncryptionKeys(service, logs);
                target = RunACHProcess(target, context.MessageName.ToLower(), service, logs);

            }
            catch (Exception e)
            {
                logs.Forced(e.Message);
            }
            finally
            {
                try
                {
                    logs.Trace("Finally...");
                    // Result is cleared first, so if getLogs throws it stays null rather than
                    // holding an earlier value.
                    context.OutputParameters["Result"] = null;
                    context.OutputParameters["Result"] = logs.getLogs();
                }
                catch (Exception e)
                {
                    // When the logs can't be stored, the tracer is the only place the failure is
                    // recorded.
                    tracer.Trace("Failed to save Logs. " + e.Message);
                }
            }
        }
        /// <summary>
        /// Each failure check writes a failure response onto the entity through writeToEntity and
        /// returns early. Only a full run reaches the token request and the billing-info field.
        /// </summary>
        Entity RunACHProcess(Entity linkedEntity, string msgName, IOrganizationService service, Logs logs)
        {
            var encryptionFailed = false;
            var gateway = new PaymentGateway();
            var helper = new ACHHelper();
            var _utility = Utility.Instance;
            var achRecordItem = new ACHRecordItem();
            var currency = string.Empty;
            var accountCountry = string.Empty;
            EncryptionResponse tokenResponse = new EncryptionResponse();

            //checking for fields.
            encryptionFailed = !helper.getFormValues(achRecordItem, linkedEntity, logs);

            if (encryptionFailed)
            {
                Utility.writeToEntity(linkedEntity, Utility.failEncryption("Fail: Missing data fields", logs), logs);
                return linkedEntity;
            }

            logs.Info("Checking Gateway");
            gateway = helper.DefineGateway(linkedEntity, service, logs);
            // Only Authorize.Net and Stripe are handled below; any other gateway fails the encryption.
            encryptionFailed = gateway == null || (gateway.gatewayValue != (int)ACHGatewaysEnum.AuthorizeNet && gateway.gatewayValue != (int)ACHGatewaysEnum.Stripe);
            if (encryptionFailed)
            {
                Utility.writeToEntity(linkedEntity, Utility.failEncryption("Fail: No supported gateway", logs), logs);
                return linkedEntity;
            }
            achRecordItem.SelectedGateway = (PowerPack.PowerCharge.Plugins.ACH.Enums.ACHGatewaysEnum)gateway.gatewayValue;
            currency = "";
            accountCountry = "";
            achRecordItem.IsVerified = false;
            if (gateway.gatewayValue == (int)ACHGatewaysEnum.Stripe)
            {
                if (!string.IsNullOrEmpty(currency))
                {
                    achRecordItem.Currency = currency;
                }
                else
                {
                    Utility.writeToEntity(linkedEntity, Utility.failEncryption("Fail: No currency supplied", logs), logs);
                }
                if (!string.IsNullOrEmpty(accountCountry))
                {
                    achRecordItem.AccountCountry = accountCountry;
                }
                else
                {
                    var entityFailCountry = Utility.writeToEntity(linkedEntity, Utility.failEncryption("Fail: No country supplied", logs), logs);
                }
            }

            // The configuration is read once and passed to whichever gateway helper runs.
            var configuration = helper.getConfig(service, logs);




            if (gateway.gatewayValue == (int)ACHGatewaysEnum.AuthorizeNet)
            {
                // Authorize.Net needs three named parameters, while Stripe below needs only
                // "transkey"; getParameter reads each one by name through the organization
                // service.
                var publicKey = Utility.getParameter("pubkey", service, logs);
                var apiKey = Utility.getParameter("apiKey", service, logs);
                var apiSecret = Utility.getParameter("apiSecret", service, logs);
                tokenResponse = new AchPayments.AuthorizeNetAchHelper(publicKey, apiKey, apiSecret, configuration).CreateToken(achRecordItem, logs);
            }
            else if (gateway.gatewayValue == (int)ACHGatewaysEnum.Stripe)
            {
                var transactionKey = Utility.getParameter("transkey", service, logs);
                tokenResponse = new AchPayments.StripeAchHelper(transactionKey, configuration).CreateToken(achRecordItem, logs);
            }

            logs.Info("Completing Create");
            logs.Info("Token Response: ");
            // writeToEntity copies the token response onto the entity, and its return value
            // replaces linkedEntity.
            linkedEntity = Utility.writeToEntity(linkedEntity, tokenResponse, logs);

            // The option set value is the gateway's numeric value, so the record shows which
            // gateway issued the token.
            var BillingInfo = new OptionSetValue();
            BillingInfo.Value = gateway.gatewayValue;
            linkedEntity["pcharge_billinginfo"] = BillingInfo;
            return linkedEntity;

        }
    }


}
