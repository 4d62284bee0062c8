/*
 * Keeps five byte and packet counters for one socket and exposes them as a read-only dictionary
 * from string to object through the Snapshot base. Every dictionary member goes through GetValue,
 * which maps a key name to its counter and returns -1 for an unknown name. The indexer,
 * ContainsKey and TryGetValue treat that -1 as absent. Values are read live on each access, not
 * captured when the object is handed out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Welnolin.LanbeNo.Sessions;
namespace Welnolin.LanbeNo.Softphone.Rtp
{
	internal abstract partial class SPRtpSocket
	{
		protected sealed class SPRtpSocketStatistics : Snapshot, IReadOnlyDictionary<string, object>, IReadOnlyCollection<KeyValuePair<string, object>>, IEnumerable<KeyValuePair<string, object>>, IEnumerable
		{
			/// <summary>
			/// This order fixes the order of Keys, Values and generic enumeration, and it has to
			/// match the cases in GetValue.
			/// </summary>
			private static readonly IReadOnlyList<string> ms_keys = new string[5] { "BytesReceived", "BytesSend", "BytesSent", "PacketsReceived", "PacketsSent" };

			public int BytesReceived;

			public int BytesSend;

			public int BytesSent;

			public int PacketsReceived;

			public int PacketsSent;

			public override bool IsEmpty => false;

			public override IReadOnlyDictionary<string, object> Properties => this;

			/// <summary>
			/// An unknown key gives null instead of throwing, and a known counter is returned
			/// boxed.
			/// </summary>
			object IReadOnlyDictionary<string, object>.this[string key]
			{
				get
				{
					int value = GetValue(key);
					if (value < 0)
					{
						return null;
					}
					return value;
				}
			}

			int IReadOnlyCollection<KeyValuePair<string, object>>.Count => ms_keys.Count;

			IEnumerable<string> IReadOnlyDictionary<string, object>.Keys => ms_keys;

			IEnumerable<object> IReadOnlyDictionary<string, object>.Values
			{
				get
				{
					object[] values = new object[ms_keys.Count];
					for (int i = 0, l = ms_keys.Count; i < l; i++)
					{
						values[i] = GetValue(ms_keys[i]);
					}
					return values;
				}
			}

			public void Clear()
			{
				BytesReceived = (BytesSend = (BytesSent = (PacketsReceived = (PacketsSent = 0))));
			}

			bool IReadOnlyDictionary<string, object>.ContainsKey(string key)
			{
				return GetValue(key) >= 0;
			}

			/// <summary>
			/// Only the generic enumerator is implemented; enumerating through non-generic
			/// IEnumerable throws.
			/// </summary>
			IEnumerator IEnumerable.GetEnumerator()
			{
				throw new NotSupportedException();
			}

			IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
			{
				for (int i = 0, l = ms_keys.Count; i < l; i++)
				{
					yield return new KeyValuePair<string, object>(ms_keys[i], GetValue(ms_keys[i]));
				}
			}

			bool IReadOnlyDictionary<string, object>.TryGetValue(string key, out object value)
			{
				int result = GetValue(key);
				if (result < 0)
				{
					value = null;
					return false;
				}
				value = result;
				return true;
			}

			/// <summary>
			/// The C# string switch matches keys exactly and case-sensitively.
			/// </summary>
			private int GetValue(string key)
			{
				switch (key)
				{
					case "BytesReceived":
						return BytesReceived;
					case "BytesSend":
						return BytesSend;
					case "BytesSent":
						return BytesSent;
					case "PacketsReceived":
						return PacketsReceived;
					case "PacketsSent":
						return PacketsSent;
					default:
						return -1;
				}
			}
		}
	}
}
