/*
 * Keeps running send and receive totals of bytes and packets, plus a ring of the last 500 received
 * packets. Each ring entry holds a sequence number and an arrival time in milliseconds from a
 * stopwatch. PacketReceived fills the ring and returns true, at most once per five seconds after
 * the ring has filled, to signal that a report is due. GetReceiverStatistics then walks the ring
 * to count sequence breaks and derive the times between arrivals. Reset clears all counters and
 * restarts the clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Welnolin.LanbeNo.Softphone.Rtp;

[TODO("RTCP measurements")]
internal sealed class SPRtpSocketStatistics
{
    private const int PacketHistory = 500;
    private const int UpdateIntervalSeconds = 5;

    /// <summary>
    /// Scratch array that each GetReceiverStatistics call reuses to hold the deltas of consecutive
    /// packets.
    /// </summary>
    private int[] m_deltas = new int[PacketHistory];
    private DateTime m_nextUpdateUtc;
    private int m_packetIndex;
    private Packet[] m_packets = new Packet[PacketHistory];
    private readonly Stopwatch m_Stopwatch;
    private uint m_totalReceiverOctetCount;
    private uint m_totalReceiverPacketCount;
    private uint m_totalSenderOctetCount;
    private uint m_totalSenderPacketCount;

    public SPRtpSocketStatistics()
    {
        m_Stopwatch = Stopwatch.StartNew();
    }

    public Stat GetReceiverStatistics()
    {
        var ident = new Stat();

        bool first = true;
        int minDelta = Int32.MaxValue;
        int maxDelta = Int32.MinValue;

        int index = 0;
        var ts_deltas = m_deltas;

        int count = 0;


        Packet previous = default(Packet);

        foreach (var packet in GetReceivedPackets())
        {
            count++;

            if (first)
            {
                first = false;
            }
            else if (previous.Seqno != (ushort)(packet.Seqno - 1))
            {
                ident.DroppedPackets += 1;
            }
            else
            {
                // TS is the stopwatch arrival time, so delta is the gap between arrivals in
                // milliseconds.
                int delta = (int)(packet.TS - previous.TS);
                if (delta < minDelta)
                    minDelta = delta;
                if (delta > maxDelta)
                    maxDelta = delta;

                ts_deltas[index++] = delta;
            }

            previous = packet;
        }

        // Reports the ring size once more than 500 packets have arrived, not the number of entries
        // actually walked.
        ident.PacketsInspected = (int)((m_totalReceiverPacketCount > PacketHistory) ? PacketHistory : m_totalReceiverPacketCount);
        ident.MinDelta = minDelta;
        ident.MaxDelta = maxDelta;
        ident.TotalOctetCount = m_totalReceiverOctetCount;
        ident.TotalPacketCount = m_totalReceiverPacketCount;

        // If no consecutive pair was found, AverageDelta stays 0, MinDelta stays Int32.MaxValue
        // and MaxDelta stays Int32.MinValue. The average uses integer division: deltas 20, 20 and
        // 21 give 61 / 3 = 20.
        if (index > 0)
        {
            int sum = 0;
            for (int i = 0; i < index; i++)
            {
                sum += ts_deltas[i];
            }

            ident.AverageDelta = sum / index;
        }

        return ident;
    }

    public bool PacketReceived(ushort seqno, uint ts, uint octetCount)
    {
        m_totalReceiverPacketCount += 1;
        m_totalReceiverOctetCount += octetCount;

        // The ts argument is not stored; the entry keeps the arrival time instead. The slot is the
        // index modulo 500, so the 501st packet overwrites slot 0.
        m_packets[m_packetIndex++ % PacketHistory] = new Packet(seqno, m_Stopwatch.ElapsedMilliseconds);

        // m_nextUpdateUtc starts at its default, so the first call after more than 500 packets
        // returns true at once.
        if (m_totalReceiverPacketCount > PacketHistory && m_nextUpdateUtc < DateTime.UtcNow)
        {
            m_nextUpdateUtc = DateTime.UtcNow.AddSeconds(UpdateIntervalSeconds);
            return true;
        }

        return false;
    }

    public void PacketSent(ushort seqno, uint ts, uint octetCount)
    {
        m_totalSenderPacketCount += 1;
        m_totalSenderOctetCount += octetCount;
    }

    public void Reset()
    {
        m_Stopwatch.Restart();
        m_packetIndex = 0;
        Array.Clear(m_deltas, 0, m_deltas.Length);
        Array.Clear(m_packets, 0, m_packets.Length);
        m_nextUpdateUtc = default(DateTime);

        m_totalReceiverOctetCount = 0;
        m_totalReceiverPacketCount = 0;
        m_totalSenderOctetCount = 0;
        m_totalSenderPacketCount = 0;
    }

    private IEnumerable<Packet> GetReceivedPackets()
    {
        int i;
        // Example: after 1203 packets m_packetIndex is 1203 and start is 204, so the full ring
        // yields slots 204 to 499 and then 0 to 202, leaving out slot 203. With 10 packets start
        // is 11, the first loop is skipped, and slots 0 to 9 are yielded.
        int start = (m_packetIndex % PacketHistory) + 1;
        if (start >= PacketHistory)
            start = 0;

        if (PacketHistory <= m_totalReceiverPacketCount)
        {
            for (i = start; i < PacketHistory; i++)
                yield return m_packets[i];
        }

        int end = start - 1;
        for (i = 0; i < end; i++)
            yield return m_packets[i];
    }

    private struct Packet
    {
        public readonly ushort Seqno;
        public readonly long TS;

        public Packet(ushort seqno, long ts)
        {
            Seqno = seqno;
            TS = ts;
        }
    }

    public sealed class Stat
    {
        public int AverageDelta;
        public int DroppedPackets;
        public int PacketsInspected;
        public int MinDelta;
        public int MaxDelta;
        public uint TotalOctetCount;
        public uint TotalPacketCount;

        public override string ToString()
        {
            return "AverageDelta=" + AverageDelta.ToString()
                + " DroppedPackets=" + DroppedPackets.ToString()
                + " PacketsInspected=" + PacketsInspected.ToString()
                + " MinDelta=" + MinDelta.ToString()
                + " MaxDelta=" + MaxDelta.ToString()
                + " TotalOctetCount=" + TotalOctetCount.ToString()
                + " TotalPacketCount=" + TotalPacketCount.ToString();
        }
    }
}
