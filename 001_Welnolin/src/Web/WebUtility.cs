using System.Collections.Generic;
using System.Text;
using Welnolin.Collections;

namespace Welnolin.Web
{
	public static class WebUtility
	{
		/// <summary>
		/// Writes key="value" pairs with no escaping, e.g. {a:1, b:x} gives a="1"&amp;b="x".
		/// ParseParameterList strips those quotes again.
		/// </summary>
		public static string FormatParameterList(IReadOnlyDictionary<string, string> parameters, char seperator = '&')
		{
			Constraints.NotNull(parameters, nameof(parameters));
			StringBuilder sb = new StringBuilder();
		
			foreach (KeyValuePair<string, string> current in parameters)
			{
				if (sb.Length > 0)
				{
					sb.Append(seperator);
				}
		
				sb.Append(current.Key);
				sb.Append('=');
				sb.Append('"');
				sb.Append(current.Value);
				sb.Append('"');
			}
		
			return sb.ToString();
		}
		
		/// <summary>
		/// Splits on the separator, then at the first '=' in each segment; quotes are removed when
		/// they enclose the whole value. Keys are stored lowercase, e.g. a="1"&amp;B=2 gives {a:1,
		/// b:2}, and of two keys that differ only in case the first is kept. Every segment must
		/// contain '=', otherwise Substring throws ArgumentOutOfRangeException.
		/// </summary>
		public static IReadOnlyDictionary<string, string> ParseParameterList(string text, char seperator = '&')
		{
			if (string.IsNullOrEmpty(text))
			{
				return Empty<string, string>.ReadOnlyDictionary;
			}
		
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			bool last = false;
			int end = 0;
			int start = 0;
		
			while (!last)
			{
				if (!last && (end = text.IndexOf(seperator, start)) < 0)
				{
					last = true;
					end = text.Length;
				}
		
				int length = end - start;
				int equals = text.IndexOf('=', start, length);
				string key = text.Substring(start, equals - start);
				string value = text.Substring(equals + 1, end - equals - 1);
		
				if (value.Length > 0 && value[0] == '"' && value[value.Length - 1] == '"')
				{
					value = value.Substring(1, value.Length - 2);
				}
		
				start = end + 1;
				key = key.ToLower();
		
				if (!dictionary.ContainsKey(key))
				{
					dictionary.Add(key, value);
				}
			}
		
			return dictionary;
		}
	}
}
