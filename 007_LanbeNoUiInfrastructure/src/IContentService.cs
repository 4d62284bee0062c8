/*
 * Holds the search filter text, can clear it, and exposes events for type filter and filtered
 * content changes.
 */
using System;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentService : IDisposable
    {
        event EventHandler<TypeFilterChangedEventArgs> FilterChanged;

        event EventHandler<FilteredContentChangedEventArgs> OnContentChanged;

        string FilterText { get; set; }

        void ClearFilter();

        bool IsAlwaysIncludeContactsInFiltering();
    }
}
