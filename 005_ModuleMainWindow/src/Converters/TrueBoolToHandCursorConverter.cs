using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
using Welnolin;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// This class provides a value converter that takes a 
    /// boolean value and returns a hand cursor or an arrow cursor.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(object))]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class TrueBoolToHandCursorConverter : IValueConverter
    {
        /// <summary>
        /// A cached version of the arrow cursor to go back to for performance.
        /// </summary>
        private static readonly object ArrowCursor = new CursorConverter().ConvertFrom("Arrow");

        /// <summary>
        /// A cached version of the hand cursor to go back to for performance.
        /// </summary>
        private static readonly object HandCursor = new CursorConverter().ConvertFrom("Hand");

        /// <summary>
        /// Initializes a new instance of the <see cref="TrueBoolToHandCursorConverter"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public TrueBoolToHandCursorConverter()
        {
        }

        /// <summary>
        /// A default singleton instance of the converter class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly TrueBoolToHandCursorConverter Default = new TrueBoolToHandCursorConverter();

        #region IValueConverter Members

        /// <summary>
        /// Converts a boolean value to a hand cursor for true and an arrow cursor otherwise.
        /// </summary>
        /// <param name="value">the value to convert to a bool.</param>
        /// <param name="targetType">the type to convert to (not used).</param>
        /// <param name="parameter">(not used).</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The hand or arrow cursor.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null is treated as false without logging, because an unset binding source is
            // expected.
            if (value == null)
            {
                return ArrowCursor;
            }

            try
            {
                // A non-bool value throws on the cast; it is logged and falls through to the arrow
                // cursor.
                return (bool)value ? HandCursor : ArrowCursor;
            }
            catch (Exception theEx)
            {
                Platform.Current.GetLogWriter("ui").Error("Exception converting object to cursor", theEx);
            }

            // Only reached after a failed cast, so every path returns a cursor and never null.
            return ArrowCursor;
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
