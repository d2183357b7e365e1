// Stand-in for the members of Silverlight's Application that WPF's lacks, for the Apps of 041, 044, 054 and 062 (their
// App.xaml makes each a WPF Application): RootVisual, the screen the application shows (in WPF, the content of its main
// window), and UnhandledException, raised for an exception that no code handled (WPF's DispatcherUnhandledException).
using System;
using System.Windows;

namespace System.Windows
{
    public static class SilverlightApplication
    {
        public static UIElement GetRootVisual(Application app) => app.MainWindow == null ? null : app.MainWindow.Content as UIElement;

        public static void SetRootVisual(Application app, UIElement value)
        {
            app.MainWindow = new Window { Content = value };
            app.MainWindow.Show();
        }

        /// <summary>A handler stays for the application's life, as the Apps' do.</summary>
        public static void AddUnhandledException(Application app, EventHandler<ApplicationUnhandledExceptionEventArgs> handler)
        {
            app.DispatcherUnhandledException += (sender, e) =>
            {
                var args = new ApplicationUnhandledExceptionEventArgs(e.Exception, e.Handled);
                handler(sender, args);
                e.Handled = args.Handled;
            };
        }
    }
}

namespace TelriNia.Xrm.PowerPack.PowerView
{
    public partial class App
    {
        public UIElement RootVisual { get => SilverlightApplication.GetRootVisual(this); set => SilverlightApplication.SetRootVisual(this, value); }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException { add => SilverlightApplication.AddUnhandledException(this, value); remove { } }
    }
}

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration
{
    public partial class App
    {
        public UIElement RootVisual { get => SilverlightApplication.GetRootVisual(this); set => SilverlightApplication.SetRootVisual(this, value); }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException { add => SilverlightApplication.AddUnhandledException(this, value); remove { } }
    }
}

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public partial class App
    {
        public UIElement RootVisual { get => SilverlightApplication.GetRootVisual(this); set => SilverlightApplication.SetRootVisual(this, value); }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException { add => SilverlightApplication.AddUnhandledException(this, value); remove { } }
    }
}

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public partial class App
    {
        public UIElement RootVisual { get => SilverlightApplication.GetRootVisual(this); set => SilverlightApplication.SetRootVisual(this, value); }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException { add => SilverlightApplication.AddUnhandledException(this, value); remove { } }
    }
}
