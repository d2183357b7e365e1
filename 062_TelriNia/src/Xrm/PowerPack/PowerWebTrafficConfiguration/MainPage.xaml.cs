/*
 * Code-behind for a configuration page. The constructor binds the main grid to a new view model
 * and then loads the registration and the web traffic code event. Each button handler forwards to
 * a single view-model method.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Browser;
using TelriNia.Prirator.CRM.UserControls;
using TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration;

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public partial class MainPage : UserControl
    {
        PowerWebTrafficConfigurationViewModel _viewModel;

        public MainPage()
        {
            InitializeComponent();
            _viewModel = new PowerWebTrafficConfigurationViewModel();
            // The binding is set before the retrieval calls, so the grid's bindings resolve
            // against this view model.
            this.mainGrid.DataContext = _viewModel;
            // In the code shown, loading happens only here, once for each page instance.
            _viewModel.RetrieveRegistration();
            _viewModel.RetrieveWebTrafficCodeEvent();
        }

        /// <summary>
        /// Submit, Unsubscribe, SaveSetup and the line and script commands hold all of the
        /// behaviour, and these handlers pass no event data to them.
        /// </summary>
        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Submit();
        }

        private void buttonUnsubscribe_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Unsubscribe();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = (TabControl)sender;
            TabItem tabItem = (TabItem)tabControl.SelectedItem;
        }

        private void buttonSaveProperties_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveSetup();
        }


        private void addLine_click(object sender, RoutedEventArgs e)
        {
            _viewModel.addLine();
        }

        private void removeLine_click(object sender, RoutedEventArgs e)
        {
            _viewModel.removeLine();
        }

        private void copyScript_click(object sender, RoutedEventArgs e)
        {
            _viewModel.copyScript();
        }


    }
}
