/*
 * Search payload implementing ISearchEventArgs with one text value set at construction.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	[DebuggerStepThrough]
	public class SearchEventArgs : ISearchEventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="text"></param>
		public SearchEventArgs(string text) {
			// Stored unchanged; no trimming or null check is applied.
			Text = text;
		}

		#endregion

		#endregion

		#region Public Properties

		public string Text { get;}

		#endregion
	}
}
