using System;
using Welnolin.Net;
using Welnolin.Web;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;

namespace Welnolin
{
    /// <summary>
    /// The platform's network services: name resolution, sockets, HTTP and web sockets.
    /// </summary>
    public interface Networking
    {
        DnsClient Dns { get; }

        FirewallManager Firewall { get; }

        PortMapper PortMapper { get; }

        bool ClearHttpCache(Uri requestUri, bool forced);

        HttpClient CreateHttpClient();

        TcpSocket CreateTcpSocket(AF af, TcpSocketDataHandler dataHandler);

        UdpSocket CreateUdpSocket(AF af, UdpSocketDataHandler dataHandler);

        WebReader CreateWebReader(WebReaderFlag flags = WebReaderFlag.None);

        WebSocketClient CreateWebSocketClient(WebSocketMessageHandler messageHandler);

        WebSocketClient CreateWebSocketClient(WebSocketMessageHandler messageHandler, WebSocketClientOptions options);

        AddressKind GetAddressKind(string host);

        string GetDefaultPublicUnicastAddress(AF af);

        string QueryLocalRouteAddress(string address, AF af);
    }
}
