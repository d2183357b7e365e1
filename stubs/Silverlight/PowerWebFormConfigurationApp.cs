// Stand-in for the members of Silverlight's Application that WPF's lacks, for 054's App (its App.xaml makes it a WPF
// Application): RootVisual, the screen the application shows (in WPF, the content of its main window), and
// UnhandledException, raised for an exception that no code handled (WPF's DispatcherUnhandledException).
using System;
using System.Windows;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public partial class App
    {
        public UIElement RootVisual
        {
            get { return MainWindow == null ? null : MainWindow.Content as UIElement; }
            set
            {
                MainWindow = new Window { Content = value };
                MainWindow.Show();
            }
        }

        /// <summary>A handler stays for the application's life, as the App's does.</summary>
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException
        {
            add
            {
                DispatcherUnhandledException += (sender, e) =>
                {
                    var args = new ApplicationUnhandledExceptionEventArgs(e.Exception, e.Handled);
                    value(sender, args);
                    e.Handled = args.Handled;
                };
            }
            remove { }
        }
    }
}
