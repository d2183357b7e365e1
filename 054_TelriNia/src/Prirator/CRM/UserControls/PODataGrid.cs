/*
 * A data grid that adds three optional pieces taken from its template: a pager, a selection-count
 * label and a letter jump bar. Two boolean properties show or hide the pager and the jump bar, and
 * their callbacks, the Loaded handler and OnApplyTemplate all apply that visibility. While paging
 * is on, each layout pass wraps ItemsSource in a PagedCollectionView if needed and restyles the
 * cells of sorted columns. Jump bar selections are passed on through this grid's own
 * OnJumpSelected event.
 */
namespace TelriNia.Prirator.CRM.UserControls
{
    using System;
    using System.Windows.Controls;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Data;


	public class PODataGrid : DataGrid
	{
        #region Fields
        Border _brdPager;
        TextBlock _txtSelectedRows;
        JumpLetterBar _jumpBar;
        DataPager _dataPager; 
		#endregion

		#region Public properties
		public bool ShowPages
		{
			get { return (bool)GetValue(ShowPagesProperty); }
			set { SetValue(ShowPagesProperty, value); }
		}

		/// <summary>
		/// Can run before the template is applied; ShowHidePager then does nothing, and
		/// OnApplyTemplate applies the value later.
		/// </summary>
		static void OnShowPagesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var grid = (PODataGrid)o;
			grid.ShowHidePager((bool)e.NewValue);
		}

		public bool ShowJumpBar
		{
			get { return (bool)GetValue(ShowJumpBarProperty); }
			set { SetValue(ShowJumpBarProperty, value); }
		}

