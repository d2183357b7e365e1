/*
 * Increments an open counter on updates, but only after a product registration check passes.
 * Execute first builds a LicenseKeyStatus through RegistrationDetails, which reads a name/value
 * record from ta_configuration. It throws with the text from GetResultMesssages when the check
 * fails, the product is not registered, or it has expired. Only then does it read the old
 * ta_openedcounter from the PreImage and write the next value into the Target entity. Errors
 * raised inside RegistrationDetails are traced and rethrown with a message built by
 * FormatStackTrace.
 */
namespace TelriNia.Xrm.PowerPack.PowerEmail2013
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Xml.Serialization;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.PowerPack.Registration;
    using System.Net;

    public class UpdateOpenCounterPowerEmailDetail : IPlugin
    {
        #region IPlugin Members

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            var executionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service runs under the calling user's identity from the execution
            // context.
            var service = serviceFactory.CreateOrganizationService(executionContext.UserId);
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            trace.Trace(executionContext.MessageName.ToString());
            try
            {
                // SecurityProtocol is a process-wide setting, so this affects every connection
                // opened through ServicePointManager in the same process, not only this plug-in's.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                trace.Trace("UpdateOpenCounterPowerEmailDetail - license key retrieved.");
                LicenseKeyStatus result = RegistrationDetails(serviceProvider, trace);
                trace.Trace("UpdateOpenCounterPowerEmailDetail - license key retrieved1.");
                trace.Trace("UpdateOpenCounterPowerEmailDetail - registration check completed.");
                // The three tests are checked together, so a result with Success true but Status
                // EXPIRED still aborts the plug-in.
                if (result.Success != true ||
                    result.Status == LicenseKeyStatus.NOTREGISTERED ||
                    result.Status == LicenseKeyStatus.EXPIRED)
                {
                    trace.Trace(GetResultMesssages(result, service));

                    // A plain Exception is not caught by the InvalidPluginExecutionException
                    // handler below, so it leaves Execute without the extra trace line.
                    throw new Exception(GetResultMesssages(result, service));
                    
                }

                trace.Trace("UpdateOpenCounterPowerEmailDetail - registration was successful.");

                // The cast needs the Target to be an Entity; any other input type makes it throw.
                var entity = (Entity)executionContext.InputParameters["Target"];
                // For any other message the registration check still runs, but the entity is left
                // unchanged.
                if (executionContext.MessageName.ToLower() == "update")
                {
                    // An image named PreImage must be registered on the step, or this lookup
                    // fails.
                    var PreImgEntity = executionContext.PreEntityImages["PreImage"];
                    // With no counter on the pre-image the start value is 0, so the first counted
                    // open stores 1.
                    int nOpenedCounter = 0;
                    // The unboxing cast needs the stored value to be an int; for example, a
                    // pre-image value of 4 becomes 5 below.
                    if (PreImgEntity.Contains("ta_openedcounter")) nOpenedCounter = (int)PreImgEntity.Attributes["ta_openedcounter"];

                    // The new count is set on the Target itself, so it is carried with the data of
                    // the update being processed.
                    entity["ta_openedcounter"] = nOpenedCounter = nOpenedCounter + 1;
                }
            }
            catch (InvalidPluginExecutionException e)
            {
                trace.Trace("PowerEmailDetail Plugin: " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Points the lookup at the ta_configuration row whose ta_name is "Product", reading
        /// ta_value, and checks it for the "PowerEmail" code. ConfirmRegistration runs before the
        /// status object is built. Any exception is traced and replaced by one whose message comes
        /// from FormatStackTrace.
        /// </summary>
        private LicenseKeyStatus RegistrationDetails(IServiceProvider service, ITracingService trace)
        {
             

            try
            {
                trace.Trace("PowerEmailDetail Plugin: getLicenseKey()");

                ConfigEntityInfo nameConfig = new ConfigEntityInfo();
                nameConfig.EntityName = "ta_configuration";
                nameConfig.NameField = "ta_name";
                nameConfig.ValueField = "ta_value";
                nameConfig.NameFieldValue = "Product";

                string strMSCodeGlobal = "PowerEmail";
                LicenseKeyStatus.ConfirmRegistration(nameConfig, strMSCodeGlobal, service);
                LicenseKeyStatus licencestatusPowerEmailDetail = new LicenseKeyStatus(nameConfig, strMSCodeGlobal, service);        
                        
                trace.Trace("PowerEmailDetail Plugin: License key retrieved.");
                return licencestatusPowerEmailDetail;
            }
            catch (Exception ex)
            {
                trace.Trace("PowerEmailDetail Plugin: " + ex.ToString());
                throw new Exception(FormatStackTrace(ex));
            }
        }

        /// <summary>
        /// Uses only the top frame of the exception's trace. For example, it returns "ErrorLine:42
        /// ErrorColumn:13.\r\nStack:Void Run() -- message". Line and column are 0 when no file
        /// information is available.
        /// </summary>
        private string FormatStackTrace(Exception et)
        {
            var st = new StackTrace(et, true);
            var frame = st.GetFrame(0);
            var line = frame.GetFileLineNumber();
            var col = frame.GetFileColumnNumber();
            var methodname = frame.GetMethod().ToString();

            return string.Format("ErrorLine:{1} ErrorColumn:{2}.\r\nStack:{0} -- {3}", frame.GetMethod(), frame.GetFileLineNumber(), frame.GetFileColumnNumber(), et.Message);
          
        }
        /// <summary>
        /// The branches are tested in order, so a failed result takes the first one whatever its
        /// Status. Each branch joins StatusMessage and ErrorMessage, with a newline before each.
        /// Any other result yields an empty string.
        /// </summary>
        private string GetResultMesssages(LicenseKeyStatus result, IOrganizationService service)
        {
            string response = "";
            if (!result.Success)
                response = response + System.Environment.NewLine + result.StatusMessage + System.Environment.NewLine + result.ErrorMessage;
            else if (result.Status == LicenseKeyStatus.NOTREGISTERED)
            {
                string temp = @"";
                response = response + System.Environment.NewLine + result.StatusMessage + temp + System.Environment.NewLine + result.ErrorMessage;

            }
            else if (result.Status == LicenseKeyStatus.EXPIRED)
                response = response + System.Environment.NewLine + result.StatusMessage + System.Environment.NewLine + result.ErrorMessage;
            return response;
        }


        #endregion IPlugin Members
    }
}
