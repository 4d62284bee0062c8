/*
 * Immutable payload identifying a sound player by integer id.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SoundPlayerDisposingEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="playerId"></param>
		public SoundPlayerDisposingEventArgs(int playerId = 0) {
			// Omitting playerId gives 0, indistinguishable from a player whose id is 0.
			PlayerId = playerId;
		}

		#endregion

		#endregion

		#region Public Properties

		public int PlayerId { get;}

		#endregion
	}
}
