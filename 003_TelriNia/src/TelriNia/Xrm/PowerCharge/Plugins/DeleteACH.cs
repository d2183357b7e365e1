/*
 * Runs on the Delete of a po_ach record: it reads the record's name, gateway and profile fields,
 * loads the CRM settings, checks the chosen gateway and, for Authorize.Net, has GlobalFunctions
 * delete the customer profile. A GlobalFunctions instance, keyed by the record id and the plug-in
 * type, carries the logger. Every log entry is gathered in one EntityCollection that is passed,
 * with the service, to each call. Other messages, other entities, or a target that is not an
 * EntityReference make it return at once, and failures inside the try block are logged instead of
 * making the plug-in throw.
 */
using System;
using System.Diagnostics;

//SDK
using Microsoft.Xrm.Sdk;

using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public class DeleteACH : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            Entity crmAchEntity;
            string strMessageName;
            GlobalFunctions objGlobalFunctions = null;
            CRMSettings objCrmSettings = null;

            EntityCollection logsCollection = new EntityCollection();

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace("Entering into DeleteACH plugin");
            StackFrame frame = new StackFrame(1, true);

            if (tracingService == null) { throw new InvalidPluginExecutionException("tracingService not initialized"); }

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The message name is compared in lower case, so any casing of Delete passes.
            if (context.MessageName.ToLower() != "delete") { return; }
            strMessageName = context.MessageName.ToLower();

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            #region Validate Inputs and Start Logger

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference target = (EntityReference)context.InputParameters["Target"];
                if (target.LogicalName != "po_ach")
                {
                    // objGlobalFunctions is not yet created at this point, so a wrong entity returns
                    // without logging anything.
                    if (objGlobalFunctions != null)
                    {
                        objGlobalFunctions.Logger.Log_Forced(this.GetType().ToString() + " context.InputParameters.Contains Target. This is not my entity so we are leaving.", logsCollection, service);
                    }
                    return;
                }

                // A Delete target is only an EntityReference, so the record is read for the
                // gateway and profile ids that later calls receive. A failing Retrieve happens
                // outside the try block and escapes the plug-in.
                crmAchEntity = service.Retrieve(target.LogicalName, target.Id, new ColumnSet("po_name", "po_gateway", "po_cim_customer_profile_id", "po_cim_payment_profile_id", "po_response_code", "po_subscriptionid", "po_cim_customer_payment_profile_id"));
                objGlobalFunctions = new GlobalFunctions(crmAchEntity.Id.ToString(), this.GetType().ToString());
            }
            else
            {
                return;
            }

            try
            {

                #endregion

                #region Validate The Debug Flag On The CRM Settings Entity

                // Settings are loaded first because their Debug flag is passed to
                // ResolveFormGateway. The record name then becomes the log reference, and a
                // missing po_name throws into the catch.
                objCrmSettings = objGlobalFunctions.GetCrmSettings(logsCollection, service);
                objGlobalFunctions.Logger.LogReference = (string)crmAchEntity["po_name"];
                objGlobalFunctions.Logger.Log_Forced("Finished Gathering tha CRMSettings and ACHEntity. Starting to delete Gateway Profiles for Log Reference: " + objGlobalFunctions.Logger.LogReference, logsCollection, service);

                #endregion

                #region Resolve Gateway Selected By The User On The ACH Screen Tab On The Body Of The Form

                OptionSetValue optsetGateway = crmAchEntity.GetAttributeValue<OptionSetValue>("po_gateway");
                Gateways_ACH enumGateway;
                // Option value 936710001 or -100 selects Default, and 936710000 selects
                // AuthorizeNet. An empty po_gateway makes .Value throw, any other value throws
                // too, and both end in the logging catch.
                switch (optsetGateway.Value)
                {
                    case 936710001:
                    case -100:
                        enumGateway = Gateways_ACH.Default;
                        break;
                    case 936710000:
                        enumGateway = Gateways_ACH.AuthorizeNet;
                        break;
                    default:
                        throw new Exception("We refuse to start processing because we have an unhandled Gateway Selected. Please check the Gateway Selection and try again.");                   
                }

                // The picked option, which may be Default, goes with the settings' Debug flag to
                // ResolveFormGateway. Only an AuthorizeNet result passes; any other result throws
                // before any profile is deleted.
                Gateways_ACH enumFormGateway = objGlobalFunctions.ResolveFormGateway(crmAchEntity, enumGateway, objCrmSettings.Debug, ProcessName.DeleteACH, logsCollection, service);
                switch (enumFormGateway)
                {
                    case Gateways_ACH.AuthorizeNet:
                        break;
                    default:
                        throw new Exception("We refuse to start processing because we have an unhandled Gateway Selected. Please check the Gateway Selection and try again.");
                }
                #endregion

                #region Case AuthorizeNet - Delete Profile If Applicable

                if (enumFormGateway == Gateways_ACH.AuthorizeNet)
                {
                    objGlobalFunctions.DeleteCustomerProfile_AuthorizeNet(crmAchEntity, logsCollection, service);
                }
                #endregion

            }
            catch (Exception exception)
            {
                // The exception and the gathered logs are written through the logger. Returning
                // instead of rethrowing means the plug-in ends without an error.
                objGlobalFunctions.Logger.Log_Exception(exception, null, logsCollection, service);
                tracingService.Trace("Exiting DeleteACH plugin due to exception");
                return;
            }

            tracingService.Trace("Exiting DeleteACH plugin");

        }


    }
}
