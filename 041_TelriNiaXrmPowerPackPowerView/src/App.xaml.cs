using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Threading;
using System.Diagnostics;

namespace TelriNia.Xrm.PowerPack.PowerView
{
    public partial class App : Application
	{

		public App()
		{
			this.Startup += this.Application_Startup;
			this.Exit += this.Application_Exit;
			this.UnhandledException += this.Application_UnhandledException;

			InitializeComponent();
		}

		private void Application_Startup(object sender, StartupEventArgs e)
        {
            RootVisual = new MainPage();
        }

		private void Application_Exit(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// With a debugger attached the exception stays unhandled so the debugger can break on it.
		/// </summary>
		private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
		{
			// If the app is running outside of the debugger then report the exception using
			// the browser's exception mechanism. On IE this will display it a yellow alert 
			// icon in the status bar and Firefox will display a script error.
			if (!Debugger.IsAttached)
			{

				// NOTE: This will allow the application to continue running after an exception has been thrown
				// but not handled. 
				e.Handled = true;
				// Reporting is deferred to the dispatcher so the browser call runs outside the
				// exception handler.
				Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
			}
		}
		private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
		{
			// Any failure while reporting, such as no access to the hosting page, is swallowed so
			// reporting never raises a second error.
			try
			{
				string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Backslashes are doubled first so the escapes added next are not doubled as well.
                errorMsg = errorMsg.Replace(@"\", @"\\");
                // Double quotes would end the JavaScript string literal and raw line breaks would
                // split it, so both are rewritten.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n").Replace("\r", @"\n").Replace("\n", @"\n");

				HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " +  errorMsg + "\");");
			}
			catch (Exception)
			{
			}
		}
	}
}
