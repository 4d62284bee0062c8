/*
 * Adds UDP behaviour over the shared socket: binding to the wildcard address of its family,
 * holding one remote endpoint for sends, and passing each received datagram with its sender to the
 * data handler. Bind starts the subclass's receive loop, so data arrives only after binding.
 * SetRemoteEndPoint drives QoS and port mapping: it releases QoS before a change, sets both up
 * again for a new endpoint, and drops the mapping when the endpoint is cleared. Sends and receives
 * use 1500-byte buffers.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal abstract class _UdpSocket : _Socket, UdpSocket
	{
		private const bool ExtendedLogging = false;
		protected const int MTU = 1500;
		private readonly AF m_af;
		private readonly UdpSocketDataHandler m_Handler;
		private IPEndPoint m_RemoteEndPoint;
		private readonly byte[] m_sendBuffer;
		public _UdpSocket(RuntimeObjectArgs args, AF af, UdpSocketDataHandler dataHandler) : base(args, af, SocketType.Dgram, ProtocolType.Udp)
		{
			m_af = af;
			m_Handler = dataHandler;
			m_sendBuffer = new byte[MTU];
		}
		public bool Bind(int port)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("Bind({0})", port));

			// A second Bind returns true without rebinding or starting another receive loop, even
			// for a different port.
			if (p_Socket.IsBound)
			{
				p_Log.Debug("attempt to bind when already bound");
				return true;
			}

			IPAddress addr;
			if (m_af == AF.IPv4)
			{
				if (!System.Net.Sockets.Socket.OSSupportsIPv4)
				{
					p_Log.Error("unable to bind to IPv4 since OS does not support it");
					return false;
				}
				addr = IPAddress.Any;
			}
			else if (m_af == AF.IPv6)
			{
				if (!System.Net.Sockets.Socket.OSSupportsIPv6)
				{
					p_Log.Error("unable to bind to IPv6 since OS does not support it");
					return false;
				}
				addr = IPAddress.IPv6Any;
			}
			else
				throw new NotSupportedException(m_af.ToString());

			// Port 0 lets the OS choose the port, which BoundPort then reports.
			IPEndPoint localEP = new IPEndPoint(addr, port);
			p_Socket.Bind(localEP);

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("bound to: {0}", p_Socket.LocalEndPoint));

			StartReceiving();
			return true;
		}
		public int BoundPort
		{
			get
			{
				try
				{
					IPEndPoint ipep = p_Socket.LocalEndPoint as IPEndPoint;
					if (ipep != null)
						return ipep.Port;
				}
				catch
				{
				}
				// -1 means not bound, or the socket could not report its endpoint.
				return -1;
			}
		}
		public int GetUdpSocketOption(UdpSocketOption option)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("GetUdpSocketOption({0})", option));

			// No UDP options are read; every option reports 0.
			int optval = 0;
			if (p_Log.IsDebugEnabled)
				p_Log.Debug(string.Format("GetUdpSocketOption({0}, {1})", option, optval));

			return optval;
		}
		public bool IsBound
		{
			get
			{
				return p_Socket.IsBound;
			}
		}
		public int Send(int count)
		{
			if (count <= 0)
			{
				return 0;
			}

			IPEndPoint remoteEP = m_RemoteEndPoint;
			if (remoteEP == null)
			{
				p_Log.Warn("remote endpoint not set");
				return 0;
			}

			try
			{
				// BeginSendTo completes in the background, so the bytes are copied out of
				// SendBuffer first; without the copy, a caller refilling SendBuffer could alter a
				// datagram still being sent. The returned count means queued, not confirmed.
				byte[] data = new byte[count];
				Buffer.BlockCopy(m_sendBuffer, 0, data, 0, count);
				p_Socket.BeginSendTo(data, 0, count, SocketFlags.None, remoteEP, null, null);
			}
			catch (Exception ex)
			{
				p_Log.Warn(string.Format("failed to send {0} bytes to {1}: {2}", count, remoteEP, ex.Message));
				return 0;
			}
			
			return count;
		}
		public byte[] SendBuffer
		{
			get
			{
				return m_sendBuffer;
			}
		}
		protected override Transport Transport
		{
			get
			{
				return Transport.UDP;
			}
		}
		public bool SetRemoteEndPoint(string host, int port)
		{
			IPEndPoint oldRemoteEP = m_RemoteEndPoint;
			// Setting the same address text and port again changes nothing, so QoS and the mapping
			// are not rebuilt.
			if (oldRemoteEP != null && oldRemoteEP.Port == port && oldRemoteEP.Address.ToString() == host)
				return true;

			if (UseQoS)
				ReleaseQoS();

			// An empty host or port 0 clears the endpoint, and Send then does nothing until a new
			// one is set.
			if (String.IsNullOrEmpty(host) || port == 0)
			{
				p_Log.Debug("remote endpoint set to null");
				m_RemoteEndPoint = null;

				this.ReleasePortMapping();
				return true;
			}

			IPAddress remoteIP;
			if (!IPAddress.TryParse(host, out remoteIP))
			{
				p_Log.Info("invalid IP address: " + host);
				return false;
			}

			IPEndPoint remoteEP = new IPEndPoint(remoteIP, port);
			switch (remoteIP.AddressFamily)
			{
				case System.Net.Sockets.AddressFamily.InterNetwork:
					if (m_af != AF.IPv4)
						return false;
					break;
				case System.Net.Sockets.AddressFamily.InterNetworkV6:
					if (m_af != AF.IPv6)
						return false;
					break;
			}

			m_RemoteEndPoint = remoteEP;

			if (p_Log.IsDebugEnabled)
				p_Log.Debug("remote endpoint set to: " + remoteEP);

			if (UseQoS)
				SetupQoS();

			if (UsePortMapper)
				SetupPortMapping(remoteEP);	

			return true;
		}
		public void SetUdpSocketOption(UdpSocketOption option, int value)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("SetUdpSocketOption({0}, {1})", option, value));
		}
		protected void ProcessData(int rx, IPEndPoint remoteEP)
		{
			try
			{
				// Handler exceptions are logged, not rethrown, so one bad datagram does not stop
				// receiving.
				m_Handler.DataReceived(this, rx, new TransportAddress(remoteEP.Address.ToString(), remoteEP.Port));
			}
			catch (Exception ex)
			{
				p_Log.Error("ProcessData: unhandled exception when calling DataReceived on handler", ex);
			}
		}
		protected abstract void StartReceiving();
		protected override void SetupPortMapping()
		{
			SetupPortMapping(m_RemoteEndPoint);
		}
		protected sealed override void SetupQoS()
		{
			IPEndPoint remoteEP = m_RemoteEndPoint;
			if (remoteEP == null)
				return;
			SetupQoS(p_Socket.LocalEndPoint as IPEndPoint, remoteEP);
		}
		protected virtual void SetupQoS(IPEndPoint localEP, IPEndPoint remoteEP)
		{
		}

		public abstract byte[] ReceiveBuffer
		{
			get;
		}
	}
}
