namespace LanbeNo.Ui.Infrastructure
{
	/// <summary>
	/// State of Hotkeys
	/// </summary>
	public enum HotkeyState
	{
        /// <summary>
        /// Key is down
        /// </summary>
        Down,

        /// <summary>
        /// Key is up
        /// </summary>
        Up
	}
}
