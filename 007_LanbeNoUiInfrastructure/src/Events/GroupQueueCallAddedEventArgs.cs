/*
 * Immutable payload holding the IGroupCall that was added, set once by the constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// Event arguments for the <see cref="GlobalEvents.GroupCallAddedEvent" />.
	/// </summary>
	[DebuggerStepThrough]
	public class GroupQueueCallAddedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		public GroupQueueCallAddedEventArgs(IGroupCall call) {
			Call = call;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Read-only after construction; holds whatever was passed, including null.
		/// </summary>
		public IGroupCall Call { get;}

		#endregion
	}
}
