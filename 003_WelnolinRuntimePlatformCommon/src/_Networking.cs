/*
 * Supplies the platform-common networking services. The constructor builds a DNS client, an
 * optional port mapper, one auxiliary TCP socket per supported IP family and a firewall manager,
 * each through overridable factory methods. The Create methods hand out HTTP, TCP, UDP, web-reader
 * and WebSocket clients built on the common implementations. QueryLocalRouteAddress turns a host
 * name or literal into an address of the requested family. It then passes that address to
 * QueryRoute, which asks the matching auxiliary socket which local address the OS would route
 * from.
 */
using Welnolin;
using Welnolin.IO;
using Welnolin.Net;
using Welnolin.Web;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;
using System;
using System.Net;
using System.Net.Sockets;
using Socket = System.Net.Sockets.Socket;

namespace Welnolin.Runtime.Platform.Common
{
    internal class _Networking : RuntimeObject, Networking
    {
        private Socket m_AuxiliarySocketIPv4;
        private Socket m_AuxiliarySocketIPv6;
        private readonly DnsClient m_Dns;
        private FirewallManager m_FirewallManager;
        private PortMapper m_PortMapper;

        public virtual DnsClient Dns
        {
            get
            {
                return m_Dns;
            }
        }

        public virtual FirewallManager Firewall
        {
            get
            {
                return m_FirewallManager;
            }
        }

        public virtual PortMapper PortMapper
        {
            get
            {
                return m_PortMapper;
            }
        }

        /// <summary>
        /// Creation order is DNS client, then the port mapper (only with UPnP), then the sockets,
        /// then the firewall manager. The factories are virtual and run from this constructor, so
        /// an override executes before a derived constructor's body and cannot rely on fields that
        /// body sets.
        /// </summary>
        public _Networking(RuntimeObjectArgs args)
            : base(args)
        {
            m_Dns = CreateDnsClient(args);

            // port mapper
            if (CurrentPlatform.Supports(PlatformFeature.UPnP))
                m_PortMapper = CreatePortMapper(args);

            // auxiliary socket for querying routes
            if (CurrentPlatform.Supports(PlatformFeature.IPv4))
                m_AuxiliarySocketIPv4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // An unsupported family leaves its socket field null. These sockets are never
            // connected and serve only as handles for the routing query in QueryRoute.
            if (CurrentPlatform.Supports(PlatformFeature.IPv6))
                m_AuxiliarySocketIPv6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);

            // manage port exceptions
            m_FirewallManager = CreateFirewallManager(args);
        }

        public virtual bool ClearHttpCache(Uri requestUri, bool forced)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null here, so Firewall stays null unless a subclass overrides this.
        /// </summary>
        public virtual FirewallManager CreateFirewallManager(RuntimeObjectArgs args)
        {
            return null;
        }

        public virtual HttpClient CreateHttpClient()
        {
            return new Welnolin.Runtime.Platform.Common._Web._Http._Net20._Net20HttpClient(p_Log["_Net20HttpClient"]);
        }

        public virtual TcpSocket CreateTcpSocket(AF af, TcpSocketDataHandler dataHandler)
        {
            // Each socket gets its own log channel and shares this object's synchronization
            // context.
            return new Welnolin.Runtime.Platform.Common._Net._TcpSocketNet20(new RuntimeObjectArgs(p_Log["_TcpSocketNet20"], p_SynchronizationContext), af, dataHandler);
        }

        public virtual UdpSocket CreateUdpSocket(AF af, UdpSocketDataHandler dataHandler)
        {
            return new Welnolin.Runtime.Platform.Common._Net._UdpSocketNet20(new RuntimeObjectArgs(p_Log["_UdpSocketNet20"], p_SynchronizationContext), af, dataHandler);
        }

        public WebReader CreateWebReader(WebReaderFlag flags = WebReaderFlag.None)
        {
            return new DefaultWebReader(p_Log["DefaultWebReader"], flags);
        }

        public WebSocketClient CreateWebSocketClient(WebSocketMessageHandler messageHandler)
        {
            return CreateWebSocketClient(messageHandler, WebSocketClientOptions.Default);
        }

        public virtual WebSocketClient CreateWebSocketClient(WebSocketMessageHandler messageHandler, WebSocketClientOptions options)
        {
            // Only an explicit true is rejected; an unset or false value proceeds.
            if (options.SupportWindowsAuthentication.HasValue && options.SupportWindowsAuthentication.Value)
                throw new NotSupportedException("Windows authentication over WebSockets not supported on this platform");

            // Of the options, only UseDeflateNoContextTakeover reaches the client, and it is built
            // with a null synchronization context rather than this object's.
            return new Welnolin.Runtime.Platform.Common._Web._Sockets._WebSocketSharp(
                new RuntimeObjectArgs(p_Log["_WebSocketSharp"], null),
                messageHandler,
                options.UseDeflateNoContextTakeover);
        }

