using System;
using System.Globalization;
using System.Windows.Data;

namespace ModuleMainWindow.Converters
{
	/// <summary>
	/// Gives TrueValue for true and FalseValue otherwise (sizes chosen by a bool).
	/// </summary>
	[ValueConversion( typeof(bool), typeof(double) )]
	public sealed class BoolToParameterConverter : IValueConverter
	{
		public double TrueValue { get; set; }

		public double FalseValue { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? TrueValue : FalseValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is double d && d.Equals( TrueValue );
		}
	}
}
