/*
 * Copies a payment gateway key from a po_charge_setting record into a new po_charge_setting
 * record, then writes a po_log entry. Execute gets the tracing service, the context and a service
 * for the calling user, and then checks that Target is an EntityReference to po_charge_setting. It
 * retrieves the mode and key columns and picks one of three Preserve methods by the mode value.
 * Each Preserve method reads the key into its own LocalSettings field, creates the copy and logs.
 * Any exception is rethrown with the record's mode appended.
 */
namespace TelriNia.Xrm.PowerCharge.Plugins
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Diagnostics;

    public class po_PreserveKeys: IPlugin
    {
        public po_PreserveKeys()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            string savedMode = string.Empty;
            // Each run keeps its own settings, as one instance serves concurrent Execute calls.
            LocalSettings settings = new LocalSettings();
            settings.debug = true;
            settings.test = 0;
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            StackFrame stackFrame = new StackFrame(1, true);
            // Stops the run before any service or record is touched.
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("An error occurred while loading the plugin");
            }
            IPluginExecutionContext executionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Every retrieve, create and log below runs with the calling user's privileges.
            IOrganizationService orgService = organizationServiceFactory.CreateOrganizationService(new Guid?(executionContext.UserId));
            try
            {
                bool hasReferenceTarget;
                // A missing Target, or one passed as a full Entity, sets this to false, and the
                // run then ends without doing anything.
                if (executionContext.InputParameters.Contains("Target"))
                {
                    hasReferenceTarget = executionContext.InputParameters["Target"] is EntityReference;
                }
                else
                {
                    hasReferenceTarget = false;
                }

                if (hasReferenceTarget)
                {
                    EntityReference inputParameter = (EntityReference)executionContext.InputParameters["Target"];
                    // Targets of any other entity type get only a po_log row.
                    if (inputParameter.LogicalName != "po_charge_setting")
                    {
                        this.ForcedLog("Calling Entity is not po_charge_setting", orgService);
                        return;
                    }

                    string[] entityPropertiesArray = new string[] { "po_mode", "po_authorize_apikey" };
                    // Only the two columns used below are fetched; a column with no value is
                    // absent from the result.
                    Entity e = orgService.Retrieve(inputParameter.LogicalName, inputParameter.Id, new ColumnSet(entityPropertiesArray));
                    settings.Entity = e;
                    string mode = settings.Entity.GetAttributeValue<string>("po_mode");
                    // A null mode, from an empty column, matches none of the three names and ends
                    // the run. For example, "NetBilling" passes and is sent to
                    // PreserveNetBillingKey.
                    if (!(mode == "Authorize.net" || mode == "NetBilling" || mode == "USAePay"))
                    {
                        return;
                    }

                    // The indexer is reached only when the check above has found a non-null
                    // string.
                    savedMode = settings.Entity["po_mode"].ToString();
                    if (savedMode == "Authorize.net")
                    {
                        this.PreserveAuthorizeNetKey(settings, orgService);
                    }
                    else if (savedMode == "NetBilling")
                    {
                        this.PreserveNetBillingKey(settings, orgService);
                    }
                    else if (savedMode == "USAePay")
                    {
                        this.PreserveUSAePayKey(settings, orgService);
                    }
                }
                settings.debug = false;
            }
            catch (Exception exception)
            {
                // Both checks are needed because a failure before the retrieve leaves Entity null,
                // and an empty column is absent from the result.
                string mode = settings.Entity != null && settings.Entity.Contains("po_mode") ? Convert.ToString(settings.Entity["po_mode"]) : string.Empty;
                // The message is the full original exception text followed by the mode, or by
                // nothing when no mode was read.
                throw new Exception(exception.ToString() + "line number: " + mode);
            }
        }

        /// <summary>
        /// Writes one po_log row with a fixed name and the message in po_mode; a failing Create
        /// throws to the caller.
        /// </summary>
        public void ForcedLog(string message, IOrganizationService service)
        {
            Entity e = new Entity("po_log");
            e["po_name"] = "po_SaveKeys";
            e["po_mode"] = message;
            service.Create(e);
        }

        /// <summary>
        /// Adds a new record and leaves the source record unchanged.
        /// </summary>
        private void PreserveAuthorizeNetKey(LocalSettings settings, IOrganizationService orgService)
        {
            string logMessage = string.Empty;
            // Nothing is kept when the record holds no key.
            settings.key = settings.Entity.GetAttributeValue<string>("po_authorize_apikey");
            if (string.IsNullOrEmpty(settings.key)) return;
            Entity e = new Entity("po_charge_setting");
            e["po_mode"] = "Authorize.net";
            e["po_authorize_apikey"] = settings.key.ToString();
            orgService.Create(e);
            // The logged text carries no key value.
            logMessage = "Passkey retrieved from Charge Setting is ";
            this.ForcedLog(logMessage, orgService);
        }

        /// <summary>
        /// Same pattern as PreserveAuthorizeNetKey, but it holds the key in rgb and tags the copy
        /// NetBilling.
        /// </summary>
        private void PreserveNetBillingKey(LocalSettings settings, IOrganizationService orgService)
        {
            string logMessage = string.Empty;
            settings.rgb = settings.Entity.GetAttributeValue<string>("po_authorize_apikey");
            if (string.IsNullOrEmpty(settings.rgb)) return;
            Entity e = new Entity("po_charge_setting");
            e["po_mode"] = "NetBilling";
            e["po_authorize_apikey"] = settings.rgb.ToString();
            orgService.Create(e);
            logMessage = "Login_Secret retrieved from Charge Setting is ";
            this.ForcedLog(logMessage, orgService);
        }

        /// <summary>
        /// Same pattern again, holding the key in transactionNumber and tagging the copy USAePay.
        /// </summary>
        private void PreserveUSAePayKey(LocalSettings settings, IOrganizationService orgService)
        {
            string logMessage = string.Empty;
            settings.transactionNumber = settings.Entity.GetAttributeValue<string>("po_authorize_apikey");
            // An empty or absent key ends the method with no record and no log entry.
            if (string.IsNullOrEmpty(settings.transactionNumber)) return;
            Entity e = new Entity("po_charge_setting");
            e["po_mode"] = "USAePay";
            e["po_authorize_apikey"] = settings.transactionNumber.ToString();
            orgService.Create(e);
            logMessage = "USAePayHash retrieved from Charge Setting is ";
            this.ForcedLog(logMessage, orgService);
        }
    }
}
