using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.AgMenu;
using Elite.Silverlight;
using TelriNia.Xrm.PowerPack.ReadingPane;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    /// <summary>
    /// The PowerSearch screen. On load it checks the add-on's licence (InsertSearch); the search layout is loaded
    /// and the controls enabled only once the licence has loaded (PowerPackLoaded).
    /// </summary>
    public partial class PowerSearchPage : UserControl
    {
        private PowerSearchViewModel _powerSearchViewModel;
        private ReadingPaneViewModel _readingPaneViewModel;
        private MouseClickManager _mouseClickManager;

        public PowerSearchPage()
        {
            InitializeComponent();
            Loaded += PowerSearchPage_Loaded;
        }

        private void PowerSearchPage_Loaded(object sender, RoutedEventArgs e)
        {
            _powerSearchViewModel = new PowerSearchViewModel();
            _powerSearchViewModel.ViewModelMessage += ViewModel_ViewModelMessage;
            LayoutRoot.DataContext = _powerSearchViewModel;
            SearchInput.OnSearch += SearchInput_OnSearch;
            RecordGrid.OnJumpSelected += letter => _powerSearchViewModel.JumpBarLetter = letter;

            // The reading pane shows the search's default fields, kept in the add-on's configuration entity.
            ConfigurationEntity key = _powerSearchViewModel.ConfigKey;
            key.PONameValue = "ReadingPane";
            _readingPaneViewModel = new ReadingPaneViewModel(key);
            _readingPaneViewModel.ViewModelMessage += ViewModel_ViewModelMessage;
            _readingPaneViewModel.LoadDefaultConfig(_powerSearchViewModel.GetDefaultReadingPaneConfig());
            PreviewPane.DataContext = _readingPaneViewModel;
            PreviewPane.OnHyperlinkClick += regarding => _powerSearchViewModel.OpenRegarding(regarding as Regarding);

            _mouseClickManager = new MouseClickManager(RecordGrid, 300);
            _mouseClickManager.DoubleClick += (s, args) => _powerSearchViewModel.OpenRecord();

            _powerSearchViewModel.InsertSearch();
        }

        private void ViewModel_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            MessageBox.Show(e.Message, e.Level.ToString(), MessageBoxButton.OK);
        }

        private void SearchInput_OnSearch(string search)
        {
            _powerSearchViewModel.SearchText = search;
            _powerSearchViewModel.Search();
        }

        private void FilterMenu_ItemClick(object sender, AgMenuEventEventArgs e)
        {
            SearchItem searchItem = e.Item.Item as SearchItem;
            if (searchItem != null)
            {
                searchItem.IncludeInSearch = !searchItem.IncludeInSearch;
                e.Item.IsChecked = searchItem.IncludeInSearch;
            }
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            _readingPaneViewModel.ClearCache();
            _powerSearchViewModel.Search();
        }

        private void buttonMore_Click(object sender, RoutedEventArgs e)
        {
            _powerSearchViewModel.LoadMoreRecords();
        }

        private void buttonHelp_Click(object sender, RoutedEventArgs e)
        {
            _powerSearchViewModel.OpenHelp();
        }

        /// <summary>
        /// Each activity button's Tag holds the activity's logical name and type code.
        /// </summary>
        private void ToolBarButtonActivity_Click(object sender, RoutedEventArgs e)
        {
            string[] activity = ((string)((FrameworkElement)sender).Tag).Split(',');
            _powerSearchViewModel.CreateActivity(activity[0], int.Parse(activity[1]));
        }

        private void ToolBarButtonNote_Click(object sender, RoutedEventArgs e)
        {
            _powerSearchViewModel.CreateNote();
        }

        private void RecordGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshReadingPane();
        }

        private void RecordGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _mouseClickManager.HandleClick(sender, e);
        }

        private void PreviewPane_Expanded(object sender, RoutedEventArgs e)
        {
            RefreshReadingPane();
        }

        private void RefreshReadingPane()
        {
            ResultItem resultItem = RecordGrid.SelectedItem as ResultItem;
            if (PreviewPane.IsExpanded && resultItem != null)
            {
                _readingPaneViewModel.RetrieveRecord(new Request { EntityName = resultItem.Type, ObjectId = resultItem.ID });
            }
        }
    }
}
