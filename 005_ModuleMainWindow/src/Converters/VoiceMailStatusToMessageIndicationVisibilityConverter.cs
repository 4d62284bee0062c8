/*
 * Controls a new-message indicator for a voicemail status. The indicator is visible only when the
 * status is New and the converter parameter is "new" in any case.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin;

namespace ModuleMainWindow.Converters
{
	[ValueConversion(typeof(MessageStatus), typeof(Visibility))]
	public sealed class VoiceMailStatusToMessageIndicationVisibilityConverter : IValueConverter
	{
		public static readonly VoiceMailStatusToMessageIndicationVisibilityConverter Default = new VoiceMailStatusToMessageIndicationVisibilityConverter();

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null status shows the indicator.
			if( value == null )
				return Visibility.Visible;

			try
			{
				// A null parameter becomes an empty string, so it never matches "new".
				var param = ( parameter != null ? parameter.ToString() : null) ?? "";
				// Statuses other than New always collapse the indicator, whatever the parameter
				// is.
				return ( (MessageStatus)value ) == MessageStatus.New 
					? ( "new".Equals( param, StringComparison.InvariantCultureIgnoreCase ) ? Visibility.Visible : Visibility.Collapsed )
					: Visibility.Collapsed;
			}
			catch( NullReferenceException e )
			{
				Platform.Current.GetLogWriter( "ui" ).Error( "Failed to convert VoicemailStatus to message indication visibility", e );
			}

			return Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
