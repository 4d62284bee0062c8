/*
 * Maps a HealthStatus to a status icon loaded from the ModuleMainWindow assembly's Resources
 * folder through pack URIs.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;
using Welnolin;

namespace ModuleMainWindow.Converters
{
	[ValueConversion(typeof(HealthStatus), typeof(BitmapImage))]
	public sealed class HealthStateToBitmapImageConverter : IValueConverter
	{
		public static readonly HealthStateToBitmapImageConverter Default = new HealthStateToBitmapImageConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value skips the switch and gets the warning icon below.
			if( value != null )
			{
				try
				{
					// Each call builds a new BitmapImage; no image is cached between conversions.
					return DoConvert( (HealthStatus)value );
				}
				catch( NullReferenceException e )
				{
					Platform.Current.GetLogWriter( "ui" ).Error( "Failed to convert health state to bitmap image", e );
				}
			}

			// The warning icon covers null input and logged failures.
			return new BitmapImage( new Uri( "pack://application:,,,/ModuleMainWindow;component/Resources/warning_status.png", UriKind.Absolute ) );
		}

		private static BitmapImage DoConvert( HealthStatus state )
		{
			switch( state )
			{
				case HealthStatus.Ok:
					return new BitmapImage( new Uri( "pack://application:,,,/ModuleMainWindow;component/Resources/ok_status.png", UriKind.Absolute ) );

				case HealthStatus.Unknown:
					return new BitmapImage( new Uri( "pack://application:,,,/ModuleMainWindow;component/Resources/unknown_status.png", UriKind.Absolute ) );

				case HealthStatus.Error:
				// Error and Critical share the error icon.
				case HealthStatus.Critical:
					return new BitmapImage( new Uri( "pack://application:,,,/ModuleMainWindow;component/Resources/error_status.png", UriKind.Absolute ) );

				// Any other state, such as a warning level or an undefined value, gets the warning
				// icon.
				default:
					return new BitmapImage( new Uri( "pack://application:,,,/ModuleMainWindow;component/Resources/warning_status.png", UriKind.Absolute ) );
			}
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			return null;
		}
	}
}
