using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Welnolin;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// This class provides a value converter that takes a comma delimited string with a key to look 
    /// for in the active style's resources, from the bool-related value.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Style))]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class BoolToParameterStyleConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoolToParameterStyleConverter"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public BoolToParameterStyleConverter()
        {
        }

        /// <summary>
        /// Gets a default singleton instance of the converter class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static BoolToParameterStyleConverter Default
        {
            // Initialised once with the type, so every binding that uses Default shares one
            // instance. This is harmless because the converter holds no state.
            get;
        } = new BoolToParameterStyleConverter();

        #region IValueConverter Members

        /// <summary>
        /// Converts a boolean value to the passed-in style for true or false.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">The type to convert to (not used).</param>
        /// <param name="parameter">A comma-delimited string of key=style pairs with the keys True and False,
        /// naming the style to use when that key is returned from a conversion.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Style retStyle = null;
            try
            {
                // Null counts as false. A non-null value that is not a bool makes this cast throw,
                // which is logged and gives a null style.
                var boolValue = value != null && (bool)value;

                // find the matching key in the comma delimited string
                string foundStyle = ExtractValueForKey(boolValue ? "True" : "False", (string)parameter);
                // Checking Contains first means a missing key gives null instead of throwing. A
                // value under the key that is not a Style still throws on the cast.
                if (!string.IsNullOrWhiteSpace(foundStyle) && ConverterGlobals.ActiveDictionary.Contains(foundStyle))
                {
                    retStyle = (Style)ConverterGlobals.ActiveDictionary[foundStyle];
                }
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("ui").Error("Exception trying to convert bool to parameter style", ex);
            }

            return retStyle;
        }

        /// <summary>
        /// Reverses the conversion from the <see cref="Convert"/> method.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the Target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Always null.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// Extracts the value for passed-in key from a list of values.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="values">The values.</param>
        /// <returns>The value at a given key.</returns>
        private string ExtractValueForKey(string keyName, string values)
        {
            char[] separator = ",".ToCharArray();
            string[] splitTest = values.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in splitTest)
            {
                // Parsing rules match the device state converter: the text before the first "=" is
                // the key, keys compare case-insensitively, and the first match wins.
                if (s.Contains("=") && string.Equals(s.Substring(0, s.IndexOf("=", StringComparison.InvariantCultureIgnoreCase)), keyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return s.Substring(s.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) + 1);
                }
            }

            return null;
        }
        #endregion
    }
}
