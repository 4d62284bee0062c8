using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;

namespace Welnolin.Runtime.Platform.Common._Web._Sockets
{
	/// <summary>
	/// WebSocket client over websocket-sharp. Strings go out as text frames and byte segments as
	/// binary; every message received is handed on as binary, since the wrapper passes only its
	/// bytes. websocket-sharp gives no HTTP response, so OpenAsync returns none.
	/// </summary>
	internal sealed class _WebSocketSharp : RuntimeObject, WebSocketClient
	{
		private readonly WebSocketMessageHandler m_Handler;
		private readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
		private readonly byte[] m_sendBuffer = new byte[2048];
		private readonly bool m_useDeflate;
		private bool m_open;
		private Uri m_Uri;
		private _WebSocketSharpWrapper m_Wrapper;

		public _WebSocketSharp(RuntimeObjectArgs args, WebSocketMessageHandler messageHandler, bool? useDeflate)
			: base(args)
		{
			m_Handler = messageHandler;
			m_useDeflate = useDeflate == true;
		}

		public ICredentials Credentials { get; set; }

		public bool IsOpen
		{
			get { return m_open; }
		}

		public string SubProtocol { get; set; }

		/// <summary>
		/// websocket-sharp cannot send the logged-on user's credentials; when set, no credentials
		/// are sent.
		/// </summary>
		public bool UseDefaultCredentials { get; set; }

		public Uri Uri
		{
			get { return m_Uri; }
		}

		/// <summary>
		/// Only Cookie headers reach the server; websocket-sharp sends its own other headers.
		/// </summary>
		public void AddHeader(string name, string value)
		{
			Constraints.NotNullOrEmpty(name, "name");
			m_Headers.Add(new KeyValuePair<string, string>(name, value));
		}

		public Task CloseAsync()
		{
			var wrapper = m_Wrapper;
			return wrapper != null ? wrapper.Close() : Empty.Task;
		}

		public ArraySegment<byte> GetSendBuffer()
		{
			return new ArraySegment<byte>(m_sendBuffer);
		}

		public async Task<Result<HttpResponse>> OpenAsync(Uri uri, CancellationToken cancellationToken = default(CancellationToken))
		{
			Constraints.NotNull(uri, "uri");
			ThrowIfDisposed();

			if (m_Wrapper != null)
				throw new InvalidOperationException("already opened");

			m_Uri = uri;
			m_Wrapper = new _WebSocketSharpWrapper(p_Log, uri.ToString(), SubProtocol, OnData, OnClose, m_useDeflate);

			NetworkCredential nc = null;
			if (!UseDefaultCredentials && Credentials != null)
				nc = Credentials.GetCredential(uri, "Basic");

			Result result;
			try
			{
				result = await m_Wrapper.Connect(uri.Host, nc, m_Headers, cancellationToken).SuppressContextFlow();
			}
			catch (OperationCanceledException)
			{
				result = new Result(ErrorCode.Cancelled);
			}

			m_open = result;
			return new Result<HttpResponse>(result, null);
		}

		public Task<int> SendAsync(string message)
		{
			var wrapper = m_Wrapper;
			if (wrapper == null)
				return Task.FromResult(0);

			int count = Encoding.UTF8.GetByteCount(message);
			var tcs = new TaskCompletionSource<int>();
			wrapper.Send(message, (ok) => tcs.TrySetResult(ok ? count : 0));
			return tcs.Task;
		}

		public Task<int> SendAsync(ArraySegment<byte> data)
		{
			// Copied, because the caller refills its send buffer before the frame has gone out.
			var copy = new byte[data.Count];
			Buffer.BlockCopy(data.Array, data.Offset, copy, 0, data.Count);
			return Send(copy, 0, copy.Length);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_open = false;
				SafeDisposeField(ref m_Wrapper);
			}
		}

		private void OnClose(ErrorCode code)
		{
			m_open = false;
			m_Handler.ConnectionClosed(this, code);
		}

		private void OnData(byte[] data)
		{
			m_Handler.MessageReceived(this, WebSocketMessageKind.Binary, new ArraySegment<byte>(data));
		}

		private Task<int> Send(byte[] data, int offset, int count)
		{
			var wrapper = m_Wrapper;
			if (wrapper == null)
				return Task.FromResult(0);

			var tcs = new TaskCompletionSource<int>();
			wrapper.Send(data, offset, count, (ok) => tcs.TrySetResult(ok ? count : 0));
			return tcs.Task;
		}
	}
}
