/*
 * Immutable payload describing a content filter change: old and new ContentFilterTypes, their
 * texts, and whether several filters may be combined.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class TypeFilterChangedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oldFilter"></param>
		/// <param name="newFilter"></param>
		/// <param name="newFilterText"></param>
		/// <param name="oldFilterText"></param>
		/// <param name="allowMultipleFilters"></param>
		public TypeFilterChangedEventArgs(ContentFilterTypes oldFilter, ContentFilterTypes newFilter,
										  String newFilterText, String oldFilterText, bool allowMultipleFilters = false) {
			OldFilter = oldFilter;
			NewFilter = newFilter;
			// The constructor takes the new text before the old text, the reverse of the filter
			// pair's order.
			NewFilterText = newFilterText;
			OldFilterText = oldFilterText;
			AllowMultipleFilters = allowMultipleFilters;
		}

		#endregion

		#endregion

		#region Public Properties

		public ContentFilterTypes NewFilter { get; }

		public ContentFilterTypes OldFilter { get;  }
		
		public string NewFilterText { get; }

		public string OldFilterText { get; }

		/// <summary>
		/// False unless the caller passes true as the fifth constructor argument.
		/// </summary>
		public bool AllowMultipleFilters { get; }

		#endregion
	}
}
