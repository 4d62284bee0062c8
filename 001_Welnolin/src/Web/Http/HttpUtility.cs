/*
 * Extracts the quoted file name from a Content-Disposition header value.
 */
namespace Welnolin.Web.Http
{
	internal static class HttpUtility
	{
		public static string? GetFileName(string? contentDisposition)
		{
			if (string.IsNullOrEmpty(contentDisposition))
			{
				return null;
			}
		
			if (contentDisposition!.Contains("attachment"))
			{
				// Takes the text between the first two double quotes of a value containing
				// "attachment", e.g. attachment; filename="a.txt" gives a.txt; an unquoted name or
				// a lone quote gives null.
				int start = contentDisposition.IndexOf('"');
		
				if (start > 0)
				{
					int end = contentDisposition.IndexOf('"', start + 1);
		
					if (end > 0)
					{
						return contentDisposition.Substring(start + 1, end - start - 1);
					}
				}
			}
		
			return null;
		}
	}
}
