using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Welnolin.Collections
{
    /// <summary>
    /// Observable read-only string properties. A batch of changes is bracketed by
    /// CollectionChangesBegin and CollectionChangesEnd.
    /// </summary>
    public interface ReadOnlyPropertyBag : IReadOnlyDictionary<string, string>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        event EventHandler CollectionChangesBegin;

        event EventHandler CollectionChangesEnd;
    }
}
