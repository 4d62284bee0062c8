/*
 * Formats a duration as mm:ss, or as hh:mm:ss once it has hours, and parses text back into a
 * TimeSpan.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ModuleMainWindow.Converters
{
	[ValueConversion(typeof (TimeSpan), typeof (string))]
	public sealed class TimeSpanToStringConverter : IValueConverter
	{
		public static readonly TimeSpanToStringConverter Default = new TimeSpanToStringConverter();

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			if( value == null )
				return "";

			var ts = (TimeSpan)value;
			// A zero duration, like null, shows as an empty string.
			if( TimeSpan.Zero.Equals( ts ) )
				return "";

			// For example, 1:05:03 gives "01:05:03" and 0:04:07 gives "04:07". Hours is the 0–23
			// component, and neither format shows days.
			var result = ts.ToString( ts.Hours > 0 ? @"hh\:mm\:ss" : @"mm\:ss" );
			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var          empty  = TimeSpan.Zero;
			var          value2 = value as string;
			// Blank or unparseable text becomes TimeSpan.Zero, which matches Convert showing zero
			// as empty.
			if(            string.IsNullOrWhiteSpace( value2 ) )
				return empty;

			if( TimeSpan.TryParse( value2, out TimeSpan ts ) )
				return ts;

			return empty;
		}
	}
}
