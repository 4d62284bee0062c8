/*
 * Buffers captured PCM audio frames in a two-second circular byte array and tracks them as a
 * linked list of 200 pooled Frame objects, ordered by sequence number. Write copies each frame's
 * bytes into the ring and appends it or inserts it in order. Read derives a reader position in
 * samples from a stopwatch started on the first write, minus a jitter offset. It then walks unread
 * frames, copying bytes and turning consumed frames into history frames, which ReleaseFrames later
 * frees once older than one second of samples. Write and read outcome counters feed
 * CalculateJitterTiming, which moves the offset in 25 ms steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Welnolin.Auxiliary;
using Welnolin.Collections.Specialized;
using Welnolin.Threading;

namespace Welnolin.Media {
	/// <summary>
	/// A jitter buffer optimized for capture devices.
	/// </summary>
	public sealed class MediaCaptureJitterBuffer: MediaJitterBuffer, PropertyProvider {
		/// <summary>
		/// Jitter bounds and step are in milliseconds and become sample counts; at 48000 Hz (48
		/// samples per ms) the offset starts at 2400 samples and may grow toward 13200.
		/// </summary>
		const int MinimumJitter = 50;
		const int MaximumJitter = 275;
		const int JitterIncrement = 25;

		/// <summary>
		/// Earliest time the jitter offset may change again; the default DateTime value lets the
		/// first call through.
		/// </summary>
		DateTime m_nextJitterUpdate;

		#region Constructors
		
		public MediaCaptureJitterBuffer(int sampleRate, int bitsPersample, int channels) {

			Constraints.PositiveInteger(sampleRate, "sampleRate");
			Constraints.PositiveInteger(bitsPersample, "bitsPersample");
			Constraints.PositiveInteger(channels, "channels");

			this.m_sampleRate = sampleRate;
			this.m_bitsPerSample = bitsPersample;
			// Whole bytes per sample, so 16 bits gives 2.
			this.m_bytesPerSample = bitsPersample / 8;
			this.m_channels = channels;

			// Bytes per sample frame across all channels, e.g. 16-bit stereo gives 4.
			this.m_blockAlignment = this.m_bytesPerSample * this.m_channels;
			// Integer division, so a rate below 1000 Hz gives zero, and the jitter bounds
			// and the interpolation buffer size become zero.
			// 44100 Hz gives 44, not 44.1.
			this.m_samplesPerMillisecond = sampleRate / 1000;
			// Holds m_interpolationTimeMilliseconds of samples for one channel, e.g. 48 * 2 * 100
			// = 9600 bytes at 48 kHz 16-bit; the channel count does not enter here.
			this.m_interpolationBuffer = new byte[m_samplesPerMillisecond * this.m_bytesPerSample * this.m_interpolationTimeMilliseconds];

			// At 48 kHz, 16-bit stereo this is 48000 * 2 * 2 * 2 = 384000 bytes; Write wraps its
			// byte offset modulo this length.
			this.m_bufferLength = this.m_sampleRate * this.m_channels * this.m_bytesPerSample * 2; // 2 seconds.
			this.m_buffer = new byte[this.m_bufferLength];
			// One second of samples; ReleaseFrames subtracts this from the reader timestamp to
			// decide which history frames to free.
			this.m_frameHistoryTime = this.m_sampleRate;
			this.m_readTsOffsetMin = m_samplesPerMillisecond * MinimumJitter;
			this.m_readTsOffset = m_readTsOffsetMin;
			this.m_readTsOffsetMax = m_samplesPerMillisecond * MaximumJitter;

			// The pool size is fixed, so at most 200 frames, live or history, can exist at once;
			// Write reports BufferOverflow when the next pool slot is still in use.
			int count = 200;
			m_FramePool = new Frame[count];
			for(int i = 0; i < count; i++) {
				m_FramePool[i] = new Frame();
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Builds a text snapshot of the frame list from m_FrameFirst and the three list heads, at
		/// most as often as m_TBL allows.
		/// </summary>
		void DumpFrames() {

			Frame next = m_FrameFirst;
			if(next == null) {
				return;
			}

			if(!m_TBL.ShouldContinue()) {
				return;
			}

			StringBuilder sb = new StringBuilder();
			do {
				sb.Append(next.ToString()).Append(" | ");
				next = next.Next;
			} while(next != null);

			sb.Append("m_FrameFirst=").Append(m_FrameFirst?.ToString());
			sb.Append(" m_FrameFirstNormal=").Append(m_FrameFirstNormal?.ToString());
			sb.Append(" m_FrameLast=").Append(m_FrameLast?.ToString());
		}

		/// <summary>
		/// Runs at most once per second. If 25% or more of writes were too late or overflowed, the
		/// offset grows by 25 ms; if none were, and at least 90% of reads succeeded, it shrinks by
		/// 25 ms. At 48 kHz a step is 1200 samples.
		/// </summary>
		void CalculateJitterTiming() {
			DateTime now = DateTime.UtcNow;
			if(now < this.m_nextJitterUpdate) {
				return;
			}

			this.m_nextJitterUpdate = now.AddSeconds(1);

			float totalWriteUpdateCount = this.m_writeTotalCounter, tooLateWriteUpdateCount = this.m_writeTooLateCounter;
			if(totalWriteUpdateCount > 0) {
				
				float droppedFramePercentage = (tooLateWriteUpdateCount / totalWriteUpdateCount) * 100;
				if(droppedFramePercentage >= 25) {

					if(this.m_readTsOffset < this.m_readTsOffsetMax) {
						this.m_readTsOffset += GetSamplesFromMilliseconds(JitterIncrement);
					}
				
				} else if (droppedFramePercentage == 0) {

					if(this.m_readTsOffset > this.m_readTsOffsetMin) {

						// With no reads yet both counts are zero, the float division gives NaN,
						// and the 90% test fails, so the offset stays.
						float totalReadUpdateCount = this.m_readTotalCounter, successReadUpdateCount = this.m_readSuccessCounter;
						float successFramePercentage = (successReadUpdateCount / totalReadUpdateCount) * 100;

						if(successFramePercentage >= 90) {
							this.m_readTsOffset -= GetSamplesFromMilliseconds(JitterIncrement);
						}
					}
				}
			}

			// Only the write counters restart each interval; the read counters keep growing, so
			// the read success rate is cumulative.
			this.m_writeTotalCounter = this.m_writeTooLateCounter = this.m_writeSuccessCounter = 0;
		}

		/// <summary>
		/// Hands out pool slots round-robin, whatever their state; callers must check State. After
		/// index 199 it returns slot 0 and sets the next index to 1.
		/// </summary>
		Frame GetFreeFrame() {
			int index;
			if(this.m_framePoolIndex < this.m_FramePool.Length) {
				index = this.m_framePoolIndex++;
			} else {
				index = 0;
				this.m_framePoolIndex = 1;
			}

			return this.m_FramePool[index];
		}

		/// <summary>
		/// Widens the window by the interpolation factor, moves the timestamp back by that many
		/// samples and reads history frames backward into m_interpolationBuffer. If that read does
		/// not succeed, the caller's original result is returned. Otherwise count is restored and
		/// the bytes are processed by bit depth, and for depths other than 8 or 16 the history read
		/// result is returned.
		/// </summary>
		MediaFrameResult Interpolate(byte[] buffer, int offset, ref int count, long ts, int samples, int originalCount, MediaFrameResult originalResult) {

			int factor = this.m_interpolationFactor;
			samples *= factor;
			ts -= samples;

			byte[] data = this.m_interpolationBuffer;
			int innerCount = count * factor;

			MediaFrameResult result = Read(m_FrameFirstNormal, data, 0, ref innerCount, ts, samples, FrameState.History); // find previous ones.
			if(result != MediaFrameResult.Success) {
				return originalResult;
			}

			count = originalCount;
			if(this.m_bitsPerSample == 8) {
				result = Interpolate8(buffer, offset, count, data, samples, factor);
			} else if(m_bitsPerSample == 16) {
				result = Interpolate16(buffer, offset, count, data, samples, factor);
			}

			return result;
		}

		/// <summary>
		/// For 8-bit data the result is Dropped and the buffer is not written.
		/// </summary>
		static MediaFrameResult Interpolate8(byte[] buffer, int offset, int count, byte[] data, int samples, int factor) {
			return MediaFrameResult.Dropped ;
		}

		/// <summary>
		/// Copies the first count bytes of the history data to the caller's buffer as they are.
		/// </summary>
		MediaFrameResult Interpolate16(byte[] buffer, int offset, int count, byte[] data, int samples, int factor) {
			Buffer.BlockCopy(data, 0, buffer, offset, count);
			return MediaFrameResult.Success;
		}

		/// <summary>
		/// Example: 480 samples of 16-bit stereo give 480 * 2 * 2 = 1920 bytes.
		/// </summary>
		int GetByteCountFromSamples(int count) {
			return count * this.m_bytesPerSample * m_channels;
		}

		/// <summary>
		/// Milliseconds since the first read, in samples, minus the jitter offset. At 48 kHz, 1000
		/// ms elapsed and a 2400-sample offset give 45600. When two reads land on the same value,
		/// the second moves forward by the previous read's size so it does not request the same
		/// range again. Negative values clamp to zero.
		/// </summary>
		long GetReaderTimestampFromSamples(int samples) {
			
			long ts = GetSamplesFromMilliseconds(this.m_ReadStopwatch.ElapsedMilliseconds - m_readFirstTs);
			ts -= this.m_readTsOffset;

			if(ts == m_readTs) {
				ts += m_readLastSamples;
			}

			ts = ts < 0 ? 0 : ts;
			return ts;
		}

		/// <summary>
		/// Integer division drops a partial sample: 1921 bytes of 16-bit stereo still give 480.
		/// </summary>
		int GetSamplesFromByteCount(int count) {
			return count / this.m_bytesPerSample / this.m_channels;
		}

		/// <summary>
		/// Multiplies before dividing, so 25 ms at 44100 Hz gives 1102 samples, while
		/// m_samplesPerMillisecond would give 44 * 25 = 1100.
		/// </summary>
		long GetSamplesFromMilliseconds(long ms) {
			return ms * this.m_sampleRate / 1000;
		}

		/// <summary>
		/// Writer timestamps are relative to the first written frame and are compared directly with
		/// reader sample positions.
		/// </summary>
		long GetWriterTimestamp(MediaFrame frame) {
			return frame.Timestamp - this.m_writeFirstTs;
		}

		/// <summary>
		/// Copies the window [ts, ts + samples] from the frame chain into buffer. Normal mode walks
		/// forward through Next and releases consumed or stale frames into history. History mode
		/// walks backward through Prev over already consumed frames. The returned result is the
		/// outcome of the last frame handled, adjusted at the end for how much of count was filled.
		/// </summary>
		MediaFrameResult Read(Frame frame, byte[] buffer, int offset, ref int count, long ts, int samples, FrameState state) {
    
			if (frame == null) {
				count = 0;
				return MediaFrameResult.BufferUnderflow;
			}

			MediaFrameResult result = MediaFrameResult.Success;
			// Example: ts 45600 and 480 samples give a window ending at 46080.
			long fromTime = ts, toTime = fromTime + samples;
			// Bytes still to fill; comparing it with count tells whether anything was copied.
			int temporary = count; 

			while (frame != null) {

				if (state == FrameState.Normal) {
					
					if (frame.State != FrameState.Normal) { // skip cleared frames ; this should never match. 
						frame = Step(frame, state);
						continue;
					}

					// The frame starts after the window: TooEarly if nothing was copied yet,
					// otherwise Partial. The frame stays unread.
					if(frame.Timestamp > toTime) {

						if(temporary == count) {
							result = MediaFrameResult.TooEarly;
							break;
						}

						result = MediaFrameResult.Partial;
						break;
					}

					// The frame ended before the window, e.g. a frame at 44000 with 480 samples
					// ends at 44480 < 45600, so it is released as TooLate and the walk goes on.
					if(fromTime > frame.Timestamp + frame.Time) {
						frame = ReleaseFrame(frame, state, result = MediaFrameResult.TooLate);
						continue;
					}
				}

				if(state == FrameState.History) {

					if(frame.State != FrameState.History) { // skip normal frames.
						break;
					}

					if(!frame.IsMatch(fromTime, toTime)) {
						frame = Step(frame, state);
						continue;
					}
				}

				// x is negative when the request was filled with frame data left over, zero when
				// both ran out together and positive when the frame was shorter than the request;
				// total is the bytes copied.
				int total, x = frame.Read(this, buffer, offset, temporary, samples, out total, state);

				if(total == 0) {
					frame = ReleaseFrame(frame, state, result = MediaFrameResult.Empty);
					continue;
				}

				// Shrinks the remaining window so the next frame advances its timestamp by only
				// what is still requested.
				samples -= GetSamplesFromByteCount(total);
				temporary -= total;

				if(x < 0) { // entire buffer was read
					result = MediaFrameResult.Success;
					break;
				}

				if(x == 0) { // frame has been read entirely
					frame = ReleaseFrame(frame, state, result = MediaFrameResult.Success);
					break;
				}

				// The output offset advances only here, because the other two outcomes end the
				// loop.
				offset += total;
				frame = ReleaseFrame(frame, state, result = MediaFrameResult.Success);
			}

			// Nothing was copied, so count becomes zero and the last frame result (such as
			// TooEarly or TooLate) is returned.
			if(temporary == count) {
				count = 0;
				return result;
			}

			if(temporary > 0 && temporary < count) {
				count -= (count - temporary);
				return MediaFrameResult.Partial;
			}
			
			return MediaFrameResult.Success;
		}

		/// <summary>
		/// Success and Partial both count as a successful read for the 90% rule in
		/// CalculateJitterTiming.
		/// </summary>
		MediaFrameResult ReadResult(MediaFrameResult result) {
			if(result == MediaFrameResult.Success || result == MediaFrameResult.Partial) {
				this.m_readSuccessCounter++;
			}

			this.m_readTotalCounter++;
			return result;
		}

		/// <summary>
		/// A normal frame leaves the live count and becomes history, keeping the given result and
		/// its original extent. A history frame is reset but keeps its earlier result. Both then
		/// step in the walk's direction.
		/// </summary>
		Frame ReleaseFrame(Frame frame, FrameState state, MediaFrameResult result) {
			if(state == FrameState.Normal) {
				Interlocked.Decrement(ref m_frameCount);
				frame.Reset(result);
			} else if(state == FrameState.History) {
				frame.Reset(frame.Result);
			}

			return Step(frame, state);
		}

		/// <summary>
		/// Frees history frames whose timestamp plus time ends more than one second of samples
		/// before ts. Example at 48 kHz: ts 96000 gives a cutoff of 48000, and a frame at 47000
		/// with time 480 ends at 47480 and is cleared. The walk stops at the first normal frame and
		/// records it as m_FrameFirstNormal.
		/// </summary>
		void ReleaseFrames(long ts, long time) {
			ts -= m_frameHistoryTime;

			for(Frame frame = m_FrameFirst; frame != null; frame = frame.Next) {

				if(frame.State == FrameState.History) { // clear old frames.
					if(frame.Timestamp + time < ts) {

						// m_FrameFirst only moves past the head, and never onto null, so the list
						// keeps a first node.
						if (ReferenceEquals(this.m_FrameFirst, frame) && frame.Next != null) {
							this.m_FrameFirst = frame.Next;
						}

						// Clear keeps Next, so the loop can go on through a cleared frame.
						frame.Clear();
					}
				} else if (frame.State == FrameState.Normal) {
					m_FrameFirstNormal = frame;
					break;
				}
			}
		}

		Frame Step(Frame frame, FrameState state) {
			return state == FrameState.Normal ? frame.Next : frame.Prev;
		}

		/// <summary>
		/// TooLate and BufferOverflow both count as too-late writes for the 25% rule; Dropped and
		/// OutOfOrder count only in the total.
		/// </summary>
		MediaFrameResult WriteResult(MediaFrameResult result) {
			if(result == MediaFrameResult.Success) {
				this.m_writeSuccessCounter++;
			} else if (result == MediaFrameResult.TooLate || MediaFrameResult.BufferOverflow == result) {
				this.m_writeTooLateCounter++;
			}

			this.m_writeTotalCounter++;
			return result;
		}

		#endregion

		#region MediaJitterBuffer

		void IDisposable.Dispose() { }

		/// <summary>
		/// Resets list heads, timing origins and the pool, and stops the stopwatch so the next
		/// Write starts it again. The jitter offset and the outcome counters keep their values.
		/// </summary>
		void MediaJitterBuffer.Clear() {
			this.m_FrameFirst = this.m_FrameFirstNormal = this.m_FrameLast = null;
			this.m_readFirstTs = this.m_readLastSamples = this.m_readActualSampleCount = this.m_readTotalSampleCount = 0;
			this.m_writeByteCount = this.m_writeFirstTs = this.m_writeTs = 0;
			this.m_framePoolIndex = this.m_frameCount = 0;

			for(int i = 0, l = m_FramePool.Length; i < l; i++) {
				this.m_FramePool[i].Clear();
			}
			this.m_ReadStopwatch.Reset();
		}

		MediaFrameResult MediaJitterBuffer.Read(byte[] buffer, int offset, ref int count) {

			// A zero m_writeFirstTs means no frame has been written yet.
			if(this.m_frameCount == 0 || this.m_writeFirstTs == 0) {
				return ReadResult(MediaFrameResult.BufferUnderflow);
			}

			// The reader clock starts at the first read, not at the first write.
			if(this.m_readFirstTs == 0) {
				this.m_readFirstTs = this.m_ReadStopwatch.ElapsedMilliseconds;
			}

			int remaining = GetSamplesFromByteCount(count);
			long ts1 = GetReaderTimestampFromSamples(remaining);
			MediaFrameResult result = Read(this.m_FrameFirstNormal, buffer, offset, ref count, ts1, remaining, FrameState.Normal);

			// Read has updated count to the bytes it reports.
			this.m_readActualSampleCount += GetSamplesFromByteCount(count);
			this.m_readTotalSampleCount += remaining;
			// Kept for the same-timestamp adjustment in GetReaderTimestampFromSamples and as the
			// history cutoff reference in Write.
			this.m_readLastSamples = remaining;
			this.m_readTs = ts1;

			return ReadResult(result);
		}

		void MediaJitterBuffer.Update(int sampleRate, int bitsPerChannel, int channels) {
		}

		/// <summary>
		/// Predicts whether a frame would be too late by comparing the frame's end with where the
		/// reader would read now. Only TooLate is counted; Success is returned without touching the
		/// counters.
		/// </summary>
		MediaFrameResult MediaStream.Test(MediaFrame frame) {
			
			int length = GetSamplesFromByteCount(frame.Data.Count);
			long ts2 = GetWriterTimestamp(frame) + length;
			long ts1 = GetReaderTimestampFromSamples(length);
			if (ts2 < ts1) {
				return WriteResult(MediaFrameResult.TooLate);
			}

			return MediaFrameResult.Success;
		}

		MediaFrameResult MediaStream.Write(MediaFrame frame) {

			Frame previous = this.m_FrameLast;
			// A repeat of the last written sequence number is dropped before a pool slot is taken.
			if(previous != null && previous.Seqno == frame.SequenceNumber) {
				return WriteResult(MediaFrameResult.Dropped);
			}

			Frame current = this.GetFreeFrame();
			// The next slot still holds a live or history frame, so the pool has wrapped. Old
			// history is trimmed to free slots for later writes, and this frame is not stored.
			if(current.State != FrameState.Free) {
				ReleaseFrames(this.m_readTs, GetSamplesFromByteCount(frame.Data.Count));
				return WriteResult(MediaFrameResult.BufferOverflow);
			}
			
			Interlocked.Increment(ref m_frameCount);
			MediaFrameResult result = MediaFrameResult.Success;

			ArraySegment<byte> buffer = frame.Data;
			// The first frame fixes the writer origin and starts the read stopwatch.
			if(this.m_writeFirstTs == 0) {
				m_writeFirstTs = frame.Timestamp;
				this.m_ReadStopwatch.Start();
			}

			long ts = frame.Timestamp - this.m_writeFirstTs;

			// Frames are stored contiguously. If one would reach or pass the ring's end, the rest
			// of the ring is skipped and it goes to offset 0. Example: with 384000 bytes and
			// 383000 written, a 1920-byte frame ends at 384920, so the count jumps to 384000 and
			// the offset becomes 0.
			int offset = (int)(this.m_writeByteCount % this.m_bufferLength);
			if(offset + buffer.Count >= this.m_bufferLength) {
				this.m_writeByteCount += this.m_bufferLength - offset;
				offset = 0;
			}

			int time = GetSamplesFromByteCount(buffer.Count);
			current.Set(this, offset, ts, time, frame.SequenceNumber, buffer);

			Frame current2 = m_FrameFirstNormal;
			// With no earlier frames the new frame becomes the first, first-unread and last frame.
			if(current2 == null || previous == null) { // there is no data from the past.
				m_FrameFirst = m_FrameFirstNormal = m_FrameLast = current;
			} else if(previous.Seqno < current.Seqno || (previous.Seqno > 65530 && current.Seqno < 5)) {
				m_FrameLast = previous.Next = current;
			} else {
				// Out of order: the scan starts at the first unread frame, stops before the first
				// frame with a larger sequence number, and inserts there.
				previous = current2;

				while (previous.Next != null && previous.Next.Seqno < current.Seqno) {
					previous = previous.Next;
				}

				if(previous.Seqno == current.Seqno) {
					// An equal sequence number is a duplicate, so the count increment is undone
					// and the slot is freed again.
					Interlocked.Decrement(ref m_frameCount);
					current.Clear();
					return WriteResult(MediaFrameResult.Dropped);
				}

				current.Next = previous.Next;
				previous.Next = current;
				result = MediaFrameResult.OutOfOrder;
			}

			this.m_writeByteCount += buffer.Count;
			this.m_writeSampleCount += time;
			this.m_writeTs = ts;

			// Trimming uses the reader's last position, so history is freed relative to playback,
			// not to the writer.
			this.ReleaseFrames(m_readTs, current.Time);

			return WriteResult(result);
		}

		#endregion

		#region PropertyProvider

		/// <summary>
		/// The same nine keys are handled by GetValue, TryGetDouble and TryGetInt64.
		/// </summary>
		IReadOnlyList<string> PropertyProvider.Keys {
			get {
				return new string[] { "FrameCount", "ReadActualSampleCount", "ReadLastSamples", "ReadTotalSampleCount", "ReadTs", "ReadTsOffset", "WriteByteCount", "WriteSampleCount", "WriteTs" };
			}
		}

		string PropertyProvider.GetValue(string key) {
			Constraints.NotNullOrEmpty(key, "key");

			switch (key) {
				case "FrameCount":
					return m_frameCount.ToString();
				case "ReadActualSampleCount":
					return m_readActualSampleCount.ToString();
				case "ReadLastSamples":
					return m_readLastSamples.ToString();
				case "ReadTotalSampleCount":
					return m_readTotalSampleCount.ToString();
				case "ReadTs":
					return m_readTs.ToString();
				case "ReadTsOffset":
					return m_readTsOffset.ToString();
				case "WriteByteCount":
					return m_writeByteCount.ToString();
				case "WriteSampleCount":
					return m_writeSampleCount.ToString();
				case "WriteTs":
					return m_writeTs.ToString();
			}

			// Unknown keys give null.
			return null;
		}

		bool PropertyProvider.TryGetDouble(string key, out double value) {
			Constraints.NotNullOrEmpty(key, "key");

			switch (key) {
				case "FrameCount":
					value = m_frameCount;
					break;
				case "ReadActualSampleCount":
					value = m_readActualSampleCount;
					break;
				case "ReadLastSamples":
					value = m_readLastSamples;
					break;
				case "ReadTotalSampleCount":
					value = m_readTotalSampleCount;
					break;
				case "ReadTs":
					value = m_readTs;
					break;
				case "ReadTsOffset":
					value = m_readTsOffset;
					break;
				case "WriteByteCount":
					value = m_writeByteCount;
					break;
				case "WriteSampleCount":
					value = m_writeSampleCount;
					break;
				case "WriteTs":
					value = m_writeTs;
					break;
				// Unknown keys give false and zero.
				default:
					value = 0;
					return false;
			}

			return true;
		}

		bool PropertyProvider.TryGetInt64(string key, out long value) {
			Constraints.NotNullOrEmpty(key, "key");

			switch (key) {
				case "FrameCount":
					value = m_frameCount;
					break;
				case "ReadActualSampleCount":
					value = m_readActualSampleCount;
					break;
				case "ReadLastSamples":
					value = m_readLastSamples;
					break;
				case "ReadTotalSampleCount":
					value = m_readTotalSampleCount;
					break;
				case "ReadTs":
					value = m_readTs;
					break;
				case "ReadTsOffset":
					value = m_readTsOffset;
					break;
				case "WriteByteCount":
					value = m_writeByteCount;
					break;
				case "WriteSampleCount":
					value = m_writeSampleCount;
					break;
				case "WriteTs":
					value = m_writeTs;
					break;
				// Unknown keys give false and zero.
				default:
					value = 0;
					return false;
			}

			return true;
		}

		#endregion
		
		/// <summary>
		/// Free is unused in the pool, Normal holds unread or partly read data, and History is
		/// consumed data kept for backward lookups.
		/// </summary>
		enum FrameState : int { Free = 0, Normal = 1, History = 2 }

		#region Srtructs

		/// <summary>
		/// Describes one slice of m_buffer. The original fields keep the values from Set so Reset
		/// can restore the full extent after partial reads.
		/// </summary>
		sealed class Frame {

			/// <summary>
			/// Shared by all frames and incremented atomically, so each frame gets its own Id.
			/// </summary>
			static int ms_idCounter = 0;
			int m_originalCount, m_originalOffset, m_originalTime;
			long m_originalTimestamp;

			public int Count, Offset, Time, Id;
			public ushort Seqno;
			public long Timestamp;
			public Frame Next, Prev;
			public MediaFrameResult Result;
			public FrameState State;

			public Frame() {
				this.Id = Interlocked.Increment(ref ms_idCounter);
				this.State = FrameState.Free;
				// -1 marks that no result has been recorded.
				this.Result = (MediaFrameResult)(-1);
			}

			public void Clear() {
				this.Result = (MediaFrameResult)(-1);
				this.Count = this.Offset = this.Time = this.m_originalCount = this.m_originalOffset = this.m_originalTime = 0;
				this.Seqno = 0;
				this.Timestamp = this.m_originalTimestamp = 0;
				this.Prev = null;
				this.State = FrameState.Free;
			}

			/// <summary>
			/// True when the frame's start or end lies inside the inclusive window. A frame
			/// spanning 100 to 600 does not match the window 200 to 300, because neither edge falls
			/// inside.
			/// </summary>
			public bool IsMatch(long fromTime, long toTime) {
				
				long ts = Timestamp;
				if(ts >= fromTime && ts <= toTime) {
					return true;
				}

				ts += Time;
				if(ts >= fromTime && ts <= toTime) {
					return true;
				}

				return false;
			}

			public void Reset(MediaFrameResult result) {
				this.Count = this.m_originalCount;
				this.Offset = this.m_originalOffset;
				this.Timestamp = this.m_originalTimestamp;
				this.Time = this.m_originalTime;
				this.Result = result;
				this.State = FrameState.History;

				// Builds the backward Prev chain as frames retire, setting a link only where none
				// exists yet.
				if(Next != null && Next.Prev == null) {
					Next.Prev = this;
				}
			}

			public void Set(MediaCaptureJitterBuffer jb, int offset, long ts, int time, ushort seqno, ArraySegment<byte> data) {
				
				this.State = FrameState.Normal;
				this.m_originalOffset = Offset = offset;
				this.m_originalCount = this.Count = data.Count;
				this.m_originalTimestamp = Timestamp = ts;
				this.m_originalTime = Time = time;
				this.Seqno = seqno;
				this.Next = null;
				this.Prev = null;

				// Copies into the shared ring at the offset chosen by Write.
				Buffer.BlockCopy(data.Array, data.Offset, jb.m_buffer, offset, data.Count);
			}

			public override string ToString() {
				return "ID=" + Id + " TS=" + Timestamp + " R=" + Result + " S=" + State + " O=" + Offset + " C=" + Count;
			}

			/// <summary>
			/// Copies min(count, Count) bytes. For a 1920-byte frame and a 960-byte request it
			/// copies 960, moves the frame forward and returns -1. For a 960-byte frame and a
			/// 1920-byte request it copies 960 and returns 1, and equal sizes return 0.
			/// </summary>
			public int Read(MediaCaptureJitterBuffer jb, byte[] buffer, int offset, int count, int time, out int rx, FrameState state) {

				rx = Math.Min(count, Count);
				int innerOffset = this.Offset; 
				Buffer.BlockCopy(jb.m_buffer, innerOffset, buffer, offset, rx);
				if (Count > count) {

					this.Count -= rx;
					this.Time -= time;
					this.Offset += rx;
					this.Timestamp += time;
					return -1;
				}

				count = (Count < count) ? 1 : 0;
				Count = 0;
				Offset = rx;
				Time = 0;
				Timestamp += time;
				return count;
			}
		}

		#endregion

		bool m_interpolation = true;
		int m_interpolationFactor = 1;
		int m_interpolationTimeMilliseconds = 100;
		
		readonly byte[] m_buffer;
		readonly int m_bufferLength;
		int m_frameCount;
		/// <summary>
		/// The oldest frame including history, the first unread frame, and the most recently
		/// appended frame.
		/// </summary>
		Frame m_FrameFirst, m_FrameFirstNormal, m_FrameLast;
		readonly Frame[] m_FramePool;
		int m_framePoolIndex;
		int m_frameHistoryTime;
		readonly int m_blockAlignment, m_channels, m_sampleRate, m_bytesPerSample, m_bitsPerSample, m_samplesPerMillisecond;
		byte[] m_interpolationBuffer;
		/// <summary>
		/// Started on the first write and stopped by Clear; read timing is measured against it.
		/// </summary>
		Stopwatch m_ReadStopwatch = new Stopwatch();
		long m_readActualSampleCount, m_readFirstTs, m_readLastSamples;
		long m_readTotalSampleCount, m_readTs;
		long m_readTsOffset;
		readonly long m_readTsOffsetMin, m_readTsOffsetMax;
		/// <summary>
		/// Gates how often DumpFrames builds its text.
		/// </summary>
		readonly TimeBasedLimiter m_TBL = new TimeBasedLimiter(null, 1000, true);
		int m_readSuccessCounter, m_readTotalCounter;
		int m_writeSuccessCounter, m_writeTooLateCounter, m_writeTotalCounter;
		/// <summary>
		/// A zero m_writeFirstTs means no frame has been written yet, which Read and Write both
		/// test.
		/// </summary>
		long m_writeByteCount, m_writeSampleCount, m_writeFirstTs, m_writeTs;
	}
}
