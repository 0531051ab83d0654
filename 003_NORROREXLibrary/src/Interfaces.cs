/*
 * Declares its own collection-change contracts: an observable list that raises item and property
 * notifications, the event signature and action kinds, and a factory delegate.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace NORROREX.Library
{
    public interface IObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }

    /// <summary>
    /// The caller chooses T; the delegate maps one reflected property to one presenter.
    /// </summary>
    public delegate T CreateUiPresenter<T>(PropertyInfo info);

    public interface INotifyCollectionChanged
    {
        event NotifyCollectionChangedEventHandler CollectionChanged;
    }

    public delegate void NotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

    public enum NotifyCollectionChangedAction
    {
        Reset,
        Add,
        Remove,
        Update,
    }
}
