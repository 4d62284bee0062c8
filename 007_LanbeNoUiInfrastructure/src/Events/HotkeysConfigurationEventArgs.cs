namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// Arguments of the <see cref="GlobalEvents.ShowHotkeysConfiguration" /> event.
	/// </summary>
	[DebuggerStepThrough]
	public class HotkeysConfigurationEventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Carries no data; the request to show the configuration is the whole message.
		/// </summary>
		public HotkeysConfigurationEventArgs() {}

		#endregion

		#endregion
	}
}
