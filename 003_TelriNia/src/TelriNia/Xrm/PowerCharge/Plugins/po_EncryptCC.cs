/*
 * Runs as an Xrm plugin on create and update of po_creditcard records: it sends the card to a
 * payment gateway tokenizer and then masks the stored card fields. Execute reads the encryption
 * parameters. On update it hands the checks to EncryptCreditCardPlugin; on create it validates the
 * form values and resolves the gateway. Both paths can then reach fncLoadGatewaySettings, which
 * dispatches to the tokenizer for that gateway. Gateway resolution reads po_parameter records,
 * taking the newest when several match, and writes a po_gateway record so later runs find it
 * directly. One LocalSettings object carries the service, target, gateway, abort flag and log
 * between the methods, and the log is returned through OutputParameters["EntityRecord"].
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using TelriNia.PowerCharge.EncryptCreditCard.Functions;
using CreditCardEncryption;
using System.Diagnostics;
using Gateways_CC = TelriNia.Xrm.PowerCharge.Plugins.Gateways;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Holds no fields: all per-run state lives in locals and in the LocalSettings object built in
    /// Execute.
    /// </summary>
    public class po_EncryptCC : IPlugin
    {
        public po_EncryptCC()
        {

        }
        public void Execute(IServiceProvider serviceProvider)
        {
            // Settings is passed to, and often reassigned from, the helpers below. Card is filled
            // by fncGetCCFormValues or Encrypt and read after the gateway step to build the masked
            // display.
            TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings = new TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings();
            StringHandling objStringHandling = new StringHandling();
            Functions objFunctions = new Functions();
            CreditCard Card = new CreditCard();
            //ENABLE TRACING IF NEEDED
            var tracingService = ((ITracingService)serviceProvider.GetService(typeof(ITracingService)));
            var frame = new StackFrame(1, true);
            // This check sits outside the try block, so a missing tracing service fails the whole
            // operation with an exception instead of being logged.
            if (tracingService == null) throw new InvalidPluginExecutionException("Tracing Service Not Available");
            //GET EXECUTION CONTEXT
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The message name is lowercased first, so "Create" and "create" both pass. Any other
            // message returns before Settings, the log or OutputParameters are touched.
            if (context.MessageName.ToLower() != "create" && context.MessageName.ToLower() != "update") return;//KEEP THIS - WE ONLY WORK WITH CREATE OR UPDATE - DO NOT OPEN-UP MESSAGES!!!!
            Settings.operation = context.MessageName.ToLower(); //create / update
            //CREATE ORGANIZATION SERVICE BASED ON EXECUTION CONTEXT
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Organization calls made through this service run as the user who triggered the
            // message. These include the po_parameter reads and the po_gateway create.
            Settings.service = serviceFactory.CreateOrganizationService(context.UserId);
            //START RUNNING PLUGIN CODE
            tracingService.Trace("plugin start");
            // A target that is not an Entity ends Execute silently, with no log and no change.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Settings.Entity = (Entity)context.InputParameters["Target"];
                //LOG HANDLING  
                EntityCollection log = new EntityCollection();
                // Each execution gets a fresh log collection. It is handed back through
                // OutputParameters["EntityRecord"] on every exit after this point, except the
                // early return for a non-card entity.
                Settings.logList = log;
                Settings.logReference = Settings.Entity.Id.ToString();
                // A non-card entity gets one log entry and leaves without any change to the
                // target.
                if (Settings.Entity.LogicalName != "po_creditcard")
                {
                    objFunctions.fncLog("Encrypt Plugin Not Triggered by Credit Card Entity -", Settings, tracingService);
                    return;
                }
                try
                {
                    tracingService.Trace("plugin executing to encrypt credit card");
                    Settings.isSuccessfulEncryption = false;
                    Settings.debug = objFunctions.fncGetDebugValue(Settings, tracingService);
                    // rgb and key come from parameter records. If either returns notFoundVal, it
                    // is replaced by the built value, so later steps never see the sentinel.
                    Settings.rgb = objFunctions.fncGetParameter("rgb", Settings, tracingService);
                    Settings.key = objFunctions.fncGetParameter("key", Settings, tracingService);
                    //IF RGB & KEY SETTINGS -  ARE EMPTY THEN SET THEM TO THE DEFAULT VALUE
                    if (Settings.rgb == StringHandling.notFoundVal) Settings.rgb = objFunctions.fncBuildRGB(Settings);
                    if (Settings.key == StringHandling.notFoundVal) Settings.key = objFunctions.fncBuildKEY(Settings);

                    if (Settings.operation.ToLower() == "update") //CHECK TO SEE IF THIS IS A UPDATE - IF SO, CHECK TO SEE IF PLUGIN SHOULD BE FIRED.. IF NO UPDATE BY GATEWAY, THEN EXIT
                    {
                        tracingService.Trace("UPDATE MESSAGE, value will be encrypted");
                        EncryptCreditCardPlugin objEncryptCreditCardPlugin = new EncryptCreditCardPlugin();
                        //CHECK TO SEE IF GATEWAY ATTRIBUTE IS INCLUDED ON THE UPDATE ENTITY. IF IT IS NOT (OR IT IS EMPTY), TERMINATE TOKENIZATION
                        Settings = objEncryptCreditCardPlugin.Encrypt(Card, Settings, objFunctions, Settings.service, context, tracingService);
                        if (Settings.abortPlugin)
                        {
                            tracingService.Trace("ABORTING PLUGIN");
                            string msg = TelriNia.PowerCharge.EncryptCreditCard.Models.Common.NO_TOKENIZATION_OPERATION_ON_UPDATE_REASON;
                            context.OutputParameters["EntityRecord"] = Settings.logList;
                            objFunctions.fncEncryptionAborted(msg, Settings.Entity);
                            return;
                        }
                        
                        if (!Settings.updateWithGateway)
                        {
                            tracingService.Trace("update without gateway - finalizing token marker and display values");
                            if (Settings.Entity.Contains(TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard.gateway_token_schema_name))
                            {
                                // When the stored token holds the pipe operator, only the text
                                // before the first '|' is kept. The operator, the current local
                                // time and the note operator are then appended, so each run
                                // replaces the previous timestamp instead of stacking another one.
                                string tokenStr = Settings.Entity[TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard.gateway_token_schema_name].ToString();
                                //STORE THE ORIGINAL TOKEN IN THE FIRST LOCATION
                                if (tokenStr.Contains(TelriNia.PowerCharge.EncryptCreditCard.Models.Common.HELCIM_EXTERNALIDENTIFIER_TOKEN_PIPE_OPERATOR))
                                {
                                    int position = tokenStr.IndexOf('|');
                                    // Keeps the text before the first '|'.
                                    tokenStr = tokenStr.Substring(0, position);
                                }
                                //THIS IS AN UPDATE OCCURING OUTSIDE OF THE CREDIT CARD TOKENIZATION PLUGIN - SO AT THIS POINT, ALL WE DO IS THE FINALIZATION MARKER, THIS WAY WE KNOW THIS UPDATE OPERATION IS COMPLETE AND OTHER UPDATES CAN RUN
                                Settings.Entity[TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard.gateway_token_schema_name] = tokenStr + TelriNia.PowerCharge.EncryptCreditCard.Models.Common.HELCIM_EXTERNALIDENTIFIER_TOKEN_PIPE_OPERATOR + DateTime.Now.ToString() + TelriNia.PowerCharge.EncryptCreditCard.Models.Common.HELCIM_EXTERNALIDENTIFIER_TOKEN_PIPE_OPERATOR_AS_NOTE;
                                context.OutputParameters["EntityRecord"] = Settings.logList;
                            } 
                            if (Settings.Entity.Contains(CreditCard.card_number_schema_name)) //WE WANT TO SET THE DISPLAY TO CARD NUMBER BUT WITHOUT THE 2nd set and pipe
                            {
                                tracingService.Trace("TROUBLESHOOTING, entity contains card_number_schema_name");
                                string displayCardNum = Settings.Entity[CreditCard.card_number_schema_name].ToString();
                                // A number that already contains the mask text is left alone, so a
                                // repeated update does not mask it twice. Otherwise
                                // "1234567890123456" becomes the mask plus "3456". A value shorter
                                // than four characters makes Substring throw, which lands in the
                                // catch below.
                                if (!displayCardNum.ToLower().Contains(CreditCard.card_display_mask_alpha))
                                {
                                    displayCardNum = CreditCard.card_display_mask + displayCardNum.Substring(displayCardNum.Length - 4);
                                    Settings.Entity[CreditCard.card_number_schema_name] = displayCardNum.ToString();
                                }
                            }
                            
                            // The security code is blanked on every exit through this branch,
                            // whether or not a token or card number was present.
                            Settings.Entity[CreditCard.card_security_code_schema_name] = string.Empty; //Clear security code field
                            tracingService.Trace("updating order kicked off by token web call..");
                            context.OutputParameters["EntityRecord"] = Settings.logList;
                            return;
                        }
                    }
                    else //IF THIS IS NOT AN UPDATE, ITS A CREATE SO WE CARRY LOGIC ON..
                    {
                        // A missing gateway is filled with Default first, so the .Value read below
                        // never works on a null option set.
                        if (Settings.Entity.GetAttributeValue<OptionSetValue>(CreditCard.modal_gateway_schema_name) == null) Settings.Entity[CreditCard.modal_gateway_schema_name] = new OptionSetValue((int)Gateways_CC.Default);
                        //CHECK FORM FIELDS
                        bool validValues = objFunctions.fncGetCCFormValues(Card, Settings, objFunctions, Settings.service, tracingService); //NOTE: Log entries relative to MISSING FIELDS are set in this function..

                        //GET GATEWAY --- IF IT COMES IN EMPTY WE WILL LOAD THE DEFAULT MERCHANT GATEWAY FROM PARAMETERS DEFINITION
                        var cardGatewayValue = Settings.Entity.GetAttributeValue<OptionSetValue>(CreditCard.modal_gateway_schema_name).Value;
                        tracingService.Trace("Gateway provided from form");
                        // Only a card set to the default gateway (100000000) takes it; a card naming its gateway keeps it.
                        var creditCardGateway = cardGatewayValue == (int)Gateways_CC.Default ? fncGetDefaultGateway(Settings, objFunctions, tracingService).gatewayValue : cardGatewayValue;
                        // Address and zip are required only when the card is on Default and the
                        // resolved gateway is not AuthorizeNet; a card naming its gateway skips
                        // both checks. Example: a Default card, a default resolving to Helcim and
                        // an empty zip make validValues false. Both checks run, so an empty
                        // address and an empty zip log two entries.
                        if (string.IsNullOrEmpty(Card.address1))
                        {
                            if (cardGatewayValue == (int)Gateways_CC.Default) //If gateway is AGREE
                            {
                                if (creditCardGateway != (int)Gateways_CC.AuthorizeNet) //If Merchant will use Authorize.Net ... AGREE can use Address for AVS
                                {
                                    tracingService.Trace("need to check if address is provided");
                                    objFunctions.fncLog("Gateway for this credit card is set to AGREE - so address field must be provided - found to be empty - can not encrypt CC - too late - but fixable via MODAL AFTER TO DO", Settings, tracingService);
                                    validValues = false;
                                }
                            }
                        }
                        //Authorize.Net or AGREE require postalcode 
                        if (string.IsNullOrEmpty(Card.zip))
                        {
                            if (cardGatewayValue == (int)Gateways_CC.Default)
                            {
                                if (creditCardGateway != (int)Gateways_CC.AuthorizeNet) //If Merchant will use Authorize.Net
                                {
                                    tracingService.Trace("need to check if zip is provided - AGREE APPROVED - CGI NOT APPROVED");
                                    objFunctions.fncLog("Gateway for this credit card is set to ePN or AGREE - zip field must be provided - zip/ field found to be empty - can not encrypt CC - too late - but fixable via MODAL AFTER TO DO", Settings, tracingService);
                                    validValues = false;
                                }
                            }
                        }
                        // This entry is logged even when validValues is already false and the
                        // abort below follows.
                        objFunctions.fncLog("Credit Card Gateway set on record", Settings, tracingService);
                        tracingService.Trace("Credit Card gateway is set");
                        //IF WE HAVE ALL VALUES, WE PROCEESED
                        if (!validValues)
                        {
                            // The abort note on the entity and the forced log are built from the
                            // same message but carry different wording.
                            string message = "ABORTING CREDIT CARD TOKENIZATION PLUGIN - MISSING ONE OR MORE FIELDS (PROVIDER WILL NOT ACCEPT)";
                            message += ".. MODAL NEW WINDOW MUST BE EDITED TO FIX THIS..";
                            objFunctions.fncEncryptionAborted(message + " & MODAL SCREEN IS NEW", Settings.Entity);
                            message = "CARD TOKENIZATION PLUGIN ENCOUNTERED MISSING FIELDS - PROCEED TO MODAL NEW BUTTON - " + message;
                            objFunctions.fncLog_Forced(message, Settings);
                            tracingService.Trace(message);
                            context.OutputParameters["EntityRecord"] = Settings.logList;
                            return;
                        }
                        //WE ARE HERE BECAUSE ALL VALUES...                      
                        Settings = objFunctions.fncDefineGateway(Settings);
                    }
                    //CHECKS TO NOT TOKENIZE AN EMPTY CARD GAIN - A RE-LOOP UPON COMPLETE
                    if (Card.cardNum != "9999999999") fncLoadGatewaySettings(Card, Settings, objFunctions, tracingService);
                    tracingService.Trace("fxn complete");
                    if (Settings.isSuccessfulEncryption)
                    {
                        // The token field becomes the first and last four characters, and the card
                        // number becomes the mask plus the last four: "1234567890123456" gives
                        // "12343456" and the mask plus "3456". A number shorter than four
                        // characters throws and is handled by the catch.
                        tracingService.Trace("creating display based on first and last 4 digits for client to see");
                        Settings.Entity[TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard.gateway_token_schema_name] = Card.cardNum.Substring(0, 4) + Card.cardNum.Substring(Card.cardNum.Length - 4);
                        Settings.Entity[CreditCard.card_number_schema_name] = CreditCard.card_display_mask + Card.cardNum.Substring(Card.cardNum.Length - 4);
                        Settings.Entity[CreditCard.card_security_code_schema_name] = string.Empty; //start fresh..
                    }
                    else
                    {
                        tracingService.Trace("encryption unsuccessful - tokenization plugin is aborting");
                        string messageEncryptionUnsuccessful = "ENCRYPTION ERROR FOR CARD TOKENIZATION - ";
                        objFunctions.fncEncryptionAborted(messageEncryptionUnsuccessful, Settings.Entity);
                    }
                    tracingService.Trace("All OK from plugin..");
                    context.OutputParameters["EntityRecord"] = Settings.logList;
                }
                catch (Exception ex) //CATCH FXN ERROR - FAIL DIRECTIVE
                {
                    // Any exception in the try is logged, marked on the entity and swallowed.
                    // Nothing is rethrown, so the create or update itself goes ahead with the
                    // target as modified so far.
                    Settings.isSuccessfulEncryption = false;
                    objFunctions.fncEncryptionAborted(objFunctions.fncLog_Exception(ex, Settings), Settings.Entity);
                     tracingService.Trace("All OK - exited with catch AFTER tokenization fxn");
                    context.OutputParameters["EntityRecord"] = Settings.logList;
                }
            }
        }

        /// <summary>
        /// Tokenizes through CreditCardEncryptor.EncryptCardData and records the result on the
        /// target. Success is found by a case-sensitive "Success" substring in the result, and any
        /// other text counts as failure. isSuccessfulEncryption is the flag Execute reads to choose
        /// masking or abort.
        /// </summary>
        private void fncChaseTokenization(CreditCard Card, Entity EntityTarget, TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings, IOrganizationService service, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("Begin Chase Token");
            try
            {
                Card.resultString = new CreditCardEncryptor().EncryptCardData(service, EntityTarget, Card, Settings, objFunctions, tracingService);

                if (Card.resultString.Contains("Success"))
                { 
                    tracingService.Trace("Chase tokenization confirmed");
                    string gatewayResultLog = "Tokenized by " + Settings.gatewayName + ": " + Card.resultString;
                    gatewayResultLog = DateTime.Now.ToString() + ": " + gatewayResultLog;
                    // Both the success log and the failure text are prefixed with the local time
                    // and cut to 249 characters when longer than 250. A 300-character text keeps
                    // 249 characters; a 250-character text stays whole.
                    if (gatewayResultLog.Length > 250) gatewayResultLog = gatewayResultLog.Substring(0, 249);
                    Card.isValidToken = true;
                    EntityTarget["po_tokenvaliditystatus"] = Card.isValidToken;
                    EntityTarget["po_tokenenctimestamp"] = Card.tokenEncrypted.ToString();
                    EntityTarget["po_addtionalenctokeninfo"] = gatewayResultLog;
                    Settings.isSuccessfulEncryption = true;
                }
                else
                {
                    // On an update where the card already held a valid token, the failure text
                    // gets a note prefix. The token flag is set false either way.
                    if (Card.isValidToken && Settings.operation.ToLower() == "update") Card.resultString = "Note, valid token, result message: " + " " + Card.resultString + " ";
                    Card.resultString = DateTime.Now.ToString() + ": " + Card.resultString;
                    tracingService.Trace("Error message from Chase tokenization");
                    if (Card.resultString.Length > 250) Card.resultString = Card.resultString.Substring(0, 249);
                    objFunctions.fncFailMessage(Card.resultString, Settings, service, tracingService);
                    Card.isValidToken = false;
                    EntityTarget["po_tokenvaliditystatus"] = Card.isValidToken;
                    Settings.isSuccessfulEncryption = false;
                    return;
                }
            }
            catch (Exception ex) //CATCH FXN ERROR - FAIL DIRECTIVE
            {
                // Exceptions here, including any from EncryptCardData, stop in this catch and
                // never reach the catch in Execute.
                Settings.isSuccessfulEncryption = false;
                objFunctions.fncEncryptionAborted(objFunctions.fncLog_Exception(ex, Settings), Settings.Entity);
                tracingService.Trace("Encryption error caught in Chase tokenization block, aborting tokenization");
            }
        }

        /// <summary>
        /// Resolves the gateway and writes gatewayName and gatewayValue into Settings through
        /// fncGetMoreSettings. It first looks for a po_gateway record. If none exists, it reads the
        /// five per-gateway default parameters, picks one, creates a po_gateway record and sets the
        /// card's gateway field. With no default records at all, it sets abortPlugin and returns
        /// early, skipping the final log.
        /// </summary>
        public TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings fncGetDefaultGateway(TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            // The ?. yields null when no po_gateway record exists; ?? turns that into notFoundVal,
            // which sends the call down the default-lookup branch.
            var gatewayID = fncGetSingleGatewayXRMParameter("po_gateway", Settings, tracingService)?["value"].ToString() ?? StringHandling.notFoundVal;
            tracingService.Trace("fncGetDefaultGateway.. start the fetch called..");
            //IF THE RETURN PARMETER "PO_GATEWAY" IS EMPTY WE WILL LOAD THE DEFAULT MERCHANT GATEWAY FROM PARAMETERS, OTHERWISE, WE SET THE PROVIDED GATEWAY INTO SETTINGS
            if (gatewayID == StringHandling.notFoundVal)
            {
                EntityCollection xrmResults = new EntityCollection();

                tracingService.Trace("fncGetDefaultGateway.. gateway empty based on post event read of power object parameters. let us query for the default gateway due to -999");
                #region get gateway settings
                Entity GatewayNotionalAuthorizeNet = fncGetSingleGatewayXRMParameter("_notional_AUTHORIZEDOTNET", Settings, tracingService);
                Entity GatewayEpn = fncGetSingleGatewayXRMParameter("_EPN", Settings, tracingService);
                Entity GatewayNotionalHelcim = fncGetSingleGatewayXRMParameter("_notional_HELCIM", Settings, tracingService);
                Entity GatewayAGREE = fncGetSingleGatewayXRMParameter("_AGREE", Settings, tracingService);
                Entity GatewayBeanStream = fncGetSingleGatewayXRMParameter("_BEANSTREAM", Settings, tracingService);



                // Records are collected in the order AuthorizeNet, Helcim, ePN, AGREE, BeanStream.
                // fncGetMostRecentRecord keeps the first of equal createdon values, so ties favour
                // this order.
                if (GatewayNotionalAuthorizeNet != null) xrmResults.Entities.Add(GatewayNotionalAuthorizeNet);
                if (GatewayNotionalHelcim != null) xrmResults.Entities.Add(GatewayNotionalHelcim);
                if (GatewayEpn != null) xrmResults.Entities.Add(GatewayEpn);
                if (GatewayAGREE != null) xrmResults.Entities.Add(GatewayAGREE);
                if (GatewayBeanStream != null) xrmResults.Entities.Add(GatewayBeanStream);

                if (xrmResults.Entities.Count == 1)
                {
                    // Only the text before the first space of value is used as the name, so
                    // "helcim primary" passes "helcim". A name that fncGetMoreSettings has no case
                    // for, such as "agree", aborts there.
                    string gateway = xrmResults.Entities[0]["value"].ToString();
                    string[] Split = gateway.Split(new Char[] { ' ' });
                    //ADD GATEWAY SETTINGS TO SETTINGS OBJECT..
                    Settings = fncGetMoreSettings(Split[0], Settings, objFunctions, tracingService);
                }
                else if (xrmResults.Entities.Count > 1) //if multiple default gateway records exist, take the most recent
                {
                    Entity result = fncGetMostRecentRecord(xrmResults);
                    string gateway = result["value"].ToString();
                    string[] Split = gateway.Split(new Char[] { ' ' });
                    //ADD GATEWAY SETTINGS TO SETTINGS OBJECT..
                    Settings = fncGetMoreSettings(Split[0], Settings, objFunctions, tracingService);
                }
                else //zero returned records?... log it..
                {

                    string message = "Credit card gateway is empty and no default parameterset with an active gateway. Card will not encrypt.";
                    objFunctions.fncEncryptionAborted(message, Settings.Entity);

                    message = "No active default gateway found in parameters - credit card will not be encrypted";
                    message += " - ACTION MUST BE TAKEN - CAN BE FIXED VIA MODAL NEW";
                    objFunctions.fncLog_Forced(message, Settings);

                    Settings.abortPlugin = true;
                    return Settings;
                }
                #endregion
                tracingService.Trace("fncGetDefaultGateway.. made is past fetch - often the post event on gateway parameters may have a default set AFTER");

                //SET IT BACK TO THE ENTITY AFTER WE'VE RETRIEVE THE DEFAULT GATEWAY
                Entity gatewayParameterEntity = new Entity("po_parameter");
                gatewayParameterEntity["po_key"] = "po_gateway";
                gatewayParameterEntity["value"] = Settings.gatewayName.ToLower();
                #region write default gateway into org
                Settings.service.Create(gatewayParameterEntity);
                objFunctions.fncLog_Forced("TO AVOID 2nd Plugin Execution, Default Gateway Inserted on Gateway Parameter Entity - " + Settings.gatewayName.ToLower(), Settings);
                #endregion
                tracingService.Trace("fncGetDefaultGateway.. made is past ... ");
                //option set this gateway..
                OptionSetValue defaultGatewayOptions = new OptionSetValue();
                defaultGatewayOptions.Value = Settings.gatewayValue;
                Settings.Entity[CreditCard.modal_gateway_schema_name] = defaultGatewayOptions;
            }
            else if (gatewayID == "AUTHORIZEDOTNET")
            {
                tracingService.Trace("fncGetDefaultGateway - matched AUTHORIZEDOTNET using gatewayID in string sent from Modal..");

                Settings = fncGetMoreSettings("authorize.net", Settings, objFunctions, tracingService);
            }
            else
            {
                Settings = fncGetMoreSettings(gatewayID, Settings, objFunctions, tracingService); //Settings IS RETUNED WITH GATEWAY SETTINGS - WE DO NOT NEED TO PERSIST THE OPTION SET VALUE BACK TO CREATE/UPDATE ENTITY AS IT IS ALREADY PART OF IT
            }

            string log = "Default Gateway Set: " + Settings.gatewayName.ToLower();

            tracingService.Trace("Log on what will be the default gateway hre..chase should be this..");

            //LOG IT
            objFunctions.fncLog(log, Settings, tracingService);
            return Settings;

        }
        /// <summary>
        /// Dispatches on Settings.gatewayValue to the tokenizer for that gateway. BrainTree and
        /// unknown values leave isSuccessfulEncryption false or unchanged, so Execute takes its
        /// abort branch.
        /// </summary>
        private void fncLoadGatewaySettings(CreditCard Card, TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            try
            {
                tracingService.Trace("fncGetLoadGatewaySettings begin");
                int gatewayValue;
                gatewayValue = Settings.gatewayValue;
                switch (gatewayValue)
                {
                    case (int)Gateways_CC.Default: // agree..
                    case (int)Gateways_CC.SelectGateway:
                        Settings = fncGetDefaultGateway(Settings, objFunctions, tracingService);
                        tracingService.Trace("fncLoadGatewaySettings  - fired up FncGetDefaultGateway - success, calling the fncLoadGatewaySettings function again..");
                        if (Settings.abortPlugin)
                        {
                            tracingService.Trace("fncLoadGatewaySettings Aborting Plugin");
                            return;
                        }
                        //DUE TO POSSIBLE DEFAULT GATEWAY LOADED ON OPPORTUNITY - WE ADD IT HERE - MULTIPLE SAVES IN XRM PARAMETER MAKES GATEWAY RETRIEVAL AMBIGIOUS..
                        OptionSetValue defaultGatewayOptions = new OptionSetValue();
                        defaultGatewayOptions.Value = Settings.gatewayValue;
                        Settings.Entity[CreditCard.modal_gateway_schema_name] = defaultGatewayOptions;

                        // On success, fncGetMoreSettings only sets AuthorizeNet, Helcim,
                        // BeanStream or ePN, which have their own cases, so this recursion goes
                        // one level deep. An abort has already returned above.
                        fncLoadGatewaySettings(Card, Settings, objFunctions, tracingService);
                        break;
                    case (int)Gateways_CC.AuthorizeNet: //authorize.net
                        AuthorizeNetCardEncryptor objAuthorizeNetCardEncryptor = new AuthorizeNetCardEncryptor();
                        tracingService.Trace("fncLoadGatewaySettings  - Create Authorize.net object from class Gateway_AuthorizeDotNet_CC..");
                        objAuthorizeNetCardEncryptor.Execute(Card, Settings, objFunctions, tracingService);
                        break;

                    case (int)Gateways_CC.Helcim:
                        CardTokenizer objCardTokenizer = new CardTokenizer();
                        tracingService.Trace("fncLoadGatewaySettings  - Create HELCIM object from class Gateway_Helcim_CC..");
                        objCardTokenizer.Execute(Card, Settings, objFunctions, Settings.service, tracingService);
                        break;
                    case (int)Gateways_CC.BeanStream:
                        tracingService.Trace("fncGetDefaultGateway - matched Chase using gatewayID in string sent from Modal..");

                        fncChaseTokenization(Card, Settings.Entity, Settings, Settings.service, objFunctions, tracingService);
                        break;
                    case (int)Gateways_CC.BrainTree:
                        // Returns without touching isSuccessfulEncryption; Execute aborts when it
                        // is still false from the start.
                        objFunctions.fncLog("This credit card's gateway is currently inactive for tokenization..", Settings, tracingService);
                        return;
                    case (int)Gateways_CC.ePN: //ePN
                        EpnCardEncryptor objEpnCardEncryptor = new EpnCardEncryptor();
                        tracingService.Trace("fncLoadGatewaySettings  - gatewayValue = ePN, moving on to run ePN tokenization");
                        objEpnCardEncryptor.EncryptCard(Card, Settings, objFunctions, Settings.service, tracingService);
                        break;
                    default:
                        Settings.isSuccessfulEncryption = false;
                        string message = "Unsupported credit card gateway: " + Settings.gatewayValue.ToString();
                        objFunctions.fncLog_Forced(message, Settings);
                        tracingService.Trace("Unsupported credit card gateway attempting to use card");
                        break;
                }
            }
            catch (Exception ex) //CATCH FXN ERROR - FAIL DIRECTIVE
            {
                // Gateway exceptions stop here, the same way as in fncChaseTokenization, and are
                // not rethrown.
                Settings.isSuccessfulEncryption = false;
                objFunctions.fncEncryptionAborted(objFunctions.fncLog_Exception(ex, Settings), Settings.Entity);
                tracingService.Trace("Encryption error caught in gateway loader plugin, aborting tokenization");
            }
        }
        /// <summary>
        /// Returns the po_parameter record whose po_key equals keyName: the newest by createdon
        /// when several match, or null when none do. keyName is XML-escaped, so quotes or angle
        /// brackets cannot break the FetchXML. Only value and createdon are fetched, and
        /// fncGetMostRecentRecord needs createdon.
        /// </summary>
        private Entity fncGetSingleGatewayXRMParameter(string keyName, TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings, ITracingService tracingService)
        {
            EntityCollection xrmResults = new EntityCollection();
            Entity entityResult = new Entity();
            tracingService.Trace("fncGetSingleGatewayXRMParameter begin");
            string queryString = string.Format(@"<fetch mapping='logical'>
                                                    <entity name='po_parameter'>
                                                         <attribute name='value'/>
                                                         <attribute name='createdon'/>
                                                            <filter type='and'>
                                                              <condition attribute='po_key' operator='eq' value='{0}'/>
                                                             </filter>
                                                         </entity>
                                                    </fetch>"
                                                , System.Security.SecurityElement.Escape(keyName));
            xrmResults = Settings.service.RetrieveMultiple(new FetchExpression(queryString));
            if (xrmResults.Entities.Count > 1) entityResult = fncGetMostRecentRecord(xrmResults); //if more than one record, get most recent
            else if (xrmResults.Entities.Count == 0) entityResult = null; //no results
            else entityResult = xrmResults.Entities[0]; // only 1 record, result to its value
            tracingService.Trace(@"fncGetSingleGatewayXRMParameter results");
            return entityResult;
        }
        /// <summary>
        /// Needs at least one entity, and each entity must carry createdon, or the index or the
        /// cast throws. The strict &gt; keeps the earliest-listed record among equal timestamps:
        /// times 10:00, 11:00, 11:00 return the second.
        /// </summary>
        private Entity fncGetMostRecentRecord(EntityCollection xrmResults)
        {
            Entity result = xrmResults.Entities[0];
            foreach (Entity item in xrmResults.Entities)
            {
                if ((DateTime)item["createdon"] > (DateTime)result["createdon"]) result = item; //if self's createdOn is more than previously set, take its place. loop for mulitple
            }
            return result;
        }
        private DateTime? fncRetrieveUpdateDateTime(Guid guidOfEntity, IOrganizationService service)
        {
            EntityCollection xrmResults = new EntityCollection();
            DateTime? modifiedOn = new DateTime?();
            string queryString = string.Format(@"<fetch mapping='logical'>
                                                    <entity name='po_creditcard'>
                                                         <attribute name='modifiedon'/>
                                                            <filter type='and'>
                                                              <condition attribute='po_creditcardid' operator='eq' value='{0}'/>
                                                             </filter>
                                                         </entity>
                                                    </fetch>"
                                                , guidOfEntity);
            xrmResults = service.RetrieveMultiple(new FetchExpression(queryString));
            if (xrmResults.Entities.Count == 0 || xrmResults.Entities.Count > 1) modifiedOn = null;
            else
            {
                if (xrmResults.Entities[0].Contains("modifiedon")) modifiedOn = xrmResults.Entities[0]["modifiedon"] as DateTime?;
                else modifiedOn = null;
            }
            return modifiedOn;
        }
        /// <summary>
        /// Maps a gateway name, ignoring case, to gatewayName and gatewayValue. Any other name,
        /// including an empty one, marks the entity, writes a forced log and sets abortPlugin,
        /// leaving the gateway fields unchanged. A null name throws on ToLower.
        /// </summary>
        private TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings fncGetMoreSettings(string chosenGatewayFromModal, TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings Settings, Functions objFunctions, ITracingService tracingService)
        {
            tracingService.Trace("starting fncGetMoreSettings");
            switch (chosenGatewayFromModal.ToLower())
            {
                case "authorize.net":
                case "authorizenet": // the name the po_gateway marker stores
                    Settings.gatewayName = Gateways_CC.AuthorizeNet.ToString();
                    Settings.gatewayValue = (int)Gateways_CC.AuthorizeNet;
                    break;
                case "helcim":
                    Settings.gatewayName = Gateways_CC.Helcim.ToString();
                    Settings.gatewayValue = (int)Gateways_CC.Helcim;
                    break;
                case "beanstream":
                    Settings.gatewayName = Gateways_CC.BeanStream.ToString();
                    Settings.gatewayValue = (int)Gateways_CC.BeanStream;
                    break;
                case "epn":
                    Settings.gatewayName = Gateways_CC.ePN.ToString();
                    Settings.gatewayValue = (int)Gateways_CC.ePN;
                    break;
                default:
                    //The plugin aborts              
                    string message = "Gateway Plugin aborting - This gateway provider - " + chosenGatewayFromModal.ToLower() + " - is not available in the plugin";
                    objFunctions.fncEncryptionAborted(message, Settings.Entity);

                    message = "Gateway not available - This gateway provider - " + chosenGatewayFromModal.ToLower() + " - is not available in the plugin";
                    objFunctions.fncLog_Forced(message, Settings);
                    Settings.abortPlugin = true;
                    return Settings;
            }
            tracingService.Trace("exiting fncGetMoreSettings");
            return Settings;
        }
    }
}
