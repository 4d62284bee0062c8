namespace Welnolin.LanbeNo
{
    /// <summary>
    /// Protocol versions named by <see cref="WPToken.ProtocolAttribute"/>.
    /// </summary>
    public static class WPProtocol
    {
        public const int Version3 = 3;
    }

    /// <summary>
    /// Versions of object tokens whose feature has no version of its own yet.
    /// </summary>
    public static class DummyToken
    {
        public const int Device = 1;
        public const int Ident = 1;
    }

    /// <summary>
    /// Permission enum of objects that have no permissions.
    /// </summary>
    public enum NullPermission
    {
    }
}
