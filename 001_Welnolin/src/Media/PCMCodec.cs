/*
 * Describes a linear PCM audio format by sample rate, sample width and channel count, and answers
 * the generic MediaCodec queries from those fields. Widths are rounded up to whole bytes for size
 * arithmetic. The name is derived from the width, which limits construction to the widths the name
 * table accepts. Create builds an instance from any MediaCodec by reading its bits per sample, so
 * a PCMCodec passed in round-trips through TryGetInt32.
 */
using System;

namespace Welnolin.Media
{
	using Codecs;

	[TODO]
	public sealed class PCMCodec : MediaCodec
	{
		public static readonly PCMCodec L16_8000 = new PCMCodec(8000, 16, 1);

		public readonly Byte Channels;
		public readonly Byte BitsPerSample;
		public readonly Boolean LE;
		public readonly Boolean IsFloat;
		public readonly Int32 SampleRate;
		public readonly String Name;

		public Int32 BitsPerSampleAligned
		{
			get
			{
				// Rounds up to a whole-byte width: 12 gives 16 and 20 gives 24. Anything above 32
				// throws.
				var bitsPerSample = BitsPerSample;

				if (bitsPerSample <= 8)
					return 8;

				if (bitsPerSample <= 16)
					return 16;

				if (bitsPerSample <= 24)
					return 24;

				if (bitsPerSample <= 32)
					return 32;

				throw new InvalidOperationException("invalid BPS: " + bitsPerSample);
			}
		}

		public Int32 BytesPerSample { get { return this.BitsPerSampleAligned/8; } }

		/// <summary>
		/// For L16_8000 this is 2 bytes × 8000 Hz × 1 channel = 16000 bytes per second.
		/// </summary>
		public Int32 BytesPerSecond { get { return this.BytesPerSample*this.SampleRate*this.Channels; } }

		public PCMCodec(Int32 sampleRate, Int32 bitsPerSample, Int32 channels, Boolean le = true, Boolean isFloat = false)
		{
			SampleRate    = sampleRate;
			BitsPerSample = (Byte) bitsPerSample;
			Channels      = (Byte) channels;
			// GetCodecName throws for any width other than 8, 16, 20, 24 or 32, so construction
			// fails for those. A width of 16 gives the name L16.
			Name          = GetCodecName(BitsPerSample);

			LE      = le;
			IsFloat = isFloat;
		}

		public override String ToString()
		{
			return String.Format
				(
					"{0}Hz {1}Bps {2}Ch float={3}",
					SampleRate,
					BitsPerSample,
					Channels,
					IsFloat
				);
		}

		internal static PCMCodec Create(MediaCodec codec)
		{
			Constraints.NotNull(codec, "codec");

			Byte bps;

			if (codec.TryGetBitsPerSample(out bps))
				return Create(codec, bps);

			throw new InvalidOperationException("codec does not contain bits per sample");
		}

		internal static PCMCodec Create(MediaCodec codec, Byte bitsPerSample)
		{
			Constraints.NotNull(codec, "codec");

			// Only rate, channels and width come from the source. The result always uses the
			// default little-endian integer layout, whatever the source codec is.
			return new PCMCodec(codec.SampleRate, bitsPerSample, codec.AudioChannels);
		}

		private static String GetCodecName(Byte bitsPerSample)
		{
			switch (bitsPerSample)
			{
				case 8: case 16: case 20: case 24: case 32:
					return "L" + bitsPerSample;
			}

			throw new ArgumentOutOfRangeException("bitsPerSample");
		}
		Byte MediaCodec.AudioChannels { get { return Channels; } }

		String MediaCodec.Name { get { return Name; } }

		Int32 MediaCodec.SampleRate { get { return SampleRate; } }

		Boolean MediaCodec.TryGetInt32(String key, out Int32 value)
		{
			Constraints.NotNullOrEmpty(key, "key");

			// Only the bps key is answered. Timing and every other key report false with 0.
			if (key == "bps")
			{
				value = BitsPerSample;
				return true;
			}

			value = 0;
			return false;
		}

		Boolean MediaCodec.TryGetString(String key, out String value)
		{
			value = null;
			return false;
		}
	}
}
