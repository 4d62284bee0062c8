/*
 * Keeps one QoS flow per TCP socket: SetupQoS gets it from _QoSHandler.Instance for p_Socket and
 * the remote endpoint, and ReleaseQoS disposes it.
 */
using System.Net;
using System.Threading;
using Welnolin.Net;
using Welnolin.Runtime.Platform.Common._Net;
using System;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net
{
	internal sealed class _TcpSocket : _TcpSocketNet35
	{
		public _TcpSocket(Welnolin.Runtime.RuntimeObjectArgs args, AF af, TcpSocketDataHandler dataHandler)
			: base(args, af, dataHandler) { }

		private System.IDisposable m_QoSFlow;
		protected override void ReleaseQoS()
		{
			System.IDisposable qosFlow = m_QoSFlow;
			if (qosFlow == null)
				return;
			qosFlow.Dispose();
			// Clears the field only if it still holds the flow just disposed, so a newer flow
			// stored meanwhile stays in place.
			Interlocked.CompareExchange(ref m_QoSFlow, null, qosFlow);
		}

		protected override void SetupQoS(IPEndPoint localEP, IPEndPoint remoteEP)
		{
			ReleaseQoS();
			m_QoSFlow = _QoSHandler.Instance.Setup(p_Socket, remoteEP);
		}
	}
}
