namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// Defines the kinds of checkbox setting items.
    /// </summary>
    public enum SettingItemCheckboxTypes
    {
        /// <summary>
        /// The value is kept in simple persistent storage.
        /// </summary>
        SimplePersistantStorage = 0,

        /// <summary>
        /// The value controls starting with Windows.
        /// </summary>
        StartWithWindows = 1
    }
}
