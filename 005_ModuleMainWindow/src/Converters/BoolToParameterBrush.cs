/*
 * Chooses a brush from the application resources by looking up a bool in a parameter string of
 * key=resource pairs. For example, "True=GreenBrush,False=GrayBrush" with true yields the resource
 * "GreenBrush".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Welnolin;

namespace ModuleMainWindow.Converters
{
	public sealed class BoolToParameterBrush : IValueConverter
	{
		public static BoolToParameterBrush Default { get; } = new BoolToParameterBrush();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A null value counts as false.
				var v      = value == null ? false : (bool)value;
				// A null parameter makes Split throw NullReferenceException, which is logged
				// below, and the converter returns null.
				var target = ExtractValueForKey( v ? "True" : "False", (string) parameter );
				// No matching pair gives a red brush, which makes the missing entry visible on
				// screen.
				if( string.IsNullOrWhiteSpace( target ) )
					return Brushes.Red;

				return (Brush) ConverterGlobals.ActiveDictionary[ target ];
			}
			catch( NullReferenceException e )
			{
				Platform.Current.GetLogWriter( "ui" ).Error( "Exception trying to convert bool to parameter brush", e );
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		/// <summary>
		/// Returns the text after the first '=' of the first pair whose name matches
		/// case-insensitively. Pairs without '=' are skipped, spaces are not trimmed, and no match
		/// returns null.
		/// </summary>
		private string ExtractValueForKey( string keyName, string values )
		{
			var keyValuePairs = values.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
			foreach( var keyPair in keyValuePairs )
			{
				var i = keyPair.IndexOf( "=", StringComparison.InvariantCultureIgnoreCase );
				if( i <= -1 )
					continue;

				var name = keyPair.Substring( 0, i );
				if( string.Equals( keyName, name, StringComparison.InvariantCultureIgnoreCase ) )
					return keyPair.Substring( i + 1 );
			}

			return null;
		}
	}
}
