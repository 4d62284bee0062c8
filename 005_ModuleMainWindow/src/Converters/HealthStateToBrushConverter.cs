/*
 * Maps a health status to one of four brushes for WPF bindings. Null and Unknown give the
 * unknown-status colour, and Ok gives the available colour. Disabled and Error give the
 * unavailable colour, and every other value falls to the partially-available colour.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
    [ValueConversion(typeof(HealthStatus), typeof(Brush))]
    public sealed class HealthStateToBrushConverter : IValueConverter
    {
        #region Constants and Fields

        public static readonly HealthStateToBrushConverter Default = new HealthStateToBrushConverter();

        /// <summary>
        /// The four brushes are built once, in static initializers, from application resources.
        /// Application.Current must exist and each key must hold a Color by the time the class is
        /// first touched, or the cast fails.
        /// </summary>
        private static readonly SolidColorBrush darkGray = new SolidColorBrush((Color)Application.Current.Resources["UserStatusUnknownColor"]);
        private static readonly SolidColorBrush Green = new SolidColorBrush((Color)Application.Current.Resources["UserStatusAvailableColor"]);
        private static readonly SolidColorBrush Yellow = new SolidColorBrush((Color)Application.Current.Resources["UserStatusPartiallyAvailableColor"]);
        private static readonly SolidColorBrush Red = new SolidColorBrush((Color)Application.Current.Resources["UserStatusUnavailableColor"]);

        #endregion

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return darkGray;
            }

            switch ((HealthStatus)value)
            {
                case HealthStatus.Unknown:
                    return darkGray;
                case HealthStatus.Ok:
                    return Green;
                case HealthStatus.Disabled:
                case HealthStatus.Error:
                    return Red;
                default:
                    return Yellow;
            }
        }

        /// <summary>
        /// Returns null, so bindings can only run one way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;

        #endregion
    }
}
