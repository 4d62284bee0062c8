/*
 * Plain classes describe a versioned set of channels, each with a name, URI, weight and lists of
 * accept values, auth schemes, features and protocols. The Has* helpers test list membership
 * ignoring case.
 */
using System;


namespace Welnolin.LanbeNo.Schema.REST
{
	internal sealed class Channel
	{
		public string[] Accept;

		public string[] AuthSchemes;

		public string[] Features;

		public string Name;

		public string[] Protocols;

		public string Uri;

		public int Weight;

		/// <summary>
		/// A channel is valid whenever Name is non-empty; Uri and the lists are not checked.
		/// </summary>
		public bool IsValid
		{
			get { return !String.IsNullOrEmpty(Name); }
		}

		public bool HasAccept(string value)
		{
			return Contains(Accept, value);
		}

		public bool HasAuthScheme(string value)
		{
			return Contains(AuthSchemes, value);
		}

		public bool HasProtocol(string value)
		{
			return Contains(Protocols, value);
		}

		/// <summary>
		/// A null array prints as empty brackets, and Features is left out of the text.
		/// </summary>
		public override string ToString()
		{
			return "Name=" + Name +
					" Uri=" + Uri +
					" Weight=" + Weight +
					" Accept=[" + String.Join(",", Accept ?? Empty<string>.Array) + "]" +
					" AuthSchemes=[" + String.Join(",", AuthSchemes ?? Empty<string>.Array) + "]" +
					" Protocols=[" + String.Join(",", Protocols ?? Empty<string>.Array) + "]";
		}

		/// <summary>
		/// A null array, or a null or empty value, never matches. Comparison is ordinal and ignores
		/// case, so "HTTP" matches "http".
		/// </summary>
		private static bool Contains(string[] arr, string value)
		{
			if (arr == null || String.IsNullOrEmpty(value))
				return false;

			for (int i = 0, count = arr.Length; i < count; i++)
			{
				if (value.Equals(arr[i], StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
	}

	internal sealed class ChannelsRoot
	{
		public Channel[] Channels;

		public int Version;
	}
}
