/*
 * Immutable progress snapshot for one sound player: id, PlayerState, percentage and position, all
 * set together in the constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class SoundPlayerProgressEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="playerId"></param>
		/// <param name="state"></param>
		/// <param name="percentage"></param>
		/// <param name="position"></param>
		public SoundPlayerProgressEventArgs(int playerId, PlayerState state, double percentage, long position) {
			PlayerId = playerId;
			State = state;
			Percentage = percentage;
			Position = position;
		}

		#endregion

		#endregion

		#region Public Properties

		public int PlayerId { get;}

		public PlayerState State { get;}

		/// <summary>
		/// Stored as a double and printed as-is by ToString, so 42.5 shows as "42.5%".
		/// </summary>
		public double Percentage { get;}

		public long Position { get;}

		#endregion

		#region Public Methods

		public override string ToString() {
			return string.Format("#{0} : {1} {2}%  @{3}", PlayerId, State, Percentage, Position);
		}

		#endregion
	}
}
