/*
 * Immutable payload holding a name and a destination string.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	[DebuggerStepThrough]
	public class MakeCallEventArgs : EventArgs {

		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Parameter order is name first, destination second; both are stored as given.
		/// </summary>
		public MakeCallEventArgs(string name, string destination) {
			Name = name;
			Destination = destination;
		}

		#endregion

		#endregion

		#region Public Properties

		public string Destination { get;}

		public string Name { get;}

		#endregion
	}
}