        static void OnShowJumpBarChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var grid = (PODataGrid)o;
			grid.ShowHideJumpBar((bool)e.NewValue);
		}

        /// <summary>
        /// Does nothing while the template part is absent. The stored property value stays and is
        /// applied once the part exists.
        /// </summary>
        private void ShowHideJumpBar(bool showJumpBar)
        { 
            if(_jumpBar != null)
            {
                if (showJumpBar)
                    _jumpBar.Visibility = Visibility.Visible;
                else
                    _jumpBar.Visibility = Visibility.Collapsed;
            }            
        }

        private void ShowHidePager(bool showPager)
        {
            if (_brdPager != null)
            {
                if (showPager)
                    _brdPager.Visibility = Visibility.Visible;
                else
                    _brdPager.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both flags default to false, so the pager and jump bar stay collapsed until set.
        /// </summary>
        public static readonly DependencyProperty ShowPagesProperty = DependencyProperty.Register("ShowPages", typeof(bool), typeof(PODataGrid), new PropertyMetadata(false, new PropertyChangedCallback(OnShowPagesChanged)));
        public static readonly DependencyProperty ShowJumpBarProperty = DependencyProperty.Register("ShowJumpBar", typeof(bool), typeof(PODataGrid), new PropertyMetadata(false, new PropertyChangedCallback(OnShowJumpBarChanged)));
        /// <summary>
        /// Has no change callback, so setting it runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty PageSizeProperty = DependencyProperty.Register("PageSize", typeof(int), typeof(PODataGrid), new PropertyMetadata(default(int)));

        public int PageSize
        {
            get { return (int)GetValue(PageSizeProperty); }
            set { SetValue(PageSizeProperty, value); }
        } 
        #endregion

        //Constructors
        public PODataGrid()
            : base()
        {
            // Makes the grid use its own default style, whose template must supply the PART_
            // elements found in OnApplyTemplate.
            this.DefaultStyleKey = typeof(PODataGrid);
            Loaded += new RoutedEventHandler(PODataGrid_Loaded);
            LayoutUpdated += new EventHandler(PODataGrid_LayoutUpdated);
            SelectionChanged += new SelectionChangedEventHandler(PODataGrid_SelectionChanged);
            MouseMove += new MouseEventHandler(PODataGrid_MouseMove);
        }

        private void PODataGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void PODataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Builds the range from the pager's values. For example, PageIndex 2, PageSize 10,
            // ItemCount 45 and 3 selected rows give "21 - 30 of 45 (3 selected)".
            if (_txtSelectedRows != null && _dataPager != null)
                _txtSelectedRows.Text = Convert.ToString(_dataPager.PageIndex * _dataPager.PageSize + 1) + " - " + Convert.ToString(_dataPager.PageSize * (_dataPager.PageIndex + 1)) + " of " + _dataPager.ItemCount + " (" + SelectedItems.Count + " selected)";                
        }

		private void PODataGrid_LayoutUpdated(object sender, EventArgs e)
		{
			if (sender != null)
			{
				if (ShowPages && ItemsSource != null)
				{
					//Update Ordered Cell Style
					PagedCollectionView source;
					
					// Checks the source type by looking for the type name in ToString. After a
					// plain source is wrapped and reassigned, later passes find the view and reuse
					// it instead of wrapping it again.
					if(ItemsSource.ToString().IndexOf("PagedCollectionView") > -1)
						source = (PagedCollectionView)this.ItemsSource;
					else
					{
						source = new PagedCollectionView(this.ItemsSource);
						this.ItemsSource = source;
					}						
					
					try
					{
						for (int col = 0; col < Columns.Count; col++)
						{
							// Only rows on the current page are styled; the last page may hold
							// fewer than PageSize.
							for (int row = 0; row < source.Count; row++)
							{
								//Set the default Style
								var style = Application.Current.Resources["CellDefaultStyle"] as Style;

								//Change to Order Style if Column is Sorted by user
								for (int sort = 0; sort < source.SortDescriptions.Count; sort++)
									if (this.Columns[col].SortMemberPath == source.SortDescriptions[sort].PropertyName)
									{
										// Cells in a user-sorted column get the ordered style, but
										// a row that is also selected switches back to the default
										// style.
										style = Application.Current.Resources["OrderedCellStyle"] as Style;

										//Coloring the Selection
										for (int checkRow = 0; checkRow < this.SelectedItems.Count; checkRow++)
										{
											if (this.SelectedItems[checkRow] == source.GetItemAt(row))
												style = Application.Current.Resources["CellDefaultStyle"] as Style;
										}
									}

								FrameworkElement q = this.Columns[col].GetCellContent(source.GetItemAt(row));
								// Climbs three visual parents from the cell content to reach its
								// DataGridCell. If that parent is not a cell, the cast throws, and
								// the empty catch below drops the rest of the pass.
								DataGridCell target = (DataGridCell)VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(q)));

								if (target != null)
								{
									target.Style = style;
								}
							}
						}
					}
					catch (Exception) { }
				}
			}
		}

        /// <summary>
        /// Applies visibility again once loaded, in case the properties were set before the parts
        /// were found.
        /// </summary>
        private void PODataGrid_Loaded(object sender, RoutedEventArgs e)
		{
			ShowHidePager(ShowPages);
			ShowHideJumpBar(ShowJumpBar);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// A part missing from the template leaves its field null, and every handler checks for
			// null before using it.
			if (GetTemplateChild("PART_brdPager") != null)
			{
				_brdPager = GetTemplateChild("PART_brdPager") as Border;
			}

			if (GetTemplateChild("PART_dataPager") != null)
			{
				_dataPager = GetTemplateChild("PART_dataPager") as DataPager;
			}

			if (GetTemplateChild("PART_txtSelectedRows") != null)
			{
				_txtSelectedRows = GetTemplateChild("PART_txtSelectedRows") as TextBlock;
			}

			if (GetTemplateChild("PART_jumpBar") != null)
			{
				_jumpBar = GetTemplateChild("PART_jumpBar") as JumpLetterBar;
				// The handler is attached each time this part is found.
				_jumpBar.OnJumpSelected += new JumpLetterBar.OnJumpSelectedDelegate(_jumpBar_OnJumpSelected);
			}

			ShowHidePager(ShowPages);
			ShowHideJumpBar(ShowJumpBar);
		}

		void _jumpBar_OnJumpSelected(string jumpedTo)
		{
			// Does nothing when no handler is attached.
			if (OnJumpSelected != null) OnJumpSelected(jumpedTo);
		}


		public delegate void OnJumpSelectedDelegate(string jumpedTo);
		public event OnJumpSelectedDelegate OnJumpSelected;
	}
}
