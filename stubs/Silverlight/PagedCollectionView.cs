// Stand-in for Silverlight's System.Windows.Data.PagedCollectionView (not in WPF): a view of its source that shows one
// page of PageSize items (all of them while PageSize is 0) after filtering and sorting, which WPF's ListCollectionView
// does. GetItemAt, as its indexer, takes the index on the current page.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Data
{
    public class PagedCollectionView : ListCollectionView
    {
        private List<object> _sorted = new List<object>();
        private HashSet<object> _page;
        private Predicate<object> _filter;
        private int _pageIndex;
        private int _pageSize;
        private IEnumerable _source;

        public PagedCollectionView(IEnumerable source)
            : base(source as IList ?? source.Cast<object>().ToList())
        {
            // A source that is not a list (a dictionary) is read again on each Refresh, as Silverlight's view reads it.
            if (!(source is IList)) _source = source;
            base.Filter = item => (_filter == null || _filter(item)) && (_page == null || _page.Contains(item));
        }

        /// <summary>The callers' own filter; the base class's filter adds the page to it.</summary>
        public new Predicate<object> Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                Refresh();
            }
        }

        /// <summary>Number of items after filtering, on all pages.</summary>
        public int ItemCount
        {
            get { return _sorted.Count; }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
        }

        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = Math.Max(0, value);
                _pageIndex = 0;
                Refresh();
            }
        }

        public bool MoveToPage(int pageIndex)
        {
            if (pageIndex < 0 || (_pageSize > 0 && pageIndex * _pageSize >= Math.Max(_sorted.Count, 1)))
                return false;
            _pageIndex = pageIndex;
            Refresh();
            return true;
        }

        /// <summary>The item at the index on the current page.</summary>
        public object this[int index]
        {
            get { return base.GetItemAt(index); }
        }

        protected override void RefreshOverride()
        {
            // First the whole collection, filtered and sorted, then only the items of the current page.
            _page = null;
            if (_source != null)
            {
                var copy = (List<object>)SourceCollection;
                copy.Clear();
                copy.AddRange(_source.Cast<object>());
            }
            base.RefreshOverride();
            _sorted = this.Cast<object>().ToList();
            if (_pageSize > 0)
            {
                _page = new HashSet<object>(_sorted.Skip(_pageIndex * _pageSize).Take(_pageSize));
                base.RefreshOverride();
            }
        }
    }
}
