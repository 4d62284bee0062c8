namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// Defines a list of event arguments for the activation of the application
	/// </summary>
	public interface IActivateApplicationEventArgs
	{
		/// <summary>
		/// Selects whether tge MainView should be activated even if debugWindow would be activated otherwise
		/// Shift-Ctrl-Insert and the secret Menu Point still wont't do this though.
		/// This is useful for exception windows and stuff like clicking links that aren't handled the usual way.
		/// </summary>
		bool ForceActivateMainView { get; set; }
	}
}
