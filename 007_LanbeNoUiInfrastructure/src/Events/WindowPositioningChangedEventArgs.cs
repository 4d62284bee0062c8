using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// raised whenever windows positioning has changed
	/// </summary>
	[DebuggerStepThrough]
	public class WindowPositioningChangedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="isReset"></param>
		public WindowPositioningChangedEventArgs(bool isReset) {
			// The flag separates a reset of window positions from an ordinary move.
			IsReset = isReset;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// True means the positions were reset rather than changed by a normal move.
		/// </summary>
		public bool IsReset { get;}

		#endregion
	}
}
