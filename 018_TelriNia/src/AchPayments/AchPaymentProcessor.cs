/*
 * Runs one ACH charge or refund through the Authorize.Net gateway for a CRM payment record and
 * writes the result back to that record. ProcessPayment checks the gateway choice, generates an
 * order number, and reads the key, transaction key and mode parameters. It then calls
 * CreatecRMGateway, which fills the httpUtility field that the later refund or charge call
 * receives, so that call must come first. It decrypts the stored bank text and passes its first
 * two pipe-separated parts to the service. Finally it applies the gateway response to the payment
 * entity and sets the record's status from the approval result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using AuthorizeNet;
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using TelriNia.Xrm.PowerCharge.Plugins;
using TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models;
using System.Text.RegularExpressions;

namespace AchPayments
{
    internal class AchPaymentProcessor
    {
        /// <summary>
        /// Set only by CreatecRMGateway and passed into the refund and charge calls; it stays null
        /// until that method has run on this instance.
        /// </summary>
        private HttpXmlUtility httpUtility;

        public void ProcessPayment(Entity paymentEntity, Entity bankEntity, EntityCollection logs, Gateways_ACH gateway, AchTransactionRequest request, AchPaymentService service, CRMSettings settings, IOrganizationService organizationService, ITracingService tracer)
        {

            tracer.Trace("Beginning ACH");

            try
            {

                /******* PROCESS STEP ********************************************************/

                service.Globals.Logger.Process = ProcessName.ProcessACH.ToString() + ">" + "[ACH Code]";

                // Only the Authorize.Net gateway is handled; any other value is logged even with
                // debug off, and the method returns without touching the payment.
                if (gateway == Gateways_ACH.AuthorizeNet)
                {
                    service.Globals.Logger.Log("Beginning ACH step against the AuthorizeNet gateway", settings.Debug, logs, organizationService);
                }
                else
                {
                    service.Globals.Logger.Log_Forced("The nerdery_paymentgateway value can only be Authorize.Net. Exiting ACH step.", logs, organizationService);

                    return;
                }


                /******* GET PARAMETERS ********************************************************/
                settings.CRMOrderNumber = this.GetCRMOrderNumber();
                // The logger tags later entries with the generated order number, so this must
                // follow GetCRMOrderNumber.
                service.Globals.Logger.LogReference = settings.CRMOrderNumber;


                /******* VARIABLES ********************************************************/
                String[] stringSeparators = new string[] { "|" };

                string varAPI = service.Globals.GetParameter("nerdery_apikey", settings.Debug, logs, organizationService);
                string varApiTransKey = service.Globals.GetParameter("nerdery_transactionkey", settings.Debug, logs, organizationService);
                string varMode = service.Globals.GetParameter("nerdery_mode", settings.Debug, logs, organizationService);
                ServiceMode varServicetype;

                // The mode is lowercased before comparing, so "Live" and "LIVE" both select live;
                // a value that is neither live nor test is logged and throws.
                if (varMode.ToLower() == "live")
                {
                    varServicetype = ServiceMode.Live;
                    service.Globals.Logger.Log_Forced("Authorize.NET service mode = " + ServiceMode.Live.ToString(), logs, organizationService);
                }
                else
                    if (varMode.ToLower() == "test")
                {
                    varServicetype = ServiceMode.Test;
                    service.Globals.Logger.Log_Forced("Authorize.NET service mode = " + ServiceMode.Test.ToString(), logs, organizationService);
                }
                else
                {
                    string strError = "nerdery_mode value is neither \"Live\" and/or \"Test\".";
                    service.Globals.Logger.Log_Forced(strError + " Exiting ACH step.", logs, organizationService);

                    throw new InvalidPluginExecutionException(strError);
                }

                // Called after the mode is resolved because it stores the HTTP utility in the
                // field that RefundOrder and ChargeProfile receive below.
                var authNet = CreatecRMGateway(varAPI, varApiTransKey, varServicetype, tracer);
                /******* GET BANK INFORMATION     ********************************************************/

                string bankinfo;

                // Without the encrypted bank text the step is logged with the record's name and
                // aborted.
                if (bankEntity.Contains("nerdery_bankinformation"))
                {
                    bankinfo = service.Globals.DecryptString((String)bankEntity["nerdery_bankinformation"], settings.EncryptionRGB, settings.EncryptionKey);
                }
                else
                {
                    service.Globals.Logger.Log_Forced("BankInformation value must be set to continue with ACH. nerdery_name = " + (string)bankEntity["nerdery_name"] +". Exiting ACH step.", logs, organizationService);
                    throw new InvalidPluginExecutionException();
                }


                // Splitting on "|" keeps empty parts, so "a||b" gives three parts; only parts 0
                // and 1 are used, and text with no separator makes bankArray[1] throw, which the
                // catch below rethrows.
                String[] bankArray = bankinfo.Split(stringSeparators, StringSplitOptions.None);


                var objbank = new TextTriple
                {
                    first = bankArray[0],
                    second = bankArray[1],
                };


                IGatewayResponse gatewayResponse = null;

                // Only a refund calls RefundOrder, which also gets the encryption settings; every
                // other transaction type is charged.
                if (request.TransactionType == TransactionType_ACH.Refund)
                {
                    gatewayResponse = service.RefundOrder(paymentEntity, objbank.first, objbank.second, request.Amount, settings.CRMOrderNumber, settings.Debug, settings.EncryptionRGB, settings.EncryptionKey, httpUtility, logs, organizationService);
                }
                else
                {
                    gatewayResponse = service.ChargeProfile(paymentEntity, objbank.first, objbank.second, request.Amount, settings.CRMOrderNumber, settings.Debug, httpUtility, logs, organizationService);
                }


                /******* CREATE HISTORY ******************************************************/


                organizationService.Update(service.ApplyResponse(gatewayResponse, paymentEntity, settings.EncryptionRGB, settings.EncryptionKey, settings.CRMOrderNumber, request.OriginalOrderNumber, request.EmptyOptionValue, request.DefaultOptionValue, logs, request.TransactionType, organizationService));

                OptionSetValue varStatusCode = new OptionSetValue();
                int varState = 1;

                // Approval needs both the gateway's approved flag and response code "1"; if either
                // fails the declined status is used.
                if ((gatewayResponse.Approved) && (gatewayResponse.ResponseCode == "1"))
                    varStatusCode = new OptionSetValue(936710000);//Approved
                else
                    varStatusCode = new OptionSetValue(936710001);//Declined

                // Runs after Update has saved the response fields, passing state 1 with the chosen
                // status.
                service.SetRecordState(paymentEntity, varStatusCode, organizationService, varState, paymentEntity.LogicalName);
                tracer.Trace("Finished running code.");
            }
            catch (Exception ex)
            {
                // Every exception, including the InvalidPluginExecutionException thrown above, is
                // replaced by a plain Exception with the same message, so the original type and
                // stack trace are not carried.
                throw new Exception(ex.Message);
            }
            tracer.Trace("Leaving plugin" );
        }

        /// <summary>
        /// This method will generate the order number.
        /// </summary>
        private string GetCRMOrderNumber()
        {
            string orderNo = string.Empty;
            string varCRMOrderNumber = string.Empty;
            // The format yyMMddHHmmssffff yields 2+2+2+2+2+2+4 = 16 digits, so the check below
            // passes and 4 random characters are appended for a 20-character number.
            varCRMOrderNumber = DateTime.UtcNow.ToString("yyMMddHHmmssffff");

            if (varCRMOrderNumber.Length < 20)
            {
                orderNo = varCRMOrderNumber = varCRMOrderNumber + RandomString(20 - varCRMOrderNumber.Length);

            }
            return orderNo;


        }
        /// <summary>
        /// Strips non-word characters and underscores from GUID text, leaving each GUID's 32 hex
        /// digits, and adds GUIDs until enough characters exist; length 4 uses one GUID and takes
        /// its first 4 characters, and length zero or less returns an empty string.
        /// </summary>
        private static string RandomString(int length)
        {
            string randomString = string.Empty;
            List<char> chars = new List<char>();
            string pattern = @"[\W_]";

            while (chars.Count < length)
            {
                //Take the allowed characters of a new Guid's text and add them to the list
                chars.AddRange(Regex.Replace(Guid.NewGuid().ToString(), pattern, "").ToList());
            }

            var i = 0;
            while (randomString.Length < length)
            {
                randomString += chars[i].ToString();
                i++;
            }

            return randomString;

        }

        private CustomerGateway CreatecRMGateway(string varAPIName, string varAPITransKey, ServiceMode varServicetype, ITracingService ctracer)
        {
            ctracer.Trace("Entering CreateCRMGateway");
            // Both branches pass the same key and transaction key, differing only in the mode
            // literal, which matches varServicetype.
            if (varServicetype == ServiceMode.Live)
                httpUtility = new HttpXmlUtility(ServiceMode.Live, varAPIName, varAPITransKey);
            else
                httpUtility = new HttpXmlUtility(ServiceMode.Test, varAPIName, varAPITransKey);

            ctracer.Trace("Leaving CreateCRMGateway");
            // Returns a CustomerGateway built from the same credentials and mode as the stored
            // HTTP utility.
            return new CustomerGateway(varAPIName, varAPITransKey, varServicetype);
        }


    }
}
