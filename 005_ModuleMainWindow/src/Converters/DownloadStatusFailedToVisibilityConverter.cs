using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// Provides an <see cref="IMultiValueConverter"/> instance to determine if a failed status for a call recording
    /// can be retried.
    /// </summary>
    public sealed class DownloadStatusFailedToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadStatusFailedToVisibilityConverter"/> class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public DownloadStatusFailedToVisibilityConverter()
        {
        }

        /// <summary>
        /// Gets a default singleton instance of the converter class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly DownloadStatusFailedToVisibilityConverter Default = new DownloadStatusFailedToVisibilityConverter();

        #region Implementation of IValueConverter
        /// <inheritdoc cref="IMultiValueConverter"/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first bound value is read. Anything other than a boxed DownloadStatus,
            // such as null or an unset placeholder, is collapsed.
            if (!(values[0] is DownloadStatus))
            {
                return Visibility.Collapsed;
            }

            DownloadStatus status = (DownloadStatus)values[0];
            switch (status)
            {
                // Only failures the user can retry show the control: a retryable failure or an
                // aborted download. Every other status is collapsed.
                case DownloadStatus.RetryableFail:
                case DownloadStatus.Aborted:
                    return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        /// <inheritdoc cref="IMultiValueConverter"/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Visible maps back to RetryableFail and anything else to Aborted. Other statuses
            // cannot be recovered, so this is not an exact inverse of Convert.
            DownloadStatus retVal = (Visibility)value == Visibility.Visible ? DownloadStatus.RetryableFail : DownloadStatus.Aborted;
            return new object[] { retVal };
        }
        #endregion
    }
}
