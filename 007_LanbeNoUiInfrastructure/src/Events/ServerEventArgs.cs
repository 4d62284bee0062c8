using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// Eventargs for the event <see cref="GlobalEvents.ServerChangedEvent" />
	/// </summary>
	[DebuggerStepThrough]
	public class ServerEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="remoteUri"></param>
		public ServerEventArgs(Uri remoteUri) {
			// The URI is stored as given and may be null.
			RemoteUri = remoteUri;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the address of the new server.
		/// </summary>
		public Uri RemoteUri { get; }

		#endregion
	}
}
