/*
 * Runs a continuous receive loop on a TCP socket with the Begin/End asynchronous pattern, reading
 * into one reusable 4096-byte buffer. Each completed read goes to ProcessData, whose result
 * decides whether another read is issued. A failure to start a read reports ConnectionClosed.
 */
using System;
using System.Net.Sockets;
using Welnolin.Net;
using Welnolin.Runtime;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal class _TcpSocketNet20 : _TcpSocket
	{
		private readonly byte[] m_receiveBuffer = new byte[4096];
		private readonly AsyncCallback m_OnReceive;
		private bool m_keepReceiving;

		public override byte[] ReceiveBuffer
		{
			get { return m_receiveBuffer; }
		}

		public _TcpSocketNet20(RuntimeObjectArgs args, AF af, TcpSocketDataHandler dataHandler)
			: base(args, af, dataHandler)
		{
			m_OnReceive = new AsyncCallback(OnReceive);
		}

		#region Private Methods

		protected override void StartReceiving()
		{
			BeginReceive();
		}

		private void BeginReceive()
		{
			SocketError errorCode;
			IAsyncResult ar = null;
			// When a read completes synchronously, OnReceive has already run on this thread and
			// did not re-arm. This loop then issues the next read instead of recursing, which
			// keeps the stack flat.
			do
			{
				// Reset before each read so a value left from an earlier callback cannot keep the
				// loop spinning.
				m_keepReceiving = false;
				ar = p_Socket.BeginReceive(m_receiveBuffer, 0, m_receiveBuffer.Length, SocketFlags.None, out errorCode, m_OnReceive, null);
				if (errorCode != SocketError.Success)
				{
					ConnectionClosed(errorCode);
					return;
				}
			} while (ar.IsCompleted && ar.CompletedSynchronously && m_keepReceiving);
		}

		private void OnReceive(IAsyncResult ar)
		{
			// if we're disposed we're just going to abort and let GC/Finalizer deal with cleaning upu
			if (base.IsDisposed)
				return;

			SocketError errorCode;
			int count;

			try { count = p_Socket.EndReceive(ar, out errorCode); }
			catch (ObjectDisposedException) { return; }
			catch (Exception ex)
			{
				p_Log.Error("exception in OnReceive", ex);
				errorCode = SocketError.SocketError;
				count = 0;
			}

			m_keepReceiving = ProcessData(errorCode, count);
			// Asynchronous completions re-arm here, while synchronous ones return to the loop in
			// BeginReceive.
			if (m_keepReceiving && !ar.CompletedSynchronously)
				BeginReceive();
		}

		#endregion
	}
}
