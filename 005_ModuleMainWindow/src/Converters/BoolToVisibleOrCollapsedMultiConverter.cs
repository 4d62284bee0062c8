/*
 * Combines several bound values into one Visibility. The parameter "and" (any case), or any
 * non-string parameter, requires every bool to be true. Any other string requires at least one
 * bool to be true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModuleMainWindow.Converters
{
	public sealed class BoolToVisibleOrCollapsedMultiConverter : IMultiValueConverter
	{
		public static readonly BoolToVisibleOrCollapsedMultiConverter Default = new BoolToVisibleOrCollapsedMultiConverter();

		public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
		{
			// With no parameter, the element is always shown.
			if( parameter == null )
				return Visibility.Visible;

			var test = true;
			if( parameter is string p )
				test = string.Equals( p, "and", StringComparison.InvariantCultureIgnoreCase );

			if( test ) // ALL values are required to be true.
			{
				foreach( var obj in values )
				{
					// Null and non-bool inputs are ignored in both modes. In AND mode, an input
					// list with no bools therefore yields Visible.
					if( obj == null )
						continue;

					if( !( obj is bool ) )
						continue;

					var bVal = (bool) obj;
					if( !bVal )
						return Visibility.Collapsed;
				}

				return Visibility.Visible;
			}

			// ANY one value is required to be true.
			var oVal = false;
			// In OR mode the first true returns Visible, and a list with no true bool ends
			// Collapsed.
			foreach( var obj in values )
			{
				if( obj == null )
					continue;

				if( obj is bool )
					oVal = (bool) obj;

				if( oVal == true )
					return Visibility.Visible;
			}

			return Visibility.Collapsed;
		}

		public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
		{
			return null;
		}
	}
}
