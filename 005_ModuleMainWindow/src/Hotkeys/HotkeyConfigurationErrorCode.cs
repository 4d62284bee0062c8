namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// Defines the error cause.
    /// </summary>
    public enum HotkeyConfigurationErrorCode
    {
        /// <summary>
        /// The combination has no error.
        /// </summary>
        None = 0,

        /// <summary>The key combination is already used.</summary>
        KeyCombinationAlreadyUsed = 1,

        /// <summary>The key combination does not have enough modifiers.</summary>
        NotEnoughModifiersForScope = 2
    }
}
