/*
 * Writes log lines as new_log records through an organization service that the caller passes in.
 * Each record carries a reference, the message text and the current position as a string. The
 * reference is the constructor's default unless a call overrides it. Log_Exception flattens an
 * exception's type, source, failing method and message into one line and logs it. If building that
 * line throws, it logs the secondary exception's type, source and message instead.
 */
using Microsoft.Xrm.Sdk; 

namespace TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models
{
    #region Classes
    public class Logger
    {
        private string _Reference;
        private int _Position;

        public Logger(string reference)
        {
            _Reference = reference;
            _Position  = 0;
        }

        #region Properties
        public string Reference
        {
            get
            {
                return _Reference;
            }
            set
            {
                _Reference = value;
            }
        }
        
        /// <summary>
        /// The value written to new_position. Log never changes it, so callers set it themselves to
        /// mark where they are.
        /// </summary>
        public int i
        {
            get
            {
                return _Position;
            }
            set
            {
                _Position = value;
            }
        }
        #endregion

        public void Log(string message, IOrganizationService service)
        {
            Log(message, _Reference, service);
        }

        /// <summary>
        /// A null, empty or whitespace reference falls back to the instance reference. Create is
        /// not wrapped, so a failed write propagates to the caller.
        /// </summary>
        public void Log(string message, string reference, IOrganizationService service)
        {

            if(string.IsNullOrWhiteSpace(reference))
                reference = _Reference;
            
            Entity LogEntry = new Entity("new_log");
            LogEntry["new_reference"] = reference;
            LogEntry["new_text"]      = message;
            LogEntry["new_position"]  = _Position.ToString();

            service.Create(LogEntry);
        }

        public void Log_Exception(System.Exception ex, string reference, IOrganizationService service)
        {
            try
            {
                string exSource = ex.Source.ToString();
                string exMessage = ex.Message.ToString();
                string exType = ex.GetType().ToString();
                string logContent = string.Empty;
                // TargetSite of the innermost exception can be null. Concatenating null then
                // leaves the Method segment empty.
                var methodBase = ex.GetBaseException().TargetSite;
                var exMethod = methodBase == null ? null : methodBase.Name;
                
                logContent = "Exception encountered.";
                logContent += " || ";
                logContent += "Type: " + exType + " || ";
                logContent += "Source: " + exSource + " || ";
                logContent += "Method: " + exMethod + " || ";
                logContent += "Message: " + exMessage;

                Log(logContent, reference, service);
            }
            catch (System.Exception newException)
            {
                var methodBase = newException.GetBaseException().TargetSite;
                // Reached when formatting the original exception throws. Only the secondary
                // exception's type, source and message are written, under the same reference.
                string logContent = "Log Exception";
                
                logContent  = logContent + " || Type:  " + newException.GetType().ToString();
                logContent  = logContent + " || Source:  " + newException.Source.ToString();
                logContent  = logContent + " || Message:  " + newException.Message.ToString();
                
                Log(logContent, reference, service);
            }
        }
    }
    #endregion Classes
}
