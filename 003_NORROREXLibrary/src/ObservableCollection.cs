/*
 * Wraps an IList<T> so that changes made through it raise notifications: each of Add, Insert,
 * Remove, RemoveAt and Clear raises PropertyChanged for "Count" and "Item[]", then
 * CollectionChanged, and the indexer setter raises only "Item[]" and then CollectionChanged. Reads
 * such as enumeration, Contains, IndexOf and CopyTo pass straight to the inner list. A shared
 * SimpleMonitor counter stays raised while CollectionChanged handlers run, and each mutating call
 * checks it first. Changes made directly on the inner list raise no events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace NORROREX.Library
{
    /// <summary>
    /// 可观察集合
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public class ObservableCollection<T> : IObservableCollection<T>
    {
        #region Constructors
        /// <summary>
        /// The given list is stored as is, so other code holding the same list can change it
        /// without any event being raised here.
        /// </summary>
        public ObservableCollection(IList<T> innerCollection)
        {
            if (innerCollection == null)
            {
                throw new ArgumentNullException("innerCollection");
            }
            InnerCollection = innerCollection;
        }

        public ObservableCollection()
            : this(new List<T>())
        {
        }
        /// <summary>
        /// The sequence is copied into a new List&lt;T&gt;, so later changes to the source are not
        /// seen; a null sequence makes the List&lt;T&gt; constructor throw.
        /// </summary>
        public ObservableCollection(IEnumerable<T> array)
            : this(new List<T>(array))
        {
        }
        #endregion

        #region Events
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Handlers run inside BlockReentrancy, and the using block releases the monitor even if a
        /// handler throws.
        /// </summary>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var eh = CollectionChanged;
            if (eh != null)
            {
                using (BlockReentrancy())
                {
                    eh(this, e);
                }
            }
        }
        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item));
        }
        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item, int index)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index));
        }
        private void OnCollectionReset()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var eh = PropertyChanged;
            if (eh != null)
            {
                eh(this, e);
            }
        }
        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region ICollection
        public IEnumerator<T> GetEnumerator()
        {
            return InnerCollection.GetEnumerator();
        }
        public void Add(T item)
        {
            CheckReentrancy();
            InnerCollection.Add(item);
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            // The reported index is Count - 1 after the add, which is the end position for a list
            // that appends; adding to a 3-item list reports index 3.
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item, InnerCollection.Count - 1);
        }
        public void Clear()
        {
            CheckReentrancy();
            InnerCollection.Clear();
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            // Clear sends a Reset with no item, so listeners must re-read the whole collection.
            OnCollectionReset();
        }
        public bool Contains(T item)
        {
            return InnerCollection.Contains(item);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            InnerCollection.CopyTo(array, arrayIndex);
        }
        public bool Remove(T item)
        {
            CheckReentrancy();
            bool result = InnerCollection.Remove(item);
            // When the item is not found, no property or collection event is raised.
            if (!result)
            {
                return false;
            }
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            // The Remove event carries the item but no index.
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, item);
            return result;
        }
        public int Count
        {
            get { return InnerCollection.Count; }
        }
        public bool IsReadOnly
        {
            get { return InnerCollection.IsReadOnly; }
        }
        /// <summary>
        /// Each call adds one to the shared counter and disposing the returned monitor takes one
        /// away, so nested calls keep Busy true until all are disposed.
        /// </summary>
        protected IDisposable BlockReentrancy()
        {
            _monitor.Enter();
            return _monitor;
        }
        /// <summary>
        /// Throws only while a CollectionChanged dispatch is running and more than one handler is
        /// subscribed; with a single handler, that handler may still change the collection from
        /// inside its callback.
        /// </summary>
        protected void CheckReentrancy()
        {
            if (_monitor.Busy)
            {
                if (CollectionChanged != null && CollectionChanged.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Collection Reentrancy Not Allowed");
                }
            }
        }
        #endregion

        #region IList
        public int IndexOf(T item)
        {
            return InnerCollection.IndexOf(item);
        }
        public void Insert(int index, T item)
        {
            CheckReentrancy();
            InnerCollection.Insert(index, item);
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
        }
        public void RemoveAt(int index)
        {
            CheckReentrancy();
            // The item is read before removal so the event can carry it; an out-of-range index
            // throws here, before any change or event.
            T item = InnerCollection[index];
            InnerCollection.RemoveAt(index);
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, item, index);
        }
        public T this[int index]
        {
            get { return InnerCollection[index]; }
            set
            {
                CheckReentrancy();
                InnerCollection[index] = value;
                // Replacing an element leaves Count unchanged, so only "Item[]" is raised.
                OnPropertyChanged(IndexerName);
                OnCollectionChanged(NotifyCollectionChangedAction.Update, value, index);
            }
        }
        #endregion

        #region Non-Public Members
        private readonly SimpleMonitor _monitor = new SimpleMonitor();
        protected IList<T> InnerCollection { get; private set; }
        private const string CountString = "Count";
        private const string IndexerName = "Item[]";
        #endregion

        /// <summary>
        /// Counts how many BlockReentrancy scopes are open; Busy is true while that count is above
        /// zero.
        /// </summary>
        [Serializable]
        private class SimpleMonitor : IDisposable
        {
            public bool Busy { get { return _busyCount > 0; } }
            public void Enter()
            {
                ++_busyCount;
            }
            public void Dispose()
            {
                --_busyCount;
            }
            private int _busyCount;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.InnerCollection.GetEnumerator();
        }
    }
}
