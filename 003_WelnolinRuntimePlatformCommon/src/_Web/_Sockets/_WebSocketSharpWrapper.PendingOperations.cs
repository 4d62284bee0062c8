namespace Welnolin.Runtime.Platform.Common._Web._Sockets
{
	using System;
	using System.Threading;
	using WebSocketState = WebSocketSharp.WebSocketState;

	internal sealed partial class _WebSocketSharpWrapper
	{
		/// <summary>
		/// 1 until a connect succeeds, so a connect that fails is answered through its own result
		/// and never reported as a close.
		/// </summary>
		private int m_closeReported = 1;

		/// <summary>
		/// Sends the text as one text frame; otherwise as Send with a byte array.
		/// </summary>
		public int Send(string text, Action<bool> completed)
		{
			var state = m_Socket.ReadyState;
			if (state != WebSocketState.Open)
			{
				m_Log.Info($"Ready state not open; is {state}; failed to send {text.Length} characters");
				if (completed != null) completed(false);
				return 0;
			}

			m_RWL.EnterReadLock();
			try
			{
				m_Socket.SendAsync(text, completed);
			}
			finally
			{
				m_RWL.ExitReadLock();
			}

			UpdatePingTimer();
			return text.Length;
		}

		/// <summary>
		/// Completes the oldest waiting operation of the given type. A close completes whatever
		/// operation is waiting, so a failed connect returns the close's result; with nothing
		/// waiting, the close of an open connection is reported once to onClose.
		/// </summary>
		private void SetPendingOperationValue(PendingOperationType type, object value)
		{
			PendingOperation op = null;

			lock (m_PendingOperations)
			{
				if (m_PendingOperations.Count > 0 && (type == PendingOperationType.Close || m_PendingOperations.Peek().Type == type))
					op = m_PendingOperations.Dequeue();
			}

			if (op != null)
			{
				if (type == PendingOperationType.Connect)
					m_closeReported = 0;

				op.Set(op.Type == PendingOperationType.Send ? (object)(value is bool && (bool)value) : value);
				return;
			}

			if (type != PendingOperationType.Close || m_disposed || Interlocked.Exchange(ref m_closeReported, 1) != 0)
				return;

			// A failed ping leaves the socket open; it is closed so that it ends with the error
			// reported here.
			if (m_Socket.ReadyState == WebSocketState.Open)
				m_Socket.CloseAsync();

			m_OnClose(((Result)value).Code);
		}
	}
}
