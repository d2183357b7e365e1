/*
 * Holds a form model for activity details with validation flags, and a logger that writes each
 * message as a new_log record through the organization service the caller passes in. Each record
 * stores a reference, the message text and the logger's current position counter as a string. A
 * blank reference falls back to the one given at construction. Log_Exception turns an exception
 * into one pipe-separated line and logs it; if building that line throws, it logs the details of
 * that second failure instead.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;

namespace TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models
{
    public class ActivityForm
    {
        public string Subject { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public string LinkText { get; set; }
        public string EmailBody { get; set; }
        public string ToPrimaryId { get; set; }
        public string ToEntityName { get; set; }

        /// <summary>
        /// Both start as "not valid, no message", and nothing in this class changes them, so code
        /// that validates the form must set both.
        /// </summary>
        public bool IsValidForm = false;
        public string ValidationMessage = string.Empty;
    }

    public class Logger
    {
        private string _Reference;
        private int _Position;

        public Logger(string reference)
        {
            _Reference = reference;
            _Position = 0;
        }

        public string Reference
        {
            get { return _Reference; }
            set { _Reference = value; }
        }

        /// <summary>
        /// This is the position counter that Log writes onto every record; it stays 0 unless a
        /// caller sets it.
        /// </summary>
        public int i
        {
            get { return _Position; }
            set { _Position = value; }
        }

        public void Log(string message, IOrganizationService service)
        {
            Log(message, _Reference, service);
        }

        public void Log(string message, string reference, IOrganizationService service)
        {
            // A null, empty or whitespace-only reference, such as "  ", is replaced by the
            // constructor's reference.
            if (string.IsNullOrWhiteSpace(reference))
                reference = _Reference;

            Entity oRecord = new Entity("new_log");
            oRecord["new_reference"] = reference;
            oRecord["new_text"] = message;
            oRecord["new_position"] = _Position.ToString();
            service.Create(oRecord);
        }

        public void Log_Exception(Exception ex, string reference, IOrganizationService service)
        {
            try
            {
                string sSource = ex.Source.ToString();
                string sMessage = ex.Message.ToString();
                string sType = ex.GetType().ToString();
                string sText = string.Empty;
                // The method name comes from the innermost exception, so a wrapped error reports
                // where the root cause was thrown; with no target site the value is null and
                // "Method: " stays blank.
                string sMethod = ex.GetBaseException().TargetSite == null ? null : ex.GetBaseException().TargetSite.Name;

                sText = "Exception encountered.";
                sText += " || ";
                sText += "Type: " + sType + " || ";
                sText += "Source: " + sSource + " || ";
                sText += "Method: " + sMethod + " || ";
                sText += "Message: " + sMessage;

                Log(sText, reference, service);
            }
            catch (Exception logError)
            {
                var sMethod = logError.GetBaseException().TargetSite;

                string sText = "Log Exception";
                sText += " || Type:  " + logError.GetType().ToString();
                sText += " || Source:  " + logError.Source.ToString();
                sText += " || Message:  " + logError.Message.ToString();

                Log(sText, reference, service);
            }
        }
    }
}
