/*
 * Owns the RTP transports for a softphone call and moves packets between them and the current RTP
 * session. The constructor builds UDP, TCP and WebSocket sockets and binds UDP, which starts as
 * the active transport; SetRemoteEndPoint can later switch the active socket by name. DataReceived
 * separates RTCP from RTP, hands RTP to the session set by CreateSession, and feeds the receive
 * counters that drive AudioStatistics. Outgoing RTP and RTCP APP packets are written in place into
 * a socket's send buffer while its SendLock is held. RTCP APP ids 1, 2 and 3 form a ping, pong and
 * pong-acknowledge exchange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Welnolin.Media;
using Welnolin.Net;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Sessions;
namespace Welnolin.LanbeNo.Softphone.Rtp
{
	internal sealed partial class SPRtpManager : SPMediaManager, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// The active socket and writer are switched together in SetRemoteEndPoint; the short
		/// SendRtpPacket overload sends through this writer.
		/// </summary>
		private SPRtpSocket					m_ActiveSocket;
		private SPRtpSocketWriter			m_ActiveSocketWriter;
		private byte						m_audioPT;
		private readonly StatisticsComponent	m_AudioStatistics;
		private readonly WPContext				m_Context;
		/// <summary>
		/// A single counter set shared by sending and receiving: PacketSent and PacketReceived feed
		/// it, Reset forwards to it, and GetReceiverStatistics produces the report cached in
		/// m_LastReceiveReport.
		/// </summary>
		private readonly SPRtpSocketStatistics	m_Statistics = new SPRtpSocketStatistics();
		private SPRtpSocketStatistics.Stat		m_LastReceiveReport;
		private readonly LogWriter				m_Log;
		private SPRtpSession					m_Session;
		private readonly IReadOnlyList<SPRtpSocket>	m_Sockets;
		private uint						m_ssrc;
		private readonly SPRtpTcpSocket			m_Tcp;
		private readonly SPRtpUdpSocket			m_Udp;
		private readonly SPRtpWsSocket			m_Ws;

		public event PropertyChangedEventHandler PropertyChanged;

		public byte AudioPT
		{
			get { return m_audioPT; }
			set
			{
				m_audioPT = value;
				if (m_Log.IsVerboseEnabled) { m_Log.Verbose(string.Format("AudioPT={0}", value)); }
			}
		}
		public StatisticsComponent AudioStatistics { get { return m_AudioStatistics; } }
		public WPContext Context { get { return m_Context; } }
		public SPRtpSocketStatistics.Stat LastReceiverReport { get { return m_LastReceiveReport; } }
		public uint SSRC { get { return m_ssrc; } }
		public SPRtpUdpSocket UDP { get { return m_Udp; } }

		public SPRtpManager(LogWriter log, WPContext cx)
		{
			Constraints.NotNull(log, "log");
			Constraints.NotNull(cx, "cx");
			m_Log = log;
			m_Context = cx;
			// UDP is the default until SetRemoteEndPoint picks another transport, so the short
			// SendRtpPacket overload has a writer from construction on.
			m_ActiveSocket = m_Udp = new SPRtpUdpSocket(log["UDP"], this);
			m_ActiveSocketWriter = m_Udp;
			m_Tcp = new SPRtpTcpSocket(log["TCP"], this);
			m_Ws = new SPRtpWsSocket(log["WS"], this);
			m_Sockets = new SPRtpSocket[] { m_Udp, m_Tcp, m_Ws };
			// initialize
			m_Udp.Bind(0);
			// create components
			m_AudioStatistics = new StatisticsComponent(log["AudioStatistics"], SPMediaClass.Audio);
		}

		/// <summary>
		/// Replaces any previous session; DataReceived hands later RTP packets to this one and
		/// passes along each packet's own SSRC.
		/// </summary>
		public SPRtpSession CreateSession(uint ssrc)
		{
			if (m_Log.IsVerboseEnabled) { m_Log.Verbose(string.Format("CreateSession({0})", ssrc)); }
			var session = new SPRtpSession(m_Log["SPRtpSession"], this, ssrc);
			m_ssrc = ssrc;
			m_Session = session;
			return session;
		}

		/// <summary>
		/// Returns false only for input rejected up front, meaning fewer than 12 bytes or a version
		/// other than 2; RTCP and RTP packets both return true. The SSRC is read big-endian from
		/// bytes 8 to 11, so 00 00 01 02 gives 258.
		/// </summary>
		public bool DataReceived(SPRtpSocket socket, byte[] buffer, int offset, int count)
		{
			// too short for a fixed header
			if (count < 12) { return false; }
			// this is required for now
			if ((buffer[offset] & 0xC0) != 0x80) { return false; }
			// read ssrc from the fixed header
			var ssrc = (((uint)buffer[offset + 8]) << 24) + (((uint)buffer[offset + 9]) << 16) + (((uint)buffer[offset + 10]) << 8) + buffer[offset + 11];
			// Read once into a local, so one packet uses a single session even if CreateSession
			// replaces the field meanwhile.
			var session = m_Session;

			var pt = buffer[offset + 1];
			var marker = (pt & 0x80) == 0x80;

			// Masking removes the marker bit. RTCP types 200 to 204 have bit 7 set, so here they
			// read as 72 to 76; for example APP 0xCC masks to 76, and adding 128 below restores
			// 204. The RTCP header is 8 bytes, so after the 4-byte roll-back, offset + 12 in
			// ProcessRtcp lands on original byte 8, just after the RTCP SSRC.
			pt = unchecked((byte)(pt & 0x7F));

			// RTCP has different format
			if (marker && (pt >= 72) && (pt <= 76))
			{
				// restore the RTCP packet type
				pt += 128;

				// roll-back offset back to ssrc. this is required since we don't have
				// standard format packet here
				offset -= 4;

				// and process
				ProcessRtcp(socket, ssrc, pt, buffer, offset, count);
				return true;
			}

			// this would be faster if we would directly cast to packet reader. There
			// would then be no packet creation required. This is however for later.
			var sequenceNo = unchecked((ushort)((buffer[offset + 2] << 8) + buffer[offset + 3]));
			// The sequence number is bytes 2 to 3 and the timestamp bytes 4 to 7, both big-endian;
			// the ushort cast keeps 16 bits.
			var timestamp = (((uint)buffer[offset + 4]) << 24) + (((uint)buffer[offset + 5]) << 16) + (((uint)buffer[offset + 6]) << 8) + buffer[offset + 7];

			// The payload is everything after the 12-byte fixed header; the length check above
			// keeps count - 12 at zero or more.
			var data = new ArraySegment<byte>(buffer, offset + 12, count - 12);

			session.ReceivePacket(
				ssrc,
				sequenceNo,
				timestamp,
				pt,
				data,
				marker);

			// The receiver report, LastReceiverReport and the UI statistics only refresh when
			// PacketReceived returns true.
			if (m_Statistics.PacketReceived(sequenceNo, timestamp, (uint)data.Count))
			{
				m_LastReceiveReport = m_Statistics.GetReceiverStatistics();
				if (m_Log.IsDebugEnabled) { m_Log.Debug("Receiver statistics: " + m_LastReceiveReport?.ToString()); }

				// AudioStatistics gets every report whatever the payload type, since the manager
				// keeps only this one receive counter.
				m_AudioStatistics.Update(m_Context, m_LastReceiveReport);
			}

			return true;
		}

		public void Dispose()
		{
			m_Log.Verbose("Dispose()");
			PropertyChanged = null;
			Utility.SafeDispose(m_Udp, m_Tcp, m_Ws, m_AudioStatistics);
		}
		public void Initialize()
		{
			m_Udp.Initialize();
			m_Tcp.Initialize();
			m_Ws.Initialize();
		}

		/// <summary>
		/// Port always comes from the UDP socket, even when TCP or WebSocket is active; only
		/// Transport follows the active socket, and it is null when none is set.
		/// </summary>
		public WPIPEndPoint GetEndPoint()
		{
			return new WPIPEndPoint
			{
				Address = Platform.Current.Networking.GetDefaultPublicUnicastAddress(Net.AF.INET),
				Port = m_Udp.Port,
				Transport = m_ActiveSocket?.TransportName
			};
		}
		public void Reset()
		{
			m_Log.Verbose("Reset()");
			m_Statistics.Reset();
		}
		/// <summary>
		/// The SSRC comes from the softphone's RtpLine, not from m_ssrc. A missing session, module
		/// or line, or an exception while reading them, ends the call without sending anything.
		/// </summary>
		public void SendRtcpAppPacket(byte typeId, SPRtpSocketWriter socket)
		{
			if (socket == null) { return; }

			uint ssrc;
			try
			{
				var sess = m_Context.Session;
				if (sess == null) { return; }
				var module = sess.Softphone;
				if (module == null) { return; }
				var rtpLine = module.RtpLine;
				if (rtpLine == null) { return; }
				ssrc = rtpLine.SSRC;
			}
			catch (Exception ex)
			{
				m_Log.Info("SendRtcpAppPacket: unable to detect SSRC: " + ex.Message);
				return;
			}

			lock (socket.SendLock)
			{
				var el = socket.GetSendBuffer();
				if (el.Count == 0) { return; }

				var buffer = el.Array;
				var rtp_offset = el.Offset;

				// set header directly
				buffer[rtp_offset] = 0x80;
				// Byte 0 of 0x80 means version 2 with no padding and a count of 0. Type 204 is
				// RTCP APP, and length 0x0002 means (2 + 1) 32-bit words, the 12 bytes sent below.
				// On receipt, 204 masks to 76, so DataReceived routes it to ProcessRtcp.
				buffer[rtp_offset + 1] = 204;
				buffer[rtp_offset + 2] = 0;
				buffer[rtp_offset + 3] = 0x02;
				buffer[rtp_offset + 4] = unchecked((byte)(ssrc >> 24));
				buffer[rtp_offset + 5] = unchecked((byte)(ssrc >> 16));
				buffer[rtp_offset + 6] = unchecked((byte)(ssrc >> 8));
				buffer[rtp_offset + 7] = unchecked((byte)ssrc);
				// data
				buffer[rtp_offset + 8] = typeId;
				// reserved
				buffer[rtp_offset + 9] = buffer[rtp_offset + 10] = buffer[rtp_offset + 11] = 0;

				// send packet
				socket.SendBuffer(new ArraySegment<byte>(buffer, rtp_offset, 12));
			}
		}
		public MediaFrameResult SendRtpPacket(uint ssrc, ushort seqno, uint ts, byte pt, ArraySegment<byte> pl, bool marker)
		{
			return SendRtpPacket(ssrc, seqno, ts, pt, pl, m_ActiveSocketWriter, marker);
		}
		/// <summary>
		/// Builds the 12-byte header and payload directly in the socket's send buffer while holding
		/// SendLock, so two senders cannot interleave writes. Returns UnableToStart for a null
		/// socket and BufferTooSmall for an empty buffer; sent-packet statistics count only pt
		/// values up to 127.
		/// </summary>
		public MediaFrameResult SendRtpPacket(uint ssrc, ushort seqno, uint ts, byte pt, ArraySegment<byte> pl, SPRtpSocketWriter socket, bool marker = false)
		{
			// sanity
			if (socket == null) { return MediaFrameResult.UnableToStart; }

			lock (socket.SendLock)
			{
				var el = socket.GetSendBuffer();
				if (el.Count == 0) { return MediaFrameResult.BufferTooSmall; }

				var buffer = el.Array;
				var rtp_offset = el.Offset;

				// set header directly
				buffer[rtp_offset] = 0x80;
				// The marker takes bit 7 of byte 1, so it is ORed onto pt; for example, pt 8 with
				// the marker gives 0x88.
				buffer[rtp_offset + 1] = (marker ? (byte)(0x80 | pt) : pt);
				buffer[rtp_offset + 2] = unchecked((byte)(seqno >> 8));
				buffer[rtp_offset + 3] = unchecked((byte)seqno);
				buffer[rtp_offset + 4] = unchecked((byte)(ts >> 24));
				buffer[rtp_offset + 5] = unchecked((byte)(ts >> 16));
				buffer[rtp_offset + 6] = unchecked((byte)(ts >> 8));
				buffer[rtp_offset + 7] = unchecked((byte)ts);
				buffer[rtp_offset + 8] = unchecked((byte)(ssrc >> 24));
				buffer[rtp_offset + 9] = unchecked((byte)(ssrc >> 16));
				buffer[rtp_offset + 10] = unchecked((byte)(ssrc >> 8));
				buffer[rtp_offset + 11] = unchecked((byte)ssrc);

				// copy rtp data
				Buffer.BlockCopy(pl.Array, pl.Offset, buffer, rtp_offset + 12, pl.Count);

				// send packet
				socket.SendBuffer(new ArraySegment<byte>(buffer, rtp_offset, pl.Count + 12));
			}

			// do statistics - only valid payload types
			if (pt >= 0 && pt <= 127) { m_Statistics.PacketSent(seqno, ts, (uint)pl.Count); }

			// return success
			return MediaFrameResult.Success;
		}
		/// <summary>
		/// All three sockets receive the remote endpoint, whichever transport is chosen. Names
		/// match exactly: null or empty means udp, and an unrecognised name logs a warning and
		/// leaves the chosen socket null.
		/// </summary>
		public void SetRemoteEndPoint(string host, int port, string transport)
		{
			if (m_Log.IsVerboseEnabled) { m_Log.Verbose(string.Format("SetRemoteEndPoint({0}, {1}, {2})", host, port, transport)); }

			// forward information to all sockets
			m_Udp.SetRemoteEndPoint(host, port);
			m_Tcp.SetRemoteEndPoint(host, port);
			m_Ws.SetRemoteEndPoint(host, port);

			// now sort out which transport
			SPRtpSocket socket = null;
			SPRtpSocketWriter socketWriter = null;
			if ((string.IsNullOrEmpty(transport)) || (transport == "udp"))
			{
				socket = m_Udp;
			}
			else if (transport == "tcp")
			{
				socket = m_Tcp;
			}
			else if (transport == "ws")
			{
				socket = m_Ws;
			}
			else
			{
				m_Log.Warn("unknown transport: " + transport);
			}

			// ensure we always have a socket
			if (socketWriter == null) { socketWriter = socket; }
			// check change
			if ((object)m_ActiveSocket == (object)socket)
			{
				// The test above compares references; when the choice is unchanged the method
				// returns here without raising CurrentTransport.
				m_Log.Info(string.Format("no change in active socket; using {0}; remote EP: {1}", socket?.TransportName, socket?.RemoteEndPoint));
				return;
			}
			// log change
			m_Log.Info("changing transport from '" + (m_ActiveSocket?.TransportName) + "' to '" + socket?.TransportName + "'");
			// Socket and writer are updated together, then CurrentTransport is raised so listeners
			// can read SPMediaManager.CurrentTransport again.
			m_ActiveSocket = socket;
			// set changed writer
			m_ActiveSocketWriter = socketWriter;

			// notify change
			NotifyChanged("CurrentTransport");
		}
		private void NotifyChanged(string propertyName)
		{
			// Copying the handler to a local means an unsubscribe between the null check and the
			// call cannot cause a null invocation; handler exceptions are not caught here.
			var evt = PropertyChanged;
			if (evt == null) { return; }

			evt(this, new PropertyChangedEventArgs(propertyName));
		}

		private void ProcessRtcp(SPRtpSocket socket, uint ssrc, byte pt, byte[] buffer, int offset, int count)
		{
			// Only APP packets (204) are acted on; other RTCP types return without effect.
			if (pt != 0xCC)
			{	// we currently only support App frames
				return;
			}

			// payload type is first byte after header
			offset += 12;
			// Because the offset was already rolled back, this is the first byte after the RTCP
			// header, the byte SendRtcpAppPacket fills with typeId.
			var id = buffer[offset];
			if (id == 1)
			{	// send pong back
				SendRtcpAppPacket(2, socket);
				return;
			}
			// A pong is acknowledged with id 3, and every transport gets PongReceived, not just
			// the one it arrived on; id 3 and other ids do nothing.
			if (id == 2)
			{	// inform pong-receipt
				SendRtcpAppPacket(3, socket);
				for (int i = 0, l = m_Sockets.Count; i < l; i++) { m_Sockets[i].PongReceived(); }
				return;
			}
		}

		SPMediaTransport SPMediaManager.CurrentTransport { get { return m_ActiveSocket; } }
		IReadOnlyList<SPMediaTransport> SPMediaManager.GetAvailableTransports() { return m_Sockets; }
		/// <summary>
		/// Only the audio class has statistics; any other class yields null.
		/// </summary>
		SPMediaStatistics SPMediaManager.GetStatistics(SPMediaClass @class) { return @class == SPMediaClass.Audio ? m_AudioStatistics : null; }

	}

}
