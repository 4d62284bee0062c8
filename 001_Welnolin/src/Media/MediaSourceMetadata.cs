/*
 * Describes an audio source's sample rate, channel count and length. Only the internal constructor
 * sets IsValid, so a default instance reads as invalid.
 */
using System;

namespace Welnolin.Media
{
	public struct MediaSourceMetadata
	{
		public readonly int					Channels;
		public readonly bool				IsValid;
		public readonly TimeSpan			Length;
		public readonly int					SampleRate;

		internal							MediaSourceMetadata(int sampleRate, int channels, TimeSpan length)
		{
			SampleRate						= sampleRate;
			Channels						= channels;
			Length							= length;
			IsValid							= true;
		}

		public override string				ToString()
		{
			return "IsValid=" + IsValid + " SampleRate=" + SampleRate + " Channels=" + Channels + " Length=" + Length;
		}
	}
}
