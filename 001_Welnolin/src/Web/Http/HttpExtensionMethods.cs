/*
 * Adds a 2xx test for responses and a header lookup that parses an integer, leaving 0 and
 * returning false when the header is missing or not a number.
 */
using Welnolin.Collections;

namespace Welnolin.Web.Http
{
	public static class HttpExtensionMethods
	{
		public static bool IsSuccess(this HttpResponse @this)
		{
			return @this.StatusCode >= 200 && @this.StatusCode < 300;
		}
		
		public static bool TryGetInt32(this HttpHeaderCollection @this, string name, out int value)
		{
			value = 0;
			
			if (@this.TryGetString(name, out string text))
			{
				return int.TryParse(text, out value);
			}
		
			return false;
		}
	}
}
