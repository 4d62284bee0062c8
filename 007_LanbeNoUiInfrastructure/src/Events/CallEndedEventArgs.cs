using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Event arguments for the <see cref="GlobalEvents.CallEndedEvent"/>.
	/// </summary>
	[DebuggerStepThrough]
	public class CallEndedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="callId"></param>
		public CallEndedEventArgs(string callId) {
			// The identifier is stored as given and may be null or empty.
			CallId = callId;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the identifier of the ended call
		/// </summary>
		public string CallId { get;}

		#endregion
	}
}
