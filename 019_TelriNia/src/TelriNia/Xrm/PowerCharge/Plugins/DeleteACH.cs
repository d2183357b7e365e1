/*
 * On a Delete of a new_achaccount record, retrieves the account's bank and token fields, runs
 * registration and encryption-key checks, and asks the gateway chosen for the record to delete its
 * token profile. Messages are collected in a Logs object throughout. A finally block then turns
 * them into new_logs records, filtered by the log-configuration parameter, whether or not the
 * deletion succeeded. Errors in the main path and inside deleteToken are traced or logged, never
 * rethrown, so this plugin does not block the delete operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers;
using System.Runtime.Serialization.Json;
using System.IO;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
using AchPayments;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class DeleteACH : IPlugin
    {
        #region IPlugin interface ===> Execute()
        public void Execute(IServiceProvider serviceProvider)
        {

            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // A missing tracing service stops the plugin with an InvalidPluginExecutionException,
            // which the platform reports to the caller.
            if (tracer == null) throw new InvalidPluginExecutionException("Failed to map Itracing service.");

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The check ignores case, so a registration on any other message exits at once without
            // creating the organization service.
            if (context.MessageName.ToUpper() != "DELETE") return;
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // :::: TLS 1.2 Support Code
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // :::: this is for logging
            Logs _tracing = new Logs();
            // Logs collects messages alongside the platform tracer; its collected entries are what
            // the finally block turns into records.
            _tracing.setTracer(tracer);

            Entity entity = new Entity();
            // Delete passes an EntityReference, not an Entity. Any other Target shape returns
            // before the try, so the finally logging is skipped as well.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entityReference = (EntityReference)context.InputParameters["Target"];
                if (entityReference.LogicalName != "new_achaccount")
                {
                    tracer.Trace("this is not an ach entity");
                    return;
                }

                // The reference carries only the id, so the bank, token and gateway fields are
                // fetched here for deleteToken and DefineGateway.
                entity = service.Retrieve(entityReference.LogicalName, entityReference.Id, new ColumnSet("new_name",
                    "new_accountnumber",
                    "new_encryptedtoken",
                    "new_validtoken",
                    "new_validtokenstatus",
                    "new_routingnumber",
                    "new_achtype",
                    "new_achentity",
                    "new_bankname",
                    "pcharge_gateway"));

            }
            else
            {
                return;
            }

            try
            {


                _tracing.setName("ACH");
                tracer.Trace("Tracing Class object successfully initiated");

                // These checks run before the deletion; if either throws, the catch below only
                // traces it and deleteToken is never reached.
                Utility.checkRegistration(service, serviceProvider, context, _tracing);
                tracer.Trace("Tracing RegistrationID successful");

                Utility.checkEncryptionKeys(service, _tracing);

                // :::: this is the plugin logic :::: Deleting Entity Token..

                entity = deleteToken(entity, context.MessageName.ToLower(), service, _tracing);

            }
            catch (System.Exception ex)
            {
                // The full exception text is traced and swallowed; the finally block still writes
                // the collected logs.
                tracer.Trace("Error on Plugin: {0}", new object[] { ex.ToString() });
            }
            finally
            {
                // :::: Final steps for logging
                try
                {
                    _tracing.Info("Creating Logs:");
                    string logLevel = Utility.getParameter("log-configuration", service, _tracing);

                    // Each key is parsed like "x]y [z]w": the trimmed part after the second ']'
                    // ("w") becomes the record name. A key with fewer than two ']' throws, and the
                    // catch below ends log creation for the remaining entries.
                    foreach (KeyValuePair<string, string> requestMessage in _tracing.getLogs())
                    {

                        string[] logData = requestMessage.Key.Split(']');
                        string requestType = requestMessage.Value;

                        string logMessage = logData[1];
                        while (logMessage.Contains('[')) // remove line number and message type from the message.
                        {
                            int firstIndex = logMessage.IndexOf('[');
                            logMessage = logMessage.Remove(firstIndex, 1);
                        }
                        logMessage = logMessage.Trim();
                        string logLineNo = logData[2].Trim();

                        // Create a log entity
                        Entity logEntity = new Entity();

                        // max length is 450 characters.
                        if (logLineNo.Length > 450) logLineNo = logLineNo.Substring(0, 450);

                        logEntity.LogicalName = "new_logs";
                        logEntity["new_name"] = logLineNo;
                        // Content is a fixed label, and unlike the records from CreateLogsACH,
                        // these carry no link to the account.
                        logEntity["new_content"] = "Post Image";

                        // A record is created when the entry's own value or the configured level
                        // equals "all", ignoring case.
                        if (requestType.ToLower() == "all" || logLevel.ToLower() == "all")
                        {
                            Guid logId = service.Create(logEntity);
                        }
                    }


                }
                catch (Exception ex)
                {
                    _tracing.Trace("Error on logging. E:" + ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Maps the entity to an ACHRecordItem, picks the gateway with DefineGateway, then builds
        /// the matching gateway helper from configuration parameters and calls DeleteTokenProfile.
        /// The entity comes back unchanged on both success and failure, and the gateway response is
        /// not inspected.
        /// </summary>
        private Entity deleteToken(Entity _entity, string _messageName, IOrganizationService _service, Logs _tracing)
        {
            ACHHelper achHelper = new ACHHelper();
            Utility util = Utility.Instance;

            #region :::: Variables
            ACHRecordItem _achEntity = new ACHRecordItem();
            PaymentGateway _paymentGateway = new PaymentGateway();
            #endregion

            try
            {

                //:::: Getting ACH Entity values
                _achEntity = getACHRecordAttributeValues(_achEntity, _entity, _tracing);

                //:::: Getting gateway based on the transaction value.
                _paymentGateway = achHelper.DefineGateway(_entity, _service, _tracing);

                //:::: Check what gateway are we using here..
                _achEntity.SelectedGateway = (ACHGatewaysEnum)_paymentGateway.gatewayValue;

                // This shared configuration is passed into whichever gateway helper is built
                // below.
                Configuration _achConfig = achHelper.getConfig(_service, _tracing);

                // :::: if payment gateway is BluePay
                if (_paymentGateway.gatewayValue == (int)ACHGatewaysEnum.AuthorizeNet)
                {
                    //:::: Delete Transaction for BluePay
                    #region ::::Variables
                    string constAccountID = Utility.getParameter("ACH-BluePay-AccountID", _service, _tracing); // Account ID
                    string constSecretKey = Utility.getParameter("ACH-BluePay-SecretKey", _service, _tracing); // Transaction Key
                    string constMode = Utility.getParameter("ACH-BluePay-Mode", _service, _tracing);
                    #endregion

                    // The three parameters read above are passed in order as account id, secret
                    // key and mode, together with the shared configuration.
                    AuthorizeNetAchHelper _authorizeNet = new AuthorizeNetAchHelper(constAccountID, constSecretKey,
                        constMode, _achConfig);

                    EncryptionResponse _authorizeNetResponse = _authorizeNet.DeleteTokenProfile( _achEntity, _tracing);

                }

                else if (_paymentGateway.gatewayValue == (int)ACHGatewaysEnum.Stripe)
                {
                    //:::: Delete Transaction for FluidPay
                    #region ::::Variables
                    string fluidPayKey = Utility.getParameter("ACH-FluidPay-Key", _service, _tracing);
                    #endregion

                    // This branch needs only one key parameter plus the shared configuration.
                    StripeAchHelper stripeAPI = new StripeAchHelper(fluidPayKey, _achConfig);
                    EncryptionResponse _stripeResponse = stripeAPI.DeleteTokenProfile( _achEntity, _tracing);

                }
                else
                {
                    // Any other gateway value deletes nothing, yet still reaches the success
                    // messages below.
                    _tracing.Forced("Wrong Gateway");
                }




                _tracing.Info("rating###:" + Utility.rate);
                _tracing.Info("Deleting ACH successful");

                return _entity;
            }
            catch
            {
                // Any exception from the mapping, the gateway lookup or the helper calls is
                // swallowed here; only a forced log entry records it.
                _tracing.Forced("Error on deleting Token Profile");
                return _entity;
            }

        }

        /// <summary>
        /// Copies each attribute only when the entity contains it, so fields absent from the
        /// retrieve keep the item's defaults. The same item that was passed in is filled and
        /// returned.
        /// </summary>
        private ACHRecordItem getACHRecordAttributeValues(ACHRecordItem _achRecordItem, Entity _targetEntity, Logs _tracing)
        {
            _tracing.Trace("Getting ACH attributes");
            if (_targetEntity.Contains("new_accountnumber")) _achRecordItem.AccountNumber = _targetEntity["new_accountnumber"].ToString();
            if (_targetEntity.Contains("new_routingnumber")) _achRecordItem.RoutingNumber = _targetEntity["new_routingnumber"].ToString();
            if (_targetEntity.Contains("new_name")) _achRecordItem.AccountName = _targetEntity["new_name"].ToString();
            if (_targetEntity.Contains("new_encryptedtoken")) _achRecordItem.EncryptedToken = _targetEntity["new_encryptedtoken"].ToString();
            // new_validtoken is cast directly, so it must hold a boolean when present.
            if (_targetEntity.Contains("new_validtoken")) _achRecordItem.IsValidToken = (bool)_targetEntity["new_validtoken"];
            if (_targetEntity.Contains("new_validtokenstatus")) _achRecordItem.AccountStatus = _targetEntity["new_validtokenstatus"].ToString();
            if (_targetEntity.Contains("new_bankname")) _achRecordItem.BankName = _targetEntity["new_bankname"].ToString();
           
            _tracing.Trace("Getting ACH attributes .. Done");
            return _achRecordItem;
        }

    }
}
