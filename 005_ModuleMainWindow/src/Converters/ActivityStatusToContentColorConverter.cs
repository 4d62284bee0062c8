/*
 * Picks a themed brush for a content item's activity status. It builds a resource key from a
 * status suffix and a caller-given brush role, then reads that key from
 * ConverterGlobals.ActiveDictionary. The role comes from the binding's ConverterParameter and
 * defaults to Background. The shared Default instance can be used instead of creating a new
 * converter, and conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Converters
{
    /// <summary>
    /// Provides an <see cref="IValueConverter"/> that returns color resource based on the ActivityStatus.
    /// </summary>
    [ValueConversion(typeof(ContentItemActivityViewModel), typeof(Brush))]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "This class does not conflict with the namespace name because converters are not used throughout standard code.")]
    public sealed class ActivityStatusToContentColorConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActivityStatusToContentColorConverter"/> class.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public ActivityStatusToContentColorConverter()
        {
        }

        /// <summary>
        /// Provides a default instance of the converter.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily", Justification = "This is a singleton class so the static field of Default should be initialized when used and because of that it gets set to null even though nothing will have changed since the constructor.")]
        public static readonly ActivityStatusToContentColorConverter Default = new ActivityStatusToContentColorConverter();

        #region Implementation of IValueConverter
        /// <inheritdoc cref="IValueConverter"/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Resources are read on every call rather than cached, so the brush comes from
            // whichever dictionary ConverterGlobals exposes as active when the binding updates.
            ResourceDictionary resources = ConverterGlobals.ActiveDictionary;
            // A non-string parameter becomes null here and so falls back to the Background role
            // below.
            string parameterString = parameter as string;

            // Ensure consistent defaults
            parameterString = string.IsNullOrWhiteSpace(parameterString) ? "Background" : parameterString.Trim();

            // Passed is the fallback status when the bound value is null or is not a
            // ContentItemActivityViewModel.
            ActivityStatus activityStatus = ActivityStatus.Passed;
            ContentItemActivityViewModel activityViewModel = value as ContentItemActivityViewModel;
            if (activityViewModel != null)
            {
                activityStatus = activityViewModel.ActivityStatus;
            }

            string resourceKey;
            // Each key has the shape Activity + role + status + Brush; for example, a parameter of
            // " Foreground " with an Active status is trimmed and yields
            // ActivityForegroundActiveBrush.
            switch (activityStatus)
            {
                case ActivityStatus.Passed:
                    resourceKey = "Activity" + parameterString + "PassedBrush";
                    break;
                case ActivityStatus.Active:
                    resourceKey = "Activity" + parameterString + "ActiveBrush";
                    break;
                case ActivityStatus.ActiveReadOnly:
                    resourceKey = "Activity" + parameterString + "ActiveReadOnlyBrush";
                    break;
                case ActivityStatus.Future:
                    resourceKey = "Activity" + parameterString + "FutureBrush";
                    break;
                case ActivityStatus.FutureReadOnly:
                    resourceKey = "Activity" + parameterString + "FutureReadOnlyBrush";
                    break;
                // Any status value not listed above reuses the Passed brush key.
                default:
                    resourceKey = "Activity" + parameterString + "PassedBrush";
                    break;
            }

            // The resource found must be a Brush or null, since any other object fails this cast
            // with an InvalidCastException.
            return (Brush)resources[string.Intern(resourceKey)];
        }
        #region Implementation of IValueConverter

        /// <inheritdoc cref="IValueConverter"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the forward direction is supported; any attempt to convert a brush back throws.
            throw new NotImplementedException();
        }
        #endregion
        #endregion
    }
}
