/*
 * Reads small integer codec parameters by key and clamps the Int32 that TryGetInt32 reports into a
 * byte. The bits-per-sample and timing helpers are fixed-key wrappers over TryGetUInt8.
 */
namespace Welnolin.Media
{
	public static class MediaExtensionMethods
	{
		public static bool TryGetBitsPerSample(this MediaCodec @this, out byte bitsPerSample)
		{
			return @this.TryGetUInt8("bps", out bitsPerSample);
		}

		public static bool TryGetTiming(this MediaCodec @this, out byte timing)
		{
			return @this.TryGetUInt8("timing", out timing);
		}

		public static bool TryGetUInt8(this MediaCodec @this, string key, out byte value)
		{
			int i32;

			if (@this.TryGetInt32(key, out i32))
			{
				// Out-of-range values are clamped rather than rejected: -5 becomes 0 and 300
				// becomes 255, and the method still returns true.
				if (i32 < 0)
					i32 = 0;
				else if (i32 > 255)
					i32 = 255;
				
				value = (byte) i32;
				return true;
			}

			value = 0;
			return false;
		}
	}
}
