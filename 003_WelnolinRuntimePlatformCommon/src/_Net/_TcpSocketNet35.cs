/*
 * Receives TCP data with one reusable SocketAsyncEventArgs bound to a fixed 4096-byte buffer,
 * passing each result to the base ProcessData and re-arming the receive until ProcessData reports
 * the connection closed.
 */
using System;
using System.Net.Sockets;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal abstract class _TcpSocketNet35 : _TcpSocket
	{
		private readonly byte[] m_receiveBuffer = new byte[BufferSize];
		private readonly SocketAsyncEventArgs m_Args;
		protected _TcpSocketNet35(RuntimeObjectArgs args, AF af, TcpSocketDataHandler dataHandler) : base(args, af, dataHandler)
		{
			m_Args = new SocketAsyncEventArgs();
			m_Args.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveAsyncEventArgs_Completed);
			m_Args.SetBuffer(m_receiveBuffer, 0, m_receiveBuffer.Length);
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
			ReceiveAsync();
		}
		private bool ProcessData()
		{
			return ProcessData(m_Args.SocketError, m_Args.BytesTransferred);
		}
		private void ReceiveAsync()
		{
			do
			{
				if (this.IsDisposed)
					return;

				// ReceiveAsync returns false when it finished at once, and then Completed is not
				// raised, so the result is processed here and the loop re-arms; true leaves the
				// work to ReceiveAsyncEventArgs_Completed.
				if (p_Socket.ReceiveAsync(m_Args))
					break;
			} while (ProcessData());
		}
		private void ReceiveAsyncEventArgs_Completed(object sender, SocketAsyncEventArgs e)
		{
			if (ProcessData())
				ReceiveAsync();
		}
	}
}
