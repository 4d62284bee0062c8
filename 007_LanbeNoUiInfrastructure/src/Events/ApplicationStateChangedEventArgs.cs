using System;

namespace LanbeNo.Ui.Infrastructure.Events {

	/// <summary>
	/// Provides the new <see cref="ApplicationState"/>
	/// </summary>
	public class ApplicationStateChangedEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="state"></param>
		public ApplicationStateChangedEventArgs(ApplicationState state) {
			// Only the new state is carried; the previous state is not available to subscribers.
			State = state;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the state the application has just entered.
		/// </summary>
		public ApplicationState State { get;}

		#endregion
	}
}
