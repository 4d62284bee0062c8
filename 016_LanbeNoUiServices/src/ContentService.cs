using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Holds the search text of the header. Each new text is matched at once against the buddies,
    /// the groups and the contacts, and then searched in the directory; both results are
    /// published through OnContentChanged. Contacts come with the first result when the setting
    /// Content/AlwaysIncludeContactsInFiltering is on, else only when the directory finds no user.
    /// </summary>
    public sealed class ContentService : IContentService
    {
        private const int MaxRows = 50;

        private readonly IClientService _clientService;
        private readonly LogWriter _log;
        private readonly object _lock = new object();
        private string _filterText = string.Empty;
        private ILanbeNoSearch _search;

        public event EventHandler<TypeFilterChangedEventArgs> FilterChanged;

        public event EventHandler<FilteredContentChangedEventArgs> OnContentChanged;

        public ContentService(IClientService clientService = null)
        {
            _clientService = clientService;
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.ContentService)[nameof(ContentService)];
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                // Null is stored as the empty text, so assigning the current text, or null while
                // the text is empty, raises no events and starts no search.
                var text = value ?? string.Empty;
                string oldText;
                lock (_lock)
                {
                    // Compared and swapped under the lock, so two concurrent setters with the same
                    // text cannot both raise events.
                    if (text == _filterText)
                        return;
                    oldText = _filterText;
                    _filterText = text;
                }

                // Raised outside the lock. Only the text changes here, so both type filters are
                // None.
                FilterChanged?.Invoke(this, new TypeFilterChangedEventArgs(ContentFilterTypes.None, ContentFilterTypes.None, text, oldText));
                Filter(text);
            }
        }

        public void ClearFilter()
        {
            FilterText = string.Empty;
        }

        public bool IsAlwaysIncludeContactsInFiltering()
        {
            return LanbeNoSettings.GetSetting("Content", "AlwaysIncludeContactsInFiltering", false);
        }

        private void Filter(string text)
        {
            // Whitespace-only text stops any running search and publishes an empty result flagged
            // false.
            if (string.IsNullOrWhiteSpace(text))
            {
                CancelSearch();
                OnContentChanged?.Invoke(this, new FilteredContentChangedEventArgs(false, new ContentSearchResult()));
                return;
            }

            Regex regex;
            try
            {
                regex = new Regex(RegularExpressionHelper.RegexFromFilter(text), RegexOptions.IgnoreCase);
            }
            catch (ArgumentException ex)
            {
                // An unusable pattern publishes nothing for this text.
                _log.Warn($"Failed to generate content filter for '{text}'", ex);
                return;
            }

            // Read once per text and handed to the completion, so both results for the text agree
            // on whether contacts were already included.
            var includeContacts = IsAlwaysIncludeContactsInFiltering();
            var result = new ContentSearchResult
            {
                DialableTarget = PhoneNumberHelper.IsDialable(text) ? new DialTarget(PhoneNumberHelper.ScrubbDestination(text)) : null,
                Buddies = _clientService?.BuddyService?.Buddies
                    .Where(b => b.User != null && (regex.IsMatch(b.User.Title ?? "") || regex.IsMatch(b.User.Extension ?? "")))
                    .ToList(),
                Groups = _clientService?.CurrentUser?.GroupService?.FindGroups(text, MaxRows).ToList(),
                Contacts = includeContacts ? FindContacts(text) : null
            };
            // This first result is local only. The directory result follows from
            // OnSearchCompleted.
            OnContentChanged?.Invoke(this, new FilteredContentChangedEventArgs(true, result));

            // Without a client or search there is only the local result.
            var search = _clientService?.GetLanbeNoSearch(_clientService.MonitorService, MaxRows);
            if (search == null)
                return;
            lock (_lock)
            {
                // The newer search replaces the older one under the lock. A late completion of the
                // older search then fails the reference check and is dropped.
                _search?.Dispose();
                _search = search;
            }
            // Attached before the text is set, so a completion raised while setting the text is
            // not missed.
            search.SearchCompleted += (sender, e) => OnSearchCompleted(search, e, result, includeContacts);
            search.SearchText = text;
        }

        private void OnSearchCompleted(ILanbeNoSearch search, SearchCompletedEventArgs e, ContentSearchResult localResult, bool haveContacts)
        {
            lock (_lock)
            {
                // A newer text has started its own search.
                if (!ReferenceEquals(search, _search) || e.SearchText != _filterText)
                    return;
            }

            // A null result counts as no matches.
            var found = e.SearchResult ?? new IContentSearch[0];
            // Builds a new result rather than changing the local one, which subscribers already
            // hold.
            var result = new ContentSearchResult
            {
                DialableTarget = localResult.DialableTarget,
                Buddies = localResult.Buddies,
                Groups = localResult.Groups,
                Users = found.OfType<IUser>().ToList(),
                Shortcodes = found.OfType<IShortcode>().ToList(),
                TelephonyGroups = found.OfType<ITelephonyGroupSnapshot>().ToList(),
                Contacts = localResult.Contacts
            };
            // Contacts fallback: only when they were not included up front and the directory found
            // no user.
            if (!haveContacts && result.Users.Count == 0)
                result.Contacts = FindContacts(e.SearchText);

            OnContentChanged?.Invoke(this, new FilteredContentChangedEventArgs(true, result));
        }

        private IList<ILanbeNoContact> FindContacts(string text)
        {
            // Null when there is no client or contact service.
            return _clientService?.ContactService?.FindContacts(text, MaxRows).ToList();
        }

        private void CancelSearch()
        {
            lock (_lock)
            {
                _search?.Dispose();
                _search = null;
            }
        }

        public void Dispose()
        {
            CancelSearch();
            FilterChanged = null;
            OnContentChanged = null;
        }
    }
}
