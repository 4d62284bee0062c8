/*
 * Immutable payload carrying a SoundManagerState value, stored once by the constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SoundManagerStateEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="state"></param>
		public SoundManagerStateEventArgs(SoundManagerState state) {
			State = state;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Read-only after construction; subscribers get exactly the state passed in.
		/// </summary>
		public SoundManagerState State { get; }

		#endregion
	}
}
