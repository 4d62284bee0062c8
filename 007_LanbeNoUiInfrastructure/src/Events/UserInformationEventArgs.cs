/*
 * Immutable payload carrying one object identifier string, fixed by the constructor.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	[DebuggerStepThrough]
	public class UserInformationEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Cosntructor
		/// </summary>
		/// <param name="objectId"></param>
		public UserInformationEventArgs(string objectId) {
			ObjectId = objectId;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Kept exactly as passed; no null or empty check is made.
		/// </summary>
		public string ObjectId { get; }

		#endregion
	}
}
