/*
 * Extends DataGrid with optional template parts: a command border, a DataPager, a pagination
 * TextBlock and a JumpLetterBar. ShowPages shows or collapses the border and ShowJumpBar does the
 * same for the jump bar, while the jump bar's letter clicks are raised again as this grid's own
 * OnJumpSelected. When ShowPages is true, every layout pass wraps ItemsSource in a
 * PagedCollectionView if it is not one already, then restyles the cells to highlight the sorted
 * column. Each selection change rewrites the pagination text from the pager's index, size and item
 * count. Any template part may be missing, so every use checks its field for null, and visibility
 * is applied again once the parts are known.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Browser;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class PODataGrid : DataGrid
    {
        public delegate void OnJumpSelectedDelegate(String jumpedTo);
        public event OnJumpSelectedDelegate OnJumpSelected;

        // Member variables
        private Border CommandLayer;
        /// <summary>
        /// Set from the "gridcontrolPager" part. While it is null, the pagination text is never
        /// updated.
        /// </summary>
        private DataPager pager;
        private TextBlock PaginationTextBlock;
        private JumpLetterBar jumpletterbar;

        public static readonly DependencyProperty ShowPagesProperty =
            DependencyProperty.Register(
                "ShowPages",
                typeof(bool),
                typeof(PODataGrid),
                new PropertyMetadata(false, OnShowPagesChanged)
        );

        public static readonly DependencyProperty ShowJumpBarProperty =
            DependencyProperty.Register(
                "ShowJumpBar",
                typeof(bool),
                typeof(PODataGrid),
                new PropertyMetadata(false, OnShowJumpBarChanged)
        );

        public static readonly DependencyProperty PageSizeProperty =
            DependencyProperty.Register(
                "PageSize",
                typeof(int),
                typeof(PODataGrid),
                new PropertyMetadata(0)
        );

		public PODataGrid() 
		{
			// Required to initialize variables
			this.DefaultStyleKey = typeof(PODataGrid);
            this.Loaded += this.PODataGrid_Loaded;
            this.LayoutUpdated += new EventHandler(PODataGrid_LayoutUpdated);
            this.SelectionChanged += new SelectionChangedEventHandler(PODataGrid_SelectionChanged);
            this.MouseMove+=new MouseEventHandler(PODataGrid_MouseMove);
        }

        void PODataGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }

        void PODataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PaginationTextBlock != null && pager != null)
            {
                // The range is 1-based, and its upper end is capped at ItemCount for a short last
                // page. For example, PageIndex 2, PageSize 10, ItemCount 25 and three selected
                // rows give "21-25 of 25 : 3 entities selected".
                PaginationTextBlock.Text = Convert.ToString(pager.PageIndex * pager.PageSize + 1)
                    + "-" + Convert.ToString(Math.Min(pager.PageSize * (pager.PageIndex + 1), pager.ItemCount))
                    + " of " + pager.ItemCount + " : " + this.SelectedItems.Count + " entities selected";
            }

        }

        void PODataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            if (sender != null)
            {
                // This runs on every layout pass, but only when ShowPages is on and a source is
                // bound.
                if (this.ShowPages && this.ItemsSource != null)
                {
                    //if the item source is a paged collection view, then do not create a new instance of the datasource, simply reassign.

                    PagedCollectionView pcv;
                    // The view is detected from the source's ToString text. Reusing an existing
                    // view keeps its paging and sort state, and once ItemsSource has been replaced
                    // by a new view, later passes take this first branch.
                    if (this.ItemsSource.ToString().IndexOf("PagedCollectionView") > -1)
                        pcv = (PagedCollectionView)this.ItemsSource;
                    else
                    {
                        pcv = new PagedCollectionView(this.ItemsSource);
                        this.ItemsSource = pcv;
                    }

                    try
                    {
                        //Apply highlighting to the cells of the current page
                        for (int i = 0; i < this.Columns.Count; i++)
                        {


                            //resolve row highlighting by the paged view's indexers, which count from 0 on the current page;
                            int index = 0;

                            while (index < pcv.Count)
                            {
                                // Each cell starts with the oddEntityRow style and switches to
                                // SortColumn when this column's SortMemberPath matches any sort
                                // description of the view.
                                Style passedStyle = Application.Current.Resources["oddEntityRow"] as Style;

                                //apply sorting highlighting - check to see if this. column is the sorted column
                                for (int s = 0; s < pcv.SortDescriptions.Count; s++)
                                {
                                    if (this.Columns[i].SortMemberPath == pcv.SortDescriptions[s].PropertyName)
                                    {
                                        passedStyle = Application.Current.Resources["SortColumn"] as Style;

                                        //selected items keep the row style

                                        for (int k = 0; k < this.SelectedItems.Count; k++)
                                        {
                                            // Items are compared with ==, so only the same object
                                            // instance counts as selected.
                                            if (this.SelectedItems[k] == pcv.GetItemAt(index))
                                            {
                                                passedStyle = Application.Current.Resources["oddEntityRow"] as Style;
                                            }
                                        }
                                    }
                                }

                                FrameworkElement fe = this.Columns[i].GetCellContent(pcv.GetItemAt(index));
                                // Climbs exactly three visual parents from the cell content to
                                // reach the DataGridCell, so this depends on how deeply the cell
                                // template nests. If the element found there is not a
                                // DataGridCell, the cast throws, the empty catch swallows it, and
                                // styling stops for the rest of that pass.
                                System.Windows.Controls.DataGridCell dgc = (DataGridCell)VisualTreeHelper.GetParent((VisualTreeHelper.GetParent((VisualTreeHelper.GetParent(fe)))));


                                if (dgc != null)
                                {
                                    dgc.Style = passedStyle;
                                }
                                index++;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
           }
        }

        void PODataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the visibility rules again on Loaded, using whatever parts the template has
            // supplied by then.
            OnShowPagesChanged(this.ShowPages);
            OnShowJumpBarChanged(this.ShowJumpBar);
        }

        
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each part is optional, and a missing part leaves its field null and the feature tied
            // to it inactive.
            if (this.GetTemplateChild("CommandLayer") != null)
            {
                CommandLayer = (Border)this.GetTemplateChild("CommandLayer");
            }
            if (this.GetTemplateChild("gridcontrolPager") != null)
            {
                pager = (DataPager)this.GetTemplateChild("gridcontrolPager");
            }
            if (this.GetTemplateChild("PaginationTextBlock") != null)
            {
                PaginationTextBlock = (TextBlock)this.GetTemplateChild("PaginationTextBlock");
            }

            if (this.GetTemplateChild("JumpBar") != null)
            {
                jumpletterbar = (JumpLetterBar)this.GetTemplateChild("JumpBar");
                // Clicks on the bar pass through jumpletterbar_OnJumpSelected to this grid's own
                // OnJumpSelected.
                jumpletterbar.OnJumpSelected += new JumpLetterBar.OnJumpSelectedDelegate(jumpletterbar_OnJumpSelected);
            }
            // Property changes made before the template ran found null fields and did nothing, so
            // the current values are applied now that the parts exist.
            OnShowPagesChanged(this.ShowPages);
            OnShowJumpBarChanged(this.ShowJumpBar);
        }

        void jumpletterbar_OnJumpSelected(string jumpedTo)
        {
            if(OnJumpSelected!=null)OnJumpSelected(jumpedTo);
        }

        public bool ShowPages
        {
            get
            {
                return (bool)GetValue(ShowPagesProperty);
            }
            set
            {
                SetValue(ShowPagesProperty, value);
            }
        }

        /// <summary>
        /// Static callback required by the DependencyProperty registration. It casts the sender and
        /// passes the new value to the instance method of the same name.
        /// </summary>
        private static void OnShowPagesChanged(
          DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PODataGrid grid = (PODataGrid)o;
            grid.OnShowPagesChanged((bool)e.NewValue);

        }

        public bool ShowJumpBar
        {
            get
            {
                return (bool)GetValue(ShowJumpBarProperty);
            }
            set
            {
                SetValue(ShowJumpBarProperty, value);
            }
        }

        private static void OnShowJumpBarChanged(
          DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PODataGrid grid = (PODataGrid)o;
            grid.OnShowJumpBarChanged((bool)e.NewValue);

        }

        /// <summary>
        /// Collapsed removes the bar from layout entirely. If the template had no JumpBar part, the
        /// call does nothing.
        /// </summary>
        private void OnShowJumpBarChanged(bool newValue)
        {
            if (jumpletterbar != null)
            {
                if (newValue)
                    jumpletterbar.Visibility = Visibility.Visible;
                else
                    jumpletterbar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Follows the same rule as the jump bar, applied to the CommandLayer border.
        /// </summary>
        private void OnShowPagesChanged(bool newValue)
        {
            if (CommandLayer != null)
            {
                if (newValue)
                    CommandLayer.Visibility = Visibility.Visible;
                else
                    CommandLayer.Visibility = Visibility.Collapsed;
            }
        }

        public int PageSize
        {
            get
            {
                return (int)GetValue(PageSizeProperty);
            }
            set
            {
                SetValue(PageSizeProperty, value);
            }
        }

    
    }
}