        public AddressKind GetAddressKind(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return address.AddressFamily == AddressFamily.InterNetwork ? AddressKind.IPv4 : address.AddressFamily == AddressFamily.InterNetworkV6 ? AddressKind.IPv6 : AddressKind.Unknown;
            }
            else
            {
                return AddressKind.Host;
            }
        }

        public string GetDefaultPublicUnicastAddress(AF af)
        {
            // Any AF other than IPv4 is treated as IPv6. This method returns null, not an empty
            // string, when no address is found.
            var a = _Utility.GetDefaultPublicUnicastIPAddress(af == AF.IPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6);

            if (a == null)
                return null;

            return a.ToString();
        }

        /// <summary>
        /// Every failure yields string.Empty rather than null: a resolution error, no address of
        /// the requested family, or a failed route query.
        /// </summary>
        public virtual string QueryLocalRouteAddress(string address, AF af)
        {
            var logger = p_Log;

            if (logger.IsVerboseEnabled)
                logger.Verbose(string.Format("QueryLocalRouteAddress({0}, {1})", address, af));

            var addressFamily = af == AF.IPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;

            // convert address to ip address
            IPAddress ipAddress;
            if (!IPAddress.TryParse(address, out ipAddress))
            {
                IPAddress[] ipAddresses;
                try
                {
                    // Host names go through the system resolver, not the Dns client held by this
                    // object; a resolver exception is logged and turned into an empty result.
                    ipAddresses = System.Net.Dns.GetHostAddresses(address);
                }
                catch (Exception ex)
                {
                    logger.Error("QueryLocalRouteAddress: " + address, ex); return string.Empty;
                }

                if (ipAddresses != null && ipAddresses.Length > 0)
                {
                    // The first resolved address of the requested family wins. If none matches,
                    // ipAddress stays null from the failed TryParse and the check below reports
                    // it.
                    for (int i = 0, n = ipAddresses.Length; i < n; ++i)
                    {
                        var ip = ipAddresses[i];
                        if (ip.AddressFamily == addressFamily)
                        {
                            ipAddress = ip;
                            break;
                        }
                    }
                }
            }
            else
            {
                if (ipAddress.AddressFamily != addressFamily)
                    ipAddress = null;
            }

            if (ipAddress == null)
            {
                logger.Warn(string.Format("unable to resolve address '{0}' to {1}", address, af));
                return string.Empty;
            }

            // determines the address
            var socket = af == AF.IPv4 ? m_AuxiliarySocketIPv4 : m_AuxiliarySocketIPv6;
            var a = QueryRoute(socket, ipAddress);

            if (a == null)
            {
                logger.Warn(string.Format("failed to query local route address for {0} '{1}'", af, ipAddress));
                return string.Empty;
            }

            logger.Info(string.Format("resolved local route address for {0} '{1}' to '{2}'", af, ipAddress, a));
            return a.ToString();
        }

        protected virtual DnsClient CreateDnsClient(RuntimeObjectArgs args)
        {
            return new Welnolin.Runtime.Platform.Common._Net._DnsClient(args["DNS"]);
        }

        protected virtual PortMapper CreatePortMapper(RuntimeObjectArgs args)
        {
            return null;
        }

        /// <summary>
        /// Releases the port mapper, both auxiliary sockets and the firewall manager, but only when
        /// called with disposing set to true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SafeDispose(m_PortMapper);
                SafeDisposeField(ref m_AuxiliarySocketIPv4);
                SafeDisposeField(ref m_AuxiliarySocketIPv6);
                SafeDispose(m_FirewallManager);
            }
        }

        /// <summary>
        /// Asks the OS which local address it would use to reach the given address. The destination
        /// is serialized as a native socket address and passed to the RoutingInterfaceQuery
        /// control, and the answer, written in the same layout, is parsed back into an endpoint.
        /// </summary>
        private IPAddress QueryRoute(Socket socket, IPAddress address)
        {
            // create native-like socket address

            var localEndpoint = new IPEndPoint(address, 0);
            var socketAddress = localEndpoint.Serialize();

            var inBytesLength = socketAddress.Size;
            var inBytes = new byte[inBytesLength];
            for (int i = 0, n = socketAddress.Size; i < n; ++i)
                inBytes[i] = socketAddress[i];

            // The output buffer is sized like the input because the reply is a socket address of
            // the same family.
            var outBytes = new byte[inBytes.Length];

            // IOControl returns the number of bytes written; zero means no answer came back.
            if (socket.IOControl(IOControlCode.RoutingInterfaceQuery, inBytes, outBytes) <= 0)
                return null;

            // Writing the reply over the serialized buffer in place keeps its family and size, so
            // Create can decode it.
            for (int i = 0, n = outBytes.Length; i < n; ++i)
                socketAddress[i] = outBytes[i];

            localEndpoint = localEndpoint.Create(socketAddress) as IPEndPoint;

            if (localEndpoint == null)
                return null;

            return localEndpoint.Address;
        }
    }
}
