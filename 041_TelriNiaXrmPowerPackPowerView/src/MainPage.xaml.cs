/*
 * Runs a Silverlight page that pairs a searchable record grid with a collapsible reading pane
 * showing the selected record. On load it builds a main-page view model, bound to the layout grid,
 * and a reading-pane view model, bound to the preview pane. It then wires search, jump-bar, grid,
 * splitter, toolbar and menu events to calls on those models. Result-set changes, selection
 * changes and pane expansion all go through RequestRecord, which fetches the selected record only
 * while the pane is expanded. Two remembered column widths, both starting at -1, let collapse,
 * expand and splitter drags restore the pane's size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack.PowerView.ViewModels;
using TelriNia.Xrm.PowerPack.PowerView.Models;
using TelriNia.Prirator.CRM.UserControls;
using DevExpress.AgMenu;
using Elite.Silverlight;
using TelriNia.Xrm.PowerPack.PowerView.UserControls;
using ReadingPaneLogic = TelriNia.Xrm.PowerPack.ReadingPane;
using System.Windows.Threading;
using ImageTools.Controls;

namespace TelriNia.Xrm.PowerPack.PowerView
{
    public partial class MainPage : UserControl
    {
        #region Member variables
        /// <summary>
        /// Width threshold for the reading column, where -1 means not yet measured. It is captured
        /// once, on the first expand, and is then compared against the live width by the collapse
        /// and splitter handlers.
        /// </summary>
        private double _leftFormatLength = -1;
        /// <summary>
        /// Reading-column width to restore on expand, where -1 means none has been stored yet.
        /// Collapse stores a width here only when it exceeds the threshold.
        /// </summary>
        private double _rightFormatLength = -1;
        private MainPageViewModel _mainPageViewModel;
        private ReadingPaneViewModel _readingPaneViewModel;
        /// <summary>
        /// Created in the Loaded handler with the record grid and 300, and fed clicks from the
        /// grid's left-button-up handler; its DoubleClick event opens the record.
        /// </summary>
        private MouseClickManager _mouseClickManager;
        #endregion

        #region MainPage constructor
        public MainPage()
        {
            InitializeComponent();
            Loaded += MainPage_Loaded;
        }
        #endregion

        #region MainPage event handlers
        /// <summary>
        /// The two view models are assigned only here, so every handler that uses them depends on
        /// Loaded having run first.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel = new MainPageViewModel();
            LayoutGrid.DataContext = _mainPageViewModel;
            _mainPageViewModel.ViewModelMessage += _mainPageViewModel_ViewModelMessage;
            _mainPageViewModel.PropertyChanged += _mainPageViewModel_PropertyChanged;
            SearchInput.OnSearch += _searchBox_OnSearch;
            // The view-model and search subscriptions above are made before this call, so messages
            // or property changes it may raise reach their handlers.
            _mainPageViewModel.InsertSearch();
            RecordGrid.OnJumpSelected += _dataGrid_OnJumpSelected;

            // The configuration entity names the entity and the attribute names the reading-pane
            // model is given for its settings lookup.
            _readingPaneViewModel = new ReadingPaneViewModel
                                    (
                                        new ConfigurationEntity
                                        {
                                            EntityName = "powerpackconfiguration",
                                            POName = "po_name",
                                            POValue = "po_value",
                                            PONameValue = "Reading Pane"
                                        });
            _readingPaneViewModel.ViewModelMessage += _readingPaneViewModel_ViewModelMessage;
            _readingPaneViewModel.PropertyChanged += _readingPaneViewModel_PropertyChanged;

            PreviewPane.OnHyperlinkClick += ReadingPane_OnHyperlinkClick;
            PreviewPane.DataContext = _readingPaneViewModel;

            // Setup mouseclick manager to look for double clicks
            _mouseClickManager = new MouseClickManager(RecordGrid, 300);
            _mouseClickManager.DoubleClick += Row_DoubleClick;
        }

        /// <summary>
        /// Posts to the UI dispatcher before acting. An error carrying the init-failed message is
        /// not shown; instead it reloads the reading-pane configuration and re-runs Initialize.
        /// Every other message is shown in a box.
        /// </summary>
        private void _mainPageViewModel_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                if (e.Level == ViewModelMessageLevel.Error && e.Message == Constants.MESSAGE_INIT_FAILED)
                {
                    _readingPaneViewModel.RetrieveConfig();
                    _mainPageViewModel.Initialize();
                }
                else
                {
                    MessageBox.Show(e.Message, e.Level.ToString(), MessageBoxButton.OK);
                }
            });
        }

        /// <summary>
        /// When the result set is empty the pane is cleared. Otherwise row 0 is selected and a
        /// record is requested. If that selection changes the index, the grid's SelectionChanged
        /// also calls RequestRecord, so the same record may be requested twice.
        /// </summary>
        private void _mainPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "ResultSet")
            {
                if(_mainPageViewModel.ResultSet.Count == 0)
                {
                    // No records, clear reading pane.
                    _readingPaneViewModel.Clear();
                }
                else
                {
                    // Ensure the first row is highlighted.
                    RecordGrid.SelectedIndex = 0;
                    RequestRecord();
                }
            }
        }

        /// <summary>
        /// Unlike the main-page message handler, this shows the box directly without going through
        /// the dispatcher.
        /// </summary>
        private void _readingPaneViewModel_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
            MessageBox.Show(e.Message, e.Level.ToString(), MessageBoxButton.OK);
        }

        /// <summary>
        /// A Processing change recomputes the overlay, and a newly loaded Record forces the pane
        /// open.
        /// </summary>
        private void _readingPaneViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Processing")
            {
                EnableProgressOverlay();
            }
            else if(e.PropertyName == "Record")
            {
                PreviewPane.IsExpanded = true;
            }
        }

        private void ReadingPane_OnHyperlinkClick(object param)
        {
            _mainPageViewModel.OpenRegarding(param as Regarding);
        }

        private void _hyperLinkName_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.OpenRecord();
        }

        private void _dataGrid_OnJumpSelected(string selectedLetter)
        {
            _mainPageViewModel.JumpBarLetter = selectedLetter;
        }

        private void _searchBox_OnSearch(string text)
        {
            _mainPageViewModel.FilterText = text;
            _mainPageViewModel.Filter();
        }

        private void _dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestRecord();
        }

        private void _dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _mouseClickManager.HandleClick(sender, e);
        }

        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            _mainPageViewModel.OpenRecord();
        }

        private void _chkDataGridHeader_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void _chkDataGridHeader_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Remembers the current width only when it is wider than the threshold. For example, with
        /// a threshold of 200, a width of 350 is stored, while 150 keeps the earlier value. The
        /// column then gets a default GridLength and the pane is cleared. The overlay is recomputed
        /// last, and it is hidden because the pane is no longer expanded.
        /// </summary>
        private void _readingPane_Collapsed(object sender, RoutedEventArgs e)
        {
            if (_leftFormatLength < ReadingColumn.ActualWidth) 
                _rightFormatLength = ReadingColumn.ActualWidth;

            ReadingColumn.Width = new GridLength();

            _readingPaneViewModel.Clear();

            EnableProgressOverlay();
        }

        /// <summary>
        /// On the first expand, the current width becomes the threshold. Without a stored width the
        /// column takes 0.55 star; with one, it gets that many pixels and the list column goes back
        /// to 1 star. The selected record is then fetched.
        /// </summary>
        private void _readingPane_Expanded(object sender, RoutedEventArgs e)
        {
            if (_leftFormatLength == -1)
            {
                _leftFormatLength = ReadingColumn.ActualWidth;
            }

            if (_rightFormatLength == -1)
            {
                ReadingColumn.Width = new GridLength(0.55, GridUnitType.Star);
            }
            else
            {
                ReadingColumn.Width = new GridLength(_rightFormatLength);
                ListColumn.Width = new GridLength(1, GridUnitType.Star);
            }

            RequestRecord();

            EnableProgressOverlay();
        }

        /// <summary>
        /// On splitter release, a reading column wider than the threshold opens the pane, and any
        /// other width closes it and resets the column. For example, with a threshold of 200,
        /// releasing at 180 collapses the pane. Before the first expand the threshold is -1, so any
        /// width opens the pane.
        /// </summary>
        private void gridSplitter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_leftFormatLength < ReadingColumn.ActualWidth)
            {
                PreviewPane.IsExpanded = true;
            }
            else if (_leftFormatLength >= ReadingColumn.ActualWidth)
            {
                PreviewPane.IsExpanded = false;
                ReadingColumn.Width = new GridLength();
            }
        }

        /// <summary>
        /// The sender is cast directly to AnimatedImage, so this handler must only be attached to
        /// AnimatedImage controls.
        /// </summary>
        private void AnimatedImage_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
        {
            _mainPageViewModel.ImageLoadingFailed((AnimatedImage)sender);
        }

        /// <summary>
        /// The reading-pane cache is cleared before the main list is retrieved again.
        /// </summary>
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            _readingPaneViewModel.ClearCache();
            _mainPageViewModel.Retrieve();
        }

        private void MenuItem_Click(object sender, AgMenuEventEventArgs e)
        {
            _mainPageViewModel.MenuItemClick(e.Item.Item);
        }

        /// <summary>
        /// Each activity button passes an entity logical name and a fixed number to CreateActivity
        /// unchanged; the other activity buttons below follow the same pattern.
        /// </summary>
        private void ToolBarButtonTask_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("task", 4212);
        }

        private void ToolBarButtonFax_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("fax", 4204);
        }

        private void ToolBarButtonPhone_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("phonecall", 4210);
        }

        private void ToolBarButtonEmail_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("email", 4202);
        }

        private void ToolBarButtonLetter_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("letter", 4207);
        }

        private void ToolBarButtonAppointment_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("appointment", 4201);
        }

        private void ToolBarButtonServiceActivity_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("serviceappointment", 4214);
        }

        private void ToolBarButtonCampaigneResponse_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateActivity("campaignresponse", 4401);
        }

        private void ToolBarButtonNote_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.CreateNote();
        }

        private void ToolBarButtonHelp_Click(object sender, RoutedEventArgs e)
        {
            _mainPageViewModel.OpenHelp();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The overlay is visible only while the pane is expanded and the reading model reports
        /// Processing. Every other combination collapses it.
        /// </summary>
        private void EnableProgressOverlay()
        {
            // Display or hide progress overlay
            if(PreviewPane.IsExpanded && _readingPaneViewModel.Processing)
            {
                PreviewProgress.Visibility = Visibility.Visible;
            }
            else
            {
                PreviewProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Does nothing while the pane is collapsed or when the selected key is Guid.Empty.
        /// Otherwise it builds a request from the item's entity logical name and ID and hands it to
        /// the reading-pane model.
        /// </summary>
        private void RequestRecord()
        {
            if(PreviewPane.IsExpanded)
            {
                KeyValuePair<Guid, ViewItem> selectedItem = _mainPageViewModel.SelectedItem;

                if(!selectedItem.Key.Equals(Guid.Empty))
                {
                    var request = new ReadingPaneLogic.Request
                    {
                        EntityName = selectedItem.Value.EntityMeta.LogicalName,
                        ObjectId = selectedItem.Value.ID
                    };

                    _readingPaneViewModel.RetrieveRecord(request);
                }
            }
        }
        #endregion
    }
}
