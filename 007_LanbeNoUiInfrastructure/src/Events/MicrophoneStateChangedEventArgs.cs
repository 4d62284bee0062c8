using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// The <see cref="EventArgs"/> for the <see cref="GlobalEvents.MicrophoneStateChangedEvent"/>
	/// </summary>
	[DebuggerStepThrough]
	public class MicrophoneStateChangedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// COnstructor
		/// </summary>
		/// <param name="isMuted"></param>
		public MicrophoneStateChangedEventArgs(bool isMuted) {
			// True means the microphone is muted.
			IsMuted = isMuted;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <see cref="Boolean"/> indicating the state of the microphone, true indicates off.
		/// </summary>
		public bool IsMuted { get;}

		#endregion
	}
}
