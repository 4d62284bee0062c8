namespace LanbeNo.Ui.Infrastructure.Events {

	using System;
	using System.Diagnostics;
	/// <summary>
	/// EventArgs for the <see cref="GlobalEvents.ActivateApplication"/> event
	/// </summary>
	[DebuggerStepThrough]
	public class ActivateApplicationEventArgs : EventArgs {

        /// <summary>
        /// The setter is public, so a subscriber can change this value for every later subscriber
        /// of the same publish.
        /// </summary>
        public bool ForceActivateMainView { get; set; }
	}
}
