/*
 * Declares a one-way converter from a call recording state to a System.Drawing.Bitmap, exposed
 * through a shared Default instance. As written, Convert returns null for every input, because its
 * switch has only a default arm and no branch assigns an image. The parameter and culture
 * arguments are not read.
 */
using System;
using System.Globalization;
using System.Windows;

using System.Windows.Data;
using Welnolin.LanbeNo.Softphone;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// Provides an <see cref="IValueConverter"/> instance to convert a <see cref="SPCallRecordingState"/> into
    /// a <see cref="System.Drawing.Bitmap"/>.
    /// </summary>
    [ValueConversion(typeof(SPCallRecordingState?), typeof(System.Drawing.Bitmap))]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class CallRecordingStateToImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallRecordingStateToImageSourceConverter"/> class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public CallRecordingStateToImageSourceConverter()
        {
        }

        /// <summary>
        /// Gets a default singleton instance of the converter class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly CallRecordingStateToImageSourceConverter Default = new CallRecordingStateToImageSourceConverter();

        #region Implementation of IValueConverter
        /// <inheritdoc cref="IValueConverter"/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A boxed SPCallRecordingState passes the as-cast; null or any other type yields an
            // empty nullable, which GetValueOrDefault turns into the enum's zero value.
            SPCallRecordingState callRecordingState = (value as SPCallRecordingState?).GetValueOrDefault();
            System.Drawing.Bitmap retVal = null;
            // Only the default arm exists, so every state, including the fallback zero value,
            // leaves retVal null.
            switch (callRecordingState)
            {
                default:
                    break;
            }

            // The binding therefore receives null whatever the bound state is.
            return retVal;
        }

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way; any call back from the target throws NotImplementedException.
            throw new NotImplementedException();
        }
        #endregion
    }
}
