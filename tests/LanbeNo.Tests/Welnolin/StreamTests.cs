using System.IO;
using Welnolin.IO;
using Xunit;

namespace LanbeNo.Tests.Welnolin
{
    public class StreamTests
    {
        [Fact]
        public void CollectionReadsStreamsInTurnAndReportsProgress()
        {
            var progress = new System.Collections.Generic.List<StreamProgress>();
            var files = new StreamCollection(new Stream[] { new MemoryStream(new byte[] { 1, 2 }), new MemoryStream(new byte[] { 3 }) });
            // Passing the collection's length, here 3 bytes in total, lets progress reach 100
            // percent once both streams are read.
            var stream = new StreamWithProgress(files, false, files.Length, new SyncProgress(progress.Add));

            var copy = new MemoryStream();
            // A buffer of 2 ends the first read exactly at the first stream's end, so the next
            // read has to move on to the second stream.
            stream.CopyTo(copy, 2);

            Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
            Assert.Equal(100.0, progress[progress.Count - 1].Percentage);
        }

        // The playback jitter buffer skips a backlog by moving the spool's read position; a move
        // onto the ring's end goes on from its start.
        [Fact]
        public void SpoolReadPositionMovedOntoTheEndWrapsToTheStart()
        {
            var spool = new MemorySpool(8);
            spool.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6);
            spool.Read(new byte[2], 0, 2);
            spool.Write(new byte[] { 7, 8, 9, 10 }, 0, 4);

            // In the 8-byte ring, bytes 9 and 10 wrapped to slots 0 and 1. The read position moves
            // from 2 to 8, the ring's end, which goes on at slot 0 and gives 9.
            spool.ReadStream.Position += 6;

            Assert.Equal(9, spool.ReadByte());
        }

        private sealed class SyncProgress : System.IProgress<StreamProgress>
        {
            private readonly System.Action<StreamProgress> m_Report;
            public SyncProgress(System.Action<StreamProgress> report) { m_Report = report; }
            public void Report(StreamProgress value) => m_Report(value);
        }
    }
}
