/*
 * Runs as a plugin on the Update message for the credit card entity. Execute checks the context
 * and the entity input, then checks registration and encryption keys before it hands off to
 * executeLogic. executeLogic merges the pre-image with the changed fields into a
 * CreditCardRecordItem, finds the configured gateway, and calls that gateway's helper with the
 * card record. It then writes the helper's response onto the entity. Its failure paths write a
 * failure response onto the entity and return early instead of throwing. Log lines collected
 * through one shared Logs object go back in the Results output parameter whether or not the work
 * succeeded.
 */
using App.CreditCard;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using System;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    using Configuration = Models.Configuration;

    public class Update : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The tracing service is checked first because the error path in the finally block
            // reports through it.
            if (tracingService == null) throw new InvalidPluginExecutionException(Resource.NoTracingService);

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Check to make sure that it is the Update message
            if (context.MessageName.ToUpper() != "UPDATE") throw new InvalidPluginExecutionException(Resource.OnlyUpdate);

            // Instantiate Service
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service is created for context.UserId, so every query and parameter lookup below
            // runs with the calling user's permissions.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // Set Security Protocol per: https://technet.microsoft.com/en-us/library/security/3009008
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Setup Logging Utilization
            Logs logs = new Logs();
            // Logs wraps the tracer, and the entries it collects are what the finally block
            // returns as output.
            logs.setTracer(tracingService);

            Entity entity = new Entity();
            // These checks sit outside the try block, so a missing entity input or a different
            // entity type throws to the platform and never reaches the returned log.
            if (context.InputParameters.Contains(Resource.Constraint) && context.InputParameters[Resource.Constraint] is Entity)
            {
                entity = (Entity)context.InputParameters[Resource.Constraint];
                tracingService.Trace(string.Format(Resource.onExecuteEntityCheck, entity.LogicalName, entity.Id));
                if (entity.LogicalName != Resource.CreditCardEntityName)
                {
                    throw new InvalidPluginExecutionException(Resource.noContact);
                }
            }
            else
            {
                throw new InvalidPluginExecutionException(Resource.noContactParameter);
            }

            // Exceptions from here on are written as a forced log entry and not rethrown, so
            // Execute returns normally and the caller sees the error only in the returned log.
            try
            {
                logs.Trace(Resource.logExecuteStart);

                // Both checks run before executeLogic; if either throws, executeLogic never runs
                // and the exception text goes into the log.
                Utility.checkRegistration(service, serviceProvider, context, logs);

                logs.Info(Resource.logExecuteInfoStart);
                //check if encryption keys are set.
                Utility.checkEncryptionKeys(service, logs);

                entity = executeLogic(entity, context, service, logs);
            }
            catch (Exception e)
            {
                logs.Forced(Resource.logExecuteError + e.ToString());
            }
            finally
            {
                // The inner try stops a failure while setting the output parameter from escaping
                // the finally block; that failure is only traced.
                try
                {
                    logs.Trace(Resource.logExecuteLogSet);
                    context.OutputParameters[Resource.Results] = null;
                    context.OutputParameters[Resource.Results] = logs.getLogs();
                }
                catch (Exception ex)
                {
                    tracingService.Trace(Resource.logExecuteLogSetError + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns target with either a failure response or the gateway's response written onto it,
        /// so the checks here report problems on the entity rather than by throwing.
        /// </summary>
        private Entity executeLogic(Entity target, IPluginExecutionContext context, IOrganizationService service, Logs logging)
        {
            //init values and references
            bool hasErrors = false;
            // This is only a starting value; DefineGateway below replaces it before it is read.
            var gatewayInformation = new TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models.PaymentGateway();
            var ccHelper = new Helpers.CreditCardHelper();
            var utility = Utility.Instance;
            // This empty response is what gets written when the switch below sets nothing, for
            // example an unmatched gateway value.
            var encryptionResponse = new EncryptionResponse();

            //Check the preimage for the values
            var preImage = ccHelper.getPreImage(context, ref hasErrors, logging);
            // getPreImage sets hasErrors when the pre-image is missing.
            if (hasErrors)
            {
                Utility.writeToEntity(target, Utility.failEncryption(Resource.getEntityError, logging), logging);
                return target;
            }
            
            var cardRecords = new CreditCardRecordItem();
            // When this returns false, the else branch only logs a forced message and returns
            // target with no failure response written.
            var entityValues = Utility.getEntityValues(cardRecords, target, preImage, logging);
            if (entityValues)
            {
                // getFormValues returns true on success, so its result is negated into hasErrors;
                // a false result ends with the Missing failure.
                hasErrors = !ccHelper.getFormValues(cardRecords, target, logging);

                if (hasErrors)
                {
                    Utility.writeToEntity(target,Utility.failEncryption(Resource.Missing,logging), logging);
                    return target;
                }
                logging.Info(Resource.getCreditCardInfo);
                

                //required information to check if it is ePN else set it for specific gateway
                gatewayInformation = ccHelper.DefineGateway(target, service, logging);
                // No gateway comes back when none is configured.
                if (gatewayInformation == null)
                {
                    Utility.writeToEntity(target, Utility.failEncryption(Resource.definedGateway, logging), logging);
                    return target;
                }
                // gatewayValue is an int cast to the enum; a value with no named member still
                // casts without error and lands in the default case.
                cardRecords.SelectedGateway = (Enums.CreditCardGatewaysEnum)gatewayInformation.gatewayValue;

                //Always check if the configuration values are set in CRM 
                Configuration configurationValues = ccHelper.getConfig(service, logging);
            
                // Each case reads its own credentials through Utility.getParameter and passes
                // them, together with the shared configurationValues, to a gateway-specific
                // helper.
                switch (cardRecords.SelectedGateway)
                {
                    case Enums.CreditCardGatewaysEnum.ePN:
                        // All ePN required fields 
                        string ePartner = Utility.getParameter(Resource.ePNePartner, service, logging);
                        string UserName = Utility.getParameter(Resource.ePNusername, service, logging);
                        string Password = Utility.getParameter(Resource.ePNpassword, service, logging);
                    
                        EpnHelper ePNEncryption = new EpnHelper(ePartner, UserName, Password, configurationValues);
                        encryptionResponse = ePNEncryption.UpdateTokenDetails(cardRecords, logging);
                        break;
                    case Enums.CreditCardGatewaysEnum.Helcim:
                        // All Helcim required fields 
                        string helcimAccountId = Utility.getParameter(Resource.helcimAccountId, service, logging);
                        string apiToken = Utility.getParameter(Resource.helcimAPIToken, service, logging);
                        string timezone = Utility.getParameter(Resource.timezone, service, logging);
                        string deviceId = Utility.getParameter(Resource.helcimDeviceId, service, logging);
                        
                        HelcimCreditCardHelper helcimEncryption = new HelcimCreditCardHelper(helcimAccountId, apiToken, timezone, deviceId, configurationValues);
                        encryptionResponse = helcimEncryption.UpdateTokenDetails(cardRecords, logging);
                        break;
                    case Enums.CreditCardGatewaysEnum.Bambora:
                        // All Bambora required fields 
                        string merchantId = Utility.getParameter(Resource.bamboraMerchantId, service, logging);
                        string apiPassCode = Utility.getParameter(Resource.bamboraPassCode, service, logging);
                        string scriptKey = Utility.getParameter(Resource.bamboraScriptKey, service, logging);
                        string profilesPayments = Utility.getParameter(Resource.bamboraProfilesPayments, service, logging);
                  
                        BamboraGatewayClient bEncryption = new BamboraGatewayClient(merchantId, apiPassCode, scriptKey, profilesPayments, configurationValues);
                        // Bambora is the only case that calls DecryptTokenAndEncrypt instead of
                        // UpdateTokenDetails.
                        encryptionResponse = bEncryption.DecryptTokenAndEncrypt(cardRecords, logging);
                        break;
                    case Enums.CreditCardGatewaysEnum.AuthorizeNet:
                        // All authorize.net required fields
                        string loginId = Utility.getParameter(Resource.authorizeNetLoginId, service, logging);
                        string clientKey = Utility.getParameter(Resource.authorizeNetClientKey, service, logging);
                        string transactionKey = Utility.getParameter(Resource.authorizeNetTransactionKey, service, logging);

                        AuthorizeNetCreditCardHelper aEncryption = new AuthorizeNetCreditCardHelper(loginId, clientKey, transactionKey, configurationValues);
                        encryptionResponse = aEncryption.UpdateTokenDetails(cardRecords, logging);
                        break;
                    default:
                        // Stripe has no case of its own, so it is matched here; any other
                        // unmatched value leaves an empty response to be written.
                        if (gatewayInformation.gatewayValue == (int)Enums.CreditCardGatewaysEnum.Stripe)
                        {
                            // All required fields 
                            string merchantKey = Utility.getParameter(Resource.blMerchantkey, service, logging);
                            // Stripe takes only a merchant key besides the shared configuration.
                            StripeCardProcessor stripeEncryption = new StripeCardProcessor(merchantKey, configurationValues);
                            encryptionResponse = stripeEncryption.UpdateTokenDetails(cardRecords, logging);
                        }
                        break;
                }

                logging.Info(Resource.getCreditCartInfoComplete);

                //save all data returned to proper CRM fields
                logging.Info(Resource.setEntityData);
                // writeToEntity returns the entity, and it is assigned back to target so the
                // written response reaches Execute.
                target = Utility.writeToEntity(target, encryptionResponse, logging);
            }
            else
            {
                // Unlike the other early exits, this path writes no failure response, so target
                // comes back with only the fields it arrived with.
                logging.Forced(Resource.entityFieldsAreMissing);
            }

            return target;
        }

    }
}
