using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// Provides an <see cref="IValueConverter"/> instance to convert a boolean (true we are logged into the group, false we are not logged in) into
    /// a <see cref="SolidColorBrush"/>.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class GroupLoginStatusToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Gets the loggedin brush.
        /// </summary>
        private static readonly SolidColorBrush LoggedInBrush = new SolidColorBrush(Color.FromArgb(255, 98, 197, 80));

        /// <summary>
        /// Gets the logged out brush.
        /// </summary>
        private static readonly SolidColorBrush LoggedOutBrush = new SolidColorBrush(Color.FromArgb(255, 108, 110, 109));
        #region IValueConverter Members

        /// <summary>
        /// Converts a group login state to the logged in or logged out brush.
        /// </summary>
        /// <param name="value">the boolean login state.</param>
        /// <param name="targetType">the type to convert to (not used).</param>
        /// <param name="parameter">(not used).</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The brush for the login state.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Value must be a non-null bool, because null or another type throws on the cast.
            // False gives the grey logged-out brush.
            if (!(bool)value)
            {
                return LoggedOutBrush;
            }

            // Both brushes are static and shared by all bindings, so callers must not modify them.
            return LoggedInBrush;
        }
        #region Implementation of IValueConverter

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning null means a two-way binding pushes null back to the source instead of
            // throwing.
            return null;
        }
        #endregion

        /// <summary>
        /// A default singleton instance of the converter class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly GroupLoginStatusToBrushConverter Default = new GroupLoginStatusToBrushConverter();
        #endregion
    }
}
