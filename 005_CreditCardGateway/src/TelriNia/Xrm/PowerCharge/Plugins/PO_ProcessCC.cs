/*
 * Charges a credit card record when the platform hands it to the plugin: it validates the target,
 * checks the license, handles pre-authorized and zero-total orders directly, and otherwise loads
 * the linked payment method and dispatches to a gateway processor. A single LocalSettings instance
 * carries the organization service, the target entity, the resolved gateway and the abortPlugin
 * flag through every helper, and each helper reports failure by setting that flag rather than
 * throwing. The steps must run in order: rgb and key are read before the payment method is
 * decrypted, and the payment method fills gatewayValue before dispatch. After a successful
 * dispatch the gateway's statuscode and statecode are moved off the entity, the rest is saved, and
 * the state is then applied with a SetStateRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Web;
using Microsoft.Xrm.Sdk.Metadata;

using CreditCardGateway;
using TelriNia.PowerCharge.ProcessCreditCard.Functions;
using TelriNia.Xrm.PowerPack.Registration;
using CreditCard = TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Stateless plugin: all per-run state lives in locals and the LocalSettings instance created
    /// inside Execute, so one instance can serve concurrent executions.
    /// </summary>
    public class po_ProcessCC : IPlugin
    {
        public po_ProcessCC() { }
        /// <summary>
        /// Entry point; leaves early through fncFailThisTransaction on every validation failure,
        /// and any exception from the main block ends with the record moved to state 1 with a
        /// failure status code.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // cc is filled step by step: total from the target, then token, expiry, address and
            // status from the payment method record.
            CreditCard cc = new CreditCard();
            LocalSettings Settings = new LocalSettings();
            // Functions is passed into nearly every helper, so logging and failure handling stay
            // in one place.
            Functions Functions = new Functions();

            // Preset to 1 so the pre-authorized and zero-total paths below can write statecode
            // without setting it themselves.
            Settings.objStateCode.Value = 1;

            ITracingService tracingService =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            tracingService.Trace("Initilizing plugin version: 1.0.0.2");

            if (tracingService == null)
                throw new InvalidPluginExecutionException("tracingService is null.");

            IPluginExecutionContext context =
                (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(
                    typeof(IOrganizationServiceFactory));

            // Calls run as the user who triggered the plugin, so that user's privileges apply to
            // every read and write below.
            Settings.service = serviceFactory.CreateOrganizationService(context.UserId);
            Settings.logList = new EntityCollection();

            // Only an Entity target is accepted; a missing Target or an EntityReference target
            // fails the run before anything else is read.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                Settings.Entity = (Entity)context.InputParameters["Target"];
                // The record id is kept as a string so log entries can point back to this credit
                // card until MatchLogsReferenceToOrderNumber re-points them.
                Settings.logReference = Settings.Entity.Id.ToString();

                // Any other entity type fails immediately, because every later step reads
                // po_creditcard attributes.
                if (Settings.Entity.LogicalName != "po_creditcard")
                {
                    string strProcessFailMsg = "Error: You can only use the PO Process Credit Card for Credit Cards.";
                    Functions.fncFailThisTransaction(strProcessFailMsg, Settings, Functions, tracingService);
                    return;
                }
            }
            else
            {
                string strProcessFailMsg = "PO Process Credit Card was called from an entity other than Credit Card.";
                Functions.fncFailThisTransaction(strProcessFailMsg, Settings, Functions, tracingService);
                return;
            }

            try
            {
                tracingService.Trace("Get Entity");

                // Fetched before the first fncLog call so the Settings passed to later logging
                // already carries the debug value.
                Settings.debug = Functions.fncGetDebugValue(Settings, tracingService);
                string strLogMessage = "Getting Gateway configuration.";

                Functions.fncLog(strLogMessage, Settings, tracingService);

                tracingService.Trace("Create object of the ConfigEntityInfo class." +
                    "This tells the validation what is the name of the config entity, " +
                    "and the names of its key and value fields");
                try
                {
                    tracingService.Trace("Checking licence registration");

                    // A stored key that is the "NOTFOUND" result or shorter than 100 characters is
                    // rejected before the full registration check runs.
                    string strLicenseKey = Functions.fncGetParameter("licenseKey", Settings, tracingService);
                    if (strLicenseKey == "NOTFOUND" || strLicenseKey.Length < 100)
                    {
                        string strProcessFailMsg = "License key not found, inactive or not valid." +
                                " Please contact your Administrator.";
                        tracingService.Trace("Registration code is empty");
                        Functions.fncFailThisTransaction(strProcessFailMsg, Settings, Functions, tracingService);
                        return;
                    }

                    // Builds "organizationId|organizationName", for example "<guid>|Contoso", and
                    // passes it through Encryption.GetOutput.
                    string licenseMessage = context.OrganizationId.ToString() + "|" + context.OrganizationName;

                    string licenseKeyCheck = Encryption.GetOutput(licenseMessage);

                    // Create an instance of the LicenseKey.
                    LicenseKeyStatus lks =
                        new LicenseKeyStatus(new ConfigEntityInfo()
                        {
                            EntityName = "po_configsettings",
                            NameField = "po_name",
                            ValueField = "po_value",
                            NameFieldValue = "licenseKey"
                        }, "LICENSE_CHECK_KEY_PLACEHOLDER", serviceProvider);

                    // LicenseKeyStatus reads the po_configsettings row whose po_name is
                    // licenseKey; if the registration is not confirmed, the run fails and no
                    // gateway is contacted.
                    if (!lks.CurrentRegistrationConfirmed)

                    {
                        string strLogUpdate = "License not found" +
                            " Please contact your Administrator.";
                        tracingService.Trace("Invlaid Key");
                        Functions.fncFailThisTransaction(strLogUpdate, Settings, Functions, tracingService);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the license check is logged and ends the run without
                    // changing the record.
                    Functions.fncLog_Exception(ex, Settings, Functions, tracingService);
                    tracingService.Trace("Finished Checking license for transaction");
                    return;
                }


                // When po_defaultprocessingmode is true, the order is marked approved and saved as
                // it is; no payment method is loaded and no gateway is called.
                if (Settings.Entity.Contains("po_defaultprocessingmode") && Settings.Entity.GetAttributeValue<bool>("po_defaultprocessingmode") == true)
                {
                    tracingService.Trace("We are PreAuthed, setting order with Review");
                    Functions.fncLog_Forced("PreAuthorized", Settings, tracingService);
                    Settings.Entity["statecode"] = Settings.objStateCode;
                    // The status code is written into the shared objStatusCode and then onto the
                    // entity, together with the preset state 1.
                    Settings.objStatusCode.Value = 936710000;
                    Settings.Entity["statuscode"] = Settings.objStatusCode;
                    Settings.Entity["po_ordernumber"] = Settings.CRMOrderNumber;
                    Settings.Entity["po_processingresult"] = "Approved";
                    Settings.Entity["po_receiptcode"] = "Approved";
                    Settings.Entity["po_processingendtime"] = DateTime.Now;
                    Settings.service.Update(Settings.Entity);
                    Functions.fncLog_Forced("Work with Order Now", Settings, tracingService);
                    return;
                }

                // The Money amount becomes a string; for example 25.50 becomes "25.50". A missing
                // total is treated as "0.00".
                if (Settings.Entity.Contains("po_total"))
                {
                    cc.total = ((Money)Settings.Entity["po_total"]).Value.ToString();
                    tracingService.Trace("cc.total: " + cc.total);
                }
                else
                {
                    Functions.fncLog("cc.total not included as part of the target", Settings, tracingService);
                    cc.total = "0.00";
                    tracingService.Trace("cc.total: 0.00 ");
                }
                // Only a total that parses to exactly 0 takes this path; it saves the record with
                // receipt code "1_Cancelled" and skips the gateway.
                if (Convert.ToDouble(cc.total) == 0)

                {
                    Functions.fncLog("Cancelled Required Fields", Settings, tracingService);
                    Settings.Entity["statecode"] = Settings.objStateCode;
                    Settings.objStatusCode.Value = 936710000;
                    Settings.Entity["statuscode"] = Settings.objStatusCode;
                    Settings.Entity["po_ordernumber"] = Settings.CRMOrderNumber.ToString();
                    Settings.Entity["po_processingresult"] = "Approved";
                    Settings.Entity["po_receiptcode"] = "1_Cancelled";
                    Settings.Entity["po_processingendtime"] = DateTime.Now;
                    Settings.service.Update(Settings.Entity);
                    Functions.fncLog("Work with Order Now", Settings, tracingService);
                    tracingService.Trace("transaction total was 0.00, skipping processing.");
                    return;
                }

                // The decryption inputs must be loaded here, because
                // fnc_getValuesFromTargetIfApplicable passes Settings.rgb and Settings.key to
                // DecryptString.
                Settings.rgb = Functions.fncGetParameter("rgb", Settings, tracingService);
                Settings.key = Functions.fncGetParameter("key", Settings, tracingService);

                tracingService.Trace("Finished checking register");

                // po_isreturn holds the lookup to the payment method record; without it there is
                // no card to charge.
                if (!Settings.Entity.Contains("po_isreturn"))
                {
                    string strProcessFail = "No credit card transaction determination included as part of the transaction.";
                    Functions.fncFailThisTransaction(strProcessFail, Settings, Functions, tracingService);
                    tracingService.Trace(strProcessFail);
                    tracingService.Trace("Finishing Plugin");
                    return;
                }

                // Retrieves the po_paymentmethod record that po_isreturn points to.
                Entity credentialEntity = fnc_retrieveCredentialEntity(Settings, Functions, tracingService);

                tracingService.Trace("Get the Main Credentials");

                // Copies card details onto cc and sets Settings.gatewayValue from the record's
                // statuscode; on any missing or invalid value it sets abortPlugin.
                cc = fnc_getValuesFromTargetIfApplicable(cc, credentialEntity, Settings, Functions, tracingService);

                tracingService.Trace("Finished checking for NOS Customers");

                if (Settings.abortPlugin)
                    return;

                // Decided only after cc is populated, because fncIsReturn receives both the entity
                // and the card.
                Settings.IsReturn = Functions.fncIsReturn(Settings.Entity, cc, tracingService);
                tracingService.Trace("IsReturn set to " + Settings.IsReturn.ToString());

                // Runs the selected gateway; that call records its outcome on Settings and on
                // Settings.Entity instead of returning a value.
                fncAuthorizeNet(cc, Settings, Functions, tracingService);

                tracingService.Trace("Finished determining Gateway");

                // Runs before the abort check, so the log entries are linked to the order number
                // even when processing failed.
                Functions.MatchLogsReferenceToOrderNumber(Settings.Entity.Id, Settings.CRMOrderNumber, Settings.service, tracingService);

                if (Settings.abortPlugin)
                {
                    tracingService.Trace("Credit Card Processing failed");
                    return;
                }
              

                // The gateway processor must have set both codes on the entity; if either is
                // missing, the indexer throws and the catch below records the failure state.
                OptionSetValue objStatusCode = (OptionSetValue)Settings.Entity["statuscode"];
                OptionSetValue objStateCode = (OptionSetValue)Settings.Entity["statecode"];

                Functions.fncLog("obtained credit card values", Settings, tracingService);
                // Both are removed so that Update writes only the other attributes, and the state
                // change goes through the SetStateRequest below.
                Settings.Entity.Attributes.Remove("statuscode");
                Settings.Entity.Attributes.Remove("statecode");

                Functions.fncLog("******Updating Credit Card with the status code", Settings, tracingService);
                Settings.service.Update(Settings.Entity);

                EntityReference PoCreditCard = new EntityReference(Settings.Entity.LogicalName, Settings.Entity.Id);

                SetStateRequest stateRequest = new SetStateRequest();

                stateRequest.State = objStateCode;
                stateRequest.Status = objStatusCode;
                stateRequest.EntityMoniker = PoCreditCard;

                Functions.fncLog("obtained credit state", Settings, tracingService);
                // Applies the state and status the gateway chose, using the codes captured before
                // they were removed.
                SetStateResponse setStateResponses = (SetStateResponse)Settings.service.Execute(stateRequest);

                Functions.fncLog("obtained credit card status", Settings, tracingService);
                tracingService.Trace("Finished updating credit card");
            }
            catch (Exception ex)
            {
                // Any exception in the main flow is logged, and the record is moved to state 1
                // with a status code different from the success paths.
                Functions.fncLog_Exception(ex, Settings, Functions, tracingService);
                EntityReference creditCardReference = new EntityReference(Settings.Entity.LogicalName, Settings.Entity.Id);

                SetStateRequest stateRequests = new SetStateRequest();

                stateRequests.State = new OptionSetValue(1);
                stateRequests.Status = new OptionSetValue(936710001);
                stateRequests.EntityMoniker = creditCardReference;

                Functions.fncLog("obtained credit state", Settings, tracingService);
                // Settings.Entity was set before the try block, so the record reference is always
                // available here.
                SetStateResponse setStateResponse = (SetStateResponse)Settings.service.Execute(stateRequests);
                tracingService.Trace("Finished updating credit card");
            }

            tracingService.Trace("PO Process Credit Card Finished");
        }

        /// <summary>
        /// Chooses the message from quantityFound: an empty or null value means no Gateway Setting
        /// with that name exists, and any other value means more than one was found.
        /// </summary>
        public void ConfigurationError(string gatewayName, string settingName, string quantityFound,
               LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("ConfigurationError");
            try
            {
                if (string.IsNullOrEmpty(quantityFound))
                {
                    string strFailMsg = "Error: You must create a Gateway Setting named \"" + settingName + "\".";
                    objFunctions.fncFailThisTransaction(strFailMsg, Settings, objFunctions, tracingService);
                    tracingService.Trace(strFailMsg);
                }
                else
                {
                    string strFailMsg = "Error: You must only create one Gateway Setting named \"" + settingName + "\".";
                    objFunctions.fncFailThisTransaction(strFailMsg, Settings, objFunctions, tracingService);
                    tracingService.Trace(strFailMsg);
                    tracingService.Trace("found more than one Setting instead.");
                }
            }
            catch (Exception ex)
            {
                // An exception while failing the transaction is only logged, so a failure inside
                // this method never reaches the caller.
                objFunctions.fncLog_Exception(ex, Settings, objFunctions, tracingService);
                tracingService.Trace("For some reason I failed in ConfigurationError.");
            }
        }

        /// <summary>
        /// Dispatches on Settings.gatewayValue, which the payment method's statuscode set. The
        /// Default value first resolves a concrete gateway from configuration and then calls this
        /// method again with it.
        /// </summary>
        private void fncAuthorizeNet(CreditCard cc, LocalSettings Settings,
            Functions objFunctions, ITracingService tracingService)
        {
            string gatewayName = string.Empty;
            objFunctions.fncLog("Function fncAuthorizeNet is ready to go!", Settings, tracingService);

            tracingService.Trace("Starting fncAuthorizeNet");
            try
            {
                tracingService.Trace("Checking the value of Settings.gatewayValue");
                // Each concrete case stores the gateway name on Settings and hands cc and Settings
                // to that gateway's processor, which writes the outcome back through Settings.
                switch (Settings.gatewayValue)
                {
                    case (int)Gateways.AuthorizeNet:
                        tracingService.Trace("We must use Authorize.Net");
                        Settings.gatewayName = Gateways.AuthorizeNet.ToString();
                        AchPayments.AuthorizeNetPaymentProcessor objAuthorizeNet = new AchPayments.AuthorizeNetPaymentProcessor();
                        objAuthorizeNet.ProcessTransaction(cc, Settings, objFunctions, tracingService);
                        break;

                    case (int)Gateways.Helcim:
                        tracingService.Trace("We must use Helcim");
                        Settings.gatewayName = Gateways.Helcim.ToString();
                        HelcimProcessCreditCard objHelcim = new HelcimProcessCreditCard();
                        objHelcim.ProcessPayment(Settings, cc, objFunctions, tracingService);
                        break;

                    case (int)Gateways.ePN:
                        tracingService.Trace("We must use ePN");
                        Settings.gatewayName = Gateways.ePN.ToString();
                        CreditCardProcessor objepn = new CreditCardProcessor();
                        objepn.ProcessPayment(Settings, cc, objFunctions, tracingService);
                        break;

                    case (int)Gateways.BeanStream:
                        tracingService.Trace("We must use BeanStream");
                        Settings.gatewayName = Gateways.BeanStream.ToString();
                        ProcessCreditCardPlugin objBeanstream = new ProcessCreditCardPlugin();
                        objBeanstream.ProcessPayment(Settings, cc, objFunctions, tracingService);
                        break;

                    // This gateway value is recognised but always refused: the transaction is
                    // failed and abortPlugin is set.
                    case (int)Gateways.BrainTree:
                        tracingService.Trace("We must use BrainTree");
                        Settings.gatewayName = Gateways.BrainTree.ToString();

                        gatewayName = "Unfortunately, we cannot take credit cards via BrainTree.";
                        objFunctions.fncFailThisTransaction(gatewayName, Settings, objFunctions, tracingService);

                        Settings.abortPlugin = true;
                        return;

                    // After fnc_match_CREDENTIALS_to_GATEWAY_credentials, gatewayValue is either
                    // one of the three members fncSetGateway assigns or unchanged with abortPlugin
                    // set; the unchanged case reaches the inner default and returns, so the
                    // recursive call below runs at most once.
                    case (int)Gateways.Default:
                        Settings = fnc_match_CREDENTIALS_to_GATEWAY_credentials(Settings, objFunctions, tracingService);
                        switch (Settings.gatewayValue)
                        {
                            case (int)Gateways.ePN:
                                // The card's status text must carry the lowercase marker for the
                                // resolved gateway; the comparison lowercases cardStatus first, so
                                // letter case in the stored status does not matter.
                                if (!cc.cardStatus.ToLower().Contains("epn biller reference"))
                                {
                                    tracingService.Trace("The card is not set up for ePN");
                                    string strEpnFail = "Error: The credit card for " + cc.nameOnCard + " is not set up for ePN.";
                                    strEpnFail += " Please contact your System Administrator.";
                                    objFunctions.fncFailThisTransaction(strEpnFail, Settings, objFunctions, tracingService);
                                    Settings.abortPlugin = true;
                                }
                                break;

                            case (int)Gateways.BeanStream:
                                if (!cc.cardStatus.ToLower().Contains("bp:reference"))
                                {
                                    tracingService.Trace("The card is not set up for BeanStream");
                                    string strBeanstreamFail = "Error: The credit card for " + cc.nameOnCard + " is not set up for BeanStream.";
                                    strBeanstreamFail += " Please contact your System Administrator.";
                                    objFunctions.fncFailThisTransaction(strBeanstreamFail, Settings, objFunctions, tracingService);
                                    Settings.abortPlugin = true;
                                }
                                break;

                            case (int)Gateways.Helcim:
                                if (!cc.cardStatus.ToLower().Contains("helcim"))
                                {
                                    tracingService.Trace("The card is not set up for Helcim");
                                    string strHelcimFail = "Error: The credit card for " + cc.nameOnCard + " is not set up for Helcim.";
                                    strHelcimFail += " Please contact your System Administrator.";
                                    objFunctions.fncFailThisTransaction(strHelcimFail, Settings, objFunctions, tracingService);
                                    Settings.abortPlugin = true;
                                }
                                break;

                            default:
                                Settings.abortPlugin = true;
                                tracingService.Trace("We don't recognize the processor of this card.  Aborting...");
                                return;
                        }
                        // Recurses only when the card matched the resolved gateway, so the second
                        // call takes one of the concrete cases above.
                        if (Settings.abortPlugin)
                            return;
                        fncAuthorizeNet(cc, Settings, objFunctions, tracingService);
                        break;

                    // Any value outside the enum cases fails the transaction and sets abortPlugin
                    // so Execute stops after matching logs.
                    default:
                        Settings.abortPlugin = true;
                        gatewayName = "Error: We don't recognize this payment processor.";
                        objFunctions.fncFailThisTransaction(gatewayName, Settings, objFunctions, tracingService);
                        tracingService.Trace("We don't recognize this processor.  Aborting...");
                        return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed here; abortPlugin is left as it was, so
                // Execute continues on to its status update.
                objFunctions.fncLog_Exception(ex, Settings, objFunctions, tracingService);
                tracingService.Trace("Leaving with an exception");
                return;
            }

            tracingService.Trace("Leaving function as intended.");
        }

        /// <summary>
        /// Each character is floor(26 * NextDouble() + 65), which falls in 65..90, the letters A to
        /// Z; for example NextDouble 0.5 gives 78, which is 'N'. A new Random is created on every
        /// call, and lowerCase only lowercases the finished string.
        /// </summary>
        private string GenerateRandomString(int characterCount, bool lowerCase)
        {
            StringBuilder str_build = new StringBuilder();
            Random random = new Random();

            char cNext;
            for (int i = 0; i < characterCount; i++)
            {
                cNext = Convert.ToChar(Convert.ToInt32(Math.Floor((26 * random.NextDouble() + 65))));
                str_build.Append(cNext);
            }
            if (lowerCase)
            {
                return str_build.ToString().ToLower();
            }

            return str_build.ToString();
        }

        /// <summary>
        /// Returns the last LengthToReturn characters; for example "123456789" with 4 gives "6789".
        /// A length greater than the string throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetTruncatedFront(string str, int LengthToReturn)
        {
            return str.Substring(str.Length - LengthToReturn, LengthToReturn);
        }

        /// <summary>
        /// Returns the first LengthToReturn characters; for example "123456789" with 4 gives
        /// "1234".
        /// </summary>
        private static string GetTruncatedBack(string str, int LengthToReturn)
        {
            return str.Substring(0, LengthToReturn);
        }

        /// <summary>
        /// Resolves the gateway name from the config parameter loginIdVerificationCode. When that
        /// parameter is empty, the name is derived from credential settings rows and then stored as
        /// a new po_configsettings row, so later runs read it directly. The value "Paypal"
        /// redirects to a credential settings row, and any other value is used as the gateway name
        /// itself.
        /// </summary>
        private LocalSettings fnc_match_CREDENTIALS_to_GATEWAY_credentials(LocalSettings Settings,
            Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Starting Function fnc_match_CREDENTIALS_to_GATEWAY_credentials");

            // Despite its name, this variable holds the stored parameter value, and that value
            // selects the branch below.
            string strErrorMsg = objFunctions.fncGetParameter("loginIdVerificationCode", Settings, tracingService);

            if (string.IsNullOrEmpty(strErrorMsg))
            {
                EntityCollection credentials = new EntityCollection();
                // Each lookup searches po_creditcardsettings for a row whose po_name equals the
                // given text; rows that are not found return null and are skipped.
                Entity TargetCredentials = fnc_retrieveTargetCredentials("po_name", Settings, tracingService);
                Entity tempTargetCreds = fnc_retrieveTargetCredentials("po_gateway", Settings, tracingService);
                Entity PayPalCredentials = fnc_retrieveTargetCredentials("po_businessemail", Settings, tracingService);
                Entity passkeyCredentials = fnc_retrieveTargetCredentials("po_passkey", Settings, tracingService);

                if (TargetCredentials != null) credentials.Entities.Add(TargetCredentials);
                if (tempTargetCreds != null) credentials.Entities.Add(tempTargetCreds);
                if (PayPalCredentials != null) credentials.Entities.Add(PayPalCredentials);
                if (passkeyCredentials != null) credentials.Entities.Add(passkeyCredentials);

                // Exactly one row means its po_name's first word is the gateway name; for example
                // "helcim live" yields "helcim".
                if (credentials.Entities.Count == 1)
                {
                    string credentialName = credentials.Entities[0]["po_name"].ToString();
                    string[] nameWords = credentialName.Split(' ');
                    Settings = fncSetGateway(nameWords[0], Settings, objFunctions, tracingService);
                }
                else if (credentials.Entities.Count == 0)
                {
                    // No matching row means there is nothing to resolve, so the run fails and the
                    // forced log explains where to configure credentials.
                    strErrorMsg = "Error: Please Set Gateway Credentials or a Passkey";
                    objFunctions.fncFailThisTransaction(strErrorMsg, Settings, objFunctions, tracingService);
                    strErrorMsg = "Your system administrator can set Gateway Credentials by Navigating to Power Charge in the northwest menu, followed by Credentials.";
                    strErrorMsg += "  Click on New to create a Gateway Credentials example (Authorize.Net).  Or add a 'passkey' to default Settings.";
                    objFunctions.fncLog_Forced(strErrorMsg, Settings, tracingService);
                    Settings.abortPlugin = true;
                    return Settings;
                }
                else
                {
                    // With several rows, the one with the earliest createdon decides the gateway.
                    Entity MirrorCredentialObject = fnc_retrieve_Earliest_CREDENTIALSentity(credentials, tracingService);
                    string credentialName = MirrorCredentialObject["po_name"].ToString();
                    string[] nameWords = credentialName.Split(' ');

                    Settings = fncSetGateway(nameWords[0], Settings, objFunctions, tracingService);
                }

                if (Settings.abortPlugin)
                    return Settings;

                // Stores the resolved name in lowercase under loginIdVerificationCode, so the next
                // run takes the final else branch. A new row is created on each pass through this
                // branch.
                Entity credentialEntity = new Entity("po_configsettings");
                credentialEntity["po_name"] = "loginIdVerificationCode";
                credentialEntity["po_value"] = Settings.gatewayName.ToLower();
                Settings.service.Create(credentialEntity);
                objFunctions.fncLog_Forced("just created credentialEntity with gateway name: " + Settings.gatewayName.ToLower(), Settings, tracingService);
            }
            else if (strErrorMsg == "Paypal")
            {
                // For "Paypal", the gateway name comes from po_value of the credential settings
                // row named loginIdVerificationCode; that row must exist, or the indexer throws.
                Entity TargetCredentials = fnc_retrieveTargetCredentials("loginIdVerificationCode", Settings, tracingService);
                string credentialGatewayName = TargetCredentials["po_value"].ToString();
                Settings = fncSetGateway(credentialGatewayName, Settings, objFunctions, tracingService);
            }
            else
            {
                Settings = fncSetGateway(strErrorMsg, Settings, objFunctions, tracingService);
            }
            string strCredentialsLogMessage = "Gateway Credentials should be found using: " + Settings.gatewayName.ToLower();

            objFunctions.fncLog(strCredentialsLogMessage, Settings, tracingService);

            tracingService.Trace("We are now checking the Credentials entity");
            return Settings;
        }

        /// <summary>
        /// Returns the po_creditcardsettings row whose po_name equals strSearchField, or null if
        /// none exists. When several match, the earliest created one is returned.
        /// </summary>
        private Entity fnc_retrieveTargetCredentials(string strSearchField,
            LocalSettings Settings, ITracingService tracingService)
        {
            tracingService.Trace("Starting fnc_retrieveTargetCredentials");
            EntityCollection results = new EntityCollection();
            Entity credential = new Entity();

            // The search text is XML-escaped before it is inserted, so quotes or ampersands in it
            // cannot break the FetchXML condition.
            string targetFetch = string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
		    <entity name=""po_creditcardsettings"">
			    <attribute name=""po_name"" />
			    <attribute name=""po_passkey"" />
			    <attribute name=""po_value"" />
			    <attribute name=""createdon"" />
			    <order attribute=""po_name"" descending=""false"" />
			    <filter type=""and"">
				    <condition attribute=""po_name"" operator=""eq"" value=""{0}"" />
			    </filter>
		    </entity>
	    </fetch>", System.Security.SecurityElement.Escape(strSearchField));


            results = Settings.service.RetrieveMultiple(new FetchExpression(targetFetch));

            // Only collections with more than one row reach the earliest-row helper, which reads
            // Entities[0] and so needs at least one.
            if (results.Entities.Count > 1)
                credential = fnc_retrieve_Earliest_CREDENTIALSentity(results, tracingService);
            else if (results.Entities.Count == 0)
                credential = null;
            else
                credential = results.Entities[0];

            tracingService.Trace("Finishing fnc_retrieveTargetCredentials");

            return credential;
        }

        /// <summary>
        /// Linear scan that keeps a row only when its createdon is strictly earlier, so ties
        /// resolve to the first row in collection order. Every row must carry createdon, which the
        /// fetch above requests.
        /// </summary>
        private Entity fnc_retrieve_Earliest_CREDENTIALSentity(EntityCollection colection,
           ITracingService tracingService)
        {
            tracingService.Trace("Starting fnc_retrieve_Earliest_CREDENTIALSentity");

            Entity keeper = colection.Entities[0];

            foreach (Entity current in colection.Entities)
            {
                if ((DateTime)current["createdon"] < (DateTime)keeper["createdon"])
                {
                    keeper = current;
                }
            }
            tracingService.Trace("Finishing fnc_retrieve_Earliest_CREDENTIALSentity");

            return keeper;
        }

        /// <summary>
        /// Maps the payment method record onto cc and validates it. Missing name, passkey, expiry,
        /// address or zip are only logged. A missing token, an invalid token, a missing statuscode,
        /// a missing or sandbox card status, or a failed gateway-specific status check fails the
        /// transaction and sets abortPlugin. The record's statuscode becomes Settings.gatewayValue.
        /// </summary>
        private CreditCard fnc_getValuesFromTargetIfApplicable(CreditCard cc, Entity Cred,
          LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Starting fnc_getValuesFromTargetIfApplicable");

            objFunctions.fncLog("!!!Entering fnc_getValuesFromTargetIfApplicable!!!", Settings, tracingService);

            if (Cred.Contains("po_name"))
                cc.nameOnCard = Cred["po_name"].ToString().Trim();
            else
                objFunctions.fncLog("****Required value missing... Name on Card", Settings, tracingService);

            if (Cred.Contains("po_passkey"))
                cc.f4l4 = Cred["po_passkey"].ToString().Trim();
            else
                objFunctions.fncLog("****Required value missing... PaySource Token", Settings, tracingService);

            tracingService.Trace("Checking for the token");

            if (Cred.Contains("po_value"))
            {
                cc.tokenEncrypted = Cred["po_value"].ToString().Trim();
                // The stored value stays on cc in encrypted form, and a decrypted copy is added
                // using the rgb and key loaded by Execute.
                cc.token = objFunctions.DecryptString(cc.tokenEncrypted, Settings.rgb, Settings.key, tracingService);
            }
            else
            {
                string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard;
                strFail += ". We are unable to complete your order without a functioning credit card processor.";
                objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                Settings.abortPlugin = true;
                return cc;
            }
            // A false value stops processing, because no gateway is called without a valid token.
            cc.isValidToken = Convert.ToBoolean(Cred["po_validtoken"]);

            if (!cc.isValidToken)
            {
                string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard;
                strFail += ". We are unable to complete your order without a valid PaySource token.";
                objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                Settings.abortPlugin = true;
                return cc;
            }

            if (Cred.Contains("po_expirationmonth"))
                cc.expMonth = Cred["po_expirationmonth"].ToString();

            else
                objFunctions.fncLog("****Expiration month missing.", Settings, tracingService);

            if (Cred.Contains("po_expirationyear"))
                cc.expYear = Cred["po_expirationyear"].ToString();
            else
                objFunctions.fncLog("****Expiration year missing.", Settings, tracingService);

            if (Cred.Contains("po_address1"))
                cc.address1 = Cred["po_address1"].ToString();
            else
                objFunctions.fncLog("Address1 is missing.", Settings, tracingService);

            if (Cred.Contains("po_address2"))
                cc.address2 = Cred["po_address2"].ToString();

            if (Cred.Contains("po_zippostalcode"))
                cc.zip = Cred["po_zippostalcode"].ToString();
            else
                objFunctions.fncLog("!!!****Zipcode missing.", Settings, tracingService);

            tracingService.Trace("After Address");

            // With a linked contact, the company name is that contact's po_name; otherwise it
            // falls back to the name on the card, if that name is not blank.
            if (Cred.Contains("po_contactname"))
            {
                EntityReference erCompany = (EntityReference)Cred["po_contactname"];
                ColumnSet CompanyFromMove = new ColumnSet("po_name");
                Entity CompanyCheck = Settings.service.Retrieve("contact", erCompany.Id, CompanyFromMove);

                cc.companyName = CompanyCheck["po_name"].ToString();
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(cc.nameOnCard))
                    cc.companyName = cc.nameOnCard;
            }
            tracingService.Trace("Finished track");

            // statuscode is required because its numeric value selects the gateway for this card.
            if (Cred.Contains("statuscode"))
            {
                if (Cred.Contains("po_cardstatus"))
                {
                    cc.cardStatus = Cred["po_cardstatus"].ToString().Trim();
                }
                else
                {
                    string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard + ". The card status is missing.";
                    objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                    Settings.abortPlugin = true;
                    return cc;
                }

                // This comparison is case-sensitive, so only the exact text "Sandbox" inside the
                // status blocks the card.
                if (cc.cardStatus.Contains("Sandbox"))
                {
                    string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard + ". Sorry, your currently active payment gateway is inactive.";
                    objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                    Settings.abortPlugin = true;
                    return cc;
                }

                OptionSetValue objStatuscode = Cred.GetAttributeValue<OptionSetValue>("statuscode");
                // A Default value here makes fncAuthorizeNet resolve the gateway from
                // configuration.
                Settings.gatewayValue = objStatuscode.Value;

                // Two gateways need an extra case-sensitive marker in the status text; for the
                // others, any non-sandbox status passes.
                if (Settings.gatewayValue == (int)Gateways.ePN)
                {
                    if (!cc.cardStatus.Contains("Active"))
                    {
                        string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard + ". Sorry, your currently active payment gateway is inactive.";
                        objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                        Settings.abortPlugin = true;
                        return cc;
                    }
                }
                if (Settings.gatewayValue == (int)Gateways.BeanStream)
                {
                    if (!cc.cardStatus.Contains("Tansact_Verification"))
                    {
                        string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard + ". Sorry, your currently active payment gateway is inactive.";
                        objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                        Settings.abortPlugin = true;
                        return cc;
                    }
                }
            }
            else
            {
                string strFail = "Error: Please contact your System Administrator about the card of " + cc.nameOnCard + ". Sorry, your currently active payment gateway is inactive...";
                objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                Settings.abortPlugin = true;
                return cc;
            }
            objFunctions.fncLog("!!!Leaving fnc_getValuesFromTargetIfApplicable!!!", Settings, tracingService);
            tracingService.Trace("Leaving expected");
            return cc;
        }

        /// <summary>
        /// Loads the payment method that the target's po_isreturn lookup points to, with only the
        /// columns the mapping above reads.
        /// </summary>
        private Entity fnc_retrieveCredentialEntity(LocalSettings Settings,
            Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Starting fnc_retrieveCredentialEntity");

            objFunctions.fncLog("!!!Entering fnc_retrieveCredentialEntity!!!", Settings, tracingService);

            // po_isreturn must hold an EntityReference; Execute has already checked that the
            // attribute is present.
            EntityReference erCredential = (EntityReference)Settings.Entity["po_isreturn"];
            ColumnSet credentialColumns = new ColumnSet(
                "po_name",
                "po_value",
                "po_expirationmonth",
                "po_expirationyear",
                "po_cardtype",
                "po_cardstatus",
                "statuscode",
                "po_validtoken",
                "po_passkey",
                "po_firstname",
                "po_lastname",
                "po_address1",
                "po_address2",
                "po_city",
                "po_stateprovince",
                "po_zippostalcode",
                "po_country",
                "po_contactname",
                "po_accountname",
                "po_emailaddress");
            Entity credential = Settings.service.Retrieve("po_paymentmethod", erCredential.Id, credentialColumns);

            objFunctions.fncLog("!!!Leaving fnc_retrieveCredentialEntity!!!", Settings, tracingService);
            tracingService.Trace("Finishing fnc_retrieveCredentialEntity");

            return credential;
        }

        /// <summary>
        /// Matches on the lowercased name, so the stored name can be in any letter case. Two of the
        /// three gateways accept two spellings each. It sets both gatewayName and gatewayValue on
        /// Settings, or, for an unknown name, fails the transaction and sets abortPlugin.
        /// </summary>
        private LocalSettings fncSetGateway(string strGatewayName,
            LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {

            tracingService.Trace("Starting fncSetGateway");

            switch (strGatewayName.ToLower())
            {
                case "bp:reference":
                case "beanstream":
                    Settings.gatewayName = Gateways.BeanStream.ToString();
                    Settings.gatewayValue = (int)Gateways.BeanStream;
                    tracingService.Trace("We are using BeanStream");
                    break;

                case "helcim":
                    Settings.gatewayName = Gateways.Helcim.ToString();
                    Settings.gatewayValue = (int)Gateways.Helcim;
                    tracingService.Trace("We are using Helcim!");
                    break;
                
                case "epn biller reference":
                case "epn":
                    Settings.gatewayName = Gateways.ePN.ToString();
                    Settings.gatewayValue = (int)Gateways.ePN;
                    tracingService.Trace("We are using ePN");
                    break;

                default:
                    // gatewayName and gatewayValue are left unchanged here, so callers must check
                    // abortPlugin rather than the gateway value.
                    string strFail = "Your Gateway " + strGatewayName.ToLower() + " could not be found. Please set your gateway again.";
                    tracingService.Trace(strFail);
                    objFunctions.fncFailThisTransaction(strFail, Settings, objFunctions, tracingService);
                    strFail = " Payment gateway " + strGatewayName.ToLower() + " could not be found. Please set your gateway again.";
                    objFunctions.fncLog_Forced(strFail, Settings, tracingService);

                    Settings.abortPlugin = true;
                    return Settings;
            }
            tracingService.Trace("finished tracing");
            return Settings;
        }

    }
}
