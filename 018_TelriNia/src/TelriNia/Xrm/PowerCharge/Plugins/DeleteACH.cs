/*
 * On Delete of a pmcrm_ach record, reads the record's gateway and profile columns, then creates a
 * GlobalFunctions object for it and loads the CRM settings. It maps the pmcrm_gateway option value
 * to a Gateways_ACH value and passes that to ResolveFormGateway. When the result is AuthorizeNet,
 * it deletes the customer profile at that gateway. Every run logs into one shared logsList.
 * Failures inside the try block are logged and swallowed, so they never stop the delete.
 */
using System;
using System.Diagnostics;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using System.Net;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    /// <summary>
    /// Plugin that runs on Delete of a pmcrm_ach record, resolves its gateway and deletes the
    /// customer profile at that gateway.
    /// </summary>
    public class DeleteACH : IPlugin
    {
        /// <summary>
        /// Fields are kept per thread, so concurrent runs don't share them; gf may still hold a
        /// previous run's object.
        /// </summary>
        [ThreadStatic]
        private static string CurrentMessage;
        /// <summary>
        /// Replaced for each pmcrm_ach run before the try block, so code inside the try always uses
        /// this run's instance.
        /// </summary>
        [ThreadStatic]
        static TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.GlobalFunctions gf;
        /// <summary>
        /// Filled from gf.GetCrmSettings, and its Debug flag is passed to ResolveFormGateway.
        /// </summary>
        [ThreadStatic]
        static TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.CRMSettings settings;

        public void Execute(IServiceProvider serviceProvider)
        {

            Entity acct;
            // Every logger call below adds to and writes through this collection.
            var logsList = new EntityCollection();

            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracer.Trace("Start of Delete ACH Plugin");
            if (tracer == null) throw new InvalidPluginExecutionException("Tracer is null");

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Any message other than delete ends the plugin with no work done.
            if (context.MessageName.ToLower() != "delete")
            {
                return;
            }
            else
                CurrentMessage = context.MessageName.ToLower();
            // The organization service acts as the calling user.
            var orgSvcFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = orgSvcFactory.CreateOrganizationService(context.UserId);


            // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to other
            // outbound connections in the same process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // On Delete, Target is an EntityReference, not an Entity. A Target of any other type
            // ends the run.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                var entity = (EntityReference)context.InputParameters["Target"];

                if (entity.LogicalName != "pmcrm_ach") { 
                    if (gf != null)
                        gf.Logger.Log_Forced("gateway entity was not recognized", logsList, service);
                    return; }

                // The SDK leaves null columns out of the returned attributes.
                acct = service.Retrieve(entity.LogicalName, entity.Id, new ColumnSet("pmcrm_arbsubscriptionid", "pmcrm_gateway", "pmcrm_authorizenetprofileid", "pmcrm_authorizenetbankprofileid", "pmcrm_expirationdate", "statuscode",
                    "statecode", "rsip_datastoragefield"));
                gf = new TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.GlobalFunctions(acct.Id.ToString(), "ACH");
            }
            else
            {
                return;
            }

            try
            {
                // set settings
                settings = gf.GetCrmSettings(logsList, service);
                // The indexer throws if pmcrm_arbsubscriptionid was null and therefore left out.
                // The catch block then logs that failure.
                gf.Logger.LogReference = (string)acct["pmcrm_arbsubscriptionid"];
                gf.Logger.Log_Forced("Global Values --> " + gf.Logger.LogReference, logsList, service);


                // Returns null when the column is empty. Reading gateway.Value then throws, and
                // the catch block logs it.
                var gateway = acct.GetAttributeValue<OptionSetValue>("pmcrm_gateway");
                Gateways_ACH crmGateway;
                switch (gateway.Value)
                {
                    // Example: an option value of -100 or 936710001 becomes Default, and 936710000
                    // becomes AuthorizeNet.
                    case -100:
                    case 936710001:
                        crmGateway = Gateways_ACH.Default;
                        break;
                    case 936710000:
                        crmGateway = Gateways_ACH.AuthorizeNet;
                        break;
                    default:
                        throw new Exception("-- Gateways not set --");
                }
                
                // The resolved value decides the call, not crmGateway.
                Gateways_ACH result = gf.ResolveFormGateway(acct, crmGateway, settings.Debug, TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models.ProcessName.DeleteACH, logsList, service);
                switch (result)
                {
                    // Only AuthorizeNet leads to a deletion. Any other result, including Default,
                    // throws and is logged.
                    case Gateways_ACH.AuthorizeNet:
                        gf.DeleteCustomerProfile_AuthorizeNet(acct, logsList, service);
                        break;
                    default:
                        throw new Exception("-- Gateways not set --");
                }

            }
            catch (Exception ex)
            {

                // The exception is logged rather than rethrown, and the method returns normally,
                // so the platform still completes the delete.
                var logRef = gf.Logger.Log_Exception(ex, null, logsList, service);
                tracer.Trace("End of Delete ACH Plugin");

                return;
            }
            tracer.Trace("End of ACH Plugin");


        }
    } // End of class Delete
}
