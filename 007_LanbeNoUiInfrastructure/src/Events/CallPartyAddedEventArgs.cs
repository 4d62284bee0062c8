using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Provides the added <see cref="ICallPartyMember" />
	/// </summary>
	[DebuggerStepThrough]
	public class CallPartyAddedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// COntructor
		/// </summary>
		/// <param name="party">the parti which have been added</param>
		public CallPartyAddedEventArgs(ICallPartyMember party) {
			// The party is stored as given; null is not rejected.
			Party = party;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the member that was added to the call.
		/// </summary>
		public ICallPartyMember Party { get; }

		#endregion
	}
}
