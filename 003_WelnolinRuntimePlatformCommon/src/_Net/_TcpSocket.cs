/*
 * Adds TCP behaviour over the shared socket: connecting by name or address, sending from a fixed
 * 4096-byte buffer, reading and setting NoDelay, and turning receive results into handler
 * callbacks. ConnectAsync and SendAsync run synchronously and return completed tasks. Subclasses
 * supply the receive buffer and StartReceiving, and report each finished receive through
 * ProcessData, whose result tells them whether to keep receiving. Every close path, whether a
 * socket error, a zero-byte read or a failed send, goes through ConnectionClosed, which releases
 * port mapping and QoS and notifies the data handler once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	[TODO("proper ConnectAsync() with CT")]
	internal abstract class _TcpSocket : _Socket, TcpSocket
	{
		protected const int BufferSize = 4096;
		private bool m_closedCalled;
		private readonly TcpSocketDataHandler m_DataHandler;
		private readonly byte[] m_sendBuffer = new byte[BufferSize];
		private PortMapping m_PortMapping;
		private IDisposable m_QoSFlow;
		private readonly SocketAsyncEventArgs m_ReceiveAsyncEventArgs;
		public _TcpSocket(RuntimeObjectArgs args, AF af, TcpSocketDataHandler dataHandler) : base(args, af, SocketType.Stream, ProtocolType.Tcp)
		{
			m_DataHandler = dataHandler;
		}
		public abstract byte[] ReceiveBuffer
		{
			get;
		}
		[TODO]
		public Task<Result> ConnectAsync(string host, int port, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("ConnectAsync({0}, {1}, {2})", host, port, cancellationToken));

			try
			{
				IPAddress ip;
				// Hosts that are not literal addresses are resolved through DNS; an empty result
				// is reported as UnknownHost.
				if (!IPAddress.TryParse(host, out ip))
				{
					IPAddress[] addresses = Dns.GetHostAddresses(host);
					if (addresses.Length == 0)
						return Task.FromResult(new Result(ErrorCode.UnknownHost));
					// The first resolved address of the socket's family is used, else the first one.
					ip = Array.Find(addresses, a => a.AddressFamily == p_Socket.AddressFamily) ?? addresses[0];
				}

				IPEndPoint remoteEP = new IPEndPoint(ip, port);
				// Binding to the wildcard address of the target's family with port 0 lets the OS
				// pick a local port, so the port is known before connecting and can go into the
				// port mapping.
				IPEndPoint localEP = new IPEndPoint(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);

				p_Socket.Bind(localEP);
				if (this.UsePortMapper)
				{
					IPEndPoint localEPx = p_Socket.LocalEndPoint as IPEndPoint;
					m_PortMapping = new PortMapping(localEPx.ToTransportAddress(), remoteEP.ToTransportAddress(), Transport.TCP, "Welnolin " + Welnolin.Platform.Current.Settings.ApplicationName);
					this.PortMapper.Add(m_PortMapping);
				}

				p_Socket.Connect(host, port);

				if (this.UsePortMapper)
					SetupPortMapping();

				if (this.UseQoS)
					SetupQoS();

				// Receiving starts only after a successful connect; an exception in any step above
				// skips it and becomes a failed Result.
				StartReceiving();

				return Task.FromResult(Result.Success);
			}
			catch (Exception ex)
			{
				// Socket errors are logged by message only; other exceptions are logged with their
				// details.
				if (ex is SocketException)
					p_Log.Warn(string.Format("failed to connect to: {0}:{1}: {2}", host, port, ex.Message));
				else
					p_Log.Warn(string.Format("failed to connect to: {0}:{1}", host, port), ex);

				return Task.FromResult(_Utility.GetResult(ex));
			}
		}
		private PortMapper PortMapper
		{
			get
			{
				return CurrentPlatform.Networking.PortMapper;
			}
		}
		public Task<Result> DisconnectAsync(CancellationToken cancellationToken)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("DisconnectAsync({0})", cancellationToken));

			try
			{
				// Disconnect and ReleaseResources sit in finally so they still run when Shutdown
				// throws; any exception then becomes a failed Result.
				try
				{
					p_Socket.Shutdown(SocketShutdown.Both);
				}
				finally
				{
					p_Socket.Disconnect(false);

					ReleaseResources();
				}

				return Task.FromResult(Result.Success);
			}
			catch (Exception ex)
			{
				return Task.FromResult(_Utility.GetResult(ex));
			}
		}
		public int GetTcpSocketOption(TcpSocketOption option)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("GetTcpSocketOption({0})", option));

			int optval = 0;
			// Only NoDelay is supported, reported as 1 or 0; other options report 0.
			if (option == TcpSocketOption.NoDelay)
				optval = p_Socket.NoDelay ? 1 : 0;

			if (p_Log.IsDebugEnabled)
				p_Log.Debug(string.Format("GetTcpSocketOption({0}) = {1}", option, optval));

			return optval;
		}
		public bool IsConnected
		{
			get
			{
				// An exception while reading the state counts as not connected.
				try
				{
					bool isConnected = p_Socket.Connected;
					if (p_Log.IsVerboseEnabled)
						p_Log.Verbose(string.Format("IsConnected={0}", isConnected));

					return isConnected;
				}
				catch (Exception ex)
				{
					p_Log.Debug("IsConnected=false; " + ex.Message);
					return false;
				}
			}
		}
		public TransportAddress RemoteEndPoint
		{
			get
			{
				if (!IsConnected)
					return TransportAddress.Empty;

				IPEndPoint ep;
				try
				{
					ep = p_Socket.RemoteEndPoint as IPEndPoint;
				}
				catch
				{
					return TransportAddress.Empty;
				}
				return new TransportAddress(ep.Address.ToString(), ep.Port);
			}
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
				return Transport.TCP;
			}
		}
		[TODO]
		public Task<Result<int>> SendAsync(int offset, int count, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Runs synchronously; the cancellation token is not consulted.
			return Task.FromResult(Send(offset, count));
		}
		public virtual Result<int> Send(int offset, int count)
		{
			SocketError err;
			int s;
			try
			{
				s = p_Socket.Send(m_sendBuffer, offset, count, SocketFlags.None, out err);
			}
			catch (Exception ex)
			{
				return new Result<int>(_Utility.GetResult(ex), 0);
			}
			// A timeout still reports the bytes sent; any other socket error closes the connection
			// and yields a failure with 0 bytes, while a thrown exception yields a failure without
			// closing.
			if (err == SocketError.Success || err == SocketError.TimedOut)
				return new Result<int>(s);

			ConnectionClosed(err);
			return new Result<int>(new Result(_Utility.Convert(err)), 0);
		}
		public void SetTcpSocketOption(TcpSocketOption option, int value)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("SetTcpSocketOption({0}, {1})", option, value));

			// Any positive value enables NoDelay; 0 or a negative value disables it.
			if (option == TcpSocketOption.NoDelay)
				p_Socket.NoDelay = value > 0;
		}
		protected void ConnectionClosed(SocketError error)
		{
			ConnectionClosed(_Utility.Convert(error));
		}
		protected void ConnectionClosed(ErrorCode code)
		{
			// Several paths can report a close, such as a failed send followed by a failed
			// receive, so resources are released and the handler told only once; later codes are
			// dropped.
			if (m_closedCalled)
				return;

			m_closedCalled = true;
			ReleaseResources();
			m_DataHandler.ConnectionClosed(code);
		}
		protected bool ProcessData(SocketError error, int rx)
		{
			if (error == SocketError.Success)
			{
				// A successful read of 0 bytes is the peer's orderly shutdown, reported with
				// ErrorCode.Success.
				if (rx == 0)
				{
					ConnectionClosed(ErrorCode.Success);
					return false;
				}

				// Handler exceptions are logged and swallowed so the receive loop goes on.
				try
				{
					m_DataHandler.DataReceived(rx);
				}
				catch (Exception ex)
				{
					p_Log.Error(string.Format("unhandled exception when processing {0} bytes of data", rx), ex);
				}

				return true;
			}
			
			p_Log.Info(string.Format("ProcessData: error={0}", error));
			ConnectionClosed(error);
			return false;
		}
		protected abstract void StartReceiving();
		protected sealed override void SetupPortMapping()
		{
			// Before a connection there is no remote endpoint, so nothing is set up; ConnectAsync
			// calls this again after connecting.
			if (p_Socket.Connected)
				SetupPortMapping(p_Socket.RemoteEndPoint as IPEndPoint);
		}
		protected sealed override void SetupQoS()
		{
			if (p_Socket.Connected)
				SetupQoS(p_Socket.LocalEndPoint as IPEndPoint, p_Socket.RemoteEndPoint as IPEndPoint);
		}
		protected virtual void SetupQoS(IPEndPoint localEP, IPEndPoint remoteEP)
		{
		}
	}
}
