namespace Welnolin
{
    public enum PlatformConfigurationMode
    {
        Undefined = 0,
        Unspecified = Undefined,
        Development,
        Dev = Development,
        Test,
        PreRelease,
        Release,
        InstallerBuild,
        Silent,
        AllowDebug,
        AllowDebugLog,
    }

    public enum PlatformConfigureResult
    {
        /// <summary>
        /// This instance runs the application.
        /// </summary>
        Start,
        /// <summary>
        /// Another instance runs the application; this one should stop.
        /// </summary>
        Exit,
        UnhandledException,
    }

    public enum PlatformFeature
    {
        AEC,
        EmailRegistration,
        Firewall,
        GettingStarted,
        HotKeys,
        InlineLaunchViewer,
        IntegratedSecurity,
        IPv4,
        Ipv4 = IPv4,
        IPv6,
        Ipv6 = IPv6,
        NAT_PMP,
        Networking_Settings,
        OAuthRegistration,
        PortMapper,
        QoS,
        ResourceRecords,
        StandardWebSockets,
        TcpClient,
        UPnP,
        Wave,
        WebSockets,
        WebSocket = WebSockets,
        WindowsVista,
        WindowsXP,
        X509Native,
    }

    public enum TimerKind
    {
        /// <summary>
        /// Fires once, after the timeout.
        /// </summary>
        Once = 0,
        Unspecified = Once,
        Deferred = Once,
        /// <summary>
        /// Fires every timeout until disposed.
        /// </summary>
        Periodic,
        /// <summary>
        /// A repeating thread-pool timer, the platform's usual kind (e.g. for media ticks).
        /// </summary>
        ThreadPool,
        Default = ThreadPool,
        /// <summary>
        /// A high-resolution timer where the platform has one.
        /// </summary>
        Accurate,
    }
}
