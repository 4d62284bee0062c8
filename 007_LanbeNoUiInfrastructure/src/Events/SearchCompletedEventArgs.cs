using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	///     Event arguments for the <see cref="GlobalEvents.SearchCompleteEvent" />
	/// </summary>
	[DebuggerStepThrough]
	public class SearchCompletedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="searchText"></param>
		/// <param name="searchResult"></param>
		/// <param name="searchedPhoneNumber"></param>
		public SearchCompletedEventArgs(string searchText, IContentSearch[] searchResult, IPhonenumber searchedPhoneNumber = null) {
			// The result array is stored as given, so it may be null or empty.
			SearchText = searchText;
			SearchResult = searchResult;
			SearchedPhoneNumber = searchedPhoneNumber;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// The text that was searched for
		/// </summary>
		public string SearchText { get; }

		/// <summary>
		/// Contains the search result
		/// </summary>
		public IContentSearch[] SearchResult { get; }

		/// <summary>
		/// This is set only when the search was for a phone number.
		/// </summary>
		public IPhonenumber SearchedPhoneNumber { get; }

		/// <summary>
		/// False when the search was for text only.
		/// </summary>
		public bool HasSearchedPhoneNumber { get { return SearchedPhoneNumber != null; } }

		#endregion
	}
}
