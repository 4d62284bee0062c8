using Welnolin.LanbeNo.Schema;
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Connections
{
	/// <summary>
	/// The connection to LanbeNo
	/// </summary>
	public abstract class Connection : WPModule
	{
		ConnectionState m_state;
		ErrorCode m_code;

		/// <summary>
		/// The name of the module
		/// </summary>
		public override string ModuleName { get { return GetType().Name; } }
		/// <summary>
		/// The current connection state
		/// </summary>
		public ConnectionState State { get { return m_state; } }
		/// <summary>
		/// The current state code
		/// </summary>
		public ErrorCode StateCode { get { return m_code; } }
		/// <summary>
		/// Whether messages can be sent asynchronously
		/// </summary>
		public bool AsyncSend { get; set; }

		/// <summary>
		/// Override this to return whether the instance can be disposed when the connection property changes
		/// </summary>
		protected override bool CanDisposePropertyChanged { get { return m_state == ConnectionState.Closed; } }
		/// <summary>
		/// The current credentials
		/// </summary>
		internal abstract ICredentials Credentials { get; }

		/// <summary>
		/// The internal constructor means only types in this assembly can derive.
		/// </summary>
		internal Connection(LogWriter log, WPContext cx) : base(log, cx) { }

		/// <summary>
		/// Each transport serves two profiles. Any other profile throws NotSupportedException
		/// rather than returning null.
		/// </summary>
		internal static Connection Create(LogWriter log, WPContext cx, WPPlatformSettings settings) {
			switch (settings.Profile) {
				case CommunicationProfile.WebSocket_JsonRpc:
				case CommunicationProfile.WebSocketSecure_JsonRpc:
					return new WebSocketConnection(log, cx);
				case CommunicationProfile.HttpLongPolling_JsonRpc:
				case CommunicationProfile.HttpsLongPolling_JsonRpc:
					return new LongPollingConnection(log, cx);
				default:
					throw new NotSupportedException("profile not supported: " + settings.Profile.ToString());
			}
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		/// <returns>A WPResult indicating success or failure and, in the case of failure, an error code</returns>
		public abstract Task<WPResult> CloseAsync();
		/// <summary>
		/// Opens the connection using the indicated credentials
		/// </summary>
		/// <param name="credentials">The credentials to use</param>
		/// <param name="cancellationToken">A CancellationToken to observe</param>
		/// <returns>A WPResult indicating success or failure and, in the case of failure, an error code</returns>
		public abstract Task<WPResult> OpenAsync(ICredentials credentials, CancellationToken cancellationToken = default);
		/// <summary>
		/// Sends the indicated message
		/// </summary>
		/// <typeparam name="T">The response type</typeparam>
		/// <param name="caller">The caller of the send</param>
		/// <param name="request">The request to send</param>
		/// <param name="cancellationToken">A CancellationToken to observe</param>
		/// <param name="callerName">The name of the calling member</param>
		/// <returns>The response to the message or exception</returns>
		internal abstract Task<SendResult<T>> SendAsync<T>(object caller, WPRequest<T> request, CancellationToken cancellationToken = default, [CallerMemberName] string callerName = null) where T : WPResponse;
		/// <summary>
		/// Dispatches the indicated notification
		/// </summary>
		/// <param name="notification">The notification</param>
		internal void NotificationReceived(WPNotification notification) {
			// Any exception from the context's handling is logged and swallowed here, so it never
			// reaches the transport that delivered the notification.
			try {
				p_Context.NotificationReceived(notification);
			} catch (Exception x) {
				p_Log.Error("error when processing notification: {0}".f(notification.GetType()), x);
			}
		}

		[TODO]
		internal virtual void UpdateCredentialsSecret(string secret) { }

		/// <summary>
		/// The disposer
		/// </summary>
		/// <param name="disposing">Whether the release is due to a call to Dispose()</param>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
		}
		/// <summary>
		/// Sets the connection state
		/// </summary>
		/// <param name="state">The state to set</param>
		/// <param name="code">The optional error code</param>
		protected void SetState(ConnectionState state, ErrorCode code = ErrorCode.Success) {
			// The level checks skip building the message text when that log level is off.
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("SetState({0}, {1})".f(state, code));
			// Repeating the current state only replaces the code, and PropertyChanged is not
			// raised, so a code change on its own reaches no listener.
			if (m_state == state) {
				m_code = code;
				return;
			}
			if (p_Log.IsDebugEnabled)
				p_Log.Debug("state changing from {0} to {1}".f(m_state, state));
			// Code and state are both stored before the event fires, so handlers that read State
			// and StateCode see the new pair.
			m_code = code;
			m_state = state;
			InvokePropertyChanged(nameof(State));
			// A disposed instance keeps its handlers until it reaches Closed, which matches
			// CanDisposePropertyChanged, and Closed listeners are still notified first.
			if (Disposed && m_state == ConnectionState.Closed)
				DisposePropertyChanged();
		}
	}
}
