/*
 * Colours a verification state for WPF bindings: Failed gets a red brush, and every other state,
 * known or not, gets the same gray.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
    [ValueConversion(typeof(VerificationState), typeof(Brush))]
    public sealed class VerificationStateToBrushConverter : IValueConverter
    {
        #region Constants and Fields

        public static VerificationStateToBrushConverter Default { get; } = new VerificationStateToBrushConverter();

        /// <summary>
        /// Shared by all non-failed states; the switch keeps a separate case per state, yet each of
        /// them returns this one brush.
        /// </summary>
        private static readonly SolidColorBrush Gray = new SolidColorBrush(Color.FromArgb(
            /*Alpha*/ 255,
            /*Red*/   108,
            /*Green*/ 110,
            /*Blue*/  109
        ));
        private static readonly SolidColorBrush Red = new SolidColorBrush(Colors.Red);

        #endregion

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Brush brush;
            // The value is unboxed directly, so it must be a VerificationState; null or another
            // type throws here instead of reaching the default branch.
            switch ((VerificationState)value)
            {
                case VerificationState.Verifying:
                    brush = Gray;
                    break;
                case VerificationState.Unverified:
                    brush = Gray;
                    break;
                case VerificationState.Verified:
                    brush = Gray;
                    break;
                case VerificationState.Failed:
                    brush = Red;
                    break;
                default:
                    brush = Gray;
                    break;
            }

            return brush;
        }

        /// <summary>
        /// Throws, so only one-way bindings may use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();

        #endregion
    }
}
