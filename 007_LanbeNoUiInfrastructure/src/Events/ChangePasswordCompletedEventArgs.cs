using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Eventargs for the <see cref="GlobalEvents.ChangePasswordCompleted" />
	/// </summary>
	[DebuggerStepThrough]
	public class ChangePasswordCompletedEventArgs : EventArgs {
		#region Public Properties

		/// <summary>
		/// Defaults to false, so publishers must set it explicitly when the user canceled.
		/// </summary>
		public bool WasCanceled { get; set; }

		#endregion
	}
}
