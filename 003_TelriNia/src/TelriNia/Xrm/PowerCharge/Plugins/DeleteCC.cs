/*
 * Runs on the Delete of a po_creditcard record and removes the card's customer profile at its
 * payment gateway. One LocalSettings object carries the service, the retrieved record, the log
 * reference and list, the debug flag and the gateway value through every helper call, and
 * fncGetGateway refreshes it. Only the Authorize.Net gateway triggers a profile delete: BeanStream
 * and ePN finish with nothing done, and other values are logged and refused. Exceptions are logged
 * and passed to fncEncryptionAborted instead of being rethrown, and the gathered logs are sent on
 * both the success path and the exception path.
 */
using System;
using System.Diagnostics;

//SDK
using Microsoft.Xrm.Sdk;

using TelriNia.PowerCharge.EncryptCreditCard.Models; 
using TelriNia.PowerCharge.EncryptCreditCard.Functions;
using CreditCardEncryption;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class DeleteCC : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            CreditCard crdtCard = new CreditCard();
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings locSettings = new TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings();
            Functions fncs = new Functions();
            
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            StackFrame frame = new StackFrame(1, true);            
            if (tracingService == null) { throw new InvalidPluginExecutionException("tracingService not initialized"); }

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Messages are compared in lower case, and the lower-case name is stored as the
            // operation for the helpers.
            if (context.MessageName.ToLower() != "delete") { return; }
            locSettings.operation = context.MessageName.ToLower();

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            locSettings.service = factory.CreateOrganizationService(context.UserId);

            #region Validate Inputs and Start Logger

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference target = (EntityReference)context.InputParameters["Target"];
                // A target of any other entity is logged through fncLog_Forced and ends the run.
                if (target.LogicalName != "po_creditcard") { fncs.fncLog_Forced(this.GetType().ToString() + " context.InputParameters.Contains Target. This is not my entity so we are leaving.", locSettings); return; }

                // Delete supplies only a reference, so the record is read for its name, gateway
                // and profile fields. The log reference starts as the record id, and a new
                // EntityCollection collects the logs.
                locSettings.Entity = locSettings.service.Retrieve(target.LogicalName, target.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet("po_name", "po_gateway", "po_cim_customer_profile_id", "po_cim_payment_profile_id", "po_arb_subscription_id", "po_cim_customer_payment_profile_id"));
                locSettings.logReference = locSettings.Entity.Id.ToString();
                locSettings.logList = new EntityCollection();
            }
            else
            {
                return;
            }
            tracingService.Trace("Entering into DeleteCC plugin");

            try
            {
                #endregion
                locSettings.debug = fncs.fncGetDebugValue(locSettings, tracingService);
                // A card without a name keeps the record id as its log reference.
                locSettings.logReference = locSettings.Entity.GetAttributeValue<string>("po_name") ?? locSettings.logReference;
                // The card name shown in the start message is that log reference.
                crdtCard.nameOnCard = locSettings.logReference;

                // The gateway must be settled before the switch below, which reads
                // locSettings.gatewayValue.
                locSettings = fncGetGateway(locSettings, fncs, tracingService);


                string strMessage = "Finished Gathering tha CRMSettings and ACHEntity. Starting to Undo Encryption for Log Reference: " + crdtCard.nameOnCard + ".";
                fncs.fncLog_Forced(strMessage, locSettings);


                switch (locSettings.gatewayValue)
                {
                    // Authorize.Net is the only gateway with a delete action, and its encryptor
                    // receives the whole settings object.
                    case (int)Gateways.AuthorizeNet:
                        AuthorizeNetCardEncryptor objAn = new AuthorizeNetCardEncryptor();
                        objAn.DeleteCustomerProfile(locSettings, fncs, tracingService);
                        break;
                    case (int)Gateways.BeanStream:
                        break;
                    case (int)Gateways.ePN:
                        break;
                    default:
                        // Any other gateway value is logged as refused, and the method returns
                        // here.
                        fncs.fncLog_Forced("We refuse to start processing because we have an unhandled Gateway Selected", locSettings);
                        tracingService.Trace("Exiting DeleteCC plugin due to unhandled gateway");
                        return;
                }
            }
            catch (Exception exception)
            {
                // The return value of fncLog_Exception and the card record go to
                // fncEncryptionAborted. The logs gathered up to the failure are then still sent.
                fncs.fncEncryptionAborted(fncs.fncLog_Exception(exception, locSettings), locSettings.Entity);
                tracingService.Trace("Exiting DeleteCC plugin due to exception");
                //Sending Logs
                fncs.sendLogs(locSettings);
                return;
            }
            tracingService.Trace("Exiting DeleteCC plugin");
            //Sending Logs
            fncs.sendLogs(locSettings);
        }

        /// <summary>
        /// fncDefineGateway runs first, and the gatewayValue it returns picks the path. For Default
        /// or SelectGateway, po_EncryptCC.fncGetDefaultGateway supplies the settings object that
        /// comes back, while any other value is returned as is. Each helper returns the
        /// LocalSettings, so the reference is reassigned after every call.
        /// </summary>
        private TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings fncGetGateway(TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings parameters, Functions fncs, ITracingService tracingService)
        {
            tracingService.Trace("Entering into fncGetGateway plugin");
            parameters = fncs.fncDefineGateway(parameters);
            int iGateway = parameters.gatewayValue;
            switch (iGateway)
            {
                case (int)Gateways.Default:
                case (int)Gateways.SelectGateway:
                    po_EncryptCC objEncryptCC = new po_EncryptCC();
                    parameters = objEncryptCC.fncGetDefaultGateway(parameters, fncs, tracingService);
                    break;
                default:
                    break;
            }
            tracingService.Trace("Exiting fncGetGateway plugin");
            return parameters;
        }

    }
}
