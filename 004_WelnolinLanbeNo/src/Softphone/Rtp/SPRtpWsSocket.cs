/*
 * Carries RTP media over a second WebSocket opened next to the main connection, but only when that
 * main connection itself uses WebSockets. The media socket is tied to the current session through
 * a session cookie and is reopened when the session changes. Failed opens and closes while the
 * main connection is open schedule a retry after five seconds. Closing the main connection,
 * disabling the socket or disposing it tears down both the client and the retry timer. Incoming
 * binary frames are counted and handed to the manager, and outgoing buffers are sent without
 * waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Welnolin.Log;
using Welnolin.Runtime.Platform;
using Welnolin.Web.Sockets;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Sessions;

namespace Welnolin.LanbeNo.Softphone.Rtp
{
	internal sealed class SPRtpWsSocket : SPRtpSocket, WebSocketMessageHandler
	{
		private const string DefaultDisplayName = "RTP+WebSockets";

		private const int ReconnectInterval = 5000;
		private WebSocketClient m_Client;
		private string m_currentSessionId;
		private string m_displayName;
		private IDisposable m_ReconnectTimer;

		public override string DisplayName
		{
			get { return m_displayName ?? DefaultDisplayName; }
		}

		public override string TransportName
		{
			get { return "ws"; }
		}

		public SPRtpWsSocket(
		LogWriter log,
		SPRtpManager manager
		) : base(log, manager)
		{
			Constraints.NotNull(log, "log");

			// The manager's context and connection must exist at construction. Later closes of the
			// main connection reach Connection_PropertyChanged.
			manager.Context.Connection.PropertyChanged += Connection_PropertyChanged;
		}

		public void Connect()
		{
			var client = m_Client;

			if (client != null)
			{
				var context = p_Manager.Context;
				var session = context != null ? context.Session : null;
				var current = session != null ? session.Current : null;

				// An existing client is kept only while the session id it was opened with still
				// matches the current session. Otherwise it is replaced.
				if (current?.ObjectId == m_currentSessionId)
				{
					// No change
					return;
				}

				m_Client = null;
				client.Dispose();
			}

			Uri uri;

			client = CreateClient(out uri);

			// Null when the main connection is not a WebSocket connection or could not create a
			// client.
			if (client == null) return;

			State = ConnectionState.Connecting;

			client.OpenAsync(uri, default(CancellationToken)).ContinueWith(t => {
				// m_Client is set only after the open succeeds, so GetSendBuffer and SendBuffer
				// refuse to send before then.
				if (t.Result.Code == ErrorCode.Success)
				{
					p_Log.Verbose("connection open");

					m_Client = client;

					DisposeReconnectTimer();

					State = ConnectionState.Open;
				}
				else
				{
					p_Log.Warn(String.Format("failed to connect: {0}", t.Result));

					client.Dispose();

					// A retry is scheduled only while the main connection is open.
					// OnReconnectTimer then checks Enabled before reconnecting.
					if (p_Manager.Context.Connection.State == ConnectionState.Open)
					{
						StartReconnectTimer();
					}
					
					State = ConnectionState.Closed;
				}
			}).Forget();
		}

		public override ArraySegment<byte> GetSendBuffer()
		{
			var client = m_Client;

			if (client == null) return default(ArraySegment<byte>);

			return client.GetSendBuffer();
		}

		public override bool SendBuffer(ArraySegment<byte> data)
		{
			var client = m_Client;

			if (client == null) return false;

			// The send is not awaited. BytesSent is added when it completes, while PacketsSent and
			// BytesSend count the attempted size at once. The method returns true whenever a
			// client exists, whatever the outcome of the send.
			client.SendAsync(data).ContinueWith(t => {
				if (t.Status == TaskStatus.RanToCompletion)
				{
					p_Statistics.BytesSent += t.Result;
				}
			}).Forget();

			p_Statistics.PacketsSent++;
			p_Statistics.BytesSend += data.Count;

			return true;
		}

		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Teardown runs on a background task, so Dispose returns before the client is
				// closed.
				Task.Run(() => {
					DisposeReconnectTimer();
					DisposeClient();
				}).SuppressContextFlow().Forget();
			}
		}

		protected override void InitializeInternal()
		{
			if (Enabled)
			{
				Connect();
			}
		}

		protected override void PropertyChangedInternal(String propertyName)
		{
			if (propertyName == nameof(Enabled))
			{
				if (Enabled)
				{
					Connect();
				}
				else
				{
					DisposeClient();
					DisposeReconnectTimer();
				}
			}
		}

		/// <summary>
		/// The WebSocket endpoint comes from the main connection's URI, so a given host and port
		/// are ignored.
		/// </summary>
		protected override void SetRemoteEndPointInternal(String host, Int32 port)
		{
		}

		private void Connection_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Connection.State))
			{
				if (((Connection) sender).State == ConnectionState.Closed)
				{
					DisposeReconnectTimer();
					DisposeClient();
				}
			}
		}

		private WebSocketClient CreateClient(out Uri uri)
		{
			var connection = p_Manager.Context.Connection as WebSocketConnection;

			if (connection == null)
			{
				p_Log.Info("main connection is not using WebSockets; will not setup a media channel");

				uri = null;

				return null;
			}

			var client = connection.CreateClient(this, out uri);

			if (client != null)
			{
				client.SubProtocol = "vnd.welnolin.wp-media+rtp";

				var current = p_Manager.Context.Session.Current;

				if (current != null)
				{
					// The assignment records which session this client was opened for, which
					// Connect compares against. Without a session no cookie is sent and the stored
					// id is left unchanged.
					client.AddHeader("Cookie", "Welnolin_WP_SessionId=" + (m_currentSessionId = current.ObjectId));
				}

				// We have to recompute the display name since only now do we know which transport protocol the WebSockets are using.

				SetDisplayName((uri.Scheme.Equals("https") ? "TLS+" : "TCP+") + DefaultDisplayName);
			}

			return client;
		}

		private void DisposeClient()
		{
			// State and display name are reset even when there is no client.
			State = ConnectionState.Closed;

			SetDisplayName(null);

			var client = m_Client;

			if (client == null) return;

			m_Client = null;

			// The close is started but not awaited before the client is disposed.
			client.CloseAsync().Forget();
			client.Dispose();
		}

		private void DisposeReconnectTimer()
		{
			var t = m_ReconnectTimer;

			if (t == null) return;

			m_ReconnectTimer = null;

			t.Dispose();
		}

		private void OnReconnectTimer(Object state)
		{
			// Same test as ShouldReconnect: reconnect only while enabled and the main connection
			// is open. Otherwise stop retrying and close.
			if (Enabled && p_Manager.Context.Connection.State == ConnectionState.Open)
			{
				Connect();
			}
			else
			{
				DisposeReconnectTimer();
				DisposeClient();
			}
		}

		private void SetDisplayName(String value)
		{
			if (m_displayName == value)
			{
				return;
			}

			m_displayName = value;

			NotifyChanged(nameof(DisplayName));
		}

		private Boolean ShouldReconnect()
		{
			return Enabled && p_Manager.Context.Connection.State == ConnectionState.Open;
		}

		private void StartReconnectTimer()
		{
			// Any earlier timer is disposed first, so at most one retry is pending.
			DisposeReconnectTimer();

			m_ReconnectTimer = Platform.Current.StartTimer(OnReconnectTimer, null, ReconnectInterval, TimerKind.Deferred);
		}

		void WebSocketMessageHandler.ConnectionClosed(WebSocketClient client, ErrorCode code)
		{
			// Only a close of the active client tears down state. A close from a replaced client
			// can still schedule a retry.
			if (m_Client == client)
			{
				DisposeClient();
				DisposeReconnectTimer();
			}

			if (ShouldReconnect())
			{
				StartReconnectTimer();
			}
		}

		void WebSocketMessageHandler.MessageReceived(WebSocketClient client, WebSocketMessageKind kind, ArraySegment<byte> data)
		{
			// Text frames are ignored, and only binary frames are counted and passed on as media.
			if (kind == WebSocketMessageKind.Binary)
			{
				p_Statistics.PacketsReceived++;
				p_Statistics.BytesReceived += data.Count;

				p_Manager.DataReceived(this, data.Array, data.Offset, data.Count);
			}
		}
	}
}
