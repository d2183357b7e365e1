// Stand-in for Silverlight's System.Windows.Controls.DataPager (System.Windows.Controls.Data, not in WPF): pages the
// PagedCollectionView given as Source with a previous and a next button and shows "Page n of m".
using System.Collections;
using System.Windows.Data;

namespace System.Windows.Controls
{
    public class DataPager : ContentControl
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(IEnumerable), typeof(DataPager), new PropertyMetadata(null, OnPagingChanged));
        public static readonly DependencyProperty PageSizeProperty = DependencyProperty.Register("PageSize", typeof(int), typeof(DataPager), new PropertyMetadata(0, OnPagingChanged));
        public static readonly DependencyProperty PageIndexProperty = DependencyProperty.Register("PageIndex", typeof(int), typeof(DataPager), new PropertyMetadata(0, OnPagingChanged));

        private readonly TextBlock _pageText = new TextBlock { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };

        public DataPager()
        {
            Button previous = new Button { Content = "<" };
            previous.Click += (sender, e) => { if (PageIndex > 0) PageIndex--; };
            Button next = new Button { Content = ">" };
            next.Click += (sender, e) => { if ((PageIndex + 1) * PageSize < ItemCount) PageIndex++; };
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(previous);
            panel.Children.Add(_pageText);
            panel.Children.Add(next);
            Content = panel;
        }

        public IEnumerable Source
        {
            get { return (IEnumerable)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public int PageSize
        {
            get { return (int)GetValue(PageSizeProperty); }
            set { SetValue(PageSizeProperty, value); }
        }

        public int PageIndex
        {
            get { return (int)GetValue(PageIndexProperty); }
            set { SetValue(PageIndexProperty, value); }
        }

        /// <summary>Number of items on all pages of the source.</summary>
        public int ItemCount
        {
            get
            {
                PagedCollectionView view = Source as PagedCollectionView;
                return view != null ? view.ItemCount : 0;
            }
        }

        private static void OnPagingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DataPager pager = (DataPager)o;
            PagedCollectionView view = pager.Source as PagedCollectionView;
            if (view != null)
            {
                if (view.PageSize != pager.PageSize)
                    view.PageSize = pager.PageSize;
                view.MoveToPage(pager.PageIndex);
            }
            int pages = pager.PageSize > 0 ? Math.Max(1, (pager.ItemCount + pager.PageSize - 1) / pager.PageSize) : 1;
            pager._pageText.Text = "Page " + (pager.PageIndex + 1) + " of " + pages;
        }
    }
}
