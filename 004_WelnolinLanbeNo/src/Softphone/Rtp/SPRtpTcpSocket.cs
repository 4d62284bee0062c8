/*
 * Carries RTP packets over a TCP connection that is first upgraded with an HTTP/1.1 request.
 * Enabling the transport or setting a new endpoint starts a background connect, which also arms a
 * periodic reconnect timer. Once the socket connects, BeginUpgrade sends the request, and
 * DataReceived reads the reply while m_ready is false. A 101 reply completes the handshake, a 401
 * reply triggers a Digest retry through Authenticate, and any other reply tears the socket down
 * and rearms the timer. After the handshake, incoming and outgoing packets carry a two-byte
 * big-endian length prefix. DisposeSocket resets all framing state, so each new connection starts
 * in handshake mode.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Welnolin.IO;
using Welnolin.Net;
using Welnolin.Security.Authentication;
using Welnolin.LanbeNo.Connections;

// RTP over TCP
// TCP uses an ordered and reliable byte stream. Because RTP assumes packet boundaries, frames MUST be prefixed with
// their size (in network byte order)
//
// [rfc4571] A Framing Scheme for Transporting RTP/RTCP Data in Byte Streams
// [rfc4145] TCP-Based Media Transport in the SDP

// [rfc5382] NAT BEHAVIORAL REQUIREMENTS FOR TCP

// smells like WebSocket; http://en.wikipedia.org/wiki/WebSocket
// http://www.infoq.com/articles/Web-Sockets-Proxy-Servers/
// http://tools.ietf.org/id/draft-pthatcher-dtls-websocket-02.html#encapsulation - allows you to skip framing size

namespace Welnolin.LanbeNo.Softphone.Rtp;

[TODO]
internal sealed class SPRtpTcpSocket : SPRtpSocket, TcpSocketDataHandler
{
    /// <summary>
    /// Milliseconds between reconnect attempts.
    /// </summary>
    private const int ReconnectInterval = 20000;

    /// <summary>
    /// Collects received bytes across DataReceived calls so that frames split over several reads
    /// can be put back together.
    /// </summary>
    private MemorySpool m_FrameBuffer = new MemorySpool(32767);
    /// <summary>
    /// Number of bytes written into m_FrameBuffer that have not yet been consumed.
    /// </summary>
    private int m_frameCount;
    /// <summary>
    /// Payload length read from a prefix whose payload has not fully arrived; 0 means the next two
    /// bytes are a prefix.
    /// </summary>
    private int m_frameSize;
    /// <summary>
    /// False during the HTTP handshake; it switches DataReceived between reading the status line
    /// and parsing frames.
    /// </summary>
    private bool m_ready;
    private IDisposable m_ReconnectTimer;
    private string m_remoteHost;
    private int m_remotePort;
    private TcpSocket m_Socket;

    public override string DisplayName => "TCP+RTP";

    public override string TransportName => "tcp";

    public SPRtpTcpSocket(LogWriter log, SPRtpManager manager)
        : base(log, manager)
    {
        // Lets the transport drop its socket when the owning connection closes.
        p_Manager.Context.Connection.PropertyChanged += Connection_PropertyChanged;

        Enabled = false;
    }

    public override ArraySegment<byte> GetSendBuffer()
    {
        var socket = m_Socket;
        if (socket == null)
            return default(ArraySegment<byte>);

        // Starts two bytes in, so SendBuffer can write the length prefix in front of the payload
        // without copying it.
        return new ArraySegment<byte>(socket.SendBuffer, 2, socket.SendBuffer.Length - 2);
    }

    public override bool SendBuffer(ArraySegment<byte> data)
    {
        var socket = m_Socket;
        if (socket == null)
            return false;

        // display data.Count at stream position 0
        int count = data.Count;
        int offset = data.Offset;  // +2

        byte[] buffer = socket.SendBuffer;
        // The segment must come from GetSendBuffer, because the prefix goes into the two bytes
        // before data.Offset. Example: a count of 300 writes 0x01 and 0x2C.
        buffer[offset - 2] = (byte)(count >> 8);
        buffer[offset - 1] = (byte)(count);

        // Prefix and payload go out in one send. BytesSend counts only the payload, while
        // BytesSent adds whatever the socket reports for the whole write.
        var rv = socket.Send(offset - 2, count + 2);
        p_Statistics.PacketsSent += 1;
        p_Statistics.BytesSend += count;

        if (rv)
            p_Statistics.BytesSent += rv.Value;

        return rv.Value > 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeReconnectTimer();
            DisposeSocket();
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
                ConnectAsync().SuppressContextFlow().Forget();
            }
            else
            {
                DisposeSocket();
                DisposeReconnectTimer();
            }
        }
    }

    protected override void SetRemoteEndPointInternal(string host, int port)
    {
        if (p_Log.IsVerboseEnabled) p_Log.Verbose($"SetRemoteEndPoint({host}, {port})");

        // An unchanged endpoint keeps the current connection.
        if (m_remoteHost == host && m_remotePort == port)
            return;

        m_remoteHost = host;
        m_remotePort = port;

        // Any change drops the existing socket and timer before connecting to the new endpoint.
        DisposeSocket();
        DisposeReconnectTimer();

        if (Enabled)
            ConnectAsync().Forget();
    }

    /// <summary>
    /// https://tools.ietf.org/html/draft-pthatcher-dtls-websocket-02
    /// </summary>
    private bool Authenticate(TextReader reader)
    {
        // Without a NetworkCredential there is nothing to answer the challenge with, so this
        // attempt fails and the reconnect timer is also stopped.
        var credentials = p_Manager.Context.Connection.Credentials as NetworkCredential;
        if (credentials == null)
        {
            p_Log.Info("no credentials in context to be used for authentication; will not attempt to connect anymore");
            DisposeReconnectTimer();
            return false;
        }

        string challengeText = null;

        string s;
        // Reads the remaining header lines of the 401 response, after the status line the caller
        // already consumed. The text after the first space that follows "Digest" becomes the
        // challenge.
        while ((s = reader.ReadLine()) != null)
        {
            s = s.TrimStart();
            if (s.StartsWith("WWW-Authenticate", StringComparison.OrdinalIgnoreCase))
            {
                int index = s.IndexOf(':');

                s = s.Substring(index + 1);
                s = s.TrimStart();
                if (s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                {
                    index = s.IndexOf(' ');
                    challengeText = s.Substring(index + 1);
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(challengeText))
        {
            p_Log.Warn("did not receive a Digest challenge");
            return false;
        }

        // Answers with method GET and URI /, matching the request line that BeginUpgrade sends.
        var responseText = DigestAuthentication.CreateResponse(challengeText, credentials, "GET", "/");
        if (string.IsNullOrEmpty(responseText))
        {
            p_Log.Warn("failed to generate a Digest response; challenge: " + challengeText);
            return false;
        }

        // The retried request goes over the same connected socket.
        return BeginUpgrade("Digest " + responseText);
    }

    private bool BeginUpgrade(string authorization = null)
    {
        // The Authorization value is masked in the log.
        p_Log.Verbose("BeginUpgrade(" + (authorization != null ? "***" : null) + ")");

        string sessionid = null;
        var session = p_Manager.Context.Session.Current;
        if (session != null)
            sessionid = session.ObjectId;

        string remoteHost = m_remoteHost;
        var remotePort = m_remotePort;

        // IPv6 literals are bracketed in the Host header so the port separator is unambiguous.
        if (Platform.Current.Networking.GetAddressKind(remoteHost) == AddressKind.IPv6)
            remoteHost = $"[{remoteHost}]";

        // sessionid stays null when no session is current, which leaves the cookie value empty.
        var request = $"GET / HTTP/1.1\r\n"
                    + $"Host: {remoteHost}:{remotePort}\r\n"
                    + "Connection: upgrade\r\n"
                    + "Upgrade: DTRTP/1.0\r\n"
                    + "Cookie: Welnolin_WP_SessionId=" + sessionid + "\r\n"
                    + "User-Agent: " + Platform.Current.UserAgent;

        if (!string.IsNullOrEmpty(authorization))
        {
            if (p_Log.IsDebugEnabled)
                p_Log.Debug("using Authorization header");

            request += "\r\nAuthorization: " + authorization;
        }

        request += "\r\n\r\n";

        // Needs m_Socket set by a successful Connect. The request is written at offset 0 of its
        // send buffer, without the frame prefix used after the handshake.
        int length = Encoding.UTF8.GetBytes(request, 0, request.Length, m_Socket.SendBuffer, 0);

        // Blocks until the send completes. On failure the socket is dropped, and a running
        // reconnect timer can try again.
        var rv = m_Socket.SendAsync(0, length).Result;
        if (!rv)
        {
            p_Log.Warn("failed to send HTTP Upgrade request: " + rv.ToString());
            DisposeSocket();
            return false;
        }

        return true;
    }

    private bool Connect()
    {
        // SNAPSHOTS
        string host = m_remoteHost;
        int port = m_remotePort;

        // CONDITIONS
        if (string.IsNullOrEmpty(host) || port <= 0)
        {
            // Without an endpoint no socket is created and State is left unchanged.
            return false;
        }

        // EFFECTS
        var platform = Platform.Current;
        var networking = platform.Networking;

        var af = AF.INET;
        if (networking.GetAddressKind(host) == AddressKind.IPv6)
            af = AF.INET6;

        // This object is registered as the socket's handler, so ConnectionClosed and DataReceived
        // below receive the socket's events.
        var socket = platform.Networking.CreateTcpSocket(af, this);

        if (platform.Supports(PlatformFeature.NAT_PMP))
            socket.UsePortMapper = true;

        if (platform.Supports(PlatformFeature.Networking_Settings))
            socket.UseQoS = true;

        // State stays Connecting after a successful connect; only HandshakeCompleted moves it to
        // Open.
        State = ConnectionState.Connecting;
        try
        {
            var rv = AsyncHelper.RunSync(() => socket.ConnectAsync(host, port));
            if (rv)
            {
                p_Log.Debug("socket connected");   // Closed -> HTTP Request
                // The field is set only on success, so a connected socket is the only kind stored
                // here.
                m_Socket = socket;

                // Small buffers are used while the handshake runs; HandshakeCompleted raises them
                // to 640.
                m_Socket.SetSocketOption(SocketOption.RxBufferSize, 320);
                m_Socket.SetSocketOption(SocketOption.TxBufferSize, 320);
                m_Socket.SetTcpSocketOption(TcpSocketOption.NoDelay, 1);
                return true;
            }
        }
        catch (Exception x)
        {
            p_Log.Error(string.Format("unhandled exception when connecting to {0}:{1}", host, port), x);
        }

        // On failure or exception only the new socket is disposed; m_Socket is untouched.
        socket.Dispose();
        State = ConnectionState.Closed;

        return false;
    }

    private Task ConnectAsync()
    {
        return Task.Run(() =>
        {
            // Armed before the attempt, so a failed connect is retried every 20 seconds until the
            // timer is disposed, for example by HandshakeCompleted.
            StartReconnectTimer();

            if (Connect())
            {
                BeginUpgrade();
            }
        });
    }

    private void Connection_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Closing the owning connection stops this transport without rearming the reconnect timer.
        if (Enabled && e.PropertyName == nameof(Connection.State))
        {
            var connection = (Connection)sender;
            if (connection.State == ConnectionState.Closed)
            {
                DisposeReconnectTimer();
                DisposeSocket();
            }
        }
    }

    private void DisposeReconnectTimer()
    {
        p_Log.Verbose("DisposeReconnectTimer()");

        var timer = m_ReconnectTimer;
        if (timer != null)
        {
            // The field is cleared before Dispose, so a repeated call finds nothing to dispose.
            m_ReconnectTimer = null;
            timer.Dispose();
        }
    }

    private void DisposeSocket()
    {
        p_Log.Verbose("DisposeSocket()");

        // Framing state is reset before the socket goes away, so the next connection starts with
        // m_ready false and an empty frame buffer.
        State = ConnectionState.Closed;
        ResetVariables();

        var socket = m_Socket;
        if (socket != null)
        {
            socket.Dispose();
            m_Socket = null;
        }
    }

    private void HandshakeCompleted()
    {
        m_ready = true;
        // The connection is up, so periodic retries stop; ConnectionClosed rearms the timer if
        // needed.
        DisposeReconnectTimer();

        var socket = m_Socket;

        socket.SetSocketOption(SocketOption.RxBufferSize, 640);
        socket.SetSocketOption(SocketOption.TxBufferSize, 640);

        State = ConnectionState.Open;   // ReceiveRtpHeader
    }

    private void OnReconnectTimer(object state)
    {
        p_Log.Verbose("OnReconnectTimer()");

	    if (Enabled)
	    {
		    var socket = m_Socket;
		    // A connected socket is left alone, including one still waiting for its upgrade reply.
		    if (socket == null || !socket.IsConnected)
		    {
			    DisposeSocket();

                if (Connect())
                {
                    BeginUpgrade();
                }
            }
	    }
    }

    private void ResetVariables()
    {
        m_ready = false;
        m_frameSize = 0;
        m_frameCount = 0;
        m_FrameBuffer.Dispose();
        // A fresh spool drops bytes left over from the previous connection so they are not parsed
        // as frames.
        m_FrameBuffer = new MemorySpool(32767);
    }

    private bool ShouldConnect()
    {
        // Reconnects after a drop only while this transport is enabled and the owning connection
        // is open.
        return Enabled && (p_Manager.Context.Connection.State == ConnectionState.Open);
    }

    private void StartReconnectTimer()
    {
        p_Log.Verbose("StartReconnectTimer()");

        // Disposing the old timer first keeps only one timer running.
        DisposeReconnectTimer();
        m_ReconnectTimer = Platform.Current.StartTimer(OnReconnectTimer, null, ReconnectInterval, TimerKind.Periodic);
    }

    void TcpSocketDataHandler.ConnectionClosed(ErrorCode code)
    {
        p_Log.Info($"ConnectionClosed({code})");

        m_ready = false; // Open  -> Closed
        DisposeSocket();

        if (ShouldConnect())
            StartReconnectTimer();
    }

    void TcpSocketDataHandler.DataReceived(int count)
    {
        if (m_ready)
        {
            const int framePrefixSize = 2;

            var socket = m_Socket;

            var buffer = socket.ReceiveBuffer;

            // append data onto frame buffer
            var frameBuffer = m_FrameBuffer;
            // Received bytes are copied into the spool first, which frees ReceiveBuffer to be
            // reused below for handing out payloads.
            frameBuffer.Write(buffer, 0, count);
            m_frameCount += count;

            while (m_frameCount > 0)
            {
                int payloadLength = m_frameSize;
                if (payloadLength == 0)
                {
                    // Both prefix bytes must be buffered before the length is read; otherwise
                    // wait for more data.
                    if (m_frameCount < framePrefixSize)
                        break;

                    // Big-endian length: bytes 0x01 0x2C give 256 + 44 = 300. Example: a read of
                    // 00 03 AA stores m_frameSize 3 and leaves m_frameCount at 1, so the loop
                    // breaks until the next read brings BB CC.
                    payloadLength = m_frameSize = (frameBuffer.ReadByte() << 8) + frameBuffer.ReadByte();
                    m_frameCount -= framePrefixSize;
                }

                // A partial payload stays in the spool, and m_frameSize keeps its length so the
                // prefix is not read a second time.
                if (m_frameCount < payloadLength)
                    break;

                m_frameSize = 0;  // unset
                m_frameCount -= payloadLength;

                // A payload larger than ReceiveBuffer is read out and thrown away in buffer-sized
                // chunks, so that parsing resumes at the next prefix.
                if (payloadLength > buffer.Length)
                {
                    p_Log.Warn($"discarding RTP frame of {payloadLength} bytes; receive buffer holds {buffer.Length} bytes");

                    while (payloadLength > 0)
                    {
                        int read = frameBuffer.Read(buffer, 0, Math.Min(payloadLength, buffer.Length));
                        if (read <= 0)
                            break;

                        payloadLength -= read;
                    }

                    continue;
                }

                // A zero-length frame consumes only its prefix and delivers nothing.
                if (payloadLength > 0)
                {
                    payloadLength = frameBuffer.Read(buffer, 0, payloadLength);

                    p_Statistics.PacketsReceived += 1;
                    p_Statistics.BytesReceived += payloadLength;

                    p_Manager.DataReceived(this, buffer, 0, payloadLength);
                }
            }
        }
        else
        {
            // convert buffer text

            var data = m_Socket.ReceiveBuffer;

            // Handshake mode: only the bytes of this one read are decoded as UTF-8 and examined.
            using (var reader = new StringReader(Encoding.UTF8.GetString(data, 0, count)))
            {
                // Status-Line: HTTP/1.1 (200 | 401) /Reason-Phrase
                var s = reader.ReadLine();
                // Characters 9 to 11 of the status line hold the code; "HTTP/1.1 101 Switching
                // Protocols" gives 101.
                if (s.Length >= 14 && s.StartsWith("HTTP/1.1 ") && int.TryParse(s.Substring(9, 3), out int rv))
                {
                    if (rv == 101)
                    {
                        // Switching Protocols
                        p_Log.Info("HTTP Upgrade complete");
                        HandshakeCompleted();
                        return;
                    }
    
                    if (rv == 401)  // Unauthorized
                    {
                        // Authenticate resends the upgrade with an Authorization header and leaves
                        // the socket open for the next reply. If it fails, the socket is dropped
                        // here without rearming the timer.
                        if (!Authenticate(reader))
                            DisposeSocket();

                        return;
                    }

                    p_Log.Warn(string.Format("HTTP Upgrade failed; received HTTP {0}", rv));
                }
                else
                {
                    p_Log.Warn("HTTP Upgrade failed; status line: " + s);
                }

                // Any other status, or a status line that cannot be parsed, drops the connection
                // and rearms the reconnect timer.
                DisposeSocket();
                StartReconnectTimer();
            }
        }
    }
}
