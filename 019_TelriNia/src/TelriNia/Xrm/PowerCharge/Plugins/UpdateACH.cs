/*
 * Handles the Update message for oc_achaccount records: it re-tokenizes changed bank account
 * details through Authorize.Net or Stripe and writes the gateway's response back into the target
 * entity. Execute gets the tracing, context and organization services and checks the message and
 * entity type. It then runs the registration and encryption-key checks and calls execute. A single
 * Logs instance is shared by every step, and its collected output is put in the PluginLogs output
 * parameter whatever the outcome. In execute, each failure writes a failure response into the
 * target and returns at once.
 */
using System;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using TelriNia.Xrm.PowerPack.Registration;
using AchPayments;
using Enums = TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class UpdateACH : IPlugin
    {
        /// <summary>
        /// Throws on a missing tracer, a non-Update message, a missing Target or a wrong entity
        /// type. Any error raised after those checks is only logged.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (tracer == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
            }

            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The comparison is case-insensitive, because the message name is upper-cased before
            // it is compared with "UPDATE".
            if (context.MessageName.ToUpper() != "UPDATE")
            {
                throw new InvalidPluginExecutionException("This plugin should fire on a`Update` event.");
            }
            else
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)
                    serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization calls run as the user who triggered the message.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                // set SSL level
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // logger
                Logs Logger = new Logs();
                // The tracer must be set before any Logger.Trace, Info or Forced call below.
                Logger.setTracer(tracer);

                // This empty entity is only a placeholder; the method throws unless Target
                // supplies a real entity.
                Entity achEntity = new Entity();

                // check input parameters
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    // Obtain the target entity from the input parameters.
                    achEntity = (Entity)context.InputParameters["Target"];

                    // Verify that the entity represents the expected entity type.
                    tracer.Trace($"Plugin fired for entity {achEntity.LogicalName} -> {achEntity.Id}");
                    if (achEntity.LogicalName != "oc_achaccount")
                    {
                        // Invalid Entity type.
                        throw new InvalidPluginExecutionException("Entity is not oc_achaccount");
                    }
                }
                else
                {
                    // Plugin was not called with the expected parameters.
                    throw new InvalidPluginExecutionException("No input parameters found.");
                }

                // Exceptions from the checks or from execute are caught and logged, not rethrown,
                // so Execute still returns normally.
                try
                {
                    Logger.Trace("Performing registration checks.");
                    Utility.checkRegistration(service, serviceProvider, context, Logger);

                    Logger.Info("Registration checks passed; Checking encryption keys");

                    Utility.checkEncryptionKeys(service, Logger);

                    // execute plugin
                    achEntity = execute(achEntity, context, service, Logger);
                }
                catch (Exception ex)
                {       
                    Logger.Forced("Unknown error while executing secondary plugin" + ex.ToString());
                }
                finally
                {
                    // write logs to output parameter
                    try
                    {
                        context.OutputParameters["PluginLogs"] = null;
                        context.OutputParameters["PluginLogs"] = Logger.getLogs();
                        Logger.Trace("Log Output Built");
                    }
                    catch (Exception ex)
                    {
                        // The tracer is used directly here because the Logger's output is what
                        // just failed.
                        tracer.Trace("Error while building output logs: " + ex.Message);
                    }
                }
            }
        }

        // execute plugin
        Entity execute(Entity target, IPluginExecutionContext context, IOrganizationService service, Logs Logger)
        {
            // encryption status
            bool isFailed = false;
            PaymentGateway gatewayEntity = new PaymentGateway();
            ACHHelper helper = new ACHHelper();
            Utility utilInstance = Utility.Instance;
            ACHRecordItem entityItem = new ACHRecordItem();
            EncryptionResponse encryption = new EncryptionResponse();
            // isFailed is passed by value, so getPreImage cannot change the local flag.
            Entity preImage = helper.getPreImage(context, isFailed, Logger);

            // getPreImage gives an empty entity when no pre-image was passed in.
            if (preImage.Attributes.Count == 0)
            {
                // Writes a failure response into the target so the record shows why nothing was
                // tokenized.
                Utility.writeToEntity(target, Utility.failEncryption("Error Fetching Pre Image. Check Logs.", Logger), Logger);
                return target;
            }

            // Update Entity Item
            bool hasValuesChanged = Utility.getEntityValues(entityItem, target, preImage, Logger);

            // Check for Currency Type attribute for Stripe. Fail Transaction if currency and account country attributes are null
            if(entityItem.SelectedGateway == Enums.ACHGatewaysEnum.Stripe)
            {
                // SelectedGateway here comes from getEntityValues, before the gateway is resolved
                // by DefineGateway further down. Either field being null or empty stops Stripe
                // processing.
                if((string.IsNullOrEmpty(entityItem.Currency)) || (string.IsNullOrEmpty(entityItem.AccountCountry)))
                {
                    Entity stripeEntity = Utility.writeToEntity(target, Utility.failEncryption("Missing Currency & Account Country value." +
                        " Please complete the set up in your bank account (check in http://www.stripe.com).", Logger), Logger);

                    return target;
                }
            }

            // Gateway calls are made only when getEntityValues reports that a value differs from
            // the pre-image.
            if (hasValuesChanged)
            {
                // getFormValues returns true on success, so the result is inverted to give the
                // failure flag.
                isFailed = !(helper.getFormValues(entityItem, target, Logger));

                if (isFailed)
                {
                    Utility.writeToEntity(target, Utility.failEncryption("Error occured while setting field values. Check logs.", Logger), Logger);
                    return target;
                }

                Logger.Info("Fetching configuration entity.");

                // get selected gateway
                gatewayEntity = helper.DefineGateway(target, service, Logger);
                // Only Authorize.Net and Stripe are handled below; any other gateway fails.
                isFailed = gatewayEntity == null || (gatewayEntity.gatewayValue != (int)Enums.ACHGatewaysEnum.AuthorizeNet && gatewayEntity.gatewayValue != (int)Enums.ACHGatewaysEnum.Stripe);

                // This catches both a null gateway and a gateway value other than Authorize.Net or
                // Stripe.
                if (isFailed)
                {
                    Entity configEntity = Utility.writeToEntity(target, Utility.failEncryption("Error occured while defining selected gateway. Check logs.", Logger), Logger);
                    return target;
                }

                // The check above guarantees that this cast yields one of the two handled enum
                // members.
                entityItem.SelectedGateway = (Enums.ACHGatewaysEnum)gatewayEntity.gatewayValue;

                // get configuration entity
                Configuration connectionInfo = helper.getConfig(service, Logger);

                // After the assignment above, this enum test and the raw-int test on the Stripe
                // branch agree. Exactly one branch runs, so encryption always holds a gateway
                // response when it is written.
                if (entityItem.SelectedGateway == Enums.ACHGatewaysEnum.AuthorizeNet)
                {                                                               
                    // get details for tokens
                    string apiLoginID = Utility.getParameter("x_login", service, Logger);             
                    string transactionKey = Utility.getParameter("x_tran_key", service, Logger);     
                    string refID = Utility.getParameter("ref_id", service, Logger);                

                    AuthorizeNetAchHelper authNet = new AuthorizeNetAchHelper(apiLoginID, transactionKey, refID, connectionInfo);
                    encryption = authNet.UpdateTokenDetails(entityItem, Logger);
                }
                else if(gatewayEntity.gatewayValue == (int)Enums.ACHGatewaysEnum.Stripe)
                {
                    // For Stripe, currency and country are set to these fixed values whatever the
                    // record held.
                    entityItem.Currency = "USD";
                    entityItem.AccountCountry = "US";

                    // get apiKey for stripe
                    string apiKey = Utility.getParameter("Secret Key", service, Logger);

                    // encrypt via tokenization
                    StripeAchHelper stripeInfo = new StripeAchHelper(apiKey, connectionInfo);
                    encryption = stripeInfo.UpdateTokenDetails(entityItem, Logger);
                }

                Logger.Info("Processing encryption response");
                Logger.Info("Updating modified attributes");

                // populate entity
                target = Utility.writeToEntity(target, encryption, Logger);
            }
            else
            {
                // When nothing changed, the outcome is only logged and the target is returned as
                // received.
                Logger.Forced("ACH Record updating failed due to values not being changed.");
            }

            return target;
        }
    }
}
