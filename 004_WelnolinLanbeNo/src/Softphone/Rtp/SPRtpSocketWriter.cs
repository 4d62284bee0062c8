/*
 * RTP send contract: a lock object, a send buffer, and a send call that returns a Boolean.
 */
using System;

namespace Welnolin.LanbeNo.Softphone.Rtp
{
	interface SPRtpSocketWriter
	{
		Object SendLock { get; }

		ArraySegment<Byte> GetSendBuffer();

		Boolean SendBuffer(ArraySegment<Byte> data);
	}
}
