/*
 * Code-behind for the configuration page. When the page loads, it creates the view model, binds it
 * as the layout root's data context and asks it to retrieve the registration. The submit,
 * unsubscribe, save-properties and upgrade buttons each forward to one view model method.
 */
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public partial class MainPage : UserControl
    {
        PowerWebFormConfigurationViewModel powerWebFormConfigurationViewModel;

        public MainPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        /// <summary>
        /// Every button handler depends on this field, and it is assigned only here, once the page
        /// has loaded.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            powerWebFormConfigurationViewModel = new PowerWebFormConfigurationViewModel();
            LayoutRoot.DataContext = powerWebFormConfigurationViewModel;
            powerWebFormConfigurationViewModel.RetrieveRegistration();
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            powerWebFormConfigurationViewModel.Submit();
        }

        private void buttonUnsubscribe_Click(object sender, RoutedEventArgs e)
        {
            powerWebFormConfigurationViewModel.Unsubscribe();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = (TabControl)sender;
            TabItem tabItem = (TabItem)tabControl.SelectedItem;
            if (tabItem.Header.ToString() == "Reading Pane")
            {
            }
        }

        private void buttonSaveProperties_Click(object sender, RoutedEventArgs e)
        {
            powerWebFormConfigurationViewModel.SaveSetup();
        }

        private void buttonUpgrade_Click(object sender, RoutedEventArgs e)
        {
            powerWebFormConfigurationViewModel.Upgrade();
        }
    }
}
