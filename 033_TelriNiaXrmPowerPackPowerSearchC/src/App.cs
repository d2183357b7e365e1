using System.Windows;

namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration
{
    /// <summary>
    /// The PowerSearch configuration application: its start shows the configuration screen.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Startup += (sender, e) =>
            {
                MainWindow = new Window { Title = "PowerSearch Configuration", Content = new PowerSearchConfigurationPage() };
                MainWindow.Show();
            };
        }
    }
}
