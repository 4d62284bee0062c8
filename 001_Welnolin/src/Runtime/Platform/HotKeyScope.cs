namespace Welnolin.Runtime.Platform
{
    /// <summary>
    /// Global implies reach beyond the application; Local does not.
    /// </summary>
    public enum HotKeyScope
    {
        Custom,
        Local,
        Global,
        /// <summary>
        /// Handled by the application's own event loop, never registered with the system.
        /// </summary>
        Desktop = Custom,
        Application = Local,
        System = Global,
        Media
    }
}
