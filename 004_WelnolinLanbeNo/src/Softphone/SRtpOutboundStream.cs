/*
 * Exposes an RTP line as a writable media stream. Each written frame is sent through the RTP
 * manager with the line's SSRC and payload type plus the frame's sequence number, timestamp, data
 * and marker flag. Test always reports Synchronous, and Dispose does nothing.
 */
using System;
using Welnolin.LanbeNo.Softphone.Rtp;
using Welnolin.LanbeNo.Telephony;
using Welnolin.Media;

namespace Welnolin.LanbeNo.Softphone
{
	internal sealed class SRtpOutboundStream : MediaStream, IDisposable
	{
		private readonly SPRtpLine m_Line;
		private readonly SPRtpManager m_Rtp;

		public SRtpOutboundStream(SPRtpLine line, SPRtpManager rtp)
		{
			Constraints.NotNull(line, nameof(line));
			Constraints.NotNull(rtp, nameof(rtp));

			m_Line = line;
			m_Rtp = rtp;
		}

		public void Dispose()
		{
		}

		public MediaFrameResult Test(MediaFrame frame)
		{
			return MediaFrameResult.Synchronous;
		}

		public MediaFrameResult Write(MediaFrame frame)
		{
			// The timestamp is narrowed to uint because RTP carries 32-bit timestamps. The
			// manager's result is returned unchanged.
			return m_Rtp.SendRtpPacket(m_Line.SSRC, frame.SequenceNumber, (uint)frame.Timestamp, m_Line.PayloadType, frame.Data, frame.HasMarker);
		}
	}
}
