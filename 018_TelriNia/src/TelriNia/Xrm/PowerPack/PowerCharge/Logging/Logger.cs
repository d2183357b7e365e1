/*
 * Buffers charge-log records and later saves them. Log and Log_Forced build pp_chargelog entities
 * into a caller-supplied EntityCollection, and Log_Exception turns an exception into a forced
 * entry. sendLog then writes each buffered record through the service, linked to a
 * pp_ordertransaction record. The logger keeps a default reference and process name, used whenever
 * a call passes blank ones. Callers must pass the same list to the logging calls and to sendLog,
 * and call sendLog last, since nothing is saved before it.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Logging
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class Logger
    {
        /// <summary>
        /// Starts the message of an error the gateway answered, so that message is written to the record as it is.
        /// </summary>
        public const string ThirdPartyError = "ERROR -- ";

        /// <summary>
        /// These are the fallbacks for every overload when the argument is null or whitespace; the
        /// reference ends up as the log's pp_name.
        /// </summary>
        private string logReferenceValue;
        private string processValue;

        public Logger(string logReference, string process)
        {
            this.logReferenceValue = logReference;
            this.processValue = process;
        }

        public string LogReference
        {
            get { return this.logReferenceValue; }
            set { this.logReferenceValue = value; }
        }

        public string Process
        {
            get { return this.processValue; }
            set { this.processValue = value; }
        }

        public void Log(string strLog, bool debug, EntityCollection logList, IOrganizationService service)
        {
            this.Log(strLog, debug, this.logReferenceValue, this.processValue, logList, service);
        }

        public void Log(string strLog, bool debug, string logReference, string process, EntityCollection logList, IOrganizationService service)
        {
            // With debug false the call returns at once and nothing is buffered.
            if (!debug)
            {
                return;
            }

            // A blank argument falls back to the stored value, then to an empty string, so the
            // concatenation below never meets null.
            if (string.IsNullOrWhiteSpace(logReference))
            {
                if (!string.IsNullOrWhiteSpace(this.logReferenceValue))
                    logReference = this.logReferenceValue;
                else
                    logReference = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(process))
            {
                if (!string.IsNullOrWhiteSpace(this.processValue))
                    process = this.processValue;
                else
                    process = string.Empty;
            }

            // For example, process "Refund" and text "done" give "Refund - done"; with no process
            // at all it becomes " - done".
            strLog = process + " - " + strLog;

            // Manage the log string length.
            if (strLog.Length > 450)
            {
                // Text over 450 characters keeps its first 449, so a 500-character text loses 51;
                // text of exactly 450 stays whole.
                strLog = strLog.Substring(0, 449);
            }

            var orderNumber = string.Empty; // default value is an empty string
            if (!string.IsNullOrWhiteSpace(logReference))
                orderNumber = logReference.ToString();

            // No service call happens here; the entity only waits in logList until sendLog creates
            // it.
            var entity = new Entity("pp_chargelog");
            entity["pp_name"] = orderNumber;
            entity["pp_description"] = strLog;
            logList.Entities.Add(entity);
        }

        public void Log_Forced(string message, EntityCollection logList, IOrganizationService service)
        {
            this.Log_Forced(message, this.logReferenceValue, this.processValue, logList, service);
        }

        /// <summary>
        /// Same fallback, prefix and truncation as Log but with no debug check, so every call adds
        /// an entry.
        /// </summary>
        public void Log_Forced(string message, string logReference, string process, EntityCollection logList, IOrganizationService service)
        {
            if (string.IsNullOrWhiteSpace(logReference))
            {
                if (!string.IsNullOrWhiteSpace(this.logReferenceValue))
                    logReference = this.logReferenceValue;
                else
                    logReference = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(process))
            {
                if (!string.IsNullOrWhiteSpace(this.processValue))
                    process = this.processValue;
                else
                    process = string.Empty;
            }

            var orderNumber = string.Empty; // default value is an empty string

            message = process + " - " + message;

            // Manage the log string length.
            if (message.Length > 450)
            {
                message = message.Substring(0, 449);
            }

            if (!string.IsNullOrWhiteSpace(logReference))
                orderNumber = logReference.ToString();

            var entity = new Entity("pp_chargelog");
            entity["pp_name"] = orderNumber;
            entity["pp_description"] = message;
            logList.Entities.Add(entity);
        }

        public string Log_Exception(Exception ex, int? test, EntityCollection logList, IOrganizationService service)
        {
            return this.Log_Exception(ex, this.logReferenceValue, this.processValue, test, logList, service);
        }

        /// <summary>
        /// Builds two strings: mesgError goes into the log as a forced entry, and retError, a
        /// shorter text naming only the exception type, is returned to the caller.
        /// </summary>
        public string Log_Exception(Exception ex, string logReference, string process, int? test, EntityCollection logList, IOrganizationService service)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logReference))
                {
                    if (!string.IsNullOrWhiteSpace(this.logReferenceValue))
                        logReference = this.logReferenceValue;
                    else
                        logReference = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(process))
                {
                    if (!string.IsNullOrWhiteSpace(this.processValue))
                        process = this.processValue;
                    else
                        process = string.Empty;
                }

                // A null ex, Source or Message throws here and is handled by the catch below,
                // which logs that error instead of the original one.
                var exSource = ex.Source.ToString();
                var exMessage = ex.Message.ToString();
                var exType = ex.GetType().ToString();
                string mesgError = string.Empty, retError = string.Empty;

                // The result reads like "Failed to Decrypt - An unexpected error occurred. Please
                // review the charge log. - Exception Type: System.FormatException".
                retError = "Failed to Decrypt";
                retError += " - An unexpected error occurred.";
                retError += " Please review the charge log.";
                retError += " - ";
                retError = retError + "Exception Type: " + exType;

                string mesgLog = string.Empty;

                mesgError = "EXCEPTION: ";
                if (test != null)
                    mesgError += " Line: " + test + " - " + mesgError;
                mesgError += " - ";
                mesgError += "Exception Type: " + exType + " - ";
                mesgError += ("Method: " + exSource + " - ");
                mesgError += "Log: " + mesgLog + " - ";
                mesgError += "Message: " + exMessage;

                // Manage the log string length.
                if (mesgError.Length > 450)
                {
                    // Log_Forced adds the process prefix and truncates again, so the stored text
                    // never exceeds 450 characters.
                    mesgError = mesgError.Substring(0, 449);
                }

                this.Log_Forced(mesgError, logReference, process, logList, service);
                return retError;
            }
            catch (Exception loggerEx)
            {
                // Records why formatting failed rather than the original exception, and returns a
                // fixed message instead of retError.
                string loggerError = process + " - ";
                loggerError = loggerError + "Exception Type: " + loggerEx.GetType().ToString();
                loggerError = loggerError + " - Method: " + loggerEx.Source.ToString();
                loggerError = loggerError + " - Message: " + loggerEx.Message.ToString();
                this.Log_Forced(loggerError, logReference, process, logList, service);
                return "Failed to Write messages to Log";
            }
        }

        /// <summary>
        /// Stamps each buffered record with a reference to entity.Id and creates it. The list is
        /// not cleared, so calling this again with the same list creates the records again.
        /// </summary>
        public void sendLog(Entity entity, EntityCollection logList, IOrganizationService service)
        {
            // Parent the order to the log
            var parentLog = new EntityReference("pp_ordertransaction", entity.Id);

            foreach (var record in logList.Entities)
            {
                record.Attributes["pp_ordertransaction"] = parentLog;
                // A failing Create throws out of the loop, leaving earlier records saved and later
                // ones unsaved.
                Guid id = service.Create(record);
            }
        }
    }
}
