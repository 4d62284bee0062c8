/*
 * Wraps a System.Net socket of a chosen address family with the parts TCP and UDP sockets share:
 * buffer-size options, the local endpoint, and opt-in port mapping and QoS. Turning UsePortMapper
 * or UseQoS on calls setup hooks that subclasses implement against their remote endpoint, ending
 * in SetupPortMapping(IPEndPoint). Turning them off, ReleaseResources and Dispose release what was
 * set up. The current port mapping is the state carried between setup and release.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Welnolin;
using Welnolin.Net;

namespace Welnolin.Runtime.Platform.Common._Net
{
	internal abstract class _Socket : RuntimeObject, Welnolin.Net.Socket
	{
		private readonly AF m_af;
		/// <summary>
		/// Mapping currently registered with the platform port mapper; null when none is active.
		/// </summary>
		private PortMapping m_CurrentPortMapping;
		protected readonly System.Net.Sockets.Socket p_Socket;
		private bool m_usePortMapper;
		private bool m_useQoS;
		protected _Socket(RuntimeObjectArgs args, AF af, SocketType socketType, ProtocolType protocolType) : base(args)
		{
			m_af = af;
			p_Socket = new System.Net.Sockets.Socket(_Utility.Convert(m_af), socketType, protocolType);
		}
		public AF AddressFamily
		{
			get
			{
				return m_af;
			}
		}
		/// <summary>
		/// Returns Empty instead of throwing when the socket has no local endpoint (unbound) or
		/// reading the property throws.
		/// </summary>
		public TransportAddress LocalEndPoint
		{
			get
			{
				IPEndPoint ep;
				try
				{
					ep = p_Socket.LocalEndPoint as IPEndPoint;
				}
				catch
				{
					return TransportAddress.Empty;
				}
				if (ep == null)
					return TransportAddress.Empty;
				return new TransportAddress(ep.Address.ToString(), ep.Port);
			}
		}
		public int GetSocketOption(SocketOption option)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("GetSocketOption({0})", new object[] { option }));

			int optval = 0;
			// Options other than the two buffer sizes fall through and report 0.
			switch (option)
			{
				case SocketOption.ReceiveBufferSize:
					optval = Convert.ToInt32(p_Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer));
					break;
				case SocketOption.SendBufferSize:
					optval = Convert.ToInt32(p_Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer));
					break;
			}

			if (p_Log.IsDebugEnabled)
				p_Log.Debug(string.Format("GetSocketOption({0}) = {1}", new object[] { option, optval }));

			return optval;
		}
		public bool UsePortMapper
		{
			get
			{
				return m_usePortMapper;
			}
			set
			{
				// Only a change of value acts, so setting the same value twice does not set up or
				// release anything twice; enabling on a platform without the feature throws before
				// any state changes.
				if (m_usePortMapper != value)
				{
					if (value && !CurrentPlatform.Supports(PlatformFeature.PortMapper))
						throw new NotSupportedException();

					if (p_Log.IsVerboseEnabled)
						p_Log.Verbose(string.Format("UsePortMapper={0}", value));

					m_usePortMapper = value;

					if (value)
						SetupPortMapping();
					else
						ReleasePortMapping();
				}
			}
		}
		public bool UseQoS
		{
			get
			{
				return m_useQoS;
			}
			set
			{
				if (m_useQoS != value)
				{
					if (value && !CurrentPlatform.Supports(PlatformFeature.QoS))
						throw new NotSupportedException();

					if (p_Log.IsVerboseEnabled)
						p_Log.Verbose(string.Format("UseQoS={0}", value));

					m_useQoS = value;

					if (value)
						SetupQoS();
					else
						ReleaseQoS();
				}
			}
		}
		protected abstract void SetupPortMapping();
		public void SetSocketOption(SocketOption option, int value)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("SetSocketOption({0}, {1})", option, value));

			switch (option)
			{
				case SocketOption.ReceiveBufferSize:
					p_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, value);
					break;
				case SocketOption.SendBufferSize:
					p_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, value);
					break;
			}
		}
		protected PortMapping CreatePortMapping(IPEndPoint remoteEP)
		{
			IPEndPoint localEP = p_Socket.LocalEndPoint as IPEndPoint;
			// An unbound socket has no local endpoint and yields no mapping.
			if (localEP == null)
				return null;

			if (localEP.Address.Equals(IPAddress.Any) || localEP.Address.Equals(IPAddress.IPv6Any))
			{
				// socket is bound to any address
				string localAddress = CurrentPlatform.Networking.QueryLocalRouteAddress(remoteEP.Address.ToString(), m_af);
				if (!String.IsNullOrEmpty(localAddress))
				{
					p_Log.Info(string.Format("using local address '{0}' for port mapping against: {1}", localAddress, remoteEP));
					localEP = new IPEndPoint(IPAddress.Parse(localAddress), localEP.Port);
				}
			}

			return new PortMapping(localEP.ToTransportAddress(), remoteEP.ToTransportAddress(), Transport, "Welnolin " + Welnolin.Platform.Current.Settings.ApplicationName);
		}
		protected override void Dispose(bool disposing)
		{
			// Port mapping and QoS are released only while their flags are still set; then a
			// connected socket is shut down and the socket closed, with the using block also
			// disposing it.
			base.Dispose(disposing);
			if (disposing)
			{
				if (UsePortMapper)
					ReleasePortMapping();

				if (UseQoS)
					ReleaseQoS();

				using (p_Socket)
				{
					if (p_Socket.Connected)
						p_Socket.Shutdown(SocketShutdown.Both);

					p_Socket.Close();
				}
			}
		}
		protected void ReleasePortMapping()
		{
			// The field is cleared before removal, so a repeated release does nothing, and invalid
			// mappings are dropped without calling the port mapper.
			PortMapping portMapping = m_CurrentPortMapping;
			if (portMapping == null)
				return;

			m_CurrentPortMapping = null;

			if (portMapping.IsValid)
				CurrentPlatform.Networking.PortMapper.Remove(portMapping);
		}
		protected virtual void ReleaseQoS()
		{
		}
		protected void ReleaseResources()
		{
			p_Log.Verbose("ReleaseResources()");

			ReleaseQoS();
			ReleasePortMapping();
		}
		protected abstract Transport Transport
		{
			get;
		}
		protected void SetupPortMapping(IPEndPoint remoteEP)
		{
			PortMapping pm = CreatePortMapping(remoteEP);

			// An equal existing mapping is kept and not added again; a different one, or no new
			// mapping at all, removes the old one first. Only a new mapping is stored and added.
			if (m_CurrentPortMapping != null)
			{
				if (pm == null || !pm.Equals(m_CurrentPortMapping))
				{
					CurrentPlatform.Networking.PortMapper.Remove(m_CurrentPortMapping);
					m_CurrentPortMapping = null;
				}
				else
				{
					pm = null;
				}
			}

			if (pm != null)
				CurrentPlatform.Networking.PortMapper.Add(m_CurrentPortMapping = pm);
		}
		protected virtual void SetupQoS()
		{
		}
	}
}
