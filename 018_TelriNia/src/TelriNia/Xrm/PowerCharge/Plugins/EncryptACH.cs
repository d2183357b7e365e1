using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using System;
using System.Diagnostics;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerCharge.Encrypt.ACH.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Encrypt.ACH;
using System.Net;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    //****************************
    // Purpose: Encrypts the Bankingields and populates the form for AIM ACH 
    //****************************
    public class EncryptACH : IPlugin
    {
        [ThreadStatic]
        private static ACHForm achForm;
        [ThreadStatic]
        private static CRMSettings crmSettings;
        [ThreadStatic]
        private static GlobalFunctions gbl;
        [ThreadStatic]
        private static string MessageName;

        public void Execute(IServiceProvider serviceProvider)
        {
            Entity entity;
            ProcessName newProcessname;
            EntityCollection logs = new EntityCollection();

            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                        tracer.Trace("ACHForm - START");

            var stackTrace = new StackFrame(1, true);

            //Check to make sure that the tracer has loaded
            if (tracer == null)
                throw new InvalidPluginExecutionException("Failed to load Tracing service.");

            //Load the PluginContext
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The same collection instance is published before any early return, so callers always
            // see a "Logs" output. Entries added later land in this object.
            context.OutputParameters["Logs"] = logs;

            //Verify that the message that triggered the plugin was a Create or an Update
            if (context.MessageName.ToLower() != "create" && context.MessageName.ToLower() != "update")
                return;

            //Set the plugin message so we can call it later to determine what action is being called
            MessageName = context.MessageName.ToLower();

            //Set the IOrganization Service based on the user that called this plugin
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the user who triggered the message, so that user's privileges
            // apply to every call made through it.
            IOrganizationService crmService = factory.CreateOrganizationService(context.UserId);

             // We have been seeing errors with the secure service calling due to TLS (1.0 or 1.1), so
             // I have added these lines here to force it to use the least at compile time, TLS 1.2 (since Microsoft does not have the
             //right compiler yet).

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; 

            //If the InputParameters are not null, and the input parameter values are of an Entity Type.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                //Create a new Globals class, and set the target entity to the Input Parameters, and ProcessName
                //We make the process name based on whether or not the message is an update or create so that the
                //Logging can better interpret what is going on in plugins and workflows.
                string process = string.Empty;
                // The process name separates Create from Update for the logger and for gateway
                // resolution. Any message other than "create" reaching this point is treated as
                // Update.
                if (MessageName.ToLower()=="create")
                {
                    process = ProcessName.EncryptACH.ToString();
                    newProcessname = ProcessName.EncryptACH;
                }
                else
                {
                    process = ProcessName.UpdateACH.ToString();
                    newProcessname = ProcessName.UpdateACH;
                }
                entity = (Entity)context.InputParameters["Target"];
                // gbl is created only in this branch, and every later step uses it. Any path that
                // skips this line must return before the try block.
                gbl = new GlobalFunctions(entity.Id.ToString(), process);


                //Only allow the ACH Form to call this plugin
                if (entity.LogicalName != "ach_ach")
                {
                    // Log_Forced writes regardless of the debug setting, unlike Logger.Log, which
                    // takes crmSettings.Debug.
                    gbl.Logger.Log_Forced(@"Invalid FORM: THIS PLUGIN IS ONLY MEANT TO SUPPORT THE ACH FORM!" + "\n", logs, crmService);
                    return;
                }
            }

            else
            {
                // If there are no input paramaters, the plugin has nothing to do
                // return to CRM
                return;
            }


            try
            {
                //Get the CRM Settings to determine whether or not we are in debug mode, if we are, we will log a lot of information
                //to the Tracer and Logs that is out of the norm for logging
                crmSettings = gbl.GetCrmSettings(logs, crmService);

                //Verify required Fields have been filled in, if there is an issue, we will log a runtime exception
                //while logging overtop the fields that are causing the issue.
                achForm = ResolveRequiredFields(entity, logs, crmService, context, tracer);

                //by verifying the masked values, we prevent the bank information from double encrypting - we use a mark, or "X" on the field so when it comes back through
                //from Create/Update we know we should not be trying to re-encrypt the field.
                // EncryptACH_AuthorizeNet masks with "*********" plus the last four, so that mark counts too.
                if (achForm.AccountNumber.StartsWith("X") || achForm.AccountNumber.StartsWith("*"))
                {
                    gbl.Logger.Log_Forced(@"AccountNumber is already Encrypted", logs, crmService);
                    // The routing and account fields are written back as "X" plus their last four
                    // characters, so a value such as "021000021" is stored as "X0021". Because the
                    // value starts with "X", later Create or Update passes take this branch again
                    // and do not encrypt it a second time.
                    entity[Metadata.AchAttributes.routing_masked] = "X" + achForm.RoutingNumber.Substring(achForm.RoutingNumber.Length - 4);
                    // This masks the account number the same way, e.g. "123456789" becomes
                    // "X6789". The early return skips the validation result and the gateway call
                    // entirely.
                    entity[Metadata.AchAttributes.acct_masked] = "X" + achForm.AccountNumber.Substring(achForm.AccountNumber.Length - 4);
                    return;
                }
                //by verifying the masked values, we prevent the bank information from double encrypting - we use a mark, or "X" on the field so when it comes back through
                //from Create/Update we know we should not be trying to re-encrypt the field.
                else if (achForm.RoutingNumber.StartsWith("X") || achForm.RoutingNumber.StartsWith("*"))
                {
                    gbl.Logger.Log_Forced(@"RoutingNumber is already Encrypted", logs, crmService);
                    // Only the routing number was marked, but both fields are re-masked here so
                    // neither value is saved in clear beside the masked one.
                    entity[Metadata.AchAttributes.routing_masked] = "X" + achForm.RoutingNumber.Substring(achForm.RoutingNumber.Length - 4);
                    entity[Metadata.AchAttributes.acct_masked] = "X" + achForm.AccountNumber.Substring(achForm.AccountNumber.Length - 4);
                    return;
                }

                //if any of the required fields are wrong, have the logger report it back and return.
                if (!achForm.IsValidForm)
                    return;

                if(MessageName.ToLower() == "create")
                    gbl.Logger.Log(@"Create Plugin Triggered for ACH Form - Will attempt to Encrypt" + "\n", crmSettings.Debug, logs, crmService);
                else
                    gbl.Logger.Log(@"Update Plugin Triggered for ACH Form - Will attempt to Encrypt" + "\n", crmSettings.Debug, logs, crmService);

                //Resolve whether or not we are using AuthorizeNet
                achForm.ACHGateway = gbl.ResolveFormGateway(entity, achForm.ACHGateway, crmSettings.Debug, newProcessname, logs, crmService);

                //Depending on which Gateway we are using we will use the supported functions in their classes
                switch (achForm.ACHGateway)
                {
                        
                    case Gateways_ACH.AuthorizeNet:

                        //Call Encrypt ACH Class with the AuthorizeNet Functions
                        EncryptACH_AuthorizeNet authorize = new EncryptACH_AuthorizeNet();
                        // The entity is passed by reference, so whatever the gateway class writes
                        // to it is saved with the record.
                        authorize.UseAuthorizeNet(entity, MessageName, achForm, crmSettings, gbl, logs, crmService);

                        break;
                    case Gateways_ACH.Invalid:
                        // Throwing sends control to the catch, which masks the bank numbers before
                        // the record is saved.
                        throw new Exception("Invalid Gateway Type! This should not have happened (encrypt ach)");
                    default:
                        break;
                }
                tracer.Trace("ACHForm - END");
            }
            catch (Exception ex)
            {
                //Log the exception and stop the Pre-Create Plugin from saving the record.
                string exlog = gbl.Logger.Log_Exception(ex, null, logs, crmService);
                    // Masking must happen before returning so the clear numbers are not persisted
                    // with the failed record.
                    ResolveException(entity, logs, crmService);
                tracer.Trace("ACHForm - FAILED");
                // The "Logs" output is set again on both exit paths, ending with the same
                // collection instance.
                context.OutputParameters["Logs"] = logs;
                return;
            }
            tracer.Trace("ACHForm - SUCCESS");
            context.OutputParameters["Logs"] = logs;

        }

        //****************************
        // Purpose: Sets the Variables of the ACH Form so that they can be used throughout the Plugin
        //****************************
        private ACHForm ResolveRequiredFields(Entity entity, EntityCollection logs, IOrganizationService crmService, IPluginExecutionContext context, ITracingService tracer)
        {
            tracer.Trace(@"Setting Form Fields - No Exceptions Yet..." + "\n");
            try
            {
                Entity previousRecord = null;

                //pull the previous records, so when we are updating we can check whether or not some of the required fields already have data in them
                //Ex. ACH Transaction Type is required at the creation of the ACH Record, but can say updated later.
                if(MessageName.ToLower()=="update")
                {
                    // The pre-image must be registered on the step under the name held in
                    // Metadata.AchAttributes.pre_entity. Without it every Update stops here and
                    // falls into the catch below.
                    if (context.PreEntityImages.Contains(Metadata.AchAttributes.pre_entity) && context.PreEntityImages[Metadata.AchAttributes.pre_entity] != null)
                    {
                        previousRecord = context.PreEntityImages[Metadata.AchAttributes.pre_entity];
                    }
                    //We need a pre-image to update the record, if for some reason an image doesn't show up (as has been the case in dynamics), we gotta stop the plugin 
                    else
                        throw new Exception(@"The Pre-Image was either null or contained no attributes. Cannot continue Pre-Update");
                       
                }

                //Check the required fields to see if they all have values, if they don't we will throw a runtime Exception stating which field doesn't have a value

                //AIM ACH Field Check for ACH Details - Mandatory
                CheckRequiredField("Name on Account", Metadata.AchAttributes.name_on_account, entity, previousRecord, true, tracer);
                // This read by indexer depends on the required-field check just above, which
                // guarantees the attribute is present or throws. Keep it after that check.
                gbl.Logger.LogReference = (string)entity[Metadata.AchAttributes.name_on_account];
                CheckRequiredField("Routing Number", Metadata.AchAttributes.routing_masked, entity, previousRecord, true, tracer);
                CheckRequiredField("Account Number", Metadata.AchAttributes.acct_masked, entity, previousRecord, true, tracer);
                CheckRequiredField("ACH Type", Metadata.AchAttributes.ach_type, entity, previousRecord, true, tracer);
                // Non-mandatory fields still go through the check so that, on Update, their
                // pre-image values are copied into the Target. Missing values are otherwise
                // ignored.
                CheckRequiredField("Bank Name", Metadata.AchAttributes.bank_name, entity, previousRecord, false, tracer);
                CheckRequiredField("ACH Gateway", Metadata.AchAttributes.ach_gateway, entity, previousRecord, true, tracer);
                CheckRequiredField("Encryption Key", Metadata.AchAttributes.tokenEncrypted, entity, previousRecord, false, tracer);

                //AIM ACH Field Check for Billing Address - Names are Mandatory, the rest is Non-Mandatory
                CheckRequiredField("First Name", Metadata.AchAttributes.first_name, entity, previousRecord, true, tracer);
                CheckRequiredField("Last Name", Metadata.AchAttributes.last_name, entity, previousRecord, true, tracer);
                CheckRequiredField("Street 1", Metadata.AchAttributes.street1, entity, previousRecord, false, tracer);
                CheckRequiredField(@"Street 2", Metadata.AchAttributes.street2, entity, previousRecord, false, tracer);
                CheckRequiredField("City", Metadata.AchAttributes.city, entity, previousRecord, false, tracer);
                CheckRequiredField(@"State", Metadata.AchAttributes.state, entity, previousRecord, false, tracer);
                CheckRequiredField(@"Zip", Metadata.AchAttributes.zip, entity, previousRecord, false, tracer);
                CheckRequiredField(@"Country", Metadata.AchAttributes.country, entity, previousRecord, false, tracer);

                //AIM ACH Field Check for Validation - Non-Mandatory
                CheckRequiredField("Phone Number", Metadata.AchAttributes.phone, entity, previousRecord, false, tracer);
                CheckRequiredField(@"Email Address", Metadata.AchAttributes.email, entity, previousRecord, false, tracer);

                //AIM ACH Field Check for Billing Address - Non-Mandatory (Actually Mandatory, but we just use the formfield collection to set)
                CheckRequiredField("Parent Account", Metadata.AchAttributes.parent_account, entity, previousRecord, false, tracer);
                CheckRequiredField(@"Parent Contact", Metadata.AchAttributes.parent_contact, entity, previousRecord, false, tracer);

                //Set the form by casting the Entity attributes to their correct formats
                ACHForm AchForm = new ACHForm()
                {
                    NameOnAccount = (string)entity[Metadata.AchAttributes.name_on_account],
                    RoutingNumber = (string)entity[Metadata.AchAttributes.routing_masked],
                    AccountNumber = (string)entity[Metadata.AchAttributes.acct_masked],
                    FirstName = (string)entity[Metadata.AchAttributes.first_name],
                    LastName = (string)entity[Metadata.AchAttributes.last_name],
                };

                //If the option sets can't be read, fall back to Invalid
                try
                {
                    // GetAttributeValue returns null for an absent attribute, so reading .Value
                    // throws. The catch turns that, and any bad cast, into ACHType.Invalid.
                    AchForm.ACHType = (ACHType)entity.GetAttributeValue<OptionSetValue>(Metadata.AchAttributes.ach_type).Value;
                }
                catch (Exception)
                {
                    AchForm.ACHType = ACHType.Invalid;
                }

                try
                {
                    // If the gateway option cannot be read it falls back to Gateways_ACH.Invalid.
                    // ResolveFormGateway may replace it, and an Invalid gateway reaching the
                    // switch throws into the outer catch.
                    AchForm.ACHGateway = (Gateways_ACH)entity.GetAttributeValue<OptionSetValue>(Metadata.AchAttributes.ach_gateway).Value;
                }
                catch (Exception)
                {
                    AchForm.ACHGateway = Gateways_ACH.Invalid;
                }

                //can't seem to find a better way to say "if contains", so in each instances we need to check if it contains or not.
                if (entity.Contains(Metadata.AchAttributes.street1))
                    AchForm.Street1 = (string)entity[Metadata.AchAttributes.street1];

                if (entity.Contains(Metadata.AchAttributes.zip))
                    AchForm.Zip = (string)entity[Metadata.AchAttributes.zip];

                if (entity.Contains(Metadata.AchAttributes.bank_name))
                    AchForm.BankName = (string)entity[Metadata.AchAttributes.bank_name];

                if (entity.Contains(Metadata.AchAttributes.tokenEncrypted))
                    AchForm.tokenEncrypted = (string)entity[Metadata.AchAttributes.tokenEncrypted];

                if (entity.Contains(Metadata.AchAttributes.street2))
                    AchForm.Street2 = (string)entity[Metadata.AchAttributes.street2];

                if (entity.Contains(Metadata.AchAttributes.city))
                    AchForm.City = (string)entity[Metadata.AchAttributes.city];

                if (entity.Contains(Metadata.AchAttributes.state))
                    AchForm.State = (string)entity[Metadata.AchAttributes.state];

                if (entity.Contains(Metadata.AchAttributes.country))
                    AchForm.Country = (string)entity[Metadata.AchAttributes.country];

                if (entity.Contains(Metadata.AchAttributes.phone))
                    AchForm.PhoneNumber = (string)entity[Metadata.AchAttributes.phone];

                if (entity.Contains(Metadata.AchAttributes.email))
                    AchForm.EmailAddress = (string)entity[Metadata.AchAttributes.email];

                if (entity.Contains(Metadata.AchAttributes.parent_account))
                    AchForm.ParentAccount = (EntityReference)entity[Metadata.AchAttributes.parent_account];

                if (entity.Contains(Metadata.AchAttributes.parent_contact))
                    AchForm.ParentContact = (EntityReference)entity[Metadata.AchAttributes.parent_contact];

                //Each one of these checks verifies the length of the field to make sure that the values associated with the field have been entered correctly.
                //Routing Number Validation
                if (AchForm.RoutingNumber.Length < 4)
                {
                    string exLog = @"RoutingNumber cannot be less than 4 characters";

                    gbl.Logger.Log_Forced(exLog, logs, crmService);
                    // The reason is written onto the Target itself, so it is saved with the record
                    // rather than only to the logs, and both numbers are masked as ResolveException
                    // does (a value of four characters or fewer keeps all of them after the "X").
                    entity[Metadata.AchAttributes.encryptTransaction_log] = exLog;
                    entity[Metadata.AchAttributes.routing_masked] = "X" + AchForm.RoutingNumber.Substring(Math.Max(0, AchForm.RoutingNumber.Length - 4));
                    entity[Metadata.AchAttributes.acct_masked] = "X" + AchForm.AccountNumber.Substring(Math.Max(0, AchForm.AccountNumber.Length - 4));
                    AchForm.IsValidForm = false;
                    tracer.Trace(@"Rounting Number not Valid - Returning False.");
                    return AchForm;
                }
                //Account Number Validation
                if (AchForm.AccountNumber.Length < 5)
                {
                    string exLog = @"AccountNumber cannot be less than 5 characters";

                    gbl.Logger.Log_Forced(exLog, logs, crmService);
                    entity[Metadata.AchAttributes.encryptTransaction_log] = exLog;
                    entity[Metadata.AchAttributes.routing_masked] = "X" + AchForm.RoutingNumber.Substring(Math.Max(0, AchForm.RoutingNumber.Length - 4));
                    entity[Metadata.AchAttributes.acct_masked] = "X" + AchForm.AccountNumber.Substring(Math.Max(0, AchForm.AccountNumber.Length - 4));
                    AchForm.IsValidForm = false;
                    tracer.Trace(@"AccountNumber not valid - Returning False.");
                    return AchForm;
                }
                //Name on Account Validation
                if (AchForm.NameOnAccount.Length < 4)
                {
                    string exLog = @"Name on Account cannot be less than 4 characters";

                    gbl.Logger.Log_Forced(exLog, logs, crmService);
                    entity[Metadata.AchAttributes.encryptTransaction_log] = exLog;
                    entity[Metadata.AchAttributes.routing_masked] = "X" + AchForm.RoutingNumber.Substring(Math.Max(0, AchForm.RoutingNumber.Length - 4));
                    entity[Metadata.AchAttributes.acct_masked] = "X" + AchForm.AccountNumber.Substring(Math.Max(0, AchForm.AccountNumber.Length - 4));
                    AchForm.IsValidForm = false;
                    tracer.Trace(@"Name on Account not valid - Returning False.");
                    return AchForm;
                }
                //If everything checks out for valid ACH Information, return the ACH Form to start our encryption process

                tracer.Trace(@"Form Valid - Returning True.");
                AchForm.IsValidForm = true;
                return AchForm;
            }
            catch (Exception ex)
            {
                // Any failure while reading the fields, including a missing required field, ends
                // here. It yields a form marked invalid instead of propagating the exception to
                // Execute.
                string exLog = gbl.Logger.Log_Exception(ex, null, logs, crmService);
                ResolveException(entity, logs, crmService);
                tracer.Trace(@"Form Valid -Returning false - Loop Encountered Issue.");
                // The returned form carries only IsValidForm = false, and every other property is
                // left at its default.
                return new ACHForm()
                {
                    IsValidForm = false
                };
            }

        }

        //****************************
        // Purpose: CheckRequired Fields goes through a logic string 
        // 1. Check it Contains the required field to be tested
        // 2.If it doesn't contain the field, and it is an update, check the previous record to see if it has that attribute
        // 3.If it doesn't it is required to throw an exception, and fall back to our calling function which resolves the exception
        //****************************
        private void CheckRequiredField(string fieldToLog, string fieldAccessor, Entity entity, Entity previousRecord, bool isRequiredField, ITracingService tracer)
        {
            //Check if the field is Empty
            if (!entity.Contains(fieldAccessor))
            {
                //If we are updating check to see if that field has a value from the previous record
                if (MessageName.ToLower() == "update")
                {
                    if (previousRecord != null)
                    {
                        // On Update the Target carries only the attributes that changed. Copying
                        // the pre-image value into the Target lets later reads by indexer find the
                        // field. It also means the copied value is saved back with the update.
                        if (previousRecord.Contains(fieldAccessor))
                            //We already have the value, so we are fine to update that field with that value so we are backward compatible, since updates don't need certain values.
                            entity[fieldAccessor] = previousRecord[fieldAccessor];
                    }
                    else
                        throw new Exception("The previous record was null, cannot resolve the field from the Pre-Image");
                }

                //We refresh the value in the case we can't find the value from the old image, even though we checked
                if (!entity.Contains(fieldAccessor) && isRequiredField)
                {
                    //throw exception to prevent the encryption from continuing to run as we likely won't be able to Encrypt right.
                    throw new Exception("Primary Structured Field: '" + fieldToLog + "' is Required, cannot be blank for plugin " + MessageName + "!");
                }


            }
        }

        //****************************
        // Purpose: ResolveException
        // 1. Since we are encrypting the ACH Form, we want to remove any of the fields that have Bank Information or payment Information on them
        // as we don't want it getting logged at all when we encounter an exception with logging.
        //****************************
        private void ResolveException(Entity entity, EntityCollection logs, IOrganizationService crmService)
        {
            try
            {
                string exLog = @"Inbound Form Entity contained Un-Encrypted Bank Data - removing and setting encrypt transaction type to TRX Fail";

                // The masking reads the Target's own numbers. For example, "021000021" becomes "X0021".
                string routingNumber = (string)entity[Metadata.AchAttributes.routing_masked];
                string accountNumber = (string)entity[Metadata.AchAttributes.acct_masked];
                entity[Metadata.AchAttributes.routing_masked] = "X" + routingNumber.Substring(Math.Max(0, routingNumber.Length - 4));
                entity[Metadata.AchAttributes.acct_masked] = "X" + accountNumber.Substring(Math.Max(0, accountNumber.Length - 4));
                // DateTime.Now gives the server's local time, prefixed to the failure message
                // stored on the record.
                entity[Metadata.AchAttributes.encryptTransaction_log] = DateTime.Now.ToString() + " - " + exLog;
            }
            catch (Exception ex)
            {
                // Errors raised while masking are only logged, so ResolveException never throws to
                // its caller.
                string exlog = gbl.Logger.Log_Exception(ex, null, logs, crmService);
            }
        }

    }
}
