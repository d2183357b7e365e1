/*
 * Runs as a Dataverse plugin that takes the Target record, checks it and hands an ACH payment
 * transaction to a processor. Execute clears three thread-static fields and then fills them from
 * AchPaymentService with the settings and the built transaction. It then runs a license check, an
 * already-processed check and a zero-amount shortcut before it reads the gateway type from a
 * related record. Process_Form_For_ProcessName reads those fields, so it depends on Execute having
 * set them on the same thread. Log entries collect in one EntityCollection that is passed to each
 * logger call and sent at the end.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Net;
using System.Text;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using Microsoft.Xrm.Sdk.Client;
using AchPayments;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class ProcessACH : IPlugin
    {



        #region Member Variables


        // Option set values used by this plugin
        private const int ProcessStateSuccess = 936710000;
        /// <summary>
        /// Written through SetRecordState when the license check rejects the key or the outer catch
        /// runs. ProcessStateSuccess is used instead on the zero-amount path.
        /// </summary>
        private const int ProcessStateError = 936710001;
        /// <summary>
        /// Compared against the gateway record's option set. These share numbers with the process
        /// states but are matched against a different attribute, and any other value makes Execute
        /// return without processing.
        /// </summary>
        private const int GatewayTypeAuthorizeNet = 936710000;
        private const int GatewayTypeDefault = 936710001;

        // Private global variables for this class
        [ThreadStatic]
        private static CRMSettings CRMSettings = null;
        /// <summary>
        /// Because these are thread-static, each thread keeps its own copy across plugin runs.
        /// Execute clears all three first so that a run never sees values left by an earlier run on
        /// the same thread.
        /// </summary>
        [ThreadStatic]
        private static AchTransactionRequest ACH_Response = null;

        [ThreadStatic]
        private static AchPaymentService CRM_Functions = null;


        #endregion


        /// <summary>
        /// Runs the checks in a fixed order and returns at the first one that stops the payment:
        /// wrong entity, invalid form, license failure, already processed, zero amount and unknown
        /// gateway type. Early returns leave Execute directly, so the closing trace and sendLog at
        /// the bottom run only after the full path or the outer catch.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            Entity formEntity = null; // CRM Entity

            CRMSettings = null;
            ACH_Response = null;
            CRM_Functions = null;

            // Every logger call in this run adds to this collection, and sendLog writes the
            // collected entries out.
            EntityCollection log_collection = new EntityCollection();

            // Set NET protocol that should be used to TSL 1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            ProcessName processName = ProcessName.ProcessACH;


            // Get tracing Service
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace("ProcessACH Plugin Step 1.0 Generated");

            if (tracingService == null) { throw new InvalidPluginExecutionException("Tracing-Service nicht verfügbar."); } // Stop plugin execution if tracing service not available


            // Get Service Utility => helps to create instance of crm service proxy/ or organization service
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));


            //Create an instance of the Organization service > Users the guid/Id of the current logged in parent pipeline user
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);



            // Check to see if the context has an entity profile.  Is so then retrieve it
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parmameters.
                formEntity = (Entity)context.InputParameters["Target"];
                processName = ProcessName.ProcessACH;  // Set our process name

                // Send logger our data
                CRM_Functions = new AchPaymentService(formEntity.Id.ToString(), ProcessName.ProcessACH.ToString());



                // Only a Target whose logical name matches this resource string is processed. Any
                // other entity is logged and skipped.
                if (formEntity.LogicalName != StringResources.GetString(19414))
                {
                    CRM_Functions.Globals.Logger.Log_Forced("Not Valid Entity_Name: ", log_collection, service);
                    return;
                }

            }
            else
            {
                CRM_Functions.Globals.Logger.Log_Forced("Something Went Wrong", log_collection, service);
                return;
            }




            #region Process the form for key variables and the like
            // Process the form and get our CRM Settings containing references to the order number and entity.
            try
            {

                // Set our CRM Settings in our local area
                CRMSettings = CRM_Functions.Globals.GetCrmSettings(log_collection, service);


                // Update the logger reference 
                CRM_Functions.Globals.Logger.LogReference = formEntity.Id.ToString();

                // Process Form Common Will re-use this common base of functionality
                ACH_Response = CRM_Functions.BuildTransaction(formEntity, log_collection, service);
                // An invalid form ends the run quietly, with no status change and no sendLog.
                if (ACH_Response.IsValidForm == false) // If form does not resolve correctly.
                    return;

                #endregion


                #region Check the license key
                // This catch handles errors from the license check instead of the outer catch. It
                // logs and sends the exception but leaves the record state unchanged.
                try
                {
                    tracingService.Trace(StringResources.GetString(19739));

                    string licenseKey = CRM_Functions.Globals.GetParameter(StringResources.GetString(19822), CRMSettings.Debug, log_collection, service);

                    // A key equal to this resource string, or one shorter than 100 characters, is
                    // rejected. A null key throws on Length and lands in the catch below.
                    if (licenseKey == StringResources.GetString(19837) || licenseKey.Length < 100)
                    {
                        string log_message = StringResources.GetString(19846);
                        CRM_Functions.Globals.Logger.Log_Forced(log_message, log_collection, service);
                        service.Update(CRM_Functions.SetStatusNote(formEntity, CRMSettings.CRMOrderNumber, ACH_Response.OriginalOrderNumber, log_message));

                        // The status note is saved first, and then the record moves to the error
                        // state.
                        CRM_Functions.SetRecordState(formEntity, new OptionSetValue(ProcessStateError), service, 1, formEntity.LogicalName);
                        tracingService.Trace(StringResources.GetString(19949));
                        return;
                    }

                    // The organization id and name are joined with a resource-string separator
                    // before encryption.
                    string organization = context.OrganizationId.ToString() + StringResources.GetString(2811) + context.OrganizationName;
                    string encryptedOrganization = Encryption.GetOutput(organization);

                    // The config info tells LicenseKeyStatus which entity and fields hold the
                    // named key. Its Status is checked next.
                    LicenseKeyStatus licenseKeyStatus = new LicenseKeyStatus(new ConfigEntityInfo()
                    {
                        EntityName = StringResources.GetString(20030),
                        NameField = StringResources.GetString(15661),
                        ValueField = StringResources.GetString(20085),
                        NameFieldValue = StringResources.GetString(19822)
                    }, StringResources.GetString(20102), serviceProvider);

                    // The blank check keeps a null Status from throwing. A Status equal to this
                    // resource string, ignoring case, takes the same error path as a rejected key.
                    if (!string.IsNullOrWhiteSpace(licenseKeyStatus.Status) && licenseKeyStatus.Status.Equals(StringResources.GetString(20107), StringComparison.OrdinalIgnoreCase))
                    {
                        string log_message = StringResources.GetString(20122);
                        CRM_Functions.Globals.Logger.Log_Forced(log_message, log_collection, service);
                        service.Update(CRM_Functions.SetStatusNote(formEntity, CRMSettings.CRMOrderNumber, ACH_Response.OriginalOrderNumber, log_message));

                        CRM_Functions.SetRecordState(formEntity, new OptionSetValue(ProcessStateError), service, 1, formEntity.LogicalName);
                        tracingService.Trace(StringResources.GetString(20233));
                        return;
                    }

                    tracingService.Trace(StringResources.GetString(20310));
                }
                catch (Exception ex)
                {
                    // log the expection in the log_collection since there was some kind of fatal error
                    string currLogId = CRM_Functions.Globals.Logger.Log_Exception(ex, null, log_collection, service);

                    tracingService.Trace("Error.");

                    // Sending our log
                    CRM_Functions.Globals.Logger.sendLog(formEntity, log_collection, service);
                    return;
                }
                #endregion


                #region Validate The submitted form
                // If the order was already processed, stop here.
                if (CRM_Functions.IsFlagEnabled(formEntity))
                {
                    //re-send receipt
                    formEntity[StringResources.GetString(13366)] = CRMSettings.CRMOrderNumber;
                    // Here the order number is set only on the in-memory entity and is not saved
                    // with Update; the entity is then passed to sendLog.
                    CRM_Functions.Globals.Logger.Log("Order Already Processed", CRMSettings.Debug, log_collection, service);

                    tracingService.Trace("Order Already Processed");

                    // Sending our log
                    CRM_Functions.Globals.Logger.sendLog(formEntity, log_collection, service);
                    return;
                }



                // Check that the amount should be changed
                if (!formEntity.Contains(StringResources.GetString(20581)))
                {
                        // When the form has no value in this attribute, Amount is replaced with a
                        // resource string that the log text describes as 0.
                        tracingService.Trace("No Value for Total Price. Default 0 will be used");
                        CRM_Functions.Globals.Logger.Log("No Value for Total Price. Default 0 will be used", CRMSettings.Debug, log_collection, service);

                        ACH_Response.Amount = StringResources.GetString(538);
                }

                if (Convert.ToDouble(ACH_Response.Amount) == 0)
                {
                    tracingService.Trace("Order Amount is 0");
                    CRM_Functions.Globals.Logger.Log("Order Amount is 0", CRMSettings.Debug, log_collection, service);

                    // A zero amount needs no gateway call. The record is marked successful with
                    // the order number, two fixed resource-string values and the server's local
                    // time, and is then saved.
                    formEntity[StringResources.GetString(13451)] = ACH_Response.DefaultOptionValue;
                    ACH_Response.EmptyOptionValue.Value = ProcessStateSuccess;
                    formEntity[StringResources.GetString(13470)] = ACH_Response.EmptyOptionValue;
                    formEntity[StringResources.GetString(13366)] = CRMSettings.CRMOrderNumber;
                    formEntity[StringResources.GetString(13333)] = StringResources.GetString(21018);
                    formEntity[StringResources.GetString(13253)] = StringResources.GetString(21031);
                    formEntity[StringResources.GetString(13395)] = DateTime.Now;
                    context.InputParameters["Target"] = formEntity;
                    service.Update(formEntity);



                    CRM_Functions.Globals.Logger.Log("Saved the Form", CRMSettings.Debug, log_collection, service);

                    tracingService.Trace("Completed");
                    // Sending our log
                    CRM_Functions.Globals.Logger.sendLog(formEntity, log_collection, service);
                    return;
                }



                #endregion

                tracingService.Trace("Getting Payment Responses:.");


                // resolve entity
                Entity gateway = CRM_Functions.RetrieveTransaction(formEntity, CRMSettings.Debug, log_collection, service);

                OptionSetValue gatewayType_resolved_value = gateway.GetAttributeValue<OptionSetValue>(StringResources.GetString(15676));

                Gateways_ACH gateway_selector = Gateways_ACH.Default; // default only if something has gone WRONG

                switch (gatewayType_resolved_value.Value)
                {
                    case GatewayTypeAuthorizeNet:
                        tracingService.Trace(StringResources.GetString(21291));
                        gateway_selector = Gateways_ACH.AuthorizeNet;
                        break;
                    case GatewayTypeDefault:
                        tracingService.Trace(StringResources.GetString(21358));
                        gateway_selector = Gateways_ACH.Default;
                        break;
                    default:
                        // An unrecognised gateway type ends the run without a log entry or a state
                        // change.
                        return;
                }

                // The gateway record's settings can change the selector chosen by the switch.
                gateway_selector = CRM_Functions.Globals.ResolveFormGateway(gateway, gateway_selector, CRMSettings.Debug, processName, log_collection, service);


                Process_Form_For_ProcessName(gateway_selector, formEntity, gateway, log_collection, service, tracingService);





                // This runs only after processing returns normally, and it links the run's logs to
                // the order number.
                CRM_Functions.Globals.MatchLogsReferenceToOrderNumber(formEntity.Id, CRMSettings.CRMOrderNumber, service);


            }
            catch (Exception ex)
            {
                    tracingService.Trace("generic");

                    // The catch can run before CRMSettings or ACH_Response were filled. Both were
                    // reset to null at the start, so these checks fall back to empty order
                    // numbers.
                    string CRMOrderNumber = string.Empty;
                    string OriginalOrderNumber = string.Empty;


                    if (CRMSettings != null && !string.IsNullOrWhiteSpace(CRMSettings.CRMOrderNumber))
                        CRMOrderNumber = CRMSettings.CRMOrderNumber;

                    if (ACH_Response != null && !string.IsNullOrWhiteSpace(ACH_Response.OriginalOrderNumber))
                        OriginalOrderNumber = ACH_Response.OriginalOrderNumber;




                    // Log_Exception returns the text that becomes the status note, so the
                    // exception is logged and shown on the record in one step.
                    service.Update(CRM_Functions.SetStatusNote(formEntity, CRMOrderNumber, OriginalOrderNumber, CRM_Functions.Globals.Logger.Log_Exception(ex, null, log_collection, service)));
                    CRM_Functions.SetRecordState(formEntity, new OptionSetValue(ProcessStateError), service, 1, formEntity.LogicalName);

                }


                // End of Plugin

                tracingService.Trace("Completed");
                // Reached after normal completion or the outer catch, but not after the early
                // returns above.
                CRM_Functions.Globals.Logger.sendLog(formEntity, log_collection, service);



                return;
            
        }

        /// <summary>
        /// Dispatches on the resolved gateway. It takes ACH_Response, CRM_Functions and CRMSettings
        /// from the thread-static fields, so it must run on the thread where Execute set them.
        /// </summary>
        private void Process_Form_For_ProcessName(Gateways_ACH gateway_selector, Entity formEntity, Entity gateway, EntityCollection log_collection, IOrganizationService service, ITracingService tracingService
            )
        {
            tracingService.Trace("Process_Form_For_ProcessName");

            switch (gateway_selector)
            {

                case Gateways_ACH.AuthorizeNet:
                    {
                        tracingService.Trace(StringResources.GetString(21549));

                        // A new processor is created for each payment and receives the run's whole
                        // state, including the shared log collection.
                        AchPaymentProcessor processor = new AchPaymentProcessor();
                        processor.ProcessPayment(formEntity, gateway, log_collection, gateway_selector, ACH_Response, CRM_Functions, CRMSettings, service, tracingService);


                        break;
                    }
                // Gateways_ACH.Default also lands here because only AuthorizeNet has a case. The
                // message is built from resource strings around the selector's name.
                default:
                    {
                            tracingService.Trace(StringResources.GetString(21642));

                            string log_message = StringResources.GetString(21721);
                            log_message = log_message + StringResources.GetString(21867) + gateway_selector.ToString() + StringResources.GetString(21878);
                            CRM_Functions.Globals.Logger.Log_Forced(log_message, log_collection, service);

                            tracingService.Trace(StringResources.GetString(21935));

                            // Returning here skips the closing trace below.
                            return;

                        }
                }

            tracingService.Trace(StringResources.GetString(21990));
            }







    }
}
