using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// The <see cref="EventArgs"/> for a change of the speaker phone state
	/// </summary>
	[DebuggerStepThrough]
	public class SpeakerPhoneStateChangedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="isActive"></param>
		/// <param name="isConfigured"></param>
		public SpeakerPhoneStateChangedEventArgs(bool isActive, bool isConfigured) {
			// The two flags are independent, so IsActive can be reported while IsConfigured is
			// false; nothing here checks the combination.
			IsActive = isActive;
			IsConfigured = isConfigured;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <see cref="Boolean" /> indicating the state of the speaker, true indicates on.
		/// </summary>
		public bool IsActive { get; }

		/// <summary>
		/// Gets the <see cref="Boolean"/> indicating whether a speaker device is configured and available for use
		/// </summary>
		public bool IsConfigured { get; }

		#endregion
	}
}
