/*
 * Receives UDP datagrams with the Begin/End pattern into a 1500-byte buffer, reusing one callback
 * and one endpoint that each receive overwrites with the sender.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal class _UdpSocketNet20 : _UdpSocket
	{
		private readonly byte[] m_receiveBuffer = new byte[MTU];
		private readonly AsyncCallback m_OnReceiveFrom;
		private EndPoint m_ReceivedFrom;

		public _UdpSocketNet20(RuntimeObjectArgs args, AF af, UdpSocketDataHandler dataHandler) : base(args, af, dataHandler)
		{
			m_OnReceiveFrom = new AsyncCallback(OnReceiveFrom);

			IPAddress ipaddr = (af == AF.IPv4) ? IPAddress.Any : IPAddress.IPv6Any;
			m_ReceivedFrom = new IPEndPoint(ipaddr, 0);
		}
		public override byte[] ReceiveBuffer
		{
			get
			{
				return m_receiveBuffer;
			}
		}
		protected override void StartReceiving()
		{
			BeginReceiveFrom();
		}
		private void BeginReceiveFrom()
		{
			IAsyncResult ar = null;
			// The callback also runs for receives that finish inline but re-arms only asynchronous
			// ones, so this loop issues the next receive whenever the previous one finished
			// inline.
			do
			{
				ar = p_Socket.BeginReceiveFrom(m_receiveBuffer, 0, m_receiveBuffer.Length, SocketFlags.None, ref m_ReceivedFrom, m_OnReceiveFrom, null);
			} while (ar.IsCompleted && ar.CompletedSynchronously);
		}
		private void OnReceiveFrom(IAsyncResult ar)
		{
			if (this.IsDisposed)
				return;

			int rx;
			try
			{
				// Any receive error is treated as 0 bytes, which delivers nothing but keeps the
				// loop going.
				rx = p_Socket.EndReceiveFrom(ar, ref m_ReceivedFrom);
			}
			catch (SocketException)
			{
				rx = 0;
			}
			catch (Exception)
			{
				rx = 0;
			}

			if (rx > 0)
				ProcessData(rx, (IPEndPoint)m_ReceivedFrom);

			if (!ar.CompletedSynchronously)
			{
				// A socket closed by Dispose while this receive completed ends the loop.
				try { BeginReceiveFrom(); } catch (ObjectDisposedException) { }
			}
		}
	}
}
