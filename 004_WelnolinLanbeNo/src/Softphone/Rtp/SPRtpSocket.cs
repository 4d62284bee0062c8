/*
 * Base class for the RTP transports held by the manager, owning what they share: the enabled flag,
 * connection state, remote and local endpoints, the send lock and the counters. Subclasses supply
 * the send buffer, sending, initialization, disposal and two hooks, and SetRemoteEndPoint and
 * NotifyChanged call those hooks before doing their own work. Changes to Enabled, State and
 * RemoteEndPoint go through NotifyChanged, which runs PropertyChangedInternal before raising
 * PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Net;
using Welnolin.Net;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.Sessions;
namespace Welnolin.LanbeNo.Softphone.Rtp
{
	internal abstract partial class SPRtpSocket : SPMediaTransport, INotifyPropertyChanged, SPRtpSocketWriter, System.IDisposable
	{
		private bool m_disposed;

		protected readonly LogWriter p_Log;

		protected readonly SPRtpManager p_Manager;

		protected readonly SPRtpSocketStatistics p_Statistics = new SPRtpSocketStatistics();

		private bool m_enabled = true;

		/// <summary>
		/// The manager locks this around GetSendBuffer and SendBuffer, so one packet is fully
		/// written before another starts.
		/// </summary>
		private readonly object m_sendLock = new object();

		private TransportAddress m_remoteEndPoint;

		private IPEndPoint m_localEndPoint;

		private ConnectionState m_state;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Reads false once disposed. After disposal the setter still accepts false but ignores
		/// true, and it notifies only when the value really changes.
		/// </summary>
		public bool Enabled
		{
			get
			{
				if (!m_disposed)
				{
					return m_enabled;
				}
				return false;
			}
			set
			{
				if (m_enabled != value && (!value || !m_disposed))
				{
					m_enabled = value;
					NotifyChanged("Enabled");
				}
			}
		}

		public bool IsDisposed => m_disposed;

		public TransportAddress RemoteEndPoint => m_remoteEndPoint;

		public IPEndPoint LocalEndpoint => m_localEndPoint;

		public object SendLock => m_sendLock;

		public ConnectionState State
		{
			get
			{
				return m_state;
			}
			protected set
			{
				if (m_state != value)
				{
					m_state = value;
					NotifyChanged("State");
				}
			}
		}

		public abstract string DisplayName { get; }

		public abstract string TransportName { get; }

		protected SPRtpSocket(LogWriter log, SPRtpManager manager)
		{
			Constraints.NotNull(log, "log");
			Constraints.NotNull(manager, "manager");
			p_Log = log;
			p_Manager = manager;
		}

		~SPRtpSocket()
		{
			Dispose(disposing: false);
		}

		public abstract System.ArraySegment<byte> GetSendBuffer();

		/// <summary>
		/// m_disposed is set before Enabled = false, so Enabled cannot be switched back on. The
		/// Enabled notification still reaches subscribers because PropertyChanged is cleared only
		/// afterwards, and a second call only logs.
		/// </summary>
		public void Dispose()
		{
			p_Log.Verbose("Dispose()");
			if (!m_disposed)
			{
				m_disposed = true;
				Enabled = false;
				PropertyChanged = null;
				Dispose(disposing: true);
				GC.SuppressFinalize(this);
			}
		}

		public void Initialize()
		{
			InitializeInternal();
		}

		public virtual void PongReceived()
		{
		}

		/// <summary>
		/// The subclass hook runs first. The local endpoint pairs the routed local address with the
		/// remote port, and it keeps its previous value when host is blank or the query returns no
		/// parseable address. A failing query is logged, and the remote endpoint is still stored
		/// and announced.
		/// </summary>
		public void SetRemoteEndPoint(string host, int port)
		{
			SetRemoteEndPointInternal(host, port);
			try
			{
				if (!string.IsNullOrWhiteSpace(host) && System.Net.IPAddress.TryParse(Platform.Current.Networking.QueryLocalRouteAddress(host, AF.Unspecified), out IPAddress result))
				{
					m_localEndPoint = new IPEndPoint(result, port);
				}
			}
			catch (Exception ex)
			{
				p_Log.Error("Error when Queryint local route address for host: " + host, ex);
			}
			m_remoteEndPoint = (string.IsNullOrEmpty(host) ? TransportAddress.Empty : new TransportAddress(host, port));
			NotifyChanged("RemoteEndPoint");
		}

		public abstract bool SendBuffer(System.ArraySegment<byte> data);

		public Snapshot SnapshotStatistics()
		{
			// Returns the live counter object, so readers see later updates rather than a frozen
			// copy.
			return p_Statistics;
		}

		protected abstract void Dispose(bool disposing);

		protected abstract void InitializeInternal();

		protected void NotifyChanged(string propertyName)
		{
			PropertyChangedInternal(propertyName);
			PropertyChangedEventHandler propertyChanged = PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		protected abstract void PropertyChangedInternal(string propertyName);

		protected abstract void SetRemoteEndPointInternal(string host, int port);
	}

}
