using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Welnolin.Media;
using Welnolin.Media.Codecs;

namespace Welnolin.LanbeNo.Softphone {
	/// <summary>
	/// <para>Represents a codec.</para>
	/// </summary>
	public sealed class SPCodec : IComparable, IComparable<SPCodec>, MediaCodec {
		/// <summary>
		/// <para>The number of audio channels.</para>
		/// </summary>
		public readonly int Channels;

		/// <summary>
		/// <para>The sample frequency, in Hertz (Hz).</para>
		/// </summary>
		public readonly int Frequency;

		/// <summary>
		/// <para>The codec's name.</para>
		/// </summary>
		public readonly string Name;

		/// <summary>
		/// <para>Codec specific properties, if provided.</para>
		/// </summary>
		public readonly IReadOnlyDictionary<string, string> Parameters;

		/// <summary>
		/// <para>The length of an audio frame, in milliseconds (ms).</para>
		/// </summary>
		public readonly int Timing;

		internal SPCodec(string name, int frequency, int timing, int channels, IReadOnlyDictionary<string, string> parameters) {
			Constraints.NotNullOrEmpty(name, "name");
			Constraints.NotNull(parameters, "parameters");

			Name = name;
			Frequency = frequency;
			Timing = timing;
			Channels = channels;
			Parameters = parameters;
		}

		/// <summary>
		/// <para>Returns a string that represents the current object.</para>
		/// </summary>
		public override string ToString() {
			return string.Format("{0} {1}Hz {2}ms {3}Ch", Name, Frequency, Timing, Channels);
		}

		/// <summary>
		/// <para>Attempts to parse the specified string which represents a <see cref="SPCodec"/> value.</para>
		/// </summary>
		/// <param name="value">The string to parse as a <see cref="SPCodec"/>.</param>
		/// <param name="codec">When this method returns, contains the value returned from invocation or the default value on failure.</param>
		/// <returns><c>true</c> - <paramref name="value"/> was succesfully parsed as a <see cref="SPCodec"/>, otherwise <c>false</c>.</returns>
		public static bool TryParse(string value, out SPCodec codec) {
			// A null value throws here rather than returning false. Example input "PCMU 8000Hz
			// 20ms 1Ch a=1&b=2" gives name PCMU, 8000, 20, 1 and two parameters.
			var match = ms_Regex.Match(value);
			if (match.Success) {
				// Digit groups too large for an int make int.Parse throw, not return false.
				codec = new SPCodec(match.Groups[1].Value, int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), ParseParameters(match.Groups[5].Value));

				return true;
			}

			codec = null;
			return false;
		}

		//==========

		[TODO]
		private static IReadOnlyDictionary<string, string> ParseParameters(string value) {
			if (string.IsNullOrEmpty(value)) {
				// Empty parameters return a shared empty dictionary.
				return Empty<string, string>.ReadOnlyDictionary;
			}

			var parameters = new Dictionary<string, string>();

			var tokens = value.Split('&');
			for (int i = 0, ic = tokens.Length; i < ic; i++) {
				var token = tokens[i];
				var pos = token.IndexOf('=');
				// Tokens with no '=' or with '=' first are skipped; a duplicate name makes Add
				// throw.
				if (pos > 0) {
					var name = token.Substring(0, pos);
					var val = token.Substring(pos + 1);
					parameters.Add(name, val);
				}
			}

			return parameters;
		}

		int IComparable.CompareTo(object obj) {
			// A non-SPCodec argument becomes null and so compares as -1.
			return (((IComparable<SPCodec>) this).CompareTo(obj as SPCodec));
		}

		[TODO]
		int IComparable<SPCodec>.CompareTo(SPCodec other) {
			// Order is name, then frequency, then channels, then timing; a null other sorts after
			// this instance.
			if (other != null) {
				int compareTo;
				if ((compareTo = Name.CompareTo(other.Name)) != 0) return compareTo;
				if ((compareTo = Frequency.CompareTo(other.Frequency)) != 0) return compareTo;
				if ((compareTo = Channels.CompareTo(other.Channels)) != 0) return compareTo;
				if ((compareTo = Timing.CompareTo(other.Timing)) != 0) return compareTo;

				return 0;
			}

			return -1;
		}

		/// <summary>
		/// Channel counts over 255 wrap in this cast.
		/// </summary>
		byte MediaCodec.AudioChannels { get { return ((byte) Channels); } }

		string MediaCodec.Name { get { return Name; } }

		int MediaCodec.SampleRate { get { return Frequency; } }

		bool MediaCodec.TryGetInt32(string key, out int value) {
			Constraints.NotNullOrEmpty(key, "key");

			// "timing" is served from Timing and never looked up in Parameters.
			if (key == "timing") {
				value = Timing;
				return true;
			}
			string valueStr;
			if (Parameters.TryGetValue(key, out valueStr)) {
				// A present but non-numeric parameter returns false.
				return int.TryParse(valueStr, out value);
			}

			value = default(int);
			return false;
		}

		bool MediaCodec.TryGetString(string key, out string value) {
			Constraints.NotNullOrEmpty(key, "key");

			return (Parameters.TryGetValue(key, out value));
		}

		//==========

		private const string PATTERN = @"^([\w-]+) (\d+)Hz (\d+)ms (\d+)Ch ?([^$]*)";

		private static readonly Regex ms_Regex = new Regex(PATTERN);
	}
}
