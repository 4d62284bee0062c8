/*
 * Carries RTP over UDP through a pair of sockets, one IPv4 and one IPv6, which Bind puts on the
 * same local port. SetRemoteEndPointInternal points both sockets at the peer and picks one family
 * for sending, preferring IPv4. m_af then steers GetSendBuffer and SendBuffer to that socket. A
 * periodic timer sends RTCP APP packets to track liveness. PongReceived stamps the time and marks
 * the transport Open, and the timer marks it Closed after two intervals without a pong. Datagrams
 * received on either socket are counted and passed to the manager.
 */
using System;
using Welnolin.Net;
using Welnolin.LanbeNo.Connections;

// RTP over UDP
// RTP HAS ZERO RELIABILITY, which means it behaves differently under packet loss. Think of RTP like a pipe.
//
// [rfc3550] RTP RTCP
// [rfc5382] NAT BEHAVIORAL REQUIREMENTS FOR TCP

// [rfc3711] The Secure Real-time Transport Protocol (SRTP)
// [rfc5764] TLS Extension for Establishing DTLS-SRTP Media Keying

namespace Welnolin.LanbeNo.Softphone.Rtp;

internal sealed class SPRtpUdpSocket : SPRtpSocket, UdpSocketDataHandler, IDisposable
{
    private const int DefaultPingInterval = 3000;

    /// <summary>
    /// -1 means no remote endpoint was accepted, so GetSendBuffer returns an empty segment and
    /// SendBuffer returns false.
    /// </summary>
    private AF m_af = (AF)(-1);
    private DateTime m_lastPongReceivedUtc;
    private int m_pingInterval = DefaultPingInterval;
    private IDisposable m_PingTimer;
    private readonly UdpSocket m_SocketIPv4;
    private readonly UdpSocket m_SocketIPv6;

    public override string DisplayName => "UDP";

    /// <summary>
    /// Reports the IPv4 port only; it is 0 until that socket is bound.
    /// </summary>
    public int Port => m_SocketIPv4.IsBound ? m_SocketIPv4.BoundPort : 0;

    public int PingInterval
    {
        get => m_pingInterval;
        set
        {
            if (p_Log.IsVerboseEnabled) p_Log.Verbose($"PingInterval = {value}");

            // Zero or negative values fall back to 3000 ms, and a running timer is restarted so
            // the new interval takes effect at once.
            m_pingInterval = (value > 0) ? value : DefaultPingInterval;

            if (m_PingTimer != null)
            {
                DisposePingTimer();
                StartPingTimer();
            }
        }
    }

    public override string TransportName => "udp";

    public SPRtpUdpSocket(LogWriter log, SPRtpManager manager)
        : base(log, manager)
    {
        var platform = Platform.Current;
        var networking = platform.Networking;

        m_SocketIPv4 = networking.CreateUdpSocket(AF.INET, this);
        m_SocketIPv6 = networking.CreateUdpSocket(AF.INET6, this);

        if (platform.Supports(PlatformFeature.NAT_PMP))
        {
            m_SocketIPv4.UsePortMapper = true;
            m_SocketIPv6.UsePortMapper = true;
        }
        if (platform.Supports(PlatformFeature.Networking_Settings))
        {
            m_SocketIPv4.UseQoS = true;
            m_SocketIPv6.UseQoS = true;
        }
    }

    public bool Bind(int port = 0)
    {
        if (p_Log.IsVerboseEnabled) p_Log.Verbose($"Bind({port})");

        // With port 0 the IPv4 socket picks a port, and the IPv6 socket then reuses it so both
        // families share one number.
        var rv = m_SocketIPv4.Bind(port);
        if (port == 0 && m_SocketIPv4.IsBound)
            port = m_SocketIPv4.BoundPort;

        // The IPv6 bind sits on the left of || so it always runs; the result is true if either
        // socket bound.
        rv = m_SocketIPv6.Bind(port) || rv;

        return rv;
    }

    public override ArraySegment<byte> GetSendBuffer()
    {
        switch (m_af)
        {
            case AF.INET:
                // This is the whole send buffer of the chosen socket. SendBuffer sends from its
                // start, so data must be written at offset 0.
                return new ArraySegment<byte>(m_SocketIPv4.SendBuffer);

            case AF.INET6:
                return new ArraySegment<byte>(m_SocketIPv6.SendBuffer);

            default:
                return default(ArraySegment<byte>);
        }
    }

    public override void PongReceived()
    {
        m_lastPongReceivedUtc = DateTime.UtcNow;

        State = ConnectionState.Open;
    }

    public override bool SendBuffer(ArraySegment<byte> data)
    {
        int rv;

        switch (m_af)
        {
            // Only data.Count is passed to Send, so the segment's offset is not used.
            case AF.INET: rv = m_SocketIPv4.Send(data.Count); break;
            case AF.INET6: rv = m_SocketIPv6.Send(data.Count); break;
            default: return false;
        }

        p_Statistics.PacketsSent += 1;
        p_Statistics.BytesSend += data.Count;
        p_Statistics.BytesSent += rv;

        return (rv > 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposePingTimer();

            m_SocketIPv4.Dispose();
            m_SocketIPv6.Dispose();
        }
    }

    protected override void InitializeInternal()
    { /* nothing to do here */ }

    protected override void PropertyChangedInternal(string propertyName)
    {
        if (propertyName == nameof(Enabled))
        {
            if (Enabled)
            {
                SendPing();
            }
        }
    }

    protected override void SetRemoteEndPointInternal(string host, int port)
    {
        var v4 = m_SocketIPv4.SetRemoteEndPoint(host, port);
        var v6 = m_SocketIPv6.SetRemoteEndPoint(host, port);

        // When both sockets accept the endpoint, IPv4 is used for sending.
        if (v4)
            m_af = AF.INET;
        else if (v6)
            m_af = AF.INET6;
        else
            m_af = (AF)(-1);

        // The timer restarts on every endpoint change, even while disabled; OnPingTimer then only
        // checks liveness and sends no ping.
        DisposePingTimer();

        if (v4 || v6)
        {
            StartPingTimer();

            if (Enabled)
                SendPing();
        }
    }

    private void DisposePingTimer()
    {
        var timer = m_PingTimer;
        if (timer != null)
        {
            m_PingTimer = null;
            timer.Dispose();
        }
    }

    private void OnPingTimer(object state)
    {
        if (State == ConnectionState.Open)
        {
            // check for disconnected
            if (DateTime.UtcNow.AddMilliseconds(-(PingInterval * 2)) > m_lastPongReceivedUtc)
                State = ConnectionState.Closed;
        }

        if (Enabled)
        {
            // Until a pong arrives, the state shows Connecting while pings go out.
            if (State != ConnectionState.Open)
                State = ConnectionState.Connecting;

            SendPing();
        }
    }

    private void SendPing()
    {
        p_Manager.SendRtcpAppPacket(1, this);
    }

    private void StartPingTimer()
    {
        m_PingTimer = Platform.Current.StartTimer(OnPingTimer, null, PingInterval, TimerKind.Periodic);
    }

    void UdpSocketDataHandler.DataReceived(UdpSocket socket, int rx, TransportAddress remoteAddress)
    {
        p_Statistics.BytesReceived += rx;
        p_Statistics.PacketsReceived += 1;

        // Statistics are counted before processing, so datagrams the manager rejects are included.
        if (!p_Manager.DataReceived(this, socket.ReceiveBuffer, 0, rx))
            p_Log.Warn($"failed to process {rx} bytes from {remoteAddress}");
    }
}
