/*
 * Maps a GroupStatus to a new opaque SolidColorBrush on each call: one colour for Available,
 * another for AvailableAndLoggedIn, and a third for every other status.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// A value converter that takes a group status and returns an appropriate
    /// color brush.
    /// </summary>
    public class GroupAvailabilityToColorConverter : IValueConverter
    {
        /// <inheritdoc cref="IValueConverter"/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed GroupStatus; a null value throws NullReferenceException at
            // this unbox.
            switch ((GroupStatus)value)
            {
                case GroupStatus.Available:
                    return new SolidColorBrush(Color.FromArgb(255, 108, 110, 109));
                case GroupStatus.AvailableAndLoggedIn:
                    return new SolidColorBrush(Color.FromArgb(255, 98, 197, 80));
                // Any status not matched above, including undefined values, gets this brush.
                default:
                    return new SolidColorBrush(Color.FromArgb(255, 234, 59, 50));
            }
        }

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the forward direction is supported.
            throw new NotImplementedException();
        }
    }
}
