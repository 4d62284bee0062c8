using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// This class provides a value converter that returns a brush of a color from the application's resources
    /// based on the user current <see cref="AggregatedAvailability"/>.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    [ValueConversion(typeof(AggregatedAvailability), typeof(SolidColorBrush))]
    public sealed class AggregatedAvailabilityToBrushConverter : IValueConverter
    {
        /// <summary>
        /// A cached version of the gray brush for performance.
        /// </summary>
        private static readonly SolidColorBrush darkGray = new SolidColorBrush((Color)Application.Current.Resources["UserStatusUnknownColor"]);

        /// <summary>
        /// A cached version of the green brush for performance.
        /// </summary>
        private static readonly SolidColorBrush Green = new SolidColorBrush((Color)Application.Current.Resources["UserStatusAvailableColor"]);

        /// <summary>
        /// A cached version of the yellow brush for performance.
        /// </summary>
        private static readonly SolidColorBrush Yellow = new SolidColorBrush((Color)Application.Current.Resources["UserStatusPartiallyAvailableColor"]);

        /// <summary>
        /// A cached version of the red brush for performance.
        /// </summary>
        private static readonly SolidColorBrush Red = new SolidColorBrush((Color)Application.Current.Resources["UserStatusUnavailableColor"]);

        /// <summary>
        /// Initializes a new instance of the <see cref="AggregatedAvailabilityToBrushConverter"/> class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public AggregatedAvailabilityToBrushConverter()
        {
        }

        /// <summary>
        /// A default singleton instance of the converter class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly AggregatedAvailabilityToBrushConverter Default = new AggregatedAvailabilityToBrushConverter();

        #region IValueConverter Members

        /// <summary>
        /// Converts a phone user availability to the brush for that availability.
        /// </summary>
        /// <param name="value">the value to convert to a phone user availability enum.</param>
        /// <param name="targetType">the type to convert to (not used).</param>
        /// <param name="parameter">(not used).</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The brush for the availability, gray when unknown.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Specify default
            if (value == null)
            {
                // Null shows the unknown colour. The static brushes are read from
                // Application.Current.Resources on first use, so the four colour keys must exist
                // by then or the type initializer fails.
                return darkGray;
            }

            SolidColorBrush retColor;
            // A non-null value that is not an AggregatedAvailability throws on this cast.
            switch ((AggregatedAvailability)value)
            {
                case AggregatedAvailability.Green:
                    retColor = Green;
                    break;
                case AggregatedAvailability.Yellow:
                    retColor = Yellow;
                    break;
                case AggregatedAvailability.Red:
                    retColor = Red;
                    break;
                // Any unlisted or unknown availability shows the same grey as null.
                default:
                    retColor = darkGray;
                    break;
            }

            return retColor;
        }

        /// <summary>
        /// Reverses the conversion from the <see cref="Convert"/> method.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the Target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The converted value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
