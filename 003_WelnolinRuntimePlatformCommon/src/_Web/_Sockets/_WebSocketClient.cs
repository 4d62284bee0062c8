using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;

namespace Welnolin.Runtime.Platform.Common._Web._Sockets
{
	/// <summary>
	/// WebSocket client over System.Net.WebSockets, which can send the logged-on user's Windows
	/// credentials. Sends are serialized, since the socket takes one send at a time.
	/// </summary>
	internal sealed class _WebSocketClient : WebSocketClient
	{
		/// <summary>
		/// Cancelled on Dispose, ending the receive loop and any send in progress.
		/// </summary>
		private readonly CancellationTokenSource m_Closing = new CancellationTokenSource();
		private bool m_disposed;
		private readonly WebSocketMessageHandler m_Handler;
		private readonly LogWriter m_Log;
		/// <summary>
		/// One send at a time, since ClientWebSocket allows only one outstanding send.
		/// </summary>
		private readonly SemaphoreSlim m_SendLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// GetSendBuffer returns this same 2048-byte array on every call.
		/// </summary>
		private readonly byte[] m_sendBuffer = new byte[2048];
		private readonly ClientWebSocket m_Socket = new ClientWebSocket();
		private Uri m_Uri;

		public _WebSocketClient(LogWriter log, WebSocketMessageHandler messageHandler)
		{
			Constraints.NotNull(messageHandler, "messageHandler");
			m_Log = log;
			m_Handler = messageHandler;
		}

		public ICredentials Credentials
		{
			get { return m_Socket.Options.Credentials; }
			set { m_Socket.Options.Credentials = value; }
		}

		public bool IsOpen
		{
			get { return m_Socket.State == WebSocketState.Open; }
		}

		public string SubProtocol { get; set; }

		public bool UseDefaultCredentials
		{
			get { return m_Socket.Options.UseDefaultCredentials; }
			set { m_Socket.Options.UseDefaultCredentials = value; }
		}

		public Uri Uri
		{
			get { return m_Uri; }
		}

		public void AddHeader(string name, string value)
		{
			try
			{
				m_Socket.Options.SetRequestHeader(name, value);
			}
			catch (ArgumentException ex)
			{
				// Headers the socket sets itself, such as User-Agent on some runtimes, are refused.
				m_Log.Info("AddHeader(" + name + "): " + ex.Message);
			}
		}

		public async Task CloseAsync()
		{
			// Only an open socket is closed; any other state returns at once.
			if (m_Socket.State != WebSocketState.Open)
				return;

			try
			{
				// Only the output side is closed; the receive loop sees the server's Close and
				// ends the connection.
				await m_Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).SuppressContextFlow();
			}
			catch (Exception ex)
			{
				m_Log.Info("CloseAsync: " + ex.Message);
			}
		}

		public void Dispose()
		{
			if (m_disposed)
				return;

			m_disposed = true;
			// Cancelling before disposing ends a pending receive or send, and the flag keeps
			// ReceiveAsync from reporting the close.
			m_Closing.Cancel();
			m_Socket.Dispose();
		}

		public ArraySegment<byte> GetSendBuffer()
		{
			return new ArraySegment<byte>(m_sendBuffer);
		}

		public async Task<Result<HttpResponse>> OpenAsync(Uri uri, CancellationToken cancellationToken = default(CancellationToken))
		{
			Constraints.NotNull(uri, "uri");
			m_Uri = uri;

			if (!string.IsNullOrEmpty(SubProtocol))
				m_Socket.Options.AddSubProtocol(SubProtocol);

			try
			{
				await m_Socket.ConnectAsync(uri, cancellationToken).SuppressContextFlow();
			}
			catch (OperationCanceledException)
			{
				// A cancelled connect gives Cancelled and is not logged.
				return new Result<HttpResponse>(ErrorCode.Cancelled, null);
			}
			catch (Exception ex)
			{
				m_Log.Info("OpenAsync: " + ex.Message);
				return new Result<HttpResponse>(_Utility.GetResult(ex), null);
			}

			// The receive loop starts only after a successful connect and runs until the
			// connection ends.
			ReceiveAsync().Forget();
			return new Result<HttpResponse>(Result.Success, null);
		}

		public Task<int> SendAsync(string message)
		{
			var data = Encoding.UTF8.GetBytes(message);
			return SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text);
		}

		public Task<int> SendAsync(ArraySegment<byte> data)
		{
			return SendAsync(data, WebSocketMessageType.Binary);
		}

		/// <summary>
		/// Reads messages until the connection ends, then reports the close: Success when the server
		/// closed it, ConnectLost when it broke; nothing is reported after Dispose.
		/// </summary>
		private async Task ReceiveAsync()
		{
			var buffer = new byte[8192];
			var message = new MemoryStream();
			ErrorCode code = ErrorCode.Success;

			try
			{
				while (true)
				{
					var r = await m_Socket.ReceiveAsync(new ArraySegment<byte>(buffer), m_Closing.Token).SuppressContextFlow();

					if (r.MessageType == WebSocketMessageType.Close)
					{
						// CloseReceived means the server began the close, so answering completes
						// the handshake; when this side began it, there is nothing left to send.
						if (m_Socket.State == WebSocketState.CloseReceived)
							await m_Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).SuppressContextFlow();
						break;
					}

					// Fragments are gathered until EndOfMessage, so the handler gets each message
					// whole; ToArray gives it its own copy before the stream is reset.
					message.Write(buffer, 0, r.Count);
					if (!r.EndOfMessage)
						continue;

					var kind = r.MessageType == WebSocketMessageType.Text ? WebSocketMessageKind.Text : WebSocketMessageKind.Binary;
					m_Handler.MessageReceived(this, kind, new ArraySegment<byte>(message.ToArray()));
					message.SetLength(0);
				}
			}
			catch (Exception ex)
			{
				if (m_disposed)
					return;

				m_Log.Info("ReceiveAsync: " + ex.Message);
				code = ErrorCode.ConnectLost;
			}

			if (!m_disposed)
				m_Handler.ConnectionClosed(this, code);
		}

		private async Task<int> SendAsync(ArraySegment<byte> data, WebSocketMessageType type)
		{
			await m_SendLock.WaitAsync().SuppressContextFlow();
			try
			{
				await m_Socket.SendAsync(data, type, true, m_Closing.Token).SuppressContextFlow();
				// Returns the bytes sent, or 0 when the send failed; failures are logged, not
				// thrown.
				return data.Count;
			}
			catch (Exception ex)
			{
				m_Log.Info("SendAsync: " + ex.Message);
				return 0;
			}
			finally
			{
				m_SendLock.Release();
			}
		}
	}
}
