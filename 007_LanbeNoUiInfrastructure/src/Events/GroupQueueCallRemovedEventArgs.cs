using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// Event arguments for a call removed from a group queue.
	/// </summary>
	[DebuggerStepThrough]
	public class GroupQueueCallRemovedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// The group call is stored as given; null is not rejected.
		/// </summary>
		public GroupQueueCallRemovedEventArgs(IGroupCall call) {
			Call = call;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the call that was removed from the queue.
		/// </summary>
		public IGroupCall Call { get;}

		#endregion
	}
}
