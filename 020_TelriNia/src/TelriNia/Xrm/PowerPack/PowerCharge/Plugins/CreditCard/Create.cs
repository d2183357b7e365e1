/*
 * Runs as a Dataverse plugin on the Create message of pc_creditcard. It turns the card data on the
 * record being saved into a gateway response and writes that response back onto the same record.
 * Execute checks the context, then the registration and the encryption keys, and passes the target
 * to writeActionToEntity. That method reads the form values, picks a gateway, loads that gateway's
 * parameters and calls its client. Every message goes into one Logs object, which is published as
 * the LogsOutput output parameter that CreateLogs reads, and errors in the main work are logged
 * rather than thrown.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Net;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models;
using App.CreditCard;
using Microsoft.Xrm.Sdk.Client;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    using Configuration = Models.Configuration;

    public class Create : IPlugin
    {
        public static int Location = 0;
        public void Execute(IServiceProvider serviceProvider)
        {
            #region Required Logic
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Without a tracer the plugin stops here; the catch inside the finally block below
            // also relies on it to report output failures.
            if (tracer == null) throw new InvalidPluginExecutionException("Không có tracer");

            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // ToUpper makes the check case-insensitive, so "create" and "Create" both pass; any
            // other message is rejected.
            if (pluginContext.MessageName.ToUpper() != "CREATE") throw new InvalidPluginExecutionException("This plugin must be executed in the 'Create' message");
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls through this service run as the user who triggered the plugin, so that user's
            // privileges apply to the reads the helpers make through it.
            IOrganizationService service = factory.CreateOrganizationService(pluginContext.UserId);

            // Sets TLS 1.2 for outbound connections made through ServicePointManager in this
            // process before any gateway call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Logs logs = new Logs();
            logs.setTracer(tracer);

            Entity target = new Entity();
            // Both checks are needed: a missing Target, or one that is not an Entity, ends the
            // plugin with an error before any work starts.
            if (pluginContext.InputParameters.Contains("Target") && pluginContext.InputParameters["Target"] is Entity)
            {
                // This is the Target entity being created, so values written to it go into the
                // record being saved.
                target = (Entity)pluginContext.InputParameters["Target"];
                logs.Trace(String.Format("Triggering entity logical name is {0} and id is {1}", target.LogicalName, target.Id));
                if (target.LogicalName != "pc_creditcard")
                {
                    throw new InvalidPluginExecutionException("This plugin must be executed in the 'Credit Card' entity");
                }
            }
            else
            {
                throw new InvalidPluginExecutionException("This plugin must be executed with the 'Target' attribute set");
            }
            #endregion
            
            // Any exception from the checks or the gateway call is caught and passed to
            // logs.Forced instead of being rethrown, so the record is still saved with whatever
            // fields were written before the failure.
            try
            {
                logs.Trace("Checking for VPos Registration");
                Utility.checkRegistration(service, serviceProvider, pluginContext, logs);

                logs.Trace("Checking for encryption keys");
                Utility.checkEncryptionKeys(service, logs);

                target = writeActionToEntity(target, pluginContext.MessageName.ToLower(), service, logs);
            }
            catch (Exception error)
            {
                logs.Forced(error.Message);
            }
            finally
            {
               try {
                    logs.Trace("Writign logs to output");
                    // WRITE THE LOGS TO THE OUTPUT PARAMETERS
                    pluginContext.OutputParameters["LogsOutput"] = null;
                    // CreateLogs casts this value to Dictionary<string, string>, so the entries
                    // must come back in that shape for log records to be created from them.
                    pluginContext.OutputParameters["LogsOutput"] = logs.getLogs();
                }
                catch (Exception e)
                {
                    // A failure to publish the logs only reaches the trace and is not raised to
                    // the caller.
                    tracer.Trace("Error writing to output: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Fills crmEntity from the chosen gateway's response and returns it; if the form values
        /// cannot be read, it writes a failure response instead and skips the gateway entirely.
        /// </summary>
        private Entity writeActionToEntity(Entity crmEntity, string messageName, IOrganizationService service, Logs logs)
        {
            bool errorEncountered = false;

            PaymentGateway gateway= new PaymentGateway();
            CreditCardHelper helper = new CreditCardHelper();
            Utility utility = Utility.Instance;
            CreditCardRecordItem request = new CreditCardRecordItem();
            EncryptionResponse actionResponse = new EncryptionResponse();

            // GET THE FORM VALUES
            errorEncountered = !helper.getFormValues(request, crmEntity, logs);

            // getFormValues reports success as true, so its result is negated; on failure no
            // gateway is called and pc_processing_type is not set.
            if (errorEncountered)
            {
                // RETURN AN ERROR 
                Entity formData = TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Utility.writeToEntity(crmEntity, TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers.Utility.failEncryption("Could not collect data from the form", logs), logs);
                return crmEntity;
            } else {

                logs.Info("Defining gateway for current credit card");
                // DEFINE THE GATEWAY
                gateway = helper.DefineGateway(crmEntity, service, logs);
                // The numeric gateway value is cast straight to the enum, so it has to match one
                // of CreditCardGatewaysEnum's values for a branch below to pick a client.
                request.SelectedGateway = (CreditCardGatewaysEnum)gateway.gatewayValue;

                // Get Configuration
                Configuration config = helper.getConfig(service, logs);

                #region Get Credentials
                // Each branch reads its gateway's settings by name through getParameter and calls
                // that client with the request and config. If gatewayValue matches none of the
                // five branches, actionResponse stays the empty EncryptionResponse created above,
                // and that empty response is what gets written.
                if (gateway.gatewayValue == (int)CreditCardGatewaysEnum.ePN){
                    string ePNUsername = Utility.getParameter("ePN_Username", service, logs);
                    string ePNPassword = Utility.getParameter("ePN_Password", service, logs);
                    string ePNEndpoint = Utility.getParameter("ePN_CreateToken_base", service, logs);
                    actionResponse = new EpnHelper(ePNUsername, ePNPassword, ePNEndpoint, config).CreateToken(request, logs);
                } else if (gateway.gatewayValue == (int)CreditCardGatewaysEnum.Helcim){
                    string NMIAPIKey = Utility.getParameter("NMI_API_Key", service, logs);
                    string NMIEndpoint = Utility.getParameter("NMI_CreateToken_base", service, logs);
                    string lowValue = Utility.getParameter("NMI_LowRisk", service, logs);
                    string highValue = Utility.getParameter("NMI_HighRisk", service, logs);
                    actionResponse = new HelcimCreditCardHelper(NMIAPIKey, NMIEndpoint, lowValue, highValue, config).CreateToken(request, logs);
                }
                else if (gateway.gatewayValue == (int)CreditCardGatewaysEnum.Bambora)
                {
                    string PayflowEndpoint =                        Utility.getParameter("PayFlow_Endpoint_Base",           service, logs);
                    string PayflowCreditCardAccount =               Utility.getParameter("PayFlow_Vault_Credit_Card_Account", service, logs);
                    string PayflowPartner =                         Utility.getParameter("PayFlow_Partner",                 service, logs);
                    string PayflowUser =                            Utility.getParameter("PayFlow_User",                    service, logs);
                    // This client's method is EncryptCard rather than CreateToken, but its result
                    // is written to the entity in the same way.
                    actionResponse = new BamboraGatewayClient(PayflowEndpoint, PayflowCreditCardAccount, PayflowPartner, PayflowUser, config).EncryptCard(request, logs);
                }
                else if (gateway.gatewayValue == (int)CreditCardGatewaysEnum.AuthorizeNet)
                {
                    string gatewayWPMerchantID = Utility.getParameter("Worldpay_Merchant_ID", service, logs);
                    string WPEEndpoint = Utility.getParameter("Worldpay_Endpoint",          service, logs);
                    string WPE_returnURL = Utility.getParameter("Worldpay_returnURL",       service, logs);
                    actionResponse = new AuthorizeNetCreditCardHelper(gatewayWPMerchantID, WPEEndpoint, WPE_returnURL, config).CreateToken(request, logs);
                }
                else if (gateway.gatewayValue == (int)CreditCardGatewaysEnum.Stripe)
                {
                    string stripeApiKey = Utility.getParameter("Stripe_API_Key", service, logs);
                    actionResponse = new StripeCardProcessor(stripeApiKey, config).CreateToken(request, logs);
                }
                #endregion

                logs.Info("Saving response data to credit card record");
                logs.Info("Transaction Response was as follows:");

                crmEntity = Utility.writeToEntity(crmEntity, actionResponse, logs);
                OptionSetValue newMessageType = new OptionSetValue();
                newMessageType.Value = gateway.gatewayValue;
                // Records which gateway handled the card as an option-set value equal to
                // gatewayValue.
                crmEntity["pc_processing_type"] = newMessageType;

                return crmEntity;
            }            
        }
    }
}
