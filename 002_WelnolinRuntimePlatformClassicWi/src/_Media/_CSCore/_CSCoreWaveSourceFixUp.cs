/*
 * Wraps a wave source so that the counts Read returns never add up to more than the length the
 * source reported at construction. The other members forward to the source, except Position, which
 * cannot be set.
 */
using System;

using CSCore;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore {
	
	
	internal sealed class _CSCoreWaveSourceFixUp : IWaveSource, IReadableAudioSource<byte>, 
			IAudioSource, IDisposable 
	{
		
		
		private readonly IWaveSource m_Source;
		
		private readonly int m_length;
		
		private int m_totalRead;
		
		public bool CanSeek {
			get {
				return this.m_Source.CanSeek;
			}
		}
		
		public long Length {
			get {
				return this.m_Source.Length;
			}
		}
		
		public long Position {
			get {
				return this.m_Source.Position;
			}
			set {
				throw new NotSupportedException();
			}
		}
		
		public WaveFormat WaveFormat {
			get {
				return this.m_Source.WaveFormat;
			}
		}
		
		
		public _CSCoreWaveSourceFixUp(IWaveSource source) {
			this.m_Source = source;
			this.m_length = ((int)(source.Length));
		}
		
		public void Dispose() {
			this.m_Source.Dispose();
		}
		
		public int Read(byte[] buffer, int offset, int count) {
			// Once the cap is reached, the source is not read again.
			if ((this.m_totalRead >= this.m_length)) {
				return 0;
			}
			int num = this.m_Source.Read(buffer, offset, count);
			if (((this.m_totalRead = (this.m_totalRead + num)) 
						>= this.m_length)) {
				// Trims the overshoot: with a length of 1000, 900 already read and 200 returned,
				// the total is 1100, so 100 is returned.
				num = (num - (this.m_totalRead - this.m_length));
			}
			return num;
		}
	}
}
