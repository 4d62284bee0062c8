using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

	/// <summary>
	/// Eventargs for the event <see cref="GlobalEvents.BuddiesLoaded" />
	/// </summary>
	[DebuggerStepThrough]
	public class BuddiesLoadedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="buddies"></param>
		public BuddiesLoadedEventArgs(IEnumerable<IBuddy> buddies) {
			// The sequence is stored without being copied or counted.
			LoadedBuddies = buddies;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Enumerates the sequence on every read and throws when it is null.
		/// </summary>
		public int Count { get { return LoadedBuddies.Count(); } }

		/// <summary>
		/// Contacts that where loaded
		/// </summary>
		public IEnumerable<IBuddy> LoadedBuddies { get; }

		#endregion
	}
}
