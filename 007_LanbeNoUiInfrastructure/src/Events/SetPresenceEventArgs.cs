/*
 * Immutable payload with a single flag, fixed at construction, telling subscribers whether to
 * clear presence.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	[DebuggerStepThrough]
	public class SetPresenceEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Cnsturctor
		/// </summary>
		/// <param name="clearPresence"></param>
		public SetPresenceEventArgs(bool clearPresence) {
			ClearPresence = clearPresence;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// No default value; callers must choose true or false explicitly when constructing.
		/// </summary>
		public bool ClearPresence { get; }

		#endregion
	}
}
