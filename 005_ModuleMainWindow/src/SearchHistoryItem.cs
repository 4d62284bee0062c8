/*
 * Immutable value pairing a search term with the time it was created; the public constructor
 * stamps DateTime.Now and turns a null term into an empty string. Two items are equal only when
 * both the term and the timestamp match, so the same term searched twice gives two distinct items.
 */
using System;

// ReSharper disable InconsistentNaming

namespace ModuleMainWindow {
  public struct SearchHistoryItem : IEquatable<SearchHistoryItem> {

    /// <summary>
    /// The default value, with a null SearchTerm; constructed items carry at least "" and a real
    /// time, so IsEmpty is false for them.
    /// </summary>
    public static readonly SearchHistoryItem Empty;

    static SearchHistoryItem() {
    }

    public SearchHistoryItem(string searchTerm) : this(searchTerm, DateTime.Now) {
    }

    private SearchHistoryItem(string searchTerm, DateTime when) {
      SearchTerm = searchTerm ?? "";
      When = when;
    }

    public static bool operator ==(SearchHistoryItem s1, SearchHistoryItem s2) {
      return s1.Equals(s2);
    }

    public static bool operator !=(SearchHistoryItem s1, SearchHistoryItem s2) {
      return !s1.Equals(s2);
    }

    public string SearchTerm { get; }

    public DateTime When { get; }

    public bool IsEmpty => Equals(Empty);


    public bool Equals(SearchHistoryItem other) {
      return ((SearchTerm == other.SearchTerm) || string.Equals(SearchTerm, other.SearchTerm, StringComparison.InvariantCulture)) && When.Equals(other.When);
    }

    public override bool Equals(object o) {
      if (o == null)
        return false;
      if (o is SearchHistoryItem) {
        SearchHistoryItem item = (SearchHistoryItem) o;
        return Equals(item);
      }

      return base.Equals(o);
    }

    public override int GetHashCode() {
      return ((unchecked(13 * 7))
        + (SearchTerm?.GetHashCode() ?? 0)) * 7
        + When.GetHashCode();
    }

    public override string ToString() {
      // Empty has a null term, so this fallback returns "" for it.
      return SearchTerm ?? String.Empty;
    }
  }
}
