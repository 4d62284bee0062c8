using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Eventargs for <see cref="GlobalEvents.NameResolutionResultsEvent" />
	/// </summary>
	[DebuggerStepThrough]
	public class ResolveNameResultEventArgs : IResolveNameResultEventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="term"></param>
		/// <param name="status"></param>
		/// <param name="result"></param>
		public ResolveNameResultEventArgs(String term, SearchStatus status, ILanbeNoNameResolutionItem result = null) {
			// A null result is the default, for example when the search is still running or found
			// nothing. Status tells which.
			Result = result;
			Status = status;
			Term = term;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the term that was set to search parameter
		/// </summary>
		public String Term { get; }

		/// <summary>
		/// Gets the result from the search, see <see cref="INameLookupProvider.ResolveNameAsync"/>
		/// </summary>
		public ILanbeNoNameResolutionItem Result { get; }

		/// <summary>
		/// The status for the serach done
		/// </summary>
		public SearchStatus Status { get; }

		#endregion

		#region Public Methods

		/// <summary>
		/// The output shows only the term and the status, never the result. Example: 'abc','Done'.
		/// </summary>
		public override string ToString() {
			return String.Format("'{0}','{1}'", Term, Status);
		}

		#endregion
	}
}
