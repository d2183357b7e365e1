/*
 * Runs when a credit-card record is deleted and asks the payment gateway to remove the stored
 * token profile for that card. Execute reads the record's columns through the incoming
 * EntityReference and checks registration and encryption keys. It then calls processOperation,
 * which copies the columns into a CreditCardRecordItem through getRequiredAttributes and picks a
 * processor by gateway value. Every step writes to one shared Logs instance, whose entries the
 * finally block turns into log records. Exceptions from processing are traced and not rethrown.
 */
using Microsoft.Xrm.Sdk;
using System;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models;
using System.Collections.Generic;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using System.Linq;
using App.CreditCard;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    using Configuration = Models.Configuration;

    public class Delete : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Logs needs this tracer, so with no tracer the plugin throws at once instead of
            // running without traces.
            if (tracingService == null)
                throw new InvalidPluginExecutionException(Resources.TRACE_TRACE_SERVICE_EMPTY);

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The upper-cased message name is compared with Resources.MESSAGE_DELETE, and any
            // other message returns before any service is created.
            if (context.MessageName.ToUpper() != Resources.MESSAGE_DELETE)
            {
                return;
            }

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // This static setting applies TLS 1.2 to the whole process, so the gateway calls made
            // later use it.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            Logs Log = new Logs();
            Log.setTracer(tracingService);

            // This is only a placeholder; the retrieved record replaces it below, or the method
            // returns first.
            Entity target = new Entity();

            // Delete supplies Target as an EntityReference with no attribute values, so the card
            // columns have to be fetched with Retrieve.
            if ((context.InputParameters.Contains(Resources.MESSAGE_PARAMS_TARGET)) &&
                context.InputParameters[Resources.MESSAGE_PARAMS_TARGET] is EntityReference)
            {
                EntityReference _targetTemp = (EntityReference)context.InputParameters[Resources.MESSAGE_PARAMS_TARGET];
                // A Target of any entity other than the credit card is traced and skipped.
                if (_targetTemp.LogicalName != Resources.ENTITY_CREDITCARD)
                {
                    tracingService.Trace(Resources.TRACE_WRONG_ENTITY);
                    return;
                }

                // The column list covers every field that getRequiredAttributes reads, plus
                // powercharge_gateway. A column left out here would be absent on the entity, and
                // its record field would keep its default.
                target = service.Retrieve(_targetTemp.LogicalName, _targetTemp.Id,
                    new ColumnSet(Resources.ENTITY_CREDITCARD_NAMEONCARD, Resources.ENTITY_CREDITCARD_LASTFOURDIGITS, Resources.ENTITY_CREDITCARD_ENCRYPTED_TOKEN, Resources.ENTITY_CREDITCARD_CARD_NUMBER,
                                Resources.ENTITY_CREDITCARD_EXPIRATION_MONTH, Resources.ENTITY_CREDITCARD_EXPIRATION_YEAR, Resources.ENTITY_CREDITCARD_CCV,
                                Resources.ENTITY_CREDITCARD_WASSUCCESSFUL, Resources.ENTITY_CREDITCARD_CARDSTATUS, "powercharge_gateway"));
            }
            else
            {
                return;
            }

            try
            {
                // Set Log name
                Log.setName("Delete");

                tracingService.Trace(Resources.TRACE_REGISTRATION_CHECK);
                // If the registration or encryption-key check throws, the catch below traces it
                // and processOperation never runs.
                Utility.checkRegistration(service, serviceProvider, context, Log);

                tracingService.Trace(Resources.TRACE_ENCRYPTION_KEY_CHECK);
                Utility.checkEncryptionKeys(service, Log);

                // processOperation catches its own exceptions, so a gateway failure is logged
                // there and does not reach the catch below.
                target = processOperation(target, context.MessageName.ToLower(), service, Log);
            }
            catch (Exception ex)
            {
                // The exception is only traced, so the plugin does not fail the delete because of
                // it.
                tracingService.Trace(Resources.TRACE_GENERIC_EXCEPTION, ex.ToString());
            }
            finally
            {
                // Saving runs in its own try so that a failure while writing logs is traced and
                // does not escape the finally.
                try
                {
                    // Log the Information
                    Log.Info(Resources.TRACE_SAVING_LOGS);

                    // Get the Log Type
                    string logValue = Utility.getParameter(Resources.CONFIGURATION_DEBUG_LOGGING, service, Log);

                    // Iterate through all the Log Entries, and add it into the Custom Entity
                    foreach (KeyValuePair<string, string> kvp in Log.getLogs())
                    {
                        // Strip out the Error Position
                        string[] arrLog = kvp.Key.Split(new char[] { ']' });
                        // Each key is split on ']'. For example, "[x] [y] text" splits into "[x",
                        // " [y" and " text", so position becomes "y" and message becomes "text". A
                        // key with fewer than two ']' throws here, and the outer catch then stops
                        // saving the remaining entries.
                        string type = kvp.Value;
                        string position = arrLog[1]; while (position.Contains('[')) { int index = position.IndexOf('['); position = position.Remove(index, 1); }
                        position = position.Trim(); // remove trailing spaces
                        string message = arrLog[2].Trim(); // remove trailing spaces
                        Entity log = new Entity();

                        // The message is capped at 450 characters, so a 600-character message
                        // keeps only its first 450.
                        if (message.Length > 450) message = message.Substring(0, 450);
                        log.LogicalName = Resources.ENTITY_POWERCHARGE_LOG;
                        log[Resources.ENTITY_POWERCHARGE_LOG_NAME] = message;
                        log[Resources.ENTITY_POWERCHARGE_LOG_LOG_NAME] = Resources.LOG_NAME_DELETE;

                        // Exception entries are always saved, and other entries are saved only
                        // when the debug-logging parameter equals LOG_TYPE_ALL after lower-casing.
                        if (type.ToLower() == Resources.LOG_TYPE_EXCEPTION || logValue.ToLower() == Resources.LOG_TYPE_ALL)
                        {
                            Guid loguid = service.Create(log);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Trace(Resources.TRACE_ERROR_LOGGING_SAVE + exc.Message);
                }
            }
        }

        /// <summary>
        /// Process the Credit Card
        /// </summary>
        /// <param name="target"></param>
        /// <param name="messageName"></param>
        /// <param name="service"></param>
        /// <param name="Log"></param>
        /// <returns></returns>
        private Entity processOperation(Entity target, string messageName, IOrganizationService service, Logs Log)
        {
            // The helper resolves both the gateway and the processor configuration from the target
            // and the organization service.
            CreditCardHelper helper = new CreditCardHelper();
            Utility u = Utility.Instance;

            CreditCardRecordItem rItem = new CreditCardRecordItem();

            TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models.PaymentGateway pGateway = new TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models.PaymentGateway();

            try
            {

                // Get all the Required Attributes, from the Record Item
                rItem = getRequiredAttributes(rItem, target, Log);

                // Get the Gateway that is being Used
                pGateway = helper.DefineGateway(target, service, Log);

                // Set the Credit Card Gateway
                rItem.SelectedGateway = (CreditCardGatewaysEnum)pGateway.gatewayValue;

                // Define Variables
                string tokenName = string.Empty;
                string tokenPassword = string.Empty;
                string tokenSignature = string.Empty;
                string tokenEndpoints = string.Empty;

                // Retrieve the CC Processor Settings from the Helper
                Configuration CCSettings = helper.getConfig(service, Log);

                // The gateway is chosen by comparing the resolved integer with the enum values.
                // This branch reads three configuration parameters and passes them, with
                // CCSettings, to DeleteTokenProfile.
                if (pGateway.gatewayValue == (int)CreditCardGatewaysEnum.Stripe)
                {
                    string StripeToken = Utility.getParameter(Resources.CONFIGURATION_STRIPE_TOKEN, service, Log);
                    string StripeCustomer = Utility.getParameter(Resources.CONFIGURATION_STRIPE_CUSTOMER_ID, service, Log);
                    string StripeTokenEndpoint = Utility.getParameter(Resources.CONFIGURATION_STRIPE_END_POINT, service, Log);

                    // Execute the Relevant Operation
                    EncryptionResponse responseObj = new AuthorizeNetCreditCardHelper(StripeToken, StripeCustomer, StripeTokenEndpoint, CCSettings).DeleteTokenProfile(rItem, Log);
                }

                else if (pGateway.gatewayValue == (int)CreditCardGatewaysEnum.Bluepay)
                {
                    string bluepayToken = Utility.getParameter(Resources.CONFIGURATION_BLUEPAY_TOKEN, service, Log);
                    // This branch needs only the token parameter along with CCSettings.
                    EncryptionResponse responseObj = new StripeCardProcessor(bluepayToken, CCSettings).DeleteTokenProfile(rItem, Log);
                }
                else
                {
                    // Any other gateway value makes no processor call and only writes a forced log
                    // entry.
                    Log.Forced(Resources.ERROR_SELECT_DEFAULT_SUCCESS);
                }

                Log.Info(Resources.TRACE_UPDATE_WASSUCESSFUL);
                Log.Info(Resources.TRACE_UPDATE_CARDSTATUS);

                return target;
            }
            catch
            {
                // An exception from attribute mapping, gateway lookup, configuration reads or the
                // processor is logged as forced and swallowed. The target comes back unchanged on
                // both paths.
                Log.Forced(Resources.ERROR_SERVICE_UNAVAILABLE);
                return target;
            }
        }


        /// <summary>
        /// Retrieve the Required Attributes
        /// </summary>
        /// <param name="record"></param>
        /// <param name="entity"></param>
        /// <param name="Log"></param>
        /// <returns></returns>
        private CreditCardRecordItem getRequiredAttributes(CreditCardRecordItem record, Entity entity, Logs Log)
        {
            Log.Trace(Resources.TRACE_RETRIEVING_ATTRIBUTES);

            // Each field is copied only when the entity contains that column, so missing columns
            // leave the record item's existing values in place.
            if (entity.Contains(Resources.ENTITY_CREDITCARD_CARD_NUMBER)) record.CardNumber = entity[Resources.ENTITY_CREDITCARD_CARD_NUMBER].ToString();
            if (entity.Contains(Resources.ENTITY_CREDITCARD_NAMEONCARD)) record.NameOnCard = entity[Resources.ENTITY_CREDITCARD_NAMEONCARD].ToString();
            if (entity.Contains(Resources.ENTITY_CREDITCARD_ENCRYPTED_TOKEN)) record.EncryptedToken = entity[Resources.ENTITY_CREDITCARD_ENCRYPTED_TOKEN].ToString();
            if (entity.Contains(Resources.ENTITY_CREDITCARD_CCV)) record.CCV = entity[Resources.ENTITY_CREDITCARD_CCV].ToString();
            // The value is cast directly to bool, so the column must hold a boolean; any other
            // type throws, and processOperation's catch handles it.
            if (entity.Contains(Resources.ENTITY_CREDITCARD_WASSUCCESSFUL)) record.IsValidToken = (bool)entity[Resources.ENTITY_CREDITCARD_WASSUCCESSFUL];

            if (entity.Contains(Resources.ENTITY_CREDITCARD_CARDSTATUS)) record.CardStatus = entity[Resources.ENTITY_CREDITCARD_CARDSTATUS].ToString();
            // The expiration month and year are read through Utility.GetAttributeValue_Int, not
            // through ToString like the text fields above.
            if (entity.Contains(Resources.ENTITY_CREDITCARD_EXPIRATION_MONTH)) record.ExpirationMonth = Utility.GetAttributeValue_Int(Resources.ENTITY_CREDITCARD_EXPIRATION_MONTH, entity);
            if (entity.Contains(Resources.ENTITY_CREDITCARD_EXPIRATION_YEAR)) record.ExpirationYear = Utility.GetAttributeValue_Int(Resources.ENTITY_CREDITCARD_EXPIRATION_YEAR, entity);

            return record;
        }

    }
}
