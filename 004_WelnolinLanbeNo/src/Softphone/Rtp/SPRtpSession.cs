/*
 * Forwards incoming RTP packets of the manager's audio payload type into the media stream set
 * through SetReceivingStream, and drops every packet until a stream is set. Each packet becomes a
 * MediaFrame whose flags mark a set marker bit and a change of sender SSRC. The stream tests each
 * frame before it is written.
 */
using System;
using Welnolin.Media;

using FrameFlags = Welnolin.Media.MediaFrameFlag;

namespace Welnolin.LanbeNo.Softphone.Rtp;

internal sealed class SPRtpSession
{
    private const int TooLateThreshold = 10;

    private readonly LogWriter m_Log;
    private readonly SPRtpManager m_Manager;
    private MediaStream m_OutputStream;
    private uint m_lastReceivedSsrc;
    private bool m_lastWasTooLate;
    private int m_tooLateCounter;

    private bool m_forceReset;

    public readonly uint SSRC;

    public SPRtpSession(LogWriter log, SPRtpManager manager, uint ssrc)
    {
        m_Log = log;
        m_Manager = manager;
        SSRC = ssrc;
    }

    public void ReceivePacket(uint ssrc, ushort seqno, uint ts, byte pt, ArraySegment<byte> pl, bool marker)
    {
        if (m_OutputStream == null)
            return;

        var flags = FrameFlags.None;
        if (marker)
            flags |= FrameFlags.Discontinuity;

        // The tracked SSRC starts at 0, so the first packet gets the flag unless its own SSRC is
        // 0.
        if (m_lastReceivedSsrc != ssrc)
        {
            m_lastReceivedSsrc = ssrc;
            flags |= FrameFlags.DuplicateTimestamp;
        }

        // The SSRC is recorded before this payload type check, so a packet of another type still
        // updates the tracked sender.
        if (m_Manager.AudioPT != pt)
            return;

        var frame = new MediaFrame(pl, ts, seqno, flags);

        var rv = m_OutputStream.Test(frame);
        // The first TooLate result starts the counter at 1. Later TooLate results, while the flag
        // is set, only add to the counter and drop the frame.
        if (rv == MediaFrameResult.TooLate)
        {
            if (m_lastWasTooLate)
            {
                m_tooLateCounter += 1;
                return;
            }
            else
            {
                m_tooLateCounter = 1;
                m_lastWasTooLate = true;
            }
        }

        // Only an Ok test result leads to a write; TooLate and any other result discard the frame.
        if (rv == MediaFrameResult.Ok)
            rv = m_OutputStream.Write(frame);
    }

    [TODO("SetTargetStream?")]
    [TODO("This is actually the receiving stream")]
    public void SetReceivingStream(MediaStream stream)
    {
        m_OutputStream = stream;
    }
}
