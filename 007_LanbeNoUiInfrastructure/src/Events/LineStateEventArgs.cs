/*
 * Immutable payload carrying an SPLineState from the softphone namespace, set once in the
 * constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {

	using System.Diagnostics;

	using Welnolin.LanbeNo.Softphone;

	/// <summary>
	/// The eventargs for the <see cref="LineStateEvent">LineState-event</see>
	/// </summary>
	[DebuggerStepThrough]
	public class LineStateEventArgs : EventArgs {
		#region Constructors and Destructors

		public LineStateEventArgs(SPLineState lineState) {
			LineState = lineState;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Read-only; subscribers see exactly the value passed at construction.
		/// </summary>
		public SPLineState LineState { get; }

		#endregion
	}
}
