using System;

namespace NORROREX.Library
{
    /// <summary>
    /// Arguments to the CollectionChanged event
    /// </summary>
    public class NotifyCollectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Overloaded Constructor
        /// </summary>
        /// <param name="action"></param>
        /// <param name="item"></param>
        /// <param name="index"></param>
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, Object item, int index)
        {
            // Index is -1 when a constructor without an index is used. The parameterless
            // constructor leaves Index at 0, Item at null, and Action at its default value.
            this.Action = action;
            this.Index = index;
            this.Item = item;
        }

        /// <summary>
        /// Overloaded Constructor
        /// </summary>
        /// <param name="action"></param>
        /// <param name="item"></param>
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, Object item) :
            this(action, item, -1)
        {
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public NotifyCollectionChangedEventArgs()
        {
        }

        /// <summary>
        /// Overloaded Constructor
        /// </summary>
        /// <param name="action"></param>
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action) :
            this(action, null, -1)
        {
        }

        /// <summary>
        /// Get or set the action performed
        /// </summary>
        public NotifyCollectionChangedAction Action { get; set; }

        /// <summary>
        /// Get or set the item added or removed
        /// </summary>
        public Object Item { get; set; }

        /// <summary>
        /// Get or set the index of the element affected
        /// </summary>
        public int Index { get; set; }
    }
}
