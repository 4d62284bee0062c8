using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModuleMainWindow.Converters
{
	/// <summary>
	/// Gives TrueValue for true and FalseValue otherwise (margins chosen by a bool).
	/// </summary>
	[ValueConversion( typeof(bool), typeof(Thickness) )]
	public sealed class BoolToThicknessConverter : IValueConverter
	{
		public Thickness TrueValue { get; set; }

		public Thickness FalseValue { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? TrueValue : FalseValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is Thickness t && t == TrueValue;
		}
	}
}
