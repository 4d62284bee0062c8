namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// New search content: whether a filter is applied, and what it found.
    /// </summary>
    public class FilteredContentChangedEventArgs : EventArgs
    {
        public FilteredContentChangedEventArgs(bool hasFilter, ContentSearchResult content)
        {
            HasFilter = hasFilter;
            Content = content;
        }

        public bool HasFilter { get; }

        public ContentSearchResult Content { get; }
    }
}
