/*
 * Code-behind for a search page. A search box adds rows to the view model's Results collection, a
 * data grid shows them, and a collapsible reading pane beside the grid loads the record that is
 * selected. The constructor binds the page view model to RootBorder and sets up a reading-pane
 * view model. On Loaded, the page view model is initialized, Results is wrapped in a
 * PagedCollectionView, and the search handler is attached. Grid selection and pane expansion both
 * lead to RefreshReadingPane, while two remembered column widths let the pane reopen at its
 * earlier size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Collections.ObjectModel;
using System.Windows.Browser;
using System.Windows.Input;

using DevExpress.AgMenu;

using Elite.Silverlight;

using TelriNia.Xrm.PowerPack;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Prirator.CRM.UserControls;

using TelriNia.Xrm.PowerPack.PowerSearch;
using TelriNia.Xrm.PowerPack.PowerSearch.UserControls;
using System.Windows.Data;
using System.Collections.Generic;
using ImageTools;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
   
    public partial class Template : Page
    {
        private TemplateViewModel _templateViewModel;
        /// <summary>
        /// Width of the reading-pane column captured on the first expansion, where -1 means not yet
        /// captured; splitter drags compare against it to decide whether the pane stays open.
        /// </summary>
        private double _gridPanelOldLenght = -1;
        /// <summary>
        /// Pixel width the pane had when it was last collapsed above the threshold; while it stays
        /// -1, expansion falls back to a one-third star width.
        /// </summary>
        private double _readingPaneOldLenght = -1;
        /// <summary>
        /// Built in Template_Loaded, so it is null until then; the selection handlers walk it to
        /// reach every row.
        /// </summary>
        private PagedCollectionView _pagedCollectionView;
        private ReadingPaneViewModel _readingPaneViewModel;
        /// <summary>
        /// Snapshot, by index, of each filter item's IncludeInSearch value at the moment the filter
        /// submenu opened.
        /// </summary>
        List<bool> _filterBeforeChange = new List<bool>();
        /// <summary>
        /// Receives the grid's left-button-up events forwarded by _dataGrid_MouseLeftButtonUp.
        /// </summary>
        private MouseClickManager _rowMouseClickManager;

        public Template()
        {
            InitializeComponent();

            this.Loaded += Template_Loaded;

            _templateViewModel = new TemplateViewModel();
            RootBorder.DataContext = _templateViewModel;

            // The reading pane gets its settings through a ConfigurationEntity that names the
            // ppp_configuration entity, its key, name and value attributes, and the record named
            // ReadingPane.
            _readingPaneViewModel = new ReadingPaneViewModel(new ConfigurationEntity { EntityName = "ppp_configuration", PrimaryKey = "ppp_configurationid", POName = "ppp_name", PONameValue = "ReadingPane", POValue = "ppp_value" });
            // Messages raised by the reading-pane view model are shown to the user as message
            // boxes.
            _readingPaneViewModel.ViewModelMessage += readingPaneViewModel_ViewModelMessage;
            _rowMouseClickManager = new MouseClickManager(ResultsGrid, 300);

        }

        private void Template_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize runs before the PagedCollectionView is created, so the view wraps
            // whatever Results collection Initialize leaves in place.
            _templateViewModel.Initialize();
            _pagedCollectionView = new PagedCollectionView(_templateViewModel.Results);
            MainSearchBox.OnSearch += _searchBox_OnSearch;
        }

        /// <summary>
        /// Handles the ViewModelMessage event of the readingPaneViewModel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ViewModelMessageEventArgs"/> instance containing the event data.</param>
        private void readingPaneViewModel_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            // The message level's name becomes the caption, and the box offers only an OK button.
            MessageBoxResult messageResult = MessageBox.Show(e.Message, e.Level.ToString(), MessageBoxButton.OK);
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid's page size is read from ServerUtility.GetPageSize.
            ResultsGrid.PageSize = ServerUtility.GetPageSize();
            MainSearchBox.OnSearch += _searchBox_OnSearch;
        }

        /// <summary>
        /// Handles the OnSearch event of the search box.
        /// </summary>
        /// <param name="search">The search text.</param>
        void _searchBox_OnSearch(string search)
        {
            // Empty or whitespace-only text does not search; it resets the grid's jump bar and
            // selected-row text instead.
            if (search.Trim() == "")
            {
                EmptySearchBoxTextChanged();
                return;
            }

            // hide the "record not found" TextBlock, and show the progress bar
            StatusText.Visibility = Visibility.Collapsed;
            SearchProgressBar.Visibility = Visibility.Visible;

            ExtendedImage extendedImage = new ExtendedImage();
            extendedImage.UriSource = new Uri("", UriKind.RelativeOrAbsolute);

            // add new data row to the collection
            ObservableCollection<ResultItem> results = _templateViewModel.Results;
            // Each search appends one ResultItem with these preset values regardless of the search
            // text, and earlier rows are kept, so repeated searches add more rows.
            ResultItem resultItem = new ResultItem()
            {
                Image = extendedImage,
                TypeName = "Case",
                Name = "TestCase",
                Detail = "Case description goes here",
                CreatedOn = "29.10.2010",
                ModifiedOn = "29.10.2010"
            };
            // Results is an ObservableCollection, so this addition notifies every view bound to
            // it.
            results.Add(resultItem);
          
        }

        private void gridSplitter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // After a splitter drag, a column wider than the captured threshold marks the pane
            // expanded; otherwise the pane is collapsed and the column is reset. For example, with
            // 0 captured, dragging to 120 expands the pane and dragging back to 0 collapses it.
            if (_gridPanelOldLenght < ReadingPaneColumn.ActualWidth)
            {
                ReadingPaneControl.IsExpanded = true;
            }
            else if (_gridPanelOldLenght >= ReadingPaneColumn.ActualWidth)
            {
                ReadingPaneControl.IsExpanded = false;
                // Resets the column to the default GridLength.
                ReadingPaneColumn.Width = new GridLength();
            }
        }

        private void _readingPane_Expanded(object sender, RoutedEventArgs e)
        {
            // The threshold is taken only once, from the column's width at the first expansion.
            if (_gridPanelOldLenght == -1)
            {
                _gridPanelOldLenght = ReadingPaneColumn.ActualWidth;
            }

            // On the first expansion the pane gets one third of a star against LeftColumn. Later
            // expansions restore the pixel width saved on collapse and give LeftColumn one star
            // again, so it takes the remaining space.
            if (_readingPaneOldLenght == -1)
            {
                ReadingPaneColumn.Width = new GridLength(0.33, GridUnitType.Star);
            }
            else
            {
                //Reset the sizes of the columns
                ReadingPaneColumn.Width = new GridLength(_readingPaneOldLenght);
                LeftColumn.Width = new GridLength(1, GridUnitType.Star);
            }
            // The selected record is requested only after the pane is expanded, because
            // RefreshReadingPane does nothing while the pane is collapsed; the spinner then
            // follows the Processing state.
            RefreshReadingPane();
            UpdateCircularProgressBar();

        }

        private void _readingPane_Collapsed(object sender, RoutedEventArgs e)
        {
            // The width is saved only when it exceeds the threshold, so a pane that was dragged
            // narrow does not overwrite the remembered size.
            if (_gridPanelOldLenght < ReadingPaneColumn.ActualWidth)
            {
                _readingPaneOldLenght = ReadingPaneColumn.ActualWidth;
            }
            ReadingPaneColumn.Width = new GridLength();

            // The pane's content is cleared on collapse; the next expansion fetches the selected
            // record again.
            _readingPaneViewModel.Clear();

            UpdateCircularProgressBar();
        }

        private void _comboStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        private void _hyperLinkName_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh only clears the reading-pane view model's cache and does not reload the
            // shown record here.
            _readingPaneViewModel.ClearCache();
        }

        private void ToolBarButtonTask_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonFax_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonPhone_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonEmail_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonLetter_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonAppointment_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonServiceActivity_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonCampaigneResponse_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ToolBarButtonNote_Click(object sender, RoutedEventArgs e)
        {
        }

        protected void OnNavigatedTo(NavigationEventArgs e)
        {
            
        }
     
        /// <summary>
        /// A click toggles IncludeInSearch on the clicked entry; entries that are not a FilterItem
        /// are ignored.
        /// </summary>
        private void menuFilter_ItemClick(object sender, AgMenuEventEventArgs e)
        {
            FilterItem filterItem = e.Item.Item as FilterItem;

            if (filterItem != null)
            {
                if (filterItem.IncludeInSearch == true)
                {
                    filterItem.IncludeInSearch = false;
                }
                else
                {
                    filterItem.IncludeInSearch = true;
                }
            }
        }

        private void menuItemFilter_SubMenuOpened(object sender, EventArgs e)
        {
            // The snapshot is rebuilt on every open; inserting at i into the cleared list appends
            // the values in order.
            _filterBeforeChange.Clear();
            for (int i = 0; i < _templateViewModel.FilterItems.Count; i++)
            {
                _filterBeforeChange.Insert(i, _templateViewModel.FilterItems[i].IncludeInSearch);
            }


        }

        private void menuItemFilter_SubMenuClosed(object sender, EventArgs e)
        {

            bool valueChanched = false;
            // Compares by index, so FilterItems must not hold more entries than it did when the
            // submenu opened, or indexing the snapshot throws.
            for (int i = 0; i < _templateViewModel.FilterItems.Count; i++)
            {
                if (_filterBeforeChange[i] != _templateViewModel.FilterItems[i].IncludeInSearch)
                {
                    valueChanched = true;
                    break;
                }
            }
            // Any changed flag triggers a save prompt, whose answer is not acted on here; with no
            // change, a usage hint is shown instead.
            if (valueChanched)
            {
                MessageBoxResult result = MessageBox.Show("You have changed the filter entities. Would you like to save the changes?");
            }
            else
            {
                MessageBox.Show("Select which entities should be used for the entity filter in your search next time. Keep in mind you have to select at least one entity. Limit your search with the left filter.");
            }
        }

        /// <summary>
        /// Two passes keep the row checkboxes in step with the selection: first, the checkbox in
        /// column 0 is unchecked and hidden for every row of the paged view; then it is checked and
        /// shown for each selected item.
        /// </summary>
        private void _dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Uncheck all checkboxes
            for (int i = 0; i < _pagedCollectionView.Count; i++)
            {

                // Column 0's cell content is expected to be a Panel whose first child is the
                // CheckBox; rows that are not realized give null and are skipped.
                FrameworkElement CellImg = ResultsGrid.Columns[0].GetCellContent(_pagedCollectionView[i]);

                // A cell whose content is not a Panel with a CheckBox first makes the casts throw,
                // and the exception is swallowed so the loop goes on.
                try
                {
                    if (CellImg != null)
                    {
                        Panel panelImg = (Panel)CellImg;
                        CheckBox checkBoxImg = (CheckBox)panelImg.Children[0];
                        checkBoxImg.IsChecked = false;
                        checkBoxImg.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception)
                {
                }
            }

            //Check the checkbox from the selected item
            for (int i = 0; i < ResultsGrid.SelectedItems.Count; i++)
            {
                FrameworkElement CellImg = ResultsGrid.Columns[0].GetCellContent(ResultsGrid.SelectedItems[i]);

                try
                {
                    if (CellImg != null)
                    {
                        Panel panelImg = (Panel)CellImg;
                        CheckBox checkBoxImg = (CheckBox)panelImg.Children[0];
                        checkBoxImg.IsChecked = true;
                        checkBoxImg.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception)
                {
                }
            }
            // After the checkboxes are updated, the reading pane loads the newly selected record.
            RefreshReadingPane();
        }

        /// <summary>
        /// The header checkbox replaces the selection with every item of the paged view.
        /// </summary>
        private void _chkDataGridHeader_Checked(object sender, RoutedEventArgs e)
        {
            ResultsGrid.SelectedItems.Clear();
            for (int i = 0; i < _pagedCollectionView.Count; i++)
            {
                ResultsGrid.SelectedItems.Add(_pagedCollectionView[i]);
            }
        }

        private void _chkDataGridHeader_Unchecked(object sender, RoutedEventArgs e)
        {
            ResultsGrid.SelectedItems.Clear();
        }

        private void _dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Hover handlers are attached to each row as the grid loads it.
            e.Row.MouseEnter += Row_MouseEnter;
            e.Row.MouseLeave += Row_MouseLeave;
        }
      

        private void _dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Grid clicks are passed to the click manager created in the constructor.
            _rowMouseClickManager.HandleClick(sender, e);
        }

        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
         

        }
        void Row_MouseLeave(object sender, MouseEventArgs e)
        {
         
        }

        void Row_MouseEnter(object sender, MouseEventArgs e)
        {
            
        }

        private void UpdateCircularProgressBar()
        {
            // The spinner is visible only when the pane is expanded and the view model is
            // Processing; both are read at call time, so expand and collapse each call this
            // afterwards.
            if (ReadingPaneControl.IsExpanded)
            {
                if (_readingPaneViewModel.Processing)
                {
                    ReadingPaneProgressBar.Visibility = Visibility.Visible;
                }
                else
                {
                    ReadingPaneProgressBar.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                ReadingPaneProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void RefreshReadingPane()
        {
            if (ReadingPaneControl.IsExpanded)
            {
                // Only the single SelectedItem is loaded, even when several rows are selected; its
                // Type and ID form the Request.
                ResultItem resultItem = ResultsGrid.SelectedItem as ResultItem;
                if (resultItem != null)
                {
                    Request request = new Request()
                    {
                        EntityName = resultItem.Type,
                        ObjectId = resultItem.ID
                    };
                    _readingPaneViewModel.RetrieveRecord(request);
                }
            }
        }

       

        /// <summary>
        /// Called for an empty search; Results itself is not cleared here.
        /// </summary>
        private void EmptySearchBoxTextChanged()
        {
            ResultsGrid.ResetJumpBar();
            ResultsGrid.RefreshTextSelectedRows();
        }
    }

}
