namespace Welnolin.LanbeNo.Softphone.Rtp
{
	/// <summary>
	/// Server object that gives the RTP source id and payload type the client sends its audio with.
	/// </summary>
	internal sealed class SPRtpLine : WPObject<SPPermission>
	{
		internal const string NAME = "SPRtpLine";

		private byte m_payloadType;
		private uint m_ssrc;

		public override string ObjectType => NAME;

		public byte PayloadType
		{
			get => m_payloadType;
			internal set => SetPropertyEquatableStruct(ref m_payloadType, value);
		}

		public uint SSRC
		{
			get => m_ssrc;
			internal set => SetPropertyEquatableStruct(ref m_ssrc, value);
		}

		public SPRtpLine(LogWriter log, WPContext cx) : base(log, cx)
		{
		}
	}
}
