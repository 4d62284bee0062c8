/*
 * Gathers static helpers: empty singleton implementations of the read-only property bag and store,
 * mapping of HTTP status codes to ErrorCode, text-to-value conversion and value-to-text
 * serialization, disposal with field clearing, type discovery by base type, key mapping for
 * characters, backslash escaping and list-to-array conversion. Apart from the two singletons the
 * helpers hold no static fields. The two escaping overloads share one character table: one returns
 * a string, the other appends to a caller's builder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Welnolin.Collections;
using Welnolin.Collections.Specialized;
using Welnolin.IO;
using Welnolin.Threading;
using Welnolin.Web;
using Welnolin.Web.Http;
using Welnolin.Web.Sockets;
using Welnolin.Runtime;

namespace Welnolin
{
	public static class Utility2
	{
		/// <summary>
		/// Shared bag with no entries; its indexer throws KeyNotFoundException as dictionaries do,
		/// and its change events drop every handler because the bag never changes.
		/// </summary>
		internal sealed class EmptyReadOnlyPropertyBag : ReadOnlyPropertyBag
		{
			public static readonly ReadOnlyPropertyBag Instance = new EmptyReadOnlyPropertyBag();
			
			private EmptyReadOnlyPropertyBag()
			{
			}
		
			string IReadOnlyDictionary<string, string>.this[string key]
			{
				get
				{
					throw new KeyNotFoundException(key);
				}
			}
			
			int IReadOnlyCollection<KeyValuePair<string, string>>.Count
			{
				get
				{
					return 0;
				}
			}
		
			IEnumerable<string> IReadOnlyDictionary<string, string>.Keys
			{
				get
				{
					return Empty<string>.Array;
				}
			}
		
			IEnumerable<string> IReadOnlyDictionary<string, string>.Values
			{
				get
				{
					return Empty<string>.Array;
				}
			}
		
			bool IReadOnlyDictionary<string, string>.ContainsKey(string key)
			{
				return false;
			}
		
			IEnumerator IEnumerable.GetEnumerator()
			{
				return Empty<string, string>.ReadOnlyDictionary.GetEnumerator();
			}
		
			IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
			{
				return Empty<KeyValuePair<string, string>>.ReadOnlyList.GetEnumerator();
			}
		
			bool IReadOnlyDictionary<string, string>.TryGetValue(string key, out string value)
			{
				value = null;
				return false;
			}
		
			event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged

			{
				add
				{
				}
				remove
				{
				}
			}
		
			event EventHandler ReadOnlyPropertyBag.CollectionChangesBegin

			{
				add
				{
				}
				remove
				{
				}
			}
		
			event EventHandler ReadOnlyPropertyBag.CollectionChangesEnd

			{
				add
				{
				}
				remove
				{
				}
			}
		
			event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged

			{
				add
				{
				}
				remove
				{
				}
			}
		}
		
		/// <summary>
		/// Shared store with no entries; unlike the bag, its indexer returns null for any key, and
		/// its generic enumerator is empty, so a foreach over it adds nothing.
		/// </summary>
		internal sealed class EmptyReadOnlyPropertyStore : ReadOnlyPropertyStore
		{
			public static readonly ReadOnlyPropertyStore Instance = new EmptyReadOnlyPropertyStore();
			
			private EmptyReadOnlyPropertyStore()
			{
			}
		
			string ReadOnlyPropertyStore.this[string key]
			{
				get
				{
					return null;
				}
			}
			
			int ReadOnlyPropertyStore.Count
			{
				get
				{
					return 0;
				}
			}
		
			bool ReadOnlyPropertyStore.Contains(string key)
			{
				return false;
			}
		
			IEnumerator IEnumerable.GetEnumerator()
			{
				throw new NotSupportedException();
			}
		
			IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
			{
				return Empty<KeyValuePair<string, string>>.ReadOnlyList.GetEnumerator();
			}
		}
		
		/// <summary>
		/// Tests the 2xx range first, then exact codes, then the 4xx and 5xx ranges; e.g. 410 gives
		/// NotFound, 418 falls to BadRequest, 504 to RemoteInternalError because only 502 and 503
		/// give RetryLater, and 302 to Unknown.
		/// </summary>
		public static ErrorCode ConvertHttpCode(int http)
		{
			if (http >= 200 && http < 300)
			{
				return ErrorCode.Success;
			}
		
			switch (http)
			{
				case 400: return ErrorCode.BadRequest;
				case 401: return ErrorCode.Unauthorized;
				case 402:
				case 451: return ErrorCode.LicenseViolation;
				case 403: return ErrorCode.Forbidden;
				case 404: return ErrorCode.NotFound;
				case 405: return ErrorCode.MethodNotAllowed;
				case 410: return ErrorCode.NotFound;
				case 412: return ErrorCode.Forbidden;
				case 422: return ErrorCode.PolicyViolation;
				case 500: return ErrorCode.RemoteInternalError;
				case 501: return ErrorCode.NotImplemented;
				case 502:
				case 503: return ErrorCode.RetryLater;
				case 4050: return ErrorCode.ChangeUserPassword;
				case 4051: return ErrorCode.ChangeUserPIN;
			}
		
			if (http >= 400 && http < 500)
			{
				return ErrorCode.BadRequest;
			}
		
			if (http >= 500 && http < 600)
			{
				return ErrorCode.RemoteInternalError;
			}
		
			return ErrorCode.Unknown;
		}
		
		/// <summary>
		/// Any array type returns false with default(T), as does Guid text that does not parse.
		/// Doubles accept a comma as the decimal point, so "3,5" gives 3.5, and null or empty text
		/// yields 0 with true. Booleans are true only for "1", "true" or "yes" in any case; other
		/// text gives false but still returns true. Other types go to Convert.ChangeType, which
		/// throws on text it cannot convert, e.g. "abc" as int.
		/// </summary>
		public static bool ConvertType<T>(string text, out T value)
		{
			if (typeof(T).IsArray)
			{
				value = default(T);
				return false;
			}
		
			if (typeof(T) == typeof(double))
			{
				double d = 0;
				bool success = true;
		
				if (!string.IsNullOrEmpty(text))
				{
					text = text.Replace(',', '.');
					success = double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
				}
		
				value = (T)(object)d;
				return success;
			}
		
			if (typeof(T) == typeof(Guid))
			{
				Guid guid;
		
				if (Guid.TryParse(text, out guid))
				{
					value = (T)(object)guid;
					return true;
				}
		
				value = default(T);
				return false;
			}
		
			if (typeof(T) == typeof(bool))
			{
				bool b;
		
				if (string.IsNullOrEmpty(text))
				{
					b = false;
				}
				else
				{
					switch (text.ToLower())
					{
						case "1":
						case "true":
						case "yes":
							b = true;
							break;
		
						default:
							b = false;
							break;
					}
				}
		
				value = (T)(object)b;
				return true;
			}
		
			value = (T)Convert.ChangeType(text, typeof(T));
			return true;
		}
		
		/// <summary>
		/// Returns false when the field is already null. The finally block clears the field even if
		/// Dispose throws, but only while it still holds the disposed object, so an instance
		/// another thread stored meanwhile is kept.
		/// </summary>
		public static bool DisposeAndNullifySafe<T>(ref T field) where T : class, IDisposable
		{
			T obj = field;
		
			if (obj == null)
			{
				return false;
			}
		
			try
			{
				obj.Dispose();
				return true;
			}
			finally
			{
				Interlocked.CompareExchange(ref field, null, obj);
			}
		}
		
		/// <summary>
		/// Matches non-abstract classes assignable to T, so T itself is included when it is
		/// concrete, and T may be an interface.
		/// </summary>
		public static IReadOnlyList<Type> GetConcreteClassesInheriting<T>(Assembly assembly)
		{
			Constraints.NotNull(assembly, nameof(assembly));
		
			TypeInfo baseType = typeof(T).GetTypeInfo();
		
			return Platform.Current.GetTypes(
				delegate (Type p)
				{
					TypeInfo info = p.GetTypeInfo();
					return (info.IsClass && !info.IsAbstract && baseType.IsAssignableFrom(info));
				}, assembly);
		}
		
		public static Runtime.Platform.KeyChar GetKeyChar(char c)
		{
			switch (c = char.ToUpper(c)) // allow listening to lower case constants
			{
				case ' ': return Runtime.Platform.KeyChar.Space;
				case '\t': return Runtime.Platform.KeyChar.Tab;
				case '\r': // `\n` to simulate Return key
				case '\n': return Runtime.Platform.KeyChar.Enter;
			}
		
			// Letters and digits keep their character code as the enum value, e.g. 'a' becomes 'A'
			// and maps to 65.
			if (c >= 'A' && c <= 'Z')
			{
				return (Runtime.Platform.KeyChar)c;
			}
		
			if (c >= '0' && c <= '9')
			{
				return (Runtime.Platform.KeyChar)c;
			}
		
			return Runtime.Platform.KeyChar.Null; // ignore everything else
		}
		
		/// <summary>
		/// A builder is allocated only at the first special character and seeded with the
		/// characters before it, so input needing no escaping comes back as the same instance; a
		/// tab between a and b becomes a, backslash, t, b.
		/// </summary>
		internal static string EscapeWithSlash(string value)
		{
			StringBuilder? sb = null;
		
			for (int i = 0, n = value.Length; i < n; i++)
			{
				switch (value[i])
				{
					case '\0':
						(sb ??= CreateStringBuilder(value, i)).Append(@"\0");
						break;
		
					case '\t':
						(sb ??= CreateStringBuilder(value, i)).Append(@"\t");
						break;
		
					case '\n':
						(sb ??= CreateStringBuilder(value, i)).Append(@"\n");
						break;
		
					case '\r':
						(sb ??= CreateStringBuilder(value, i)).Append(@"\r");
						break;
		
					case '\\':
						(sb ??= CreateStringBuilder(value, i)).Append(@"\\");
						break;
		
					default:
						sb?.Append(value[i]);
						break;
				}
			}
		
			return sb == null ? value : sb.ToString();
		}
		
		/// <summary>
		/// Uses the same escaping but appends to the caller's builder. The flag records that the
		/// unescaped prefix was copied, after which each character is appended as it is read. With
		/// no special character the whole value is appended once at the end. A backslash leaves c
		/// unchanged, so it is written as two backslashes.
		/// </summary>
		internal static void EscapeWithSlash(string value, StringBuilder sb)
		{
			bool escape = false;
		
			for (int i = 0, n = value.Length; i < n; i++)
			{
				char c = value[i];
				bool special = true;
		
				switch (c)
				{
					case '\0': c = '0'; break;
					case '\t': c = 't'; break;
					case '\n': c = 'n'; break;
					case '\r': c = 'r'; break;
					case '\\': break;
					default: special = false; break;
				}
		
				if (!special)
				{
					if (escape)
					{
						sb.Append(c);
					}
		
					continue;
				}
		
				if (!escape)
				{
					escape = true;
		
					if (i > 0)
					{
						sb.Append(value.Substring(0, i));
					}
				}
		
				sb.Append('\\').Append(c);
			}
		
			if (!escape)
			{
				sb.Append(value);
			}
		}
		
		/// <summary>
		/// Null gives null and an empty list gives the shared empty array. An array is returned
		/// itself, not copied, so changes through the result show in the list; other lists are
		/// copied.
		/// </summary>
		internal static T[]? GetArray<T>(IReadOnlyList<T> list)
		{
			if (list == null)
			{
				return null;
			}
		
			if (list.Count == 0)
			{
				return Empty<T>.Array;
			}
		
			if (list is T[] array)
			{
				return array;
			}
		
			array = new T[list.Count];
		
			for (int i = 0, n = list.Count; i < n; i++)
			{
				array[i] = list[i];
			}
		
			return array;
		}
		
		/// <summary>
		/// Doubles use the invariant culture, so 1.5 is "1.5" whatever the current culture; null
		/// gives an empty string.
		/// </summary>
		internal static string Serialize<T>(T value)
		{
			if (typeof(T) == typeof(double))
			{
				return ((double)(object)value!).ToString(CultureInfo.InvariantCulture);
			}
		
			return value?.ToString() ?? "";
		}
		
		/// <summary>
		/// Copies message[0, offset) into a builder with room for ten characters beyond the message
		/// length, leaving space for escape pairs.
		/// </summary>
		private static StringBuilder CreateStringBuilder(string message, int offset)
		{
			return new StringBuilder(message, 0, offset, message.Length + 10);
		}
	}
}
