/*
 * Converts a bool to Visible or Hidden, and back again. Hidden keeps the element's layout space,
 * unlike Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Welnolin;

namespace ModuleMainWindow.Converters
{
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public sealed class BoolToWindowVisibilityConverter : IValueConverter
	{
		public static readonly BoolToWindowVisibilityConverter Default = new BoolToWindowVisibilityConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A null value shows the element.
				var b = true;
				if( value != null )
					b = (bool)value;

				return b ? Visibility.Visible : Visibility.Hidden;
			}
			catch( NullReferenceException e )
			{
				Platform.Current.GetLogWriter( "ui" ).Error( "Exception converting bool to visibility", e );
			}

			return Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A null visibility maps back to true. Hidden and Collapsed both map to false.
				var v = Visibility.Visible;
				if( value != null )
					v = (Visibility) value;

				return v == Visibility.Visible ? true : false;
			}
			catch( Exception e )
			{
				Platform.Current.GetLogWriter( "ui" ).Error( "Failed to convert back bool from visibility", e );
			}

			// Reached only after a failed conversion has been logged, and reports visible.
			return true;
		}
	}
}
