/*
 * Holds Application.Current.Resources, captured once in the static constructor, as the dictionary
 * every converter reads brushes from.
 */
using System.Windows;

namespace ModuleMainWindow.Converters
{
	public static class ConverterGlobals
	{
		private static readonly ResourceDictionary _Dictionary;
		static ConverterGlobals()
		{
			_Dictionary = Application.Current.Resources;
		}
		public static ResourceDictionary ActiveDictionary => _Dictionary;
	}
}
