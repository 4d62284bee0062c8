/*
 * Adapts a websocket-sharp WebSocket to a task and callback interface: Connect awaits a pending
 * operation that the library's open, close and error events complete, incoming frames go to
 * onData, and closes are reported as ErrorCode values. The library's trace log is parsed for the
 * last HTTP status line and TLS handshake failures, which Socket_OnClose prefers over the raw
 * close code. A one-shot timer pings the server once a delay passes with no open, send or
 * successful ping. The expected order is construct, Connect, Send, then Close or Dispose.
 */
namespace Welnolin.Runtime.Platform.Common._Web._Sockets
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Security;
	using System.Security.Authentication;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Threading.Tasks;
	using Welnolin.Log;
	using WebSocketSharp;
	using WebSocketSharp.Net;
	using AsyncLock2 = Welnolin.Threading.AsyncLock2;
	using Cookie = WebSocketSharp.Net.Cookie;
	using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
	using LogLevel = WebSocketSharp.LogLevel;
	using NetworkCredential = System.Net.NetworkCredential;
	using WebSocketState = WebSocketSharp.WebSocketState;

	internal sealed partial class _WebSocketSharpWrapper : IDisposable
	{
		private enum PendingOperationType
		{
			Connect,
			Send,
			Close,
		}

		private const int PingDelayMilliseconds = 20000;

		private bool m_disposed;
		private readonly bool m_extendedLogging;
		private int m_lastHttpResponseCode;
		private string m_lastHttpResponseText;
		/// <summary>
		/// Set when a TLS handshake failure is logged; wins over HTTP status and close code in
		/// Socket_OnClose.
		/// </summary>
		private ErrorCode? m_forceErrorCode;

		private readonly LogWriter m_Log;
		private readonly Action<ErrorCode> m_OnClose;
		private readonly Action<byte[]> m_OnData;
		private readonly Queue<PendingOperation> m_PendingOperations = new Queue<PendingOperation>();
		private readonly Timer m_PingTimer;
		/// <summary>
		/// Zero or one; lets only one thread reschedule the ping timer at a time.
		/// </summary>
		private int m_pingTimerUpdateLock;
		/// <summary>
		/// Sends take the read lock and pings the write lock, so sends may overlap each other but
		/// never a ping.
		/// </summary>
		private readonly ReaderWriterLockSlim m_RWL;
		private readonly WebSocket m_Socket;
		/// <summary>
		/// True from Socket_OnOpen until the next close or error, letting Socket_OnClose tell a
		/// failed connect from a lost connection.
		/// </summary>
		private bool m_wasConnected;

		public _WebSocketSharpWrapper(LogWriter log, string url, string subprotocol,
			Action<byte[]> onData, Action<ErrorCode> onClose, bool useDeflate)
		{
			m_Log = log;

			// Forwarding of every library log line is off in Dev and Test modes and on in all
			// others.
			switch (Welnolin.Platform.Current.Mode)
			{
				case PlatformConfigurationMode.Dev:
				case PlatformConfigurationMode.Test:
					m_extendedLogging = false;
					break;

				default:
					m_extendedLogging = true;
					break;
			}

			m_Socket = new WebSocket(url, subprotocol);
			m_Socket.Log.Output = Socket_Log_Output;
			m_Socket.EmitOnPing = true;

			m_OnData = onData;
			m_OnClose = onClose;

			// Trace level makes the library emit the handshake text that Socket_Log_Output scans
			// for status lines.
			m_Socket.Log.Level = LogLevel.Trace;
			m_Socket.OnClose += Socket_OnClose;
			m_Socket.OnError += Socket_OnError;
			m_Socket.OnMessage += Socket_OnMessage;
			m_Socket.OnOpen += Socket_OnOpen;

			// This websocket-sharp refuses SSL settings on a ws:// socket.
			if (m_Socket.IsSecure) {
			m_Socket.SslConfiguration.ServerCertificateValidationCallback =
				((a, b, c, d) => { return d == SslPolicyErrors.None; });
			m_Socket.SslConfiguration.CheckCertificateRevocation = false;
			m_Socket.SslConfiguration.EnabledSslProtocols =
				SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
			}

			m_Socket.EnableRedirection = true;
			if (useDeflate) m_Socket.Compression = CompressionMethod.Deflate;

			m_RWL = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
			m_PingTimer = new Timer(OnPingTimer);
		}

		/// <summary>
		/// Returns a completed task at once; the outcome arrives through Socket_OnClose, and
		/// clearing recorded errors first keeps an earlier failure from being reported for this
		/// close.
		/// </summary>
		public Task Close()
		{
			m_forceErrorCode = null;
			m_lastHttpResponseCode = 0;
			m_lastHttpResponseText = null;

			m_Socket.CloseAsync(CloseStatusCode.Normal);
			return Empty.Task;
		}

		public async Task<Result> Connect(string targetHost, NetworkCredential nc,
			IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
		{
			if (nc != null) m_Socket.SetCredentials(nc.UserName, nc.Password, false);

			// Only Cookie headers are applied. The value splits at the first '=', so "sid=a=b"
			// gives name "sid" and value "a=b"; a value without '=' or starting with it is
			// skipped.
			foreach (var kvp in headers)
			{
				if (kvp.Key == "Cookie")
				{
					var value = kvp.Value;

					int index = value.IndexOf('=');
					if (index > 0)
					{
						var cookie = new Cookie(value.Substring(0, index), value.Substring(index + 1));
						if (m_Log.IsDebugEnabled) m_Log.Debug("Cookie: name=" + cookie.Name);
						m_Socket.SetCookie(cookie);
					}
				}
			}

			if (m_Socket.IsSecure) m_Socket.SslConfiguration.TargetHost = targetHost;

			// The operation is queued before ConnectAsync starts, so an open or close event that
			// fires at once still finds a waiter.
			var t = RegisterAndWait<Result>(PendingOperationType.Connect, cancellationToken).SuppressContextFlow();
			m_Socket.ConnectAsync();
			return await t;
		}

		public void Dispose()
		{
			m_Log.Verbose("Dispose()");
			// The flag also makes a pending ping timer callback return without touching the
			// socket.
			if (m_disposed) return;

			m_disposed = true;

			m_PingTimer.Dispose();
			if (m_Socket.ReadyState != WebSocketState.Closed) m_Socket.CloseAsync();

			m_Socket.OnClose -= Socket_OnClose;
			m_Socket.OnError -= Socket_OnError;
			m_Socket.OnMessage -= Socket_OnMessage;
			m_Socket.OnOpen -= Socket_OnOpen;
			m_Socket.Log.Output = null;

			m_RWL.Dispose();
		}

		public int Send(byte[] array, int offset, int count, Action<bool> completed)
		{
			var state = m_Socket.ReadyState;
			// When not open, completed gets false and 0 is returned; otherwise count is returned
			// once the data is handed to SendAsync.
			if (state != WebSocketState.Open)
			{
				m_Log.Info($"Ready state not open; is {state}; failed to send {count} bytes");
				if (completed != null) completed(false);
				return 0;
			}

			m_RWL.EnterReadLock();
			try
			{
				// The stream wraps the caller's array slice without copying, so the array must
				// stay unchanged until completed runs.
				m_Socket.SendAsync(new MemoryStream(array, offset, count, false), count, completed);
			}
			finally
			{
				m_RWL.ExitReadLock();
			}

			UpdatePingTimer();
			return count;
		}

		private static Log.LogLevel ConvertLogLevel(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Debug: return Log.LogLevel.Debug;
				case LogLevel.Error: return Log.LogLevel.Error;
				case LogLevel.Fatal: return Log.LogLevel.Fatal;
				case LogLevel.Info: return Log.LogLevel.Info;
				case LogLevel.Trace: return Log.LogLevel.Verbose;
				case LogLevel.Warn: return Log.LogLevel.Info;
				default: return Log.LogLevel.Info;
			}
		}

		private static ErrorCode GetErrorCode(CloseStatusCode code)
		{
			// e.Code is cast to CloseStatusCode, so codes outside the enum give Unknown; several
			// codes share a result, such as Abnormal and ServerError both giving ConnectLost.
			switch (code)
			{
				case CloseStatusCode.Normal: return ErrorCode.NoError;
				case CloseStatusCode.Away: return ErrorCode.ServerDown;
				case CloseStatusCode.ProtocolError: return ErrorCode.Rejected;
				case CloseStatusCode.UnsupportedData: return ErrorCode.UnsupportedData;
				case CloseStatusCode.Undefined: return ErrorCode.Unknown;
				case CloseStatusCode.NoStatus: return ErrorCode.ConnectClosed;
				case CloseStatusCode.Abnormal: return ErrorCode.ConnectLost;
				case CloseStatusCode.InvalidData: return ErrorCode.UnsupportedData;
				case CloseStatusCode.PolicyViolation: return ErrorCode.InvalidLogin;
				case CloseStatusCode.TooBig: return ErrorCode.ConnectClosed;
				case CloseStatusCode.MandatoryExtension: return ErrorCode.NotSupported;
				case CloseStatusCode.ServerError: return ErrorCode.ConnectLost;
				case CloseStatusCode.TlsHandshakeFailure: return ErrorCode.TlsHandshakeFailed;
				default: return ErrorCode.Unknown;
			}
		}

		private void OnPingTimer(object state)
		{
			if (m_disposed) return;
			try
			{
				var readyState = m_Socket.ReadyState;

				// When not open no ping is sent and the timer is not rescheduled, so pinging stops
				// until UpdatePingTimer runs again.
				if (readyState == WebSocketState.Open)
				{
					var message = DateTime.UtcNow.ToString("r");

					bool ok;

					m_RWL.EnterWriteLock();
					try
					{
						ok = m_Socket.Ping(message);
					}
					finally
					{
						m_RWL.ExitWriteLock();
					}

					// A successful ping schedules the next one; a failed ping or any exception is
					// reported as a Close with Timeout.
					if (ok)
					{
						UpdatePingTimer();
						return;
					}

					m_Log.Warn("ping failed, disconnecting websocket...");
					SetPendingOperationValue(PendingOperationType.Close, new Result(ErrorCode.Timeout));
				}
				else if (m_Log.IsDebugEnabled) m_Log.Debug($"readyState: {readyState}");
			}
			catch (Exception ex)
			{
				m_Log.Error("_WebSocketSharpWrapper.OnPingTimer", ex);
				SetPendingOperationValue(PendingOperationType.Close, new Result(ErrorCode.Timeout));
			}
		}

		/// <summary>
		/// The result is the object passed to PendingOperation.Set, cast to T; Connect expects a
		/// Result, while Send operations carry a bool.
		/// </summary>
		private async Task<T> RegisterAndWait<T>(PendingOperationType type, CancellationToken cancellationToken = default)
		{
			var op = new PendingOperation(type);
			lock (m_PendingOperations) m_PendingOperations.Enqueue(op);

			await op.Wait(cancellationToken).SuppressContextFlow();
			return (T)op.Value;
		}

		private void SendCompleted(bool success)
		{
			SetPendingOperationValue(PendingOperationType.Send, success);
		}

		private void Socket_Log_Output(LogData data, string message)
		{
			using (var sr = new StringReader(message ?? data.Message))
			{
				string line;
				bool sawResponse = false;
				while ((line = sr.ReadLine()) != null)
				{
					// For "HTTP/1.1 401 Unauthorized", characters 9 to 11 give 401 and the text
					// from index 13 gives "Unauthorized"; the last status line seen wins.
					if (line.StartsWith("HTTP/1.1 "))
					{
						if (int.TryParse(line.Substring(9, 3), out m_lastHttpResponseCode))
						{
							if (line.Length > 13)
							{
								m_lastHttpResponseText = line.Substring(13);
							}

							// Without debug logging the scan stops at the status line; with it,
							// later User-Agent and Server headers are logged too.
							if (!m_Log.IsDebugEnabled) break;
							sawResponse = true;
						}
					}
					else if (line.StartsWith("WebSocketSharp.WebSocketException:"))
					{
						if (line.Contains("An error has occurred during a TLS handshake") &&
							 line.Contains("IOException"))
						{
							// An IOException occurs if the server's certificate is invalid or not accepted.
							// This becomes a WebSocketException indicating an error during the TLS handshake.
							// WebSocketSharp then logs that error and closes the request without splitting
							// a response line, leaving no hint of the error.
							m_forceErrorCode = ErrorCode.SslAuthFailed;
						}

						break;
					}
					else if (sawResponse)
					{
						if (line.StartsWith("User-Agent: ", StringComparison.OrdinalIgnoreCase))
						{
							m_Log.Debug("  " + line);
						}
						else if (line.StartsWith("Server: ", StringComparison.OrdinalIgnoreCase))
						{
							m_Log.Debug("  " + line);
						}
					}
				}
			}

			if (m_extendedLogging)
			{
				m_Log.Write(data.Date, ConvertLogLevel(data.Level), data.Message, Environment.CurrentManagedThreadId, null);
			}
		}

		private void Socket_OnClose(object sender, CloseEventArgs e)
		{
			m_Log.Verbose("Socket_OnClose: Code=" + e.Code);

			ErrorCode errorCode;
			string message = null; 
			// Precedence: forced TLS code, then the HTTP status converted by
			// Utility2.ConvertHttpCode together with its reason text, then the close code.
			if (m_forceErrorCode != null)
			{
				errorCode = m_forceErrorCode.Value;
			}
			else if (m_lastHttpResponseCode > 0)
			{
				errorCode = Utility2.ConvertHttpCode(m_lastHttpResponseCode);
				message = m_lastHttpResponseText;
			}
			else
			{
				errorCode = GetErrorCode((CloseStatusCode)e.Code);

				// At least one server doesn't provide HTTP status codes in the
				// last HTTP response we see; instead it indicates failure with
				// a 1006 close code.
				if (!m_wasConnected && errorCode == ErrorCode.ConnectLost) errorCode = ErrorCode.ConnectFailed;
			}

			// Clearing recorded state lets a later connect on the same wrapper start without stale
			// errors.
			m_lastHttpResponseCode = 0;
			m_lastHttpResponseText = null;

			m_forceErrorCode = null;
			m_wasConnected = false;

			SetPendingOperationValue(PendingOperationType.Close, new Result(errorCode, message));
		}

		private void Socket_OnError(object sender, ErrorEventArgs e)
		{
			m_Log.Verbose("Socket_OnError");
			m_wasConnected = false;
			// Every library error is reported as a lost connection, whatever its cause.
			SetPendingOperationValue(PendingOperationType.Close, new Result(ErrorCode.ConnectLost));
		}

		private void Socket_OnMessage(object sender, MessageEventArgs e)
		{
			// Text and binary frames both go out as raw bytes; other frames, such as the pings
			// raised because EmitOnPing is set, are dropped.
			if (e.IsBinary || e.IsText) m_OnData(e.RawData);
		}

		private void Socket_OnOpen(object sender, EventArgs e)
		{
			m_Log.Verbose("Socket_OnOpen");
			// Clears any status recorded during the handshake so a later close is judged by its
			// close code.
			m_lastHttpResponseCode = 0;
			m_lastHttpResponseText = null;

			m_wasConnected = true;

			SetPendingOperationValue(PendingOperationType.Connect, new Result(ErrorCode.NoError));
			UpdatePingTimer();
		}

		private void UpdatePingTimer()
		{
			// Only allow one ping timer expiration to be scheduled
			if (Interlocked.CompareExchange(ref m_pingTimerUpdateLock, 1, 0) != 0) return;

			try
			{
				// Change restarts the one-shot timer; a thread that loses the flag skips, since
				// the winner's call already sets the delay.
				m_PingTimer.Change(PingDelayMilliseconds, Timeout.Infinite);
			}
			finally
			{
				m_pingTimerUpdateLock = 0;
			}
		}

		/// <summary>
		/// A single-use signal carrying one value from an event handler to a waiting
		/// RegisterAndWait call.
		/// </summary>
		private sealed class PendingOperation
		{
			private readonly AsyncLock2 m_Lock = new AsyncLock2(false);
			private object m_value;

			public object Value => m_value;

			public readonly PendingOperationType Type;

			public PendingOperation(PendingOperationType type)
			{
				Type = type;
			}

			public void Set(object value)
			{
				// The value is stored before Exit so the released waiter reads it.
				m_value = value;
				m_Lock.Exit();

				// once signaled, we're never used again, so release the wait handle
				m_Lock.Dispose();
			}

			public Task Wait(CancellationToken cancellationToken)
			{
				return m_Lock.EnterAsync(cancellationToken);
			}
		}
	}
}
