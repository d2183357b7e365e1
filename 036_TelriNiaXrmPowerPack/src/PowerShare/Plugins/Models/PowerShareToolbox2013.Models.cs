/*
 * Shared models for the PowerShare plugins: an enum of plugin message names, a plain holder for
 * activity form data, and a Logger that writes text entries as new_log records through whatever
 * organization service the caller passes in. Log_Exception turns an exception into one delimited
 * line and hands it to Log. Log stamps each entry with the current reference and position.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models
{
	//PowerShareToolbox-Models

	public enum ContextMessage
	{ Create, Update, Delete }

	/// <summary>
	/// Holds data only and has no behaviour; IsValidForm starts false and ValidationMessage starts
	/// empty until a caller sets them.
	/// </summary>
	public class ActivityForm
	{
		public string Subject { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime ExpireDate { get; set; }
		public string LinkText { get; set; }
		public string EmailBody { get; set; }
		public string ToPrimaryId { get; set; }
		public string ToEntityName { get; set; }
		public bool IsValidForm = false;
		public string ValidationMessage = string.Empty;
	}

	public class Logger
	{
		private string _Reference;
		/// <summary>
		/// Position counter written with every log entry; it starts at 0 and changes only through
		/// the property i.
		/// </summary>
		private int _Position;

		public Logger(string reference)
		{
			_Reference = reference; _Position = 0;
		}

		#region Properties
		public string Reference { get { return _Reference; } set { _Reference = value; } }

		public int i { get { return _Position; } set { _Position = value; } }
		#endregion

		#region Methods
		public void Log(string message, IOrganizationService service)
		{
			Log(message, _Reference, service);
		}

		public void Log(string message, string reference, IOrganizationService service)
		{
			// An empty or whitespace reference falls back to the one given to the constructor, so
			// the one-argument overload and a caller passing null both log under the default
			// reference.
			if (string.IsNullOrWhiteSpace(reference)) reference = _Reference;

			Entity new_log = new Entity("new_log");

			new_log["new_reference"] = reference;
			new_log["new_text"] = message;
			// The position is stored as text; for example, a position of 3 is written as "3".
			new_log["new_position"] = _Position.ToString();

			service.Create(new_log);
		}

		public void Log_Exception(Exception ex, string reference, IOrganizationService service)
		{
			try
			{
				string errSrc = ex.Source.ToString();
				string errMsg = ex.Message.ToString();
				string errorType = ex.GetType().ToString();

				string msg = string.Empty;
				var errMebm = ex.GetBaseException().TargetSite;
				string errmeth = errMebm == null ? null : errMebm.Name;

				// Parts are joined with " || ", giving a line of the form "Exception encountered.
				// || Type: ... || Source: ... || Method: ... || Message: ...".
				msg = "Exception encountered.";
				msg += " || ";
				msg += "Type: " + errorType + " || ";
				msg += "Source: " + errSrc + " || ";
				msg += "Method: " + errmeth + " || ";
				msg += "Message: " + errMsg;

				Log(msg, reference, service);
			}
			catch (Exception e)
			{
				// If building the message throws, a shorter summary of that new exception is
				// logged instead, through the same Log call and service.
				var Error = e.GetBaseException().TargetSite;
				string ErrorMsg = "Log Exception";
				ErrorMsg = ErrorMsg + " || Type:  " + e.GetType().ToString();
				ErrorMsg = ErrorMsg + " || Source:  " + e.Source.ToString();
				ErrorMsg = ErrorMsg + " || Message:  " + e.Message.ToString();

				Log(ErrorMsg, reference, service);
			}
		}
		#endregion
	}
}
