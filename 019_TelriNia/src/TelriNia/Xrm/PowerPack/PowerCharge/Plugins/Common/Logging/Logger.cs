/*
 * Writes plugin log records as itl_plugin_log_c rows through the given IOrganizationService, with
 * one Create per written entry. A single shared Logger, reached through Instance, holds a default
 * reference and process name, and the Log, Log_Forced and Log_Exception overloads fall back to
 * these when their own values are blank. Log writes only when its debug flag is true, Log_Forced
 * writes every time, and Log_Exception formats an exception's details and passes them to
 * Log_Forced. LogReference and Process should be set before logging, because the short overloads
 * read them at call time.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Reflection;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Logging
{
    public class Logger
    {
        /// <summary>
        /// Created on the first read of Instance and kept in this static field, so a reference,
        /// process or debug flag set by one caller is seen by every later caller.
        /// </summary>
        private static Logger instance = null;

        /// <summary>
        /// Private, so the only instance is the one that Instance hands out.
        /// </summary>
        private Logger()
        {
        }

        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
        }

        /// <summary>
        /// Read only by the two-argument Log overload; the other Log overloads take their own debug
        /// flag, and Log_Forced ignores it.
        /// </summary>
        public bool IsDebugEnabled { get; set; }

        private string _LogReference;
        /// <summary>
        /// Default for itl_reference when a call passes a blank reference; if this is blank too,
        /// the reference written is empty.
        /// </summary>
        public string LogReference
        {
            get
            {
                return _LogReference;
            }
            set
            {
                _LogReference = value;
            }
        }

        private string _Process;
        /// <summary>
        /// Default prefix for the description when a call passes a blank process.
        /// </summary>
        public string Process
        {
            get
            {
                return _Process;
            }
            set
            {
                _Process = value;
            }
        }

        public void Log(string message, IOrganizationService service)
        {
            Log(message, IsDebugEnabled, LogReference, Process, service);
        }

        public void Log(string strLog, bool debug, IOrganizationService service)
        {
            Log(strLog, debug, _LogReference, _Process, service);
        }

        public void Log(string strLog, bool debug, string logReference, string process, IOrganizationService service)
        {
            // When debug is false the entry is dropped without any error and nothing is created.
            if (!debug) return;

            // A null, empty or whitespace argument falls back to the stored default, and to an
            // empty string if that default is also blank.
            if (string.IsNullOrWhiteSpace(logReference))
            {
                if (!string.IsNullOrWhiteSpace(_LogReference))
                    logReference = _LogReference;
                else
                    logReference = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(process))
            {
                if (!string.IsNullOrWhiteSpace(_Process))
                    process = _Process;
                else
                    process = string.Empty;
            }

            // The separator is added even when process is empty: "Charge" and "Paid" give "Charge
            // - Paid", while an empty process gives " - Paid".
            strLog = process + " - " + strLog;

            // Longer text keeps only its first 449 characters; a 500-character message with
            // process "Charge" becomes 509 characters, then 449.
            if (strLog.Length > 450)
            {
                strLog = strLog.Substring(0, 449);
            }

            string strLogRef = string.Empty;
            if (!string.IsNullOrWhiteSpace(logReference))
                strLogRef = logReference.ToString();

            // Each call that gets this far creates one record holding the reference and the
            // prefixed, shortened description.
            Entity logEntry = new Entity("itl_plugin_log_c");
            logEntry["itl_reference"] = strLogRef;
            logEntry["itl_description"] = strLog;
            service.Create(logEntry);
        }

        public void Log_Forced(string message, IOrganizationService service)
        {
            Log_Forced(message, _LogReference, _Process, service);
        }

        /// <summary>
        /// Uses the same fallback, prefixing and 449-character cut as Log, but has no debug check,
        /// so every call writes a record.
        /// </summary>
        public void Log_Forced(string message, string logReference, string process, IOrganizationService service)
        {

            if (string.IsNullOrWhiteSpace(logReference))
            {
                if (!string.IsNullOrWhiteSpace(_LogReference))
                    logReference = _LogReference;
                else
                    logReference = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(process))
            {
                if (!string.IsNullOrWhiteSpace(_Process))
                    process = _Process;
                else
                    process = string.Empty;
            }

            string strLogRef = string.Empty;
            message = process + " - " + message;
            if (message.Length > 450)
            {
                message = message.Substring(0, 449);
            }

            if (!string.IsNullOrWhiteSpace(logReference))
                strLogRef = logReference.ToString();

            Entity logEntry = new Entity("itl_plugin_log_c");
            logEntry["itl_reference"] = strLogRef;
            logEntry["itl_description"] = message;
            // The id of the new record is not returned to the caller.
            Guid logID = service.Create(logEntry);
        }

        public string Log_Exception(Exception ex, IOrganizationService service)
        {
            return Log_Exception(ex, _LogReference, _Process, null, service);
        }

        public string Log_Exception(Exception ex, int? test, IOrganizationService service)
        {
            return Log_Exception(ex, _LogReference, _Process, test, service);
        }

        /// <summary>
        /// Builds a multi-line summary of type, source, failing method and message, and writes it
        /// through Log_Forced. It returns only a short text naming the exception type, not the full
        /// details.
        /// </summary>
        public string Log_Exception(Exception ex , string logReference, string process, int? test, IOrganizationService service)
        {
            try
            {
                string strMessages = string.Empty;
                string strInnerMessage = string.Empty;
                string strExceptionType = string.Empty;
                string strSource = string.Empty;
                string strMethod = string.Empty;

                if (string.IsNullOrWhiteSpace(logReference))
                {
                    if (!string.IsNullOrWhiteSpace(_LogReference))
                        logReference = _LogReference;
                    else
                        logReference = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(process))
                {
                    if (!string.IsNullOrWhiteSpace(_Process))
                        process = _Process;
                    else
                        process = string.Empty;
                }

                strSource = ex.Source.ToString();
                string strExceptionMessage = ex.Message.ToString();
                strExceptionType = ex.GetType().ToString();

                strInnerMessage = "Inner Exception:";
                strInnerMessage += "\n Exception Type: " + strExceptionType;
                // The method name comes from the innermost exception through GetBaseException,
                // while the type, source and message come from ex itself; with no target site, the
                // method is null.
                MethodBase targetSite = ex.GetBaseException().TargetSite;
                strMethod = targetSite == null ? null : targetSite.Name;

                strMessages = "Exception Details: ";
                if (test != null) strMessages = strMessages + "\n test: " + test + " - " + strMessages;
                strMessages += "\n Exception Type: " + strExceptionType;
                strMessages += "\n Source: " + strSource;
                strMessages += "\n Method: " + strMethod;
                strMessages += "\n Exception Message: " + strExceptionMessage;

                // The text is cut to 449 characters here, then Log_Forced adds the process prefix
                // and cuts it to 449 again.
                if (strMessages.Length > 450)
                {
                    strMessages = strMessages.Substring(0, 449);
                }

                Log_Forced(strMessages, logReference, process, service);
                return strInnerMessage;
            }
            catch (Exception loggerEx)
            {
                // If building or writing the details throws, a second forced entry describes that
                // logging error, and the caller gets the fixed text "Error Logging Exception"
                // instead.
                string strError = process + " - Error Logging Exception - Exception Type: ";
                strError += loggerEx.GetType().ToString() + ", Source: " + loggerEx.Source.ToString() + ", Exception Message: " + loggerEx.Message.ToString();
                Log_Forced(strError, logReference, process, service);
                return "Error Logging Exception";
            }
        }
    }
}
