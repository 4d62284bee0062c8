/*
 * Buffers incoming audio frames in a fixed ring of 50 slots and releases each one to the player
 * once the playback clock reaches its timestamp. The writer calls Test and then Write, which copy
 * a frame into the tail slot with a timestamp measured from the first frame written. Read moves
 * the due head slot into a memory spool and then drains the spool into the caller's buffer. Both
 * sides share a reset flag: a marker, a reset flag or a format change sets it, the next Read
 * clears all state, and the next Write resumes. With dynamic timing on, sampled read-to-write gaps
 * adjust how far reads lag behind the clock.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Welnolin.Collections.Specialized;
using Welnolin.IO;

namespace Welnolin.Media
{
	public sealed class MediaPlaybackJitterBuffer: MediaJitterBuffer, PropertyProvider
	{
		/// <summary>
		/// Result of one history pass. The default value has Count 0, which ComputeHistory treats
		/// as not enough data.
		/// </summary>
		private struct _HistoryComputed
		{
			public readonly long			Avg;
			public readonly int				Count;

			public _HistoryComputed(int count, long avg)
			{
				Count						= count;
				Avg							= avg;
			}

			public override string			ToString()
			{
				return "Count=" + Count + " Avg=" + Avg;
			}
		}

		/// <summary>
		/// One sample of the read position against the newest write timestamp. An entry whose
		/// WriteTs is 0 counts as empty.
		/// </summary>
		private struct _HistoryEntry
		{
			public readonly long			ReadTs;
			public readonly long			WriteTs;
			public long						ReadWriteTsDiff {
				get { return ReadTs - WriteTs; }
			}

			public _HistoryEntry(long readTs, long writeTs)
			{
				ReadTs						= readTs;
				WriteTs						= writeTs;
			}
		}

		/// <summary>
		/// Ring of 50 read/write samples, recorded and averaged at fixed call intervals from Read.
		/// </summary>
		private sealed class _History
		{
			private const int				FrameComputeInterval = 15;
			private const int				FrameWriteInterval = 5;
			private readonly _HistoryEntry[] m_Entries = new _HistoryEntry[FrameBufferSize];

			private	int						m_noCompute = FrameComputeInterval;
			private	int						m_noWrite = FrameWriteInterval;
			private int						m_writeIndex;
			private long[]					m_diff = new long[FrameBufferSize];

			/// <summary>
			/// Marks every entry empty, so Compute ignores them until new samples arrive.
			/// </summary>
			public void						Clear()
			{
				for (int i = 0; i < FrameBufferSize; ++i) {
					m_Entries[i]			= new _HistoryEntry();
				}
			}

			/// <summary>
			/// Averages the read-minus-write gap over the non-empty entries. Adding 96000 per entry
			/// and then subtracting 96000 times the count leaves the plain sum, so gaps of 100,
			/// 200, -50, 150 and 300 give 700 / 5 = 140. Fewer than five entries yield the empty
			/// result.
			/// </summary>
			public _HistoryComputed			Compute()
			{
				long						diffTotal = 0;
				int							count = 0;

				for (int i = 0, n = FrameBufferSize; i < n; ++i) {
					_HistoryEntry			e = m_Entries[i];

					if (e.WriteTs != 0) {
						diffTotal			+= 96000 + e.ReadWriteTsDiff;
						++count;
					}
				}

				if (count < FrameWriteInterval) {
					return new _HistoryComputed();
				}

				diffTotal					-= 96000L * count;
				diffTotal					/= count;

				return new _HistoryComputed(count, diffTotal);
			}

			/// <summary>
			/// Returns true on every sixteenth call (15 skipped calls, then one hit), and never
			/// while dynamic jitter timing is off.
			/// </summary>
			public bool						ShouldCompute()
			{
				if (!MediaGlobalConfiguration.DynamicJitterTiming) {
					return false;
				}

				if (m_noCompute > 0) {
					--m_noCompute;
					return false;
				}

				m_noCompute					= FrameComputeInterval;
				return true;
			}

			/// <summary>
			/// Uses the same counter scheme with 5 skips, so one call in six records a sample.
			/// </summary>
			public bool						ShouldWrite()
			{
				if (!MediaGlobalConfiguration.DynamicJitterTiming) {
					return false;
				}

				if (m_noWrite > 0) {
					--m_noWrite;
					return false;
				}

				m_noWrite					= FrameWriteInterval;
				return true;
			}

			/// <summary>
			/// Stores the sample at the current slot and moves the index on, wrapping at 50. If the
			/// slot now under the index, which is the oldest one, holds the same write timestamp,
			/// the new sample is stored as empty, and Compute skips it.
			/// </summary>
			public void						Write(long readTs, long writeTs)
			{
				_HistoryEntry[]				e = m_Entries;
				int							w = m_writeIndex;

				m_writeIndex				= (m_writeIndex + 1) % FrameBufferSize;

				_HistoryEntry				p = m_Entries[m_writeIndex];

				if (p.WriteTs != writeTs) {
					e[w]					= new _HistoryEntry(readTs, writeTs);
				} else {
					e[w]					= new _HistoryEntry();
				}
			}
		}

		private enum _FrameState
		{
			Free,
			Normal,
		}

		/// <summary>
		/// One ring slot holding up to 800 bytes of audio plus its timestamps and sequence number.
		/// Next and Prev link it into the ring.
		/// </summary>
		private sealed class _Frame
		{
			private const int				BufferSize = FrameDataCapacity;
			private static readonly byte[]	ms_clearBuffer = new byte[BufferSize];
			private	readonly byte[]			m_buffer;
			private int						m_count;
			private static int				ms_idCounter;
			private long					m_lastTimestamp;
			private readonly MediaPlaybackJitterBuffer m_Parent;
			private long					m_timestamp;
			private int						m_seqno = -1;
			private _FrameState				m_state;

			public _Frame					Next;
			public _Frame					Prev;
			
			public	readonly int			Id;
			public	_FrameState				State {
				get { return m_state; }
			}
			public long						LastTimestamp {
				get { return m_lastTimestamp; }
			}
			public long						Timestamp {
				get { return m_timestamp; }
			}
			public int						Seqno {
				get { return m_seqno; }
			}

			public							_Frame(MediaPlaybackJitterBuffer parent)
			{
				Id							= ms_idCounter++;
				m_buffer					= new byte[BufferSize];
				m_Parent					= parent;
			}

			/// <summary>
			/// Marks the slot free and zeroes its bytes by copying from a shared zero-filled array.
			/// </summary>
			public void						Clear()
			{
				m_state						= _FrameState.Free;
				ClearBuffer();
			}

			public void						ClearBuffer()
			{
				Buffer.BlockCopy(ms_clearBuffer, 0, m_buffer, 0, BufferSize);
			}

			/// <summary>
			/// Read decoded frame to spooling buffer.
			/// </summary>

			public void						Read()
			{
				// Only a slot in Normal state lowers the shared frame count, so the count falls
				// once per stored frame.
				m_Parent.m_Spool.Write(m_buffer, 0, m_count);

				if (m_state == _FrameState.Normal) {
					Interlocked.Decrement(ref m_Parent.m_frameCount);
					m_state					= _FrameState.Free;
				}
			}

			/// <summary>
			/// Applies a volume factor in place to the stored bytes. Any bit depth other than 8, 16
			/// or 32 leaves the data unchanged.
			/// </summary>
			public void						Scale(float f)
			{
				byte						bytesPerSample;

				switch (m_Parent.m_bitsPerSample) {
					case 16:
						bytesPerSample		= 2;
						break;

					case 32:
						bytesPerSample		= 4;
						break;

					case 8:
						bytesPerSample		= 1;
						break;

					default:
						return;
				}

				MediaUtility.ApplyVolume(m_buffer, 0, m_count, bytesPerSample, false, f);
			}

			/// <summary>
			/// Copies the frame payload into the slot; Write keeps it within 800 bytes. The stored
			/// Timestamp is relative to the stream origin, so an origin of 1000 and a frame at 1960
			/// give 960, which ReadSpool compares with the read timestamp. The frame count rises
			/// atomically.
			/// </summary>
			public void						Set(MediaFrame frame)
			{
				ArraySegment<byte>			data = frame.Data;

				Buffer.BlockCopy(data.Array, data.Offset, m_buffer, 0, m_count = data.Count);

				m_lastTimestamp				= frame.Timestamp;
				m_timestamp					= frame.Timestamp - m_Parent.m_writeFirstTs;
				m_seqno						= frame.SequenceNumber;
				Interlocked.Increment(ref m_Parent.m_frameCount);
				m_state						= _FrameState.Normal;
			}
		}

		/// <summary>
		/// Default number of samples by which reads lag behind the clock. ComputeHistory moves it
		/// and Clear restores it.
		/// </summary>
		private const long					DefaultReadTsOffset = 640;

		/// <summary>
		/// Number of Test calls after each clear that are answered with Dropped.
		/// </summary>
		private const int					InitialSlowStart = 3;
		private const bool					Interpolate = false;
		private const int					FrameBufferSize = 50;		// It is used to compute write to read timestamp.
		private const int					FrameDataCapacity = 800;

		private int							m_bitsPerSample;
		private int							m_bytesPerSample;
		private int							m_channels;

		/// <summary>
		/// Number of stored frames, changed atomically by _Frame.Set and _Frame.Read.
		/// </summary>
		private int							m_frameCount;

		private readonly _History			m_History = new _History();
		private long						m_historyAvg;
		private int							m_historyCount;
		/// <summary>
		/// m_FirstFrame is the read head and m_LastFrame the write tail. They are equal when the
		/// ring is empty, and also when it is full with the tail slot occupied.
		/// </summary>
		private _Frame						m_FirstFrame;
		private _Frame						m_LastFrame;
		private _Frame						m_PreviousFrame;
		private long						m_readTotalByteCount;
		private long						m_readTs;
		private long						m_readTsDiff;
		private long						m_readTsOffset = DefaultReadTsOffset;
		private long						m_readWriteTsDiff;
		/// <summary>
		/// 0 means running; 1 means a reset was requested, so writes are dropped and Test answers
		/// Reset; 2 means Read has cleared the state and is waiting for the next Write.
		/// </summary>
		private int							m_resetState;
		private int							m_sampleRate;
		private int							m_slowStart = InitialSlowStart;
		private readonly MemorySpool		m_Spool;
		private readonly MediaSourceClock	m_SourceClock;
		/// <summary>
		/// Raw timestamp of the first written frame and the origin for all write timestamps. A
		/// value of 0 means it is not yet set.
		/// </summary>
		private long						m_writeFirstTs;
		private int							m_writeTotalByteCount;
		private long						m_writeTs;
		private long						m_writeTsDiff;
		private long						m_writeTsOffset;


											/// <summary>
											/// Validates the format, then builds 50 slots linked
											/// into a circle, with the last one pointing back to
											/// the first and head and tail both on the first slot.
											/// A clock is created when none is passed.
											/// </summary>
											public MediaPlaybackJitterBuffer(int sampleRate, int bitsPerSample, int channels, MediaSourceClock clock = null)
		{
			Constraints.PositiveInteger(sampleRate, "sampleRate");
			Constraints.PositiveInteger(bitsPerSample, "bitsPerSample");
			Constraints.PositiveInteger(channels, "channels");

			m_sampleRate				= sampleRate;
			m_bitsPerSample				= bitsPerSample;
			m_channels					= channels;
			// Integer division, so 16 bits give 2 bytes and 12 bits give 1.
			m_bytesPerSample			= bitsPerSample / 8;

			m_Spool						= new MemorySpool(65535);
			m_SourceClock				= clock ?? new DefaultMediaSourceClock();

			_Frame						first = null;
			_Frame						next = null;
			_Frame						prev = null;

			for (int i = 0; i < FrameBufferSize; ++i) {
				next					= new _Frame(this);

				if (i == 0) {
					first				= next;
				} else if (i > 0) {
					next.Prev			= prev;
					prev.Next			= next;
				}

				prev					= next;
			}

			prev.Next					= first;
			first.Prev					= prev;

			m_FirstFrame				= m_LastFrame = first;
		}

		/// <summary>
		/// Applies a new format and requests a reset, so the next Read clears audio buffered in the
		/// old format.
		/// </summary>
		public void							Update(int sampleRate, int bitsPerSample, int channels)
		{
			m_sampleRate				= sampleRate;
			m_bitsPerSample				= bitsPerSample;
			m_channels					= channels;
			m_bytesPerSample			= bitsPerSample / 8;

			m_resetState				= 1;
		}

		private void						ClearInternal()
		{
			((MediaJitterBuffer) this).Clear();
		}

		/// <summary>
		/// Moves the read offset from the averaged gap. An average of 1000 gives 640 + 1000 = 1640,
		/// and the part above 1280 is cut by a fifth: 1640 - 360 / 5 = 1568. Averages from -100 to
		/// -1 give 640 plus the average, so -50 gives 590. Below -1280 the offset becomes the
		/// negated average with the same cut, so -2000 gives 2000 - 720 / 5 = 1856. Averages from
		/// -1280 to -101 leave the offset unchanged.
		/// </summary>
		private void						ComputeHistory()
		{
			_HistoryComputed			computed = m_History.Compute();

			if (computed.Count == 0) {
				m_historyAvg			= 0;
				m_historyCount			= 0;

				return;
			}

			m_historyAvg				= computed.Avg;
			m_historyCount				= computed.Count;

			if (computed.Avg >= 0) {
				long					tsOffset = DefaultReadTsOffset + computed.Avg;

				if (tsOffset > 1280) {
					tsOffset				= tsOffset - (tsOffset - 1280) / 5;
				}
				
				m_readTsOffset = tsOffset;
			} else if (computed.Avg >= -100) {
				m_readTsOffset			= DefaultReadTsOffset + computed.Avg;
			} else if (computed.Avg < -1280) {
				long					tsOffset = -computed.Avg;

				if (tsOffset > 1280) {
					tsOffset				= tsOffset - (tsOffset - 1280) / 5;
				}

				m_readTsOffset			= tsOffset;
			}
		}

		/// <summary>
		/// Converts clock time to samples and lags it by the read offset; at 48000 Hz, 100 ms and
		/// an offset of 640 this gives 4800 - 640 = 4160. The result never drops below -offset,
		/// which is also the value returned while the clock is stopped.
		/// </summary>
		private long						GetReadTimestamp()
		{
			long						ts;

			if (m_SourceClock.IsRunning) {
				ts						= GetSamplesFromMilliseconds(m_SourceClock.ElapsedMilliseconds);
				ts						-= m_readTsOffset;

				if (ts < -m_readTsOffset) {
					ts					= -m_readTsOffset;
				}
			} else {
				ts						= -m_readTsOffset;
			}

			return ts;
		}

		/// <summary>
		/// Converts bytes to per-channel samples; 3840 bytes at 2 bytes per sample and 2 channels
		/// give 960.
		/// </summary>
		private long						GetSamplesFromByteCount(long count)
		{
			return (count / m_bytesPerSample) / m_channels;
		}

		/// <summary>
		/// At 48000 Hz, 20 ms gives 960. Multiplying before dividing keeps precision below one
		/// second.
		/// </summary>
		private long						GetSamplesFromMilliseconds(long count)
		{
			return count * m_sampleRate / 1000;
		}

		/// <summary>
		/// Returns the frame timestamp measured from the stream origin, plus the write offset. Test
		/// passes start as false, so before the first Write it returns 0 without setting the
		/// origin. Write passes true, which starts the clock if needed and fixes the origin at this
		/// frame.
		/// </summary>
		private long						GetWriteTimestamp(MediaFrame frame, bool start)
		{
			// First timestamp gets a fixed value of the stream start.
			if (m_writeFirstTs == 0) {
				if (!start) {
					return 0;
				}

				if (!m_SourceClock.IsRunning) {
					m_SourceClock.Start();
				}

				m_writeFirstTs				= frame.Timestamp;
			} else if (m_writeFirstTs > frame.Timestamp) {
				// A timestamp smaller than the origin is taken as a 32-bit counter wrap, so the
				// origin is moved back by 2^32 - 1 instead of producing a large negative time.
				m_writeFirstTs			-= 0xFFFFFFFF;			// Handle wrap around.
			}

			return frame.Timestamp - m_writeFirstTs + m_writeTsOffset;
		}

		/// <summary>
		/// Moves at most one frame per call. The head slot is spooled only when it holds data and
		/// its timestamp is at or before ts. Otherwise the result is BufferUnderflow for an empty
		/// head or TooEarly for a frame that is not yet due.
		/// </summary>
		private MediaFrameResult			ReadSpool(long ts, long samples, int count)
		{
			_Frame						f = m_FirstFrame;

			if (f.State != _FrameState.Normal) {
				return MediaFrameResult.BufferUnderflow;
			}

			if (f.Timestamp <= ts) {
				f.Read();
				m_PreviousFrame			= f;
				m_FirstFrame			= f.Next;

				return MediaFrameResult.Success;
			}

			return MediaFrameResult.TooEarly;
		}

		/// <summary>
		/// Walks the ring once and breaks every Next and Prev link, then drops the head, tail and
		/// previous-frame references.
		/// </summary>
		void								IDisposable.Dispose()
		{
			_Frame						f = m_FirstFrame, f1;

			for (int i = FrameBufferSize; i-- > 0; ) {
				f1						= f.Next;
				f.Prev					= null;
				f.Next					= null;
				f						= f1;
			}

			m_FirstFrame				= m_LastFrame = null;
			m_PreviousFrame				= null;
		}

		/// <summary>
		/// Frees every slot, starting at the head, and moves the head onto the tail so the ring
		/// reads as empty. It then resets the counters, offsets, slow start, history and clock.
		/// Zeroing m_writeFirstTs makes the next Write take its frame as the new origin.
		/// </summary>
		void								MediaJitterBuffer.Clear()
		{
			_Frame						f = m_FirstFrame, f1;

			do {
				f.Clear();
				f1						= f.Next;
				f						= f1;
			} while (f != m_FirstFrame);

			m_FirstFrame				= m_LastFrame;
			m_PreviousFrame				= null;

			m_frameCount				= 0;
			m_readTotalByteCount		= 0;
			m_readTs					= 0;
			m_readTsDiff				= 0;
			m_readWriteTsDiff			= 0;
			m_readTsOffset				= DefaultReadTsOffset;
			m_slowStart					= InitialSlowStart;

			m_writeFirstTs				= 0;
			m_writeTotalByteCount		= 0;
			m_writeTs					= 0;
			m_writeTsDiff				= 0;
			m_writeTsOffset				= 0;

			m_History.Clear();
			m_SourceClock.Reset();
		}

		MediaFrameResult					MediaJitterBuffer.Read(byte[] buffer, int offset, ref int count)
		{
			MediaFrameResult			result;

			// Pause playback to reset state.

			if (m_resetState == 1) {
				// On a reset request the state is cleared here and moves to 2, so Write accepts
				// frames again.
				result						= MediaFrameResult.Reset;
				ClearInternal();

				m_resetState				= 2;
			} else if (m_writeTs == 0) {
				result						= MediaFrameResult.BufferUnderflow;
			} else {
				long					ts = GetReadTimestamp(), samples = GetSamplesFromByteCount(count);

				if (m_History.ShouldWrite()) {
					// Records the clock position without the offset against the latest write
					// timestamp.
					m_History.Write(ts + m_readTsOffset, m_writeTs);
				}

				m_readTsDiff			= ts - m_readTs;
				m_readTotalByteCount	+= count;
				m_readTs				= ts;
				result					= ReadSpool(ts, samples, count);

				// With more than 1280 bytes spooled, 320 are skipped before reading, which
				// shortens the backlog.
				if (m_Spool.Available > 1280) {
					m_Spool.ReadStream.Position += 320;
				}

				// The spool is read even when no new frame was due, so bytes queued earlier still
				// play.
				int							decoded = m_Spool.Read(buffer, offset, count);

				if (decoded == 0) {
					count					= 0;

					// When nothing was copied, a result holding the enum's zero value is replaced
					// by TooEarly.
					if (result == 0) {
						result				= MediaFrameResult.TooEarly;
					}
				} else if (decoded == count) {
					count					= decoded;
					result					= MediaFrameResult.Success;
				} else {
					count					= decoded;
					result					= MediaFrameResult.Partial;
				}

				if (m_History.ShouldCompute()) {
					ComputeHistory();
				}
			}

			return result;
		}

		/// <summary>
		/// Screens a frame before Write. The first three calls after a clear drop it, and markers
		/// and reset flags request a reset. A pending reset rejects the frame, a sequence number
		/// already held in any stored slot is a Duplicate, and a frame behind the read position is
		/// TooLate.
		/// </summary>
		MediaFrameResult					MediaStream.Test(MediaFrame frame)
		{
			if (m_slowStart > 0) {
				--m_slowStart;
				return MediaFrameResult.Dropped;
			}

			if (frame.HasMarker) {
				if (m_resetState != 1) {
					m_resetState			= 1;
				}

				return MediaFrameResult.Reset;
			}

			if ((frame.Flags & MediaFrameFlag.Reset) == MediaFrameFlag.Reset) {
				if (m_resetState != 1) {
					m_resetState			= 1;
				}

				return MediaFrameResult.Reset;
			}

			if (m_resetState == 1) {
				return MediaFrameResult.Reset;
			}

			int							seqno = frame.SequenceNumber;
			_Frame						f = m_FirstFrame;

			for (int i = FrameBufferSize; i-- > 0; f = f.Next) {
				if (f.State == _FrameState.Normal && f.Seqno == seqno) {
					return MediaFrameResult.Duplicate;
				}
			}

			long						rts = GetReadTimestamp();
			long						wts = GetWriteTimestamp(frame, false);

			// Kept for the property interface.
			m_readWriteTsDiff			= rts - wts;

			// Before the origin is set wts is the write offset, and while the clock is stopped rts
			// is -offset, so early frames pass.
			if (wts >= 0 && wts < rts) {
				return MediaFrameResult.TooLate;
			}

			return MediaFrameResult.Success;
		}

		/// <summary>
		/// Stores a frame at the tail. Frames over 800 bytes and frames arriving during a pending
		/// reset are dropped, and state 2 returns to 0 here. A negative write timestamp requests a
		/// reset, but the frame is still stored. When the tail slot is still occupied the ring is
		/// full and BufferOverflow is returned, yet m_writeTs still takes the new timestamp.
		/// </summary>
		MediaFrameResult					MediaStream.Write(MediaFrame frame)
		{
			if (frame.Data.Count > FrameDataCapacity) {
				return MediaFrameResult.Dropped;
			}

			switch (m_resetState) {
			case 1:
				return MediaFrameResult.Dropped;

			case 2:
				m_resetState				= 0;
				break;
			}

			long						ts = GetWriteTimestamp(frame, true), diff = ts - m_writeTs;
			MediaFrameResult			result;

			if (ts < 0) {
				m_resetState			= 1;
			}

			_Frame						lf = m_LastFrame;

			if (lf.State != _FrameState.Free) {
				result					= MediaFrameResult.BufferOverflow;
			} else {
				m_LastFrame				= lf.Next;

				lf.Set(frame);

				m_writeTotalByteCount	+= frame.Data.Count;
				result					= MediaFrameResult.Success;
			}

			m_writeTsDiff				= diff;
			m_writeTs					= ts;

			return result;
		}

		#region -- Interface: PropertyProvider --

		/// <summary>
		/// Names of the diagnostic values this buffer exposes.
		/// </summary>
		IReadOnlyList<string>				PropertyProvider.Keys {
			get { return new string[] { "FrameCount", "HistoryAvg", "HistoryCount", "ReadFailCounter", "ReadTotalByteCount", "ReadTs", "ReadTsDiff", "ReadTsOffset", "ReadWriteTsDiff", "SpoolAvailable", "WriteFirstTs", "WriteTotalByteCount", "WriteTs", "WriteTsDiff", "WriteTsOffset" }; }
		}

		/// <summary>
		/// Returns the named counter as text, or null for a key it does not handle.
		/// </summary>
		string								PropertyProvider.GetValue(string key)
		{
			switch (key) {
				case "FrameCount":			return m_frameCount.ToString();
				case "HistoryAvg":			return m_historyAvg.ToString();
				case "HistoryCount":		return m_historyCount.ToString();
				case "ReadTotalByteCount":	return m_readTotalByteCount.ToString();
				case "ReadTs":				return m_readTs.ToString();
				case "ReadTsDiff":			return m_readTsDiff.ToString();
				case "ReadTsOffset":		return m_readTsOffset.ToString();
				case "ReadWriteTsDiff":		return m_readWriteTsDiff.ToString();
				case "SpoolAvailable":		return m_Spool.Available.ToString();
				case "WriteFirstTs":		return m_writeFirstTs.ToString();
				case "WriteTotalByteCount":	return m_writeTotalByteCount.ToString();
				case "WriteTs":				return m_writeTs.ToString();
				case "WriteTsDiff":			return m_writeTsDiff.ToString();
				case "WriteTsOffset":		return m_writeTsOffset.ToString();
			}

			return null;
		}

		/// <summary>
		/// Uses the same keys as GetValue. An unhandled key sets 0 and returns false.
		/// </summary>
		bool								PropertyProvider.TryGetDouble(string key, out double value)
		{
			switch (key) {
				case "FrameCount":			value = m_frameCount; break;
				case "HistoryAvg":			value = m_historyAvg; break;
				case "HistoryCount":		value = m_historyCount; break;
				case "ReadTotalByteCount":	value = m_readTotalByteCount; break;
				case "ReadTs":				value = m_readTs; break;
				case "ReadTsDiff":			value = m_readTsDiff; break;
				case "ReadTsOffset":		value = m_readTsOffset; break;
				case "ReadWriteTsDiff":		value = m_readWriteTsDiff; break;
				case "SpoolAvailable":		value = m_Spool.Available; break;
				case "WriteFirstTs":		value = m_writeFirstTs; break;
				case "WriteTotalByteCount":	value = m_writeTotalByteCount; break;
				case "WriteTs":				value = m_writeTs; break;
				case "WriteTsDiff":			value = m_writeTsDiff; break;
				case "WriteTsOffset":		value = m_writeTsOffset; break;

				default:
					value						= 0;
					return false;
			}

			return true;
		}

		/// <summary>
		/// 64-bit form of the same lookup, with the same keys and the same result for unhandled
		/// keys.
		/// </summary>
		bool								PropertyProvider.TryGetInt64(string key, out long value)
		{
			switch (key) {
				case "FrameCount":			value = m_frameCount; break;
				case "HistoryAvg":			value = m_historyAvg; break;
				case "HistoryCount":		value = m_historyCount; break;
				case "ReadTotalByteCount":	value = m_readTotalByteCount; break;
				case "ReadTs":				value = m_readTs; break;
				case "ReadTsDiff":			value = m_readTsDiff; break;
				case "ReadTsOffset":		value = m_readTsOffset; break;
				case "ReadWriteTsDiff":		value = m_readWriteTsDiff; break;
				case "SpoolAvailable":		value = m_Spool.Available; break;
				case "WriteFirstTs":		value = m_writeFirstTs; break;
				case "WriteTotalByteCount":	value = m_writeTotalByteCount; break;
				case "WriteTs":				value = m_writeTs; break;
				case "WriteTsDiff":			value = m_writeTsDiff; break;
				case "WriteTsOffset":		value = m_writeTsOffset; break;

				default:
					value						= 0;
					return false;
			}

			return true;
		}

		#endregion
	}
}
