/*
 * Extends DataGrid with a pager area, a letter jump bar and a record-range text, all taken by name
 * from the control template. OnApplyTemplate, Loaded and the ShowPages and ShowJumpBar change
 * callbacks all go through switchPager and switchJumpBar, which do nothing until the template
 * parts exist. While ShowPages is on, each layout pass wraps ItemsSource in a PagedCollectionView
 * and restyles the cells of sorted columns. Selection changes refresh the range text, and letters
 * from the jump bar are raised again through OnJumpSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using DynamixCRM.DataObjects;

namespace TelriNia.Prirator.CRM.UserControls{
    public class PODataGrid : DataGrid{
		#region Dependency properties
		/// <summary>
		/// ShowPages and ShowJumpBar default to false, so the pager area and jump bar are collapsed
		/// once the template is applied until they are set.
		/// </summary>
		public static readonly DependencyProperty ShowPagesProperty = DependencyProperty.Register("ShowPages", typeof(bool), typeof(PODataGrid), new PropertyMetadata(false, OnShowPagesChanged));
		public static readonly DependencyProperty ShowJumpBarProperty = DependencyProperty.Register("ShowJumpBar", typeof(bool), typeof(PODataGrid), new PropertyMetadata(false, OnShowJumpBarChanged));
		public static readonly DependencyProperty PageSizeProperty = DependencyProperty.Register("PageSize", typeof(int), typeof(PODataGrid), new PropertyMetadata(0));
		#endregion

		#region Members

		private Border borderGrid;
		private TextBlock txtTotalRecords;
		private JumpLetterBar JumpBar;
		private DataPager myPager;

		#endregion

		#region Constructor

		/// <summary>
		/// DefaultStyleKey makes the grid use the style keyed to this type, which has to supply the
		/// named template parts.
		/// </summary>
		public PODataGrid(){
			DefaultStyleKey = typeof(PODataGrid);
			this.Loaded += new RoutedEventHandler(PODataGrid_Loaded);
			this.LayoutUpdated += new EventHandler(PODataGrid_LayoutUpdated);
			this.SelectionChanged += new SelectionChangedEventHandler(PODataGrid_SelectionChanged);
			this.MouseMove += new MouseEventHandler(PODataGrid_MouseMove);
		}

		#endregion

		#region Event Handlers

		void PODataGrid_MouseMove(object sender, MouseEventArgs e)
		{
		}

		void PODataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			RefreshTextSelectedRows();
		}

		/// <summary>
		/// This event handler is used to apply cell styles
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PODataGrid_LayoutUpdated(object sender, EventArgs e){
			if (sender != null){
				if (ShowPages && ItemsSource != null){
					// An existing paged view is recognised by its type name in
					// ItemsSource.ToString(). Any other source is wrapped, so later passes take
					// the first branch.
					if (ItemsSource.ToString().IndexOf("PagedCollectionView") > -1)
						this.ItemsSource = (PagedCollectionView)ItemsSource;
					else{
						PagedCollectionView myView = new PagedCollectionView(ItemsSource);
						this.ItemsSource = myView;
					}
					try{
						for (int i = 0; i < Columns.Count; i++){
							// Walks the items of the current page, which the paged view counts from 0; the last
							// page may hold fewer than PageSize.
							int counter = 0;
							for (; counter < ((PagedCollectionView)ItemsSource).Count; counter++){
								Style cellStyle = Application.Current.Resources["PODataGridCellStyle"] as Style;
								#region Highlights cells of sorted columns
								// A cell in a column whose SortMemberPath matches any active sort
								// description gets the highlighted style unless its row item is
								// selected. For example, sorting by Name highlights the Name cells
								// of unselected rows only.
								for (int k = 0; k < ((PagedCollectionView)ItemsSource).SortDescriptions.Count; k++){
									if (Columns[i].SortMemberPath == ((PagedCollectionView)ItemsSource).SortDescriptions[k].PropertyName){
										cellStyle = Application.Current.Resources["PODataGridCellStyleSelected"] as Style;
										for (int j = 0; j < SelectedItems.Count; j++){
											if (SelectedItems[j] == ((PagedCollectionView)ItemsSource).GetItemAt(counter))
												cellStyle = Application.Current.Resources["PODataGridCellStyle"] as Style;
										}
									}
								}
								#endregion
								FrameworkElement cellContent = Columns[i].GetCellContent(((PagedCollectionView)ItemsSource).GetItemAt(counter));
								// The cell is expected three visual parents above its content. If
								// it is not there, the cast gives null and the cell is skipped,
								// while any exception silently ends the whole pass.
								DataGridCell myCell = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(cellContent))) as DataGridCell;
								if (myCell != null){
									myCell.Style = cellStyle;
								}
							}
						}
					}
					catch (Exception){}
				}
			}
		}

		/// <summary>
		/// Initialization method. Called when the grid is Loaded
		/// </summary>
		void PODataGrid_Loaded(object sender, RoutedEventArgs e){
			// Visibility is applied again on Loaded because callbacks that ran before the template
			// parts were found had nothing to toggle.
			switchPager(ShowPages);
			switchJumpBar(ShowJumpBar);
		}

		/// <summary>
		/// Called when the template is applied
		/// </summary>
		public override void OnApplyTemplate(){
			base.OnApplyTemplate();

			// A part missing from the template leaves its field null, and the switch and refresh
			// methods check for that.
			if (GetTemplateChild("borderGrid") != null){
				borderGrid = GetTemplateChild("borderGrid") as Border;
			}

			if (GetTemplateChild("myPager") != null){
				myPager = GetTemplateChild("myPager") as DataPager;
			}

			if (GetTemplateChild("txtTotalRecords") != null){
				txtTotalRecords = GetTemplateChild("txtTotalRecords") as TextBlock;
			}

			if (GetTemplateChild("JumpBar") != null){
				JumpBar = GetTemplateChild("JumpBar") as JumpLetterBar;
				JumpBar.OnJumpSelected += new JumpLetterBar.OnJumpSelectedDelegate(JumpBar_OnJumpSelected);
			}
			
			switchPager(ShowPages);
			switchJumpBar(ShowJumpBar);
		}

		/// <summary>
		/// Forwards a letter selected in the jump letter bar to OnJumpSelected.
		/// </summary>
		/// <param name="jumpedTo"></param>
		void JumpBar_OnJumpSelected(string jumpedTo)
		{
			if (OnJumpSelected != null)
				OnJumpSelected(jumpedTo);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Refresh the text showing the displayed and selected records
		/// </summary>
		public void RefreshTextSelectedRows(){
			// For example, PageIndex 2, PageSize 20 and ItemCount 45 give start 41 and end 60,
			// clamped to 45, shown as "41 to 45 of 45 [Selected: n]". With no items the text reads
			// "0 to 0 of 0".
			if (txtTotalRecords != null && myPager != null){
				int startNumber = 0;
				if (myPager.ItemCount > 0)
					startNumber = (myPager.PageIndex * myPager.PageSize) + 1;
				int endNumber = (myPager.PageSize * (myPager.PageIndex + 1));
				if (endNumber > myPager.ItemCount)
					endNumber = myPager.ItemCount;
				txtTotalRecords.Text = Convert.ToString(startNumber) + " to " + Convert.ToString(endNumber) + " of " + myPager.ItemCount.ToString() + " [Selected: " + SelectedItems.Count.ToString() + "]";
			}
		}

		public void ResetJumpBar()
		{
			// ResetJumpBar needs the JumpBar template part to have been found, because it is used
			// here without a null check.
			JumpBar.Reset();
		}
		#endregion

		#region Properties

		/// <summary>
		/// Determines the pager to be hidden or obvious
		/// </summary>
		public bool ShowPages{
			get { return (bool)GetValue(ShowPagesProperty); }
			set { SetValue(ShowPagesProperty, value); }
		}

		private static void OnShowPagesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e){
			PODataGrid dataGrid = (PODataGrid)o;
			dataGrid.switchPager((bool)e.NewValue);
		}

		/// <summary>
		/// Determines the jump bar to be hidden or obvious
		/// </summary>
		public bool ShowJumpBar
		{
			get { return (bool)GetValue(ShowJumpBarProperty); }
			set { SetValue(ShowJumpBarProperty, value); }
		}

		private static void OnShowJumpBarChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			PODataGrid dataGrid = (PODataGrid)o;
			dataGrid.switchJumpBar((bool)e.NewValue);
		}

		void switchJumpBar(bool show)
		{
			if (JumpBar != null)
			{
				if (show)
					JumpBar.Visibility = Visibility.Visible;
				else
					JumpBar.Visibility = Visibility.Collapsed;
			}
		}

		void switchPager(bool show){
			if (borderGrid != null){
				if (show)
					borderGrid.Visibility = Visibility.Visible;
				else
					borderGrid.Visibility = Visibility.Collapsed;
			}
		}
		
		public int PageSize{
			get{ return (int)GetValue(PageSizeProperty); }
			set { SetValue(PageSizeProperty, value); }
		}

		/// <summary>
		/// Raised with the string the jump bar reports, and only when a handler is attached.
		/// </summary>
		public delegate void OnJumpSelectedDelegate(string jumpedTo);
		public event OnJumpSelectedDelegate OnJumpSelected;
		#endregion
	}
}
