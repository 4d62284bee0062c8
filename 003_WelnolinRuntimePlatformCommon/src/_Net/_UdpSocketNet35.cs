/*
 * Receives UDP datagrams with ReceiveMessageFromAsync through one reusable SocketAsyncEventArgs
 * and a 1500-byte buffer, handing each to the base ProcessData with its sender and re-arming the
 * receive after every completion, inline or from the Completed event.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal abstract class _UdpSocketNet35 : _UdpSocket
	{
		private readonly byte[] m_receiveBuffer;
		private readonly SocketAsyncEventArgs m_ReceiveArgs;
		private IPEndPoint m_ReceiveRemoteEndPoint;
		protected _UdpSocketNet35(RuntimeObjectArgs args, AF af, UdpSocketDataHandler dataHandler) : base(args, af, dataHandler)
		{
			IPAddress ipaddr = (af == AF.IPv4) ? IPAddress.Any : IPAddress.IPv6Any;
			m_ReceiveRemoteEndPoint = new IPEndPoint(ipaddr, 0);

			m_receiveBuffer = new byte[MTU];

			m_ReceiveArgs = new SocketAsyncEventArgs();
			m_ReceiveArgs.SetBuffer(m_receiveBuffer, 0, m_receiveBuffer.Length);
			// ReceiveMessageFromAsync needs an endpoint of the socket's family here; the wildcard
			// endpoint with port 0 serves, and each completion replaces it with the sender.
			m_ReceiveArgs.RemoteEndPoint = m_ReceiveRemoteEndPoint;
			m_ReceiveArgs.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveMessageFromAsync_Completed);
		}
		public sealed override byte[] ReceiveBuffer
		{
			get
			{
				return m_receiveBuffer;
			}
		}
		protected override void Dispose(bool disposing)
		{
			// The base class closes the socket first; the args are unhooked and disposed
			// afterwards.
			base.Dispose(disposing);
			if (disposing)
			{
				m_ReceiveArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(ReceiveMessageFromAsync_Completed);
				m_ReceiveArgs.Dispose();
			}
		}
		protected override void StartReceiving()
		{
			ReceiveMessageFromAsync();
		}
		private void ProcessMessageFromAsync()
		{
			SocketAsyncEventArgs args = m_ReceiveArgs;
			// Failed receives are only logged; the callers re-arm regardless, so one error does
			// not stop receiving.
			if (args.SocketError == SocketError.Success)
			{
				int rx = args.BytesTransferred;
				EndPoint remoteEndPoint = args.RemoteEndPoint;
				ProcessData(rx, remoteEndPoint as IPEndPoint);
			}
			else
			{
				if (p_Log.IsVerboseEnabled)
					p_Log.Verbose(string.Format("args.SocketError={0}", args.SocketError));
			}
		}
		private void ReceiveMessageFromAsync()
		{
			// Disposal ends the loop quietly; any other exception is logged and also stops
			// receiving.
			try
			{
				while (!this.IsDisposed)
				{
					// True means pending and Completed will fire later; false means the datagram
					// is already in the args, so it is processed here before looping.
					if (p_Socket.ReceiveMessageFromAsync(m_ReceiveArgs))
						break; 

					ProcessMessageFromAsync();
				}
			}
			catch (ObjectDisposedException)
			{
				p_Log.Verbose("ReceiveMessageFromAsync: ObjectDisposedException");
				return;
			}
			catch (Exception ex)
			{
				p_Log.Error("ReceiveMessageFromAsync", ex);
			}
		}
		private void ReceiveMessageFromAsync_Completed(object sender, SocketAsyncEventArgs e)
		{
			ProcessMessageFromAsync();
			ReceiveMessageFromAsync();
		}
	}
}
