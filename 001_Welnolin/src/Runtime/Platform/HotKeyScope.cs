namespace Welnolin.Runtime.Platform
{
    /// <summary>
    /// Global implies reach beyond the application; Local does not.
    /// </summary>
    public enum HotKeyScope
    {
        Custom,
        Local,
        Global
    }
}
