/*
 * Carries per-read settings; Empty returns a new instance on each call, so changing one affects no
 * other caller.
 */
using System.Collections.Generic;
using Welnolin.Collections;

namespace Welnolin.Web
{
	public sealed class WebReaderOptions
	{
		public string? IfMatch;
		
		public IEnumerable<KeyValuePair<string, string>>? Parameters;
		
		public int Timeout;
		
		public static WebReaderOptions Empty
		{
			get
			{
				return new WebReaderOptions();
			}
		}
		
		public override string ToString()
		{
			return "IfMatch=" + this.IfMatch;
		}
	}
}
