namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// Defines the accessibility of the hotkey.
    /// </summary>
    public enum AccessibilityScope
    {
        /// <summary>
        /// The hotkey is global.
        /// </summary>
        Global = 0,

        /// <summary>
        /// The hotkey is local.
        /// </summary>
        Local = 1
    }
}
