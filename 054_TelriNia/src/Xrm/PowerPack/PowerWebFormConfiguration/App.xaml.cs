using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Browser;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public partial class App : Application
    {

        public App()
        {
            // Handlers are attached before InitializeComponent, so they are in place before the
            // application starts.
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }



        /// <summary>
        /// Under a debugger the exception stays unhandled so the debugger can break on it;
        /// otherwise it is marked handled and reported to the page.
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
                // The report is queued on the dispatcher rather than run inside the exception
                // event.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes and CRLFs would end the JavaScript string literal below early, so
                // they are swapped for single quotes and escaped newlines.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                // Any failure while reporting is swallowed so that reporting never raises a second
                // unhandled exception.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
