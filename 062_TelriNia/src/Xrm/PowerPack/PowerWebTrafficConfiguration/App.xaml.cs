/*
 * Starts the Silverlight application with MainPage as its root visual. When no debugger is
 * attached, unhandled exceptions are marked handled so the application keeps running, and they are
 * reported to the hosting page by throwing a JavaScript Error through the browser bridge.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Browser;

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(Application_UnhandledException);
            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new MainPage();
        }
        private void Application_Exit(object sender, EventArgs e)
        {

        }

        void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // If the app is running outside of the debugger then report the exception to the
            // browser's error console.
            if (!Debugger.IsAttached)
            {
                // This will allow the application to continue running after an exception has been thrown
                // but not handled.
                e.Handled = true;
                // The event arguments are captured and read later, when the dispatcher runs the
                // queued delegate.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });

            }
        }
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any failure while building or evaluating the script is swallowed.
            try
            {
                string error = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Makes the text safe inside a double-quoted JavaScript literal. Quotes become
                // single quotes. Backslashes are doubled before any \n escapes are inserted, so
                // those escapes are not doubled. "\r\n" is replaced before a lone "\r" or "\n", so
                // one Windows line break becomes one \n rather than two.
                error = error.Replace('"', '\'').Replace(@"\", @"\\").Replace("\r\n", @"\n").Replace("\r", @"\n").Replace("\n", @"\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " +  error + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
