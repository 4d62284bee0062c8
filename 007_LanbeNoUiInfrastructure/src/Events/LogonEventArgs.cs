namespace LanbeNo.Ui.Infrastructure.Events {
	using System;
	using System.Diagnostics;

	/// <summary>
	/// eventargs for the logon event
	/// </summary>
	[DebuggerStepThrough]
	public class LogonEventArgs : EventArgs {

		#region Public Properties

		/// <summary>
		/// Indicates wheter the logon credentials has been changed
		/// </summary>
		public bool CredentialsChanged { get; set; }

		#endregion
	}
}
