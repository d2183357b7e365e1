/*
 * Code-behind for the configuration page. It creates the view model when the page has loaded, sets
 * it as the root grid's data context, and starts loading the registration. Button and link clicks
 * pass the entity tree's selected item to view-model operations. Two view-model events are handled
 * here: a changed attribute list rebinds the attribute grid, and a message is shown in a dialog.
 * Splitter and expander handlers keep the reading-pane column width in step with the expander
 * state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TelriNia.Prirator.CRM.UserControls;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration.ViewModels;
using ImageTools.Controls;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration
{
    public partial class MainPage : UserControl
    {
        private MainPageViewModel _mainPageViewModel;
        /// <summary>
        /// -1 means no width has been recorded yet. The first expansion stores the column width
        /// here, and the splitter handler uses it as the baseline.
        /// </summary>
        private double readingPane_lastWidth = -1;

        public MainPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Created in Loaded rather than the constructor, and set as the data context before
            // RetrieveRegistration runs, so bindings point at the same instance that is loading.
            _mainPageViewModel = new MainPageViewModel();
            RootGrid.DataContext = _mainPageViewModel;
            _mainPageViewModel.RetrieveRegistration();
            _mainPageViewModel.AttributeListChanged += new EventHandler(_mainPageViewModel_AttributeListChanged);
            _mainPageViewModel.ViewModelMessage += new ViewModelMessageEventHandler(_mainPageViewModel_ViewModelMessage);
        }

        void _mainPageViewModel_AttributeListChanged(object sender, EventArgs e)
        {
            // Clearing ItemsSource first makes the grid rebuild its rows even when Attributes
            // returns the same collection instance.
            AttributeDataGrid.ItemsSource = null;
            AttributeDataGrid.ItemsSource = _mainPageViewModel.ReadingPane.Attributes;
        }

         void _mainPageViewModel_ViewModelMessage(object sender, ViewModelMessageEventArgs e)
        {
             // BeginInvoke shows the dialog on the UI thread, whichever thread raised the event.
             // The Level value's text becomes the dialog caption.
             Deployment.Current.Dispatcher.BeginInvoke(() =>
             {
                 MessageBox.Show(e.Message, e.Level.ToString(), MessageBoxButton.OK);
             });
        }

         private void ButtonOneView_Click(object sender, RoutedEventArgs e)
         {
             // The selected item is passed untyped and can be null when no tree node is selected.
             // The view model decides what to do with it.
             _mainPageViewModel.AddParent(EntityTreeView.SelectedItem);
         }

         private void ButtonRollupEntity_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.AddChild(EntityTreeView.SelectedItem);
         }

         private void HyperlinkButtonEdit_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.EditNode(EntityTreeView.SelectedItem);
         }

         private void HyperlinkButtonDelete_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.DeleteNode(EntityTreeView.SelectedItem);
         }
        
         /// <summary>
         /// Does the same as ButtonRollupEntity_Click: adds a child under the selected node.
         /// </summary>
         private void HyperlinkButtonAddRollupEntity_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.AddChild(EntityTreeView.SelectedItem);
         }

         private void AnimatedImage_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
         {
             // The cast assumes this handler is wired only to AnimatedImage controls. Any other
             // sender would throw InvalidCastException.
             _mainPageViewModel.ImageLoadingFailed((AnimatedImage)sender);
         }

         private void ButtonSave_Click(object sender, RoutedEventArgs e)
         {
             // Saves the view model first and the reading-pane configuration second. tlbSave_Click
             // runs the same two calls in the opposite order.
             _mainPageViewModel.Save();
             _mainPageViewModel.ReadingPane.SaveConfig();
         }

         private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
         {
             TabControl tabControl = (TabControl)sender;
             TabItem selectedTab = (TabItem)tabControl.SelectedItem;

             // Accepts the tab header with or without a leading space. Initialize runs again every
             // time this tab becomes selected.
             if (selectedTab.Header.ToString() == "Sequence View" || selectedTab.Header.ToString() == " Sequence View")
             {
                 _mainPageViewModel.Initialize();
             }
         }

         private void tlbSave_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.ReadingPane.SaveConfig();
             _mainPageViewModel.Save();
         }

         private void gridSplitter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
         {
             // Compares the column's current width with the width recorded at the first expansion.
             // If the user dragged it wider, the pane expands. If it is the same or narrower, the
             // pane collapses and the column width is reset.
             if (readingPane_lastWidth < ReadingPaneColumn.ActualWidth)
             {
                 ReadingPaneExpander.IsExpanded = true;
             }
             else if (readingPane_lastWidth >= ReadingPaneColumn.ActualWidth)
             {
                 ReadingPaneExpander.IsExpanded = false;
                 // Replaces the width set by the splitter drag with a default GridLength.
                 ReadingPaneColumn.Width = new GridLength();
             }
         }

         private void _readingPaneConfig_Expanded(object sender, RoutedEventArgs e)
         {
             // Records the baseline only once, so later expansions keep the original width as the
             // reference.
             if (readingPane_lastWidth == -1)
             {
                 readingPane_lastWidth = ReadingPaneColumn.ActualWidth;
             }
         }

         private void _readingPaneConfig_Collapsed(object sender, RoutedEventArgs e)
         {
             ReadingPaneColumn.Width = new GridLength();
         }

         private void _mainViewModel_AttributeListChanged(object sender, EventArgs e)
         {
         }

         private void buttonSubmit_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.Submit();
         }

         private void buttonUnsubscribe_Click(object sender, RoutedEventArgs e)
         {
             _mainPageViewModel.Unsubscribe();
         }
    }
}
