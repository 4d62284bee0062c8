using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// This class provides value converter that takes a phone device class state and returns 
    /// an appropriate string value.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class DeviceClassStateToStringConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassStateToStringConverter"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public DeviceClassStateToStringConverter()
        {
        }

        /// <summary>
        /// A default singleton instance of the converter class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly DeviceClassStateToStringConverter Default = new DeviceClassStateToStringConverter();

        #region IValueConverter Members
        /// <summary>
        /// Converts a phone device class state value to the tooltip text for that class state.
        /// </summary>
        /// <param name="value">the value to convert to a phone device class state enum.</param>
        /// <param name="targetType">the type to convert to (not used).</param>
        /// <param name="parameter">"Mobile" to get the mobile tooltips; any other non-empty value gives
        /// the extension tooltips.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The tooltip text for the state or an empty string.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Stays empty unless a tooltip is found, so a missing parameter or a failure shows no
            // tooltip rather than null text.
            var retValue = string.Empty;
            try
            {
                DeviceClassState theKey;
                // Parsing goes through the value's string form and ignores case, so the enum
                // itself, its name as a string or any value whose ToString matches a member name
                // all work.
                if (value == null || !Enum.TryParse(string.Intern(value.ToString()), true, out theKey))
                {
                    // Null or an unparseable value is shown as Offline, which gives the offline
                    // tooltip instead of no text.
                    theKey = DeviceClassState.Offline;
                }

                var par = parameter != null ? parameter.ToString() : string.Empty;
                // A blank or null parameter never reaches the lookup, so the result stays empty
                // even for a valid state.
                if (!string.IsNullOrWhiteSpace(par))
                {
                    // find the tooltip text for the state and device kind
                    string foundStyle = ExtractValueForKey(theKey, par);
                    if (!string.IsNullOrWhiteSpace(foundStyle))
                    {
                        retValue = foundStyle;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the empty string is returned, so a binding error never
                // reaches WPF. The log text names the bool converter even though this converter
                // maps device states.
                Platform.Current.GetLogWriter("ui").Error("Exception trying to convert bool to parameter style", ex);
            }

            return retValue;
        }

        /// <summary>
        /// Reverses the conversion from the <see cref="Convert"/> method.
        /// This method is not used in this instance since binding never goes from the string
        /// back to the state.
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
        /// <param name="key">The key.</param>
        /// <param name="values">The values.</param>
        /// <returns>The string value that was found for the key.</returns>
        private string ExtractValueForKey(DeviceClassState key, string values)
        {
            string result = null;
            // Only "Mobile" (any case) selects the mobile tooltips. Every other non-blank
            // parameter, such as "Extension" or "x", gets the extension tooltips.
            if (values.Equals("Mobile", StringComparison.InvariantCultureIgnoreCase))
            {
                switch (key)
                {
                    case DeviceClassState.Online:
                        result = Resources.MobileOnlineTooltip;
                        break;
                    case DeviceClassState.Diverted:
                        result = Resources.MobileDivertedTooltip;
                        break;
                    // Every state other than Online and ActiveCallDivert, including unknown future
                    // members, falls back to the offline tooltip.
                    default:
                        result = Resources.MobileOfflineTooltip;
                        break;
                }
            }
            else
            {
                switch (key)
                {
                    case DeviceClassState.Online:
                        result = Resources.ExtensionOnlineTooltip;
                        break;
                    case DeviceClassState.Diverted:
                        result = Resources.ExtensionDivertedTooltip;
                        break;
                    // As in the mobile branch, every remaining state gets the offline text.
                    default:
                        result = Resources.ExtensionOfflineTooltip;
                        break;
                }
            }

            return result;
        }
        #endregion
    }

    /// <summary>
    /// This class provides a value converter that takes a phone device class state
    /// and returns the resource style named for it in the parameter.
    /// </summary>
    [ValueConversion(typeof(object), typeof(Style))]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class DeviceClassStateToParameterStyleConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceClassStateToParameterStyleConverter"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public DeviceClassStateToParameterStyleConverter()
        {
        }

        /// <summary>
        /// A default singleton instance of the converter class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly DeviceClassStateToParameterStyleConverter Default = new DeviceClassStateToParameterStyleConverter();

        #region IValueConverter Members
        /// <summary>
        /// Converts a phone device class state value to the passed-in style for a given key.
        /// </summary>
        /// <param name="value">The value to convert to a phone device class state enum.</param>
        /// <param name="targetType">The type to convert to (not used).</param>
        /// <param name="parameter">A comma-delimited string of key=style pairs naming the style to use 
        /// when that key is returned from a conversion.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The first converted value found at a given style key or null.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Style retStyle = null;
            try
            {
                DeviceClassState theKey;
                // Case is ignored here as well, so "online" and "Online" both map to
                // DeviceClassState.Online. Null or unknown values map to Offline.
                if (value == null || !Enum.TryParse(value.ToString(), true, out theKey))
                {
                    theKey = DeviceClassState.Offline;
                }

                string par = parameter != null ? parameter.ToString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(par))
                {
                    // find the matching key value(s) in the comma delimited string
                    string foundStyle = GetStyleNameForState(theKey.ToString(), par);
                    if (!string.IsNullOrWhiteSpace(foundStyle))
                    {
                        // The style name is looked up in the active theme dictionary at call time,
                        // so switching themes changes which Style comes back.
                        object theResource = ConverterGlobals.ActiveDictionary[foundStyle];
                        if (theResource != null)
                        {
                            // A resource under that key that is not a Style makes this cast throw;
                            // the catch below logs it and returns null.
                            retStyle = (Style)theResource;
                        }
                    }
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
        /// Gets the style name for state.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="values">The values.</param>
        /// <returns>A style found to match the passed-in key value.</returns>
        private string GetStyleNameForState(string keyName, string values)
        {
            char[] separator = ",".ToCharArray();
            // Empty entries are dropped, so "a=b,,c=d" and a trailing comma do no harm. Whitespace
            // is not trimmed, so "Online = S" never matches "Online".
            string[] splitTest = values.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in splitTest)
            {
                // Pairs without "=" are skipped. Keys compare case-insensitively, and the first
                // matching pair wins when a key is repeated.
                if (s.Contains("=")
                    && string.Equals(s.Substring(0, s.IndexOf("=", StringComparison.InvariantCultureIgnoreCase)), keyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Everything after the first "=" is the style name, so "Online=A=B" yields
                    // "A=B". "Online=" yields an empty string, which the caller treats as not
                    // found.
                    return s.Substring(s.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) + 1);
                }
            }

            return null;
        }
        #endregion
    }
}
