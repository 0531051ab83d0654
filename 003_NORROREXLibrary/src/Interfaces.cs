namespace NORROREX.Library
{
    public interface INotifyCollectionChanged
    {
        event NotifyCollectionChangedEventHandler CollectionChanged;
    }

    public delegate void NotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

    /// <summary>
    /// Reset comes first, so a default or unset value means Reset.
    /// </summary>
    public enum NotifyCollectionChangedAction
    {
        Reset,
        Add,
        Remove,
        Update,
    }
}
