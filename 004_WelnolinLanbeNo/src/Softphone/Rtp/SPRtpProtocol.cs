namespace Welnolin.LanbeNo.Softphone.Rtp
{
	/// <summary>
	/// Server object that gives the server's RTP end point and the transport ("udp", "tcp", "ws").
	/// </summary>
	internal sealed class SPRtpProtocol : WPObject<SPPermission>
	{
		internal const string NAME = "SPRtpProtocol";

		private string m_host;
		private int m_port;
		private string m_transport;

		public override string ObjectType => NAME;

		public string Host
		{
			get => m_host;
			internal set => SetPropertyEquatable(ref m_host, value);
		}

		public int Port
		{
			get => m_port;
			internal set => SetPropertyEquatableStruct(ref m_port, value);
		}

		public string Transport
		{
			get => m_transport;
			internal set => SetPropertyEquatable(ref m_transport, value);
		}

		public SPRtpProtocol(LogWriter log, WPContext cx) : base(log, cx)
		{
		}
	}
}
