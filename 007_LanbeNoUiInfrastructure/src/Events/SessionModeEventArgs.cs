/*
 * Immutable payload carrying a session mode name, stored once by the constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SessionModeEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="modeName"></param>
		public SessionModeEventArgs(string modeName) {
			SessionModeName = modeName;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Read-only; the name is kept exactly as passed, including null or empty.
		/// </summary>
		public string SessionModeName { get; }

		#endregion
	}
}
