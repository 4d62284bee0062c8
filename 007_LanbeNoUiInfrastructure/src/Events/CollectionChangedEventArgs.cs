namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// One change of a collection: the operation and the item it concerns (none for Clear).
    /// </summary>
    public class CollectionChangedEventArgs<T> : EventArgs
    {
        public CollectionChangedEventArgs(Operation action, T item = default(T))
        {
            Action = action;
            Item = item;
        }

        public Operation Action { get; }

        public T Item { get; }
    }
}
