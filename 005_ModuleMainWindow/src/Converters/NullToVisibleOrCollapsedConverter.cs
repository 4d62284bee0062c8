using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using System.Windows;
using System;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// A converter that converts a value into either visible or collapsed,
    /// depending on whether the value is null, a blank string or an empty collection (collapsed) or not (visible).
    /// </summary>
    [ValueConversion(typeof(IEnumerable), typeof(Visibility))]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class NullToVisibleOrCollapsedConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NullToVisibleOrCollapsedConverter"/> class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public NullToVisibleOrCollapsedConverter()
        {
        }

        /// <summary>
        /// Gets a default singleton instance of the converter class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly NullToVisibleOrCollapsedConverter Default = new NullToVisibleOrCollapsedConverter();

        #region Implementation of IValueConverter
        /// <inheritdoc cref="IValueConverter"/>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility retVal;
            if (value == null)
            {
                retVal = Visibility.Collapsed;
            }
            else
            {
                string theString = value as string;
                if (theString != null)
                {
                    // Whitespace-only strings count as empty and collapse.
                    retVal = !string.IsNullOrWhiteSpace(theString) ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    // Try a simple Collection comparison.
                    ICollection theList = value as ICollection;
                    if (theList != null)
                    {
                        // Only ICollection is counted. A lazy IEnumerable that is not an
                        // ICollection falls to the default branch and stays visible even when
                        // empty.
                        retVal = theList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else
                    {
                        // Default to just simply Visible
                        retVal = Visibility.Visible;
                    }
                }
            }

            return retVal;
        }

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
