using System.Windows;
using System.Windows.Controls;

namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration
{
    /// <summary>
    /// The PowerSearch configuration screen: on load it reads the registration (whose answer starts the check of the
    /// configuration records) and the entities with the stored configuration; the search entities, their fields and the
    /// reading pane are edited here and saved with Save.
    /// </summary>
    public partial class PowerSearchConfigurationPage : UserControl
    {
        private IMainViewModel _viewModel;

        public PowerSearchConfigurationPage()
        {
            InitializeComponent();
            Loaded += PowerSearchConfigurationPage_Loaded;
        }

        private void PowerSearchConfigurationPage_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel = new PowerSearchConfigurationViewModel();
            _viewModel.ViewModelMessage += (s, args) => MessageBox.Show(args.Message, args.Level.ToString(), MessageBoxButton.OK);
            _viewModel.AttributeListChanged += (s, args) => ReadingPaneAttributes.ItemsSource = _viewModel.ReadingPane.Attributes;
            LayoutRoot.DataContext = _viewModel;
            _viewModel.RetrieveRegistration();
            _viewModel.Initialize();
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Submit();
        }

        private void buttonUnsubscribe_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Unsubscribe();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveConfig();
            _viewModel.ReadingPane.SaveConfig();
        }

        private void buttonDeleteEntity_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DeleteSelectedSearchFor();
        }

        private void buttonAddField_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.AddEmptySearchField();
        }

        private void buttonDeleteField_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DeleteSelectedAttribute();
        }

        /// <summary>The entity picked for the selected row (the "(Select Entity)" row adds a new one, which leaves a new empty row).</summary>
        private void EntityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConfigEntity entity = EntityBox.SelectedItem as ConfigEntity;
            if (entity != null && _viewModel.SelectedSearchFor != null)
            {
                _viewModel.SetSelectedEntity(entity);
                _viewModel.AddEmptySearchFor();
            }
        }

        private void NameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NameBox.SelectedItem != null && _viewModel.SelectedSearchFor != null)
                _viewModel.SelectedSearchFor.MappingName = (ConfigAttribute)NameBox.SelectedItem;
        }

        private void DetailBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DetailBox.SelectedItem != null && _viewModel.SelectedSearchFor != null)
                _viewModel.SelectedSearchFor.MappingDetail = (ConfigAttribute)DetailBox.SelectedItem;
        }

        /// <summary>The field picked for the selected field row ("(Select Field)" after Add Field).</summary>
        private void FieldBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FieldBox.SelectedItem != null && _viewModel.SelectedSearchFor != null && _viewModel.SelectedSearchFor.SelectedAttribute != null)
                _viewModel.SetSelectedAttribute((ConfigAttribute)FieldBox.SelectedItem);
        }
    }
}
