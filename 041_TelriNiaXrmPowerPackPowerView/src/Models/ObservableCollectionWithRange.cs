using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    /// <summary>
    /// Generic Observable collection with AddRange method.
    /// </summary>
    public class ObservableCollectionWithRange<T> : ObservableCollection<T>
    {
        // The AddRange call below allows us to specify any type of IEnumerable<T>,
        // and add the supplied collection of elements to the ObservableCollection.

        private bool _suppressOnPropertyChanged = false;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ObservableCollectionWithRange()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ObservableCollectionWithRange(IEnumerable<T> collection)
            : base(collection) {}

        /// <summary>
        /// On property changed.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // One flag silences both property and collection notices, so AddRange mutes every
            // event the base Add would raise.
            if (!_suppressOnPropertyChanged)
                base.OnPropertyChanged(e);
        }

        /// <summary>
        /// On collection changed.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressOnPropertyChanged)
                base.OnCollectionChanged(e);
        }

        /// <summary>
        /// Add a list of items to the collection.
        /// </summary>
        public void AddRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            // While this flag is set, each Add below updates the items but raises neither
            // CollectionChanged nor PropertyChanged, so bound screens see nothing per item.
            _suppressOnPropertyChanged = true;

            // The sequence is enumerated once.
            foreach (T item in list)
            {
                Add(item);
            }

            _suppressOnPropertyChanged = false;

            // A single Reset tells listeners to reread the whole list. It is raised even when the
            // supplied sequence was empty.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                     NotifyCollectionChangedAction.Reset));
        }
    }
}
