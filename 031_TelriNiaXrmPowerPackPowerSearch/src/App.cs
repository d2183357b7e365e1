using System.Windows;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    /// <summary>
    /// The PowerSearch application: its start shows the search screen.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Startup += (sender, e) =>
            {
                MainWindow = new Window { Title = "PowerSearch", Content = new PowerSearchPage() };
                MainWindow.Show();
            };
        }
    }
}
